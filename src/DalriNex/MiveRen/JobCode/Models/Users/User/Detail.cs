using DalriNex.MiveRen.Context.Users;

namespace DalriNex.MiveRen.JobCode.Models.Users.User;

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
    /// Gets or sets a value indicating whether the user can log in.
    /// </summary>
    public bool CanLogIn { get; set; }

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
    /// Gets or sets the date and time of the last connection of the user.
    /// </summary>
    public DateTime? LastConnectionAt { get; set; }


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
        // The password is not copied; only the profile and audit fields are exposed.
        Id = user.Id;
        Identifier = user.Identifier;
        Email = user.Email;
        FirstName = user.FirstName;
        LastName = user.LastName;
        CreatedBy = user.CreatedBy;
        CreatedAt = user.CreatedAt;
        ModifiedBy = user.ModifiedBy;
        ModifiedAt = user.ModifiedAt;
        LastConnectionAt = user.LastConnectionAt;
        CanLogIn = user.CanLogIn;
    }

    /// <summary>
    /// Gets a dummy user for testing purposes.
    /// </summary>
    public static Detail DummyUser { get; private set; } = new()
    {
        Id = 1,
        Identifier = "toto@test.fr",
        Email = "toto@test.fr",
        FirstName = "John",
        LastName = "Doe",
        CanLogIn = true,
        LastConnectionAt = DateTime.Now,
        CreatedAt = DateTime.Now,
        CreatedBy = 1,
        ModifiedAt = null,
        ModifiedBy = null
    };

    /// <summary>
    /// Gets a list of dummy users for testing purposes.
    /// </summary>
    public static List<Detail> DummyUserList { get; private set; } = new ()
    {
        new Detail
        {
            // All dates are fixed at the moment the class is first used. Entry 2 shows a user who
            // has never logged in, with a null last connection.
            Id = 1,
            Identifier = "toto@test.fr",
            Email = "toto@test.fr",
            FirstName = "John",
            LastName = "Doe",
            CanLogIn = true,
            LastConnectionAt = DateTime.Now,
            CreatedAt = DateTime.Now,
            CreatedBy = 1,
            ModifiedAt = null,
            ModifiedBy = null
        },
        new Detail
        {
            Id = 2,
            Identifier = "toto2@test.fr",
            Email = "toto2@test.fr",
            FirstName = "Jane",
            LastName = "Doe",
            CanLogIn = false,
            LastConnectionAt = null,
            CreatedAt = DateTime.Now,
            CreatedBy = 1,
            ModifiedAt = null,
            ModifiedBy = null
        },
        new Detail
        {
            Id = 3,
            Identifier = "toto3@test.fr",
            Email = "toto3@test.fr",
            FirstName = "Jean",
            LastName = "Bon",
            CanLogIn = true,
            LastConnectionAt = DateTime.Now,
            CreatedAt = DateTime.Now,
            CreatedBy = 1,
            ModifiedAt = DateTime.Now,
            ModifiedBy = 2
        }
    };
}
