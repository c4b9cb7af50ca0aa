using DalriNex.MiveRen.Context.Technical;
using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Technical.GlobalParameter;

/// <summary>
/// Represents the data transfer object for validating the creation of a global parameter.
/// </summary>
public class Set
{
    /// <summary>
    /// Gets or sets the code of the global parameter.
    /// </summary>
    [Required]
    public string Code { get; set; }
    
    /// <summary>
    /// Gets or sets the value of the global parameter.
    /// </summary>
    [Required]
    public string Value { get; set; }
}
