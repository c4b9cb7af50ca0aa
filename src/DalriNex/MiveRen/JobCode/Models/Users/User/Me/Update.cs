using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Users.User.Me;

/// <summary>
/// Represents the data transfer object for updating a user.
/// </summary>
public class Update
{
    /// <summary>
    /// Gets or sets the email address of the user.
    /// </summary>
    [EvoEmailAddress]
    public string? Email { get; set; }

    /// <summary>
    /// Gets or sets the password of the user.
    /// </summary>
    [EvoPassword(8, minLowerCase: 1, minUppperCase: 1, minNumber: 1, minSpecial: 1, canBeNull: true)]
    public string? Password { get; set; }

    /// <summary>
    /// Gets or sets the first name of the user.
    /// </summary>
    [Required]
    public string? FirstName { get; set; }

    /// <summary>
    /// Gets or sets the last name of the user.
    /// </summary>
    [Required]
    public string? LastName { get; set; }

}
