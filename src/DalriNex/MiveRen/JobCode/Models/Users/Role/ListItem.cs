using DalriNex.MiveRen.Context.Users;
using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Users.Role;

/// <summary>
/// Represents the list item data transfer object for a role.
/// </summary>
public class ListItem : IRoleDTO
{
    /// <summary>
    /// Gets or sets the level of the role.
    /// </summary>
    [Range(1, 100000000)]
    public uint Level { get; set; }

    /// <summary>
    /// Gets or sets the code of the role.
    /// </summary>
    public string Code { get; set; } = "";

    /// <summary>
    /// Gets or sets the label of the role.
    /// </summary>
    public string Label { get; set; } = "";

    /// <summary>
    /// Gets or sets a value indicating whether the role can admin itself.
    /// </summary>
    public bool CanAdminItself { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListItem"/> class.
    /// </summary>
    public ListItem()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListItem"/> class.
    /// </summary>
    /// <param name="role">The role context.</param>
    public ListItem(Context.Users.Role role)
    {
        // Audit and deletion fields are left out of the list view.
        Level = role.Level;
        Code = role.Code;
        Label = role.Label;
        CanAdminItself = role.CanAdminItself;
    }

    /// <summary>
    /// Gets a list of dummy role items for testing purposes.
    /// </summary>
    public static List<ListItem> DummyListItems { get; private set; } = new ()
    {
        new ListItem
        {
            // The samples show both values of CanAdminItself.
            Level = 10,
            Code = "admin",
            Label = "Admin",
            CanAdminItself = true
        },
        new ListItem
        {
            Level = 100,
            Code = "user",
            Label = "User",
            CanAdminItself = false
        }
    };
}
