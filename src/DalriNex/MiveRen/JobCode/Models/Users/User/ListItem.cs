using DalriNex.MiveRen.Context.Users;

namespace DalriNex.MiveRen.JobCode.Models.Users.User;

/// <summary>
/// Represents the list item data transfer object for a user.
/// </summary>
public class ListItem: IUserDTO
{
    /// <summary>
    /// Gets or sets the identifier of the user.
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>
    /// Gets or sets the identifier of the user.
    /// </summary>
    public string Identifier { get; set; } = "";
    
    /// <summary>
    /// Gets or sets the email address of the user.
    /// </summary>
    public string Email { get; set; } = "";

    /// <summary>
    /// Gets or sets a value indicating whether the user can log in.
    /// </summary>
    public bool CanLogIn { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListItem"/> class.
    /// </summary>
    public ListItem()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListItem"/> class.
    /// </summary>
    /// <param name="user">The user context.</param>
    public ListItem(Context.Users.User user)
    {
        Id = user.Id;
        Identifier = user.Identifier;
        Email = user.Email;
        CanLogIn = user.CanLogIn;
    }

    /// <summary>
    /// Gets a list of dummy users for testing purposes.
    /// </summary>
    public static List<ListItem> DummyListItems { get; private set; } = new ()
    {
        new ListItem
        {
            // These samples set no Email, so it keeps its empty-string default.
            Id = 1,
            Identifier = "toto@test.fr",
            CanLogIn = true
        },
        new ListItem
        {
            Id = 2,
            Identifier = "toto2@test.fr",
            CanLogIn = false
        },
        new ListItem
        {
            Id = 3,
            Identifier = "toto3@test.fr",
            CanLogIn = true
        }
    };
}
