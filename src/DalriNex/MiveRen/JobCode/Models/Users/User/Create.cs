using DalriNex.MiveRen.Context.Users;
using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Users.User;

/// <summary>
/// Represents the data transfer object for validating the creation of a user.
/// </summary>
public class Create
{
    /// <summary>
    /// Gets or sets the identifier of the user.
    /// </summary>
    [Required]
    [EvoIdentifier(true, ErrorMessage = "Invalid identifier no special character and no space", allowSpecialChar = false)]
    public string? Identifier { get; set; }
    
    /// <summary>
    /// Gets or sets the email address of the user.
    /// </summary>
    [Required]
    [EvoEmailAddress(ErrorMessage = "Invalid email address")]
    public string? Email { get; set; }
    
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
    
    /// <summary>
    /// Gets or sets the password of the user.
    /// </summary>
    [EvoPassword(8, minLowerCase: 1, minUppperCase: 1, minNumber: 1, minSpecial: 1, canBeNull: true, ErrorMessage = "Invalid password")]
    public string? Password { get; set; }

    /// <summary>
    /// Gets or sets the list of roles.
    /// </summary>
    public List<string>? Roles { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the user can log in.
    /// </summary>
    public bool CanLogIn { get; set; }

}
