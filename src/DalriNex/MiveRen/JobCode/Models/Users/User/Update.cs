using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Users.User;

/// <summary>
/// Represents the data transfer object for updating a user.
/// </summary>
public class Update
{
    /// <summary>
    /// Gets or sets the identifier of the user.
    /// </summary>
    [Required]
    public long Id { get; set; }
    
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

    /// <summary>
    /// Gets or sets a value indicating whether the user can log in.
    /// </summary>
    public bool CanLogIn { get; set; }

}
