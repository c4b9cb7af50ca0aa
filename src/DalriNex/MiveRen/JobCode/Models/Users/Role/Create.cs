using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Users.Role;

/// <summary>
/// Represents the data transfer object for validating the creation of a role.
/// </summary>
public class Create
{
    /// <summary>
    /// Gets or sets the level of the role.
    /// </summary>
    [Required]
    [Range(1, 100000000)]
    public uint? Level { get; set; }

    /// <summary>
    /// Gets or sets the code of the role.
    /// </summary>
    [Required]
    public string? Code { get; set; }

    /// <summary>
    /// Gets or sets the label of the role.
    /// </summary>
    [Required]
    public string? Label { get; set; }

    /// <summary>
    /// Gets or sets the list of grants associated with the role.
    /// </summary>
    public List<string>? Grants { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the role can admin itself.
    /// </summary>
    public bool CanAdminItself { get; set; }

}
