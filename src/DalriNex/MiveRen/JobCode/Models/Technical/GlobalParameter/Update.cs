using DalriNex.MiveRen.Context.Technical;
using System.ComponentModel.DataAnnotations;
using static DalriNex.MiveRen.Context.Technical.GlobalParameter;

namespace DalriNex.MiveRen.JobCode.Models.Technical.GlobalParameter;

/// <summary>
/// Represents the data transfer object for validating the update of a global parameter.
/// </summary>
public class Update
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
    
    /// <summary>
    /// Gets or sets the type of the global parameter.
    /// </summary>
    [Required]
    public Context.Technical.GlobalParameter.ValueType? Type { get; set; }
    
    /// <summary>
    /// Gets or sets the minimum level required to access the global parameter.
    /// </summary>
    public uint MinLevel { get; set; }
}
