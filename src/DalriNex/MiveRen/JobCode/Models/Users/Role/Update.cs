using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Users.Role;

/// <summary>
/// Represents the data transfer object for validating the update of a role.
/// </summary>
public class Update
{
    /// <summary>
    /// Gets or sets the level of the role.
    /// </summary>
    [Required]
    [Range(1, 100000000)]
    public int? Level { get; set; }

    /// <summary>
    /// Gets or sets the label of the role.
    /// </summary>
    [Required]
    public string? Label { get; set; }

}
