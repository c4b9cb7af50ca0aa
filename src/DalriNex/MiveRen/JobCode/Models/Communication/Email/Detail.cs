using DalriNex.MiveRen.Context.Users;

namespace DalriNex.MiveRen.JobCode.Models.Communication.Email;

/// <summary>
/// User data for mail templates, covering identity and audit fields only.
/// </summary>
public class Detail
{
        /// <summary>
    /// Gets or sets the identifier of the user.
    /// </summary>
    public string Identifier { get; set; } = "";
    
    /// <summary>
    /// Gets or sets the email of the user.
    /// </summary>
    public string Email { get; set; } = "";
    
    /// <summary>
    /// Gets or sets the unique identifier of the user who created the user.
    /// </summary>
    public long? CreatedBy { get; set; }
    
    /// <summary>
    /// Gets or sets the date and time when the user was created.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
    
    /// <summary>
    /// Gets or sets the unique identifier of the user who last modified the user.
    /// </summary>
    public long? ModifiedBy { get; set; }
    
    /// <summary>
    /// Gets or sets the date and time when the user was last modified.
    /// </summary>
    public DateTime? ModifiedAt { get; set; }

    /// <summary>
    /// No parameterless constructor is declared, so an instance can only be built from a user.
    /// </summary>
    public Detail(User user)
    {
        Identifier = user.Identifier;
        Email = user.Email;
        
        CreatedBy = user.CreatedBy;
        CreatedAt = user.CreatedAt;
        ModifiedBy = user.ModifiedBy;
        ModifiedAt = user.ModifiedAt;
    }
}
