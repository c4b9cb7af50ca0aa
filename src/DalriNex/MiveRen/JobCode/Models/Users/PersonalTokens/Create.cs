using DalriNex.MiveRen.Context.Users.PersonalTokens;
using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Users.PersonalTokens;

/// <summary>
/// Represents the data transfer object for creating a personal token.
/// </summary>
public class Create
{
    /// <summary>
    /// Gets or sets the identifier of the user associated with the token.
    /// </summary>
    [Required]
    public long UserId { get; set; }

    /// <summary>
    /// Gets or sets the name of the personal token.
    /// </summary>
    [Required]
    [MinLength(2)]
    public string Name { get; set; } = "";

    /// <summary>
    /// Gets or sets the grants associated with the personal token.
    /// </summary>
    public string[]? Grants { get; set; }

    /// <summary>
    /// Gets or sets the expiration date and time of the personal token.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}
