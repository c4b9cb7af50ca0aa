using DalriNex.MiveRen.Context.Users;

namespace DalriNex.MiveRen.JobCode.Models.Users.User.Me;

/// <summary>
/// Represents the data transfer object for a user.
/// </summary>
public class Detail : IUserDTO
{
    /// <summary>
    /// Gets or sets the identifier of the user.
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>
    /// Gets or sets the identifier of the user.
    /// </summary>
    public string? Identifier { get; set; }
    
    /// <summary>
    /// Gets or sets the email address of the user.
    /// </summary>
    public string? Email { get; set; }
    
    /// <summary>
    /// Gets or sets the first name of the user.
    /// </summary>
    public string? FirstName { get; set; }
    
    /// <summary>
    /// Gets or sets the last name of the user.
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the user who created the user.
    /// </summary>
    public long? CreatedBy { get; set; }
    
    /// <summary>
    /// Gets or sets the date and time when the user was created.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
    
    /// <summary>
    /// Gets or sets the identifier of the user who last modified the user.
    /// </summary>
    public long? ModifiedBy { get; set; }
    
    /// <summary>
    /// Gets or sets the date and time when the user was last modified.
    /// </summary>
    public DateTime? ModifiedAt { get; set; }

    
    /// <summary>
    /// Initializes a new instance of the <see cref="Detail"/> class.
    /// </summary>
    public Detail()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Detail"/> class.
    /// </summary>
    /// <param name="user">The user context.</param>
    public Detail(Context.Users.User user)
    {
        // Unlike the general user detail, CanLogIn and LastConnectionAt are left out of this self
        // view.
        Id = user.Id;
        Identifier = user.Identifier;
        Email = user.Email;
        FirstName = user.FirstName;
        LastName = user.LastName;
        CreatedBy = user.CreatedBy;
        CreatedAt = user.CreatedAt;
        ModifiedBy = user.ModifiedBy;
        ModifiedAt = user.ModifiedAt;
    }
}
