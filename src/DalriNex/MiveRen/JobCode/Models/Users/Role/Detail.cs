using DalriNex.MiveRen.Context.Users;
using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Users.Role;

/// <summary>
/// Represents the data transfer object for a role.
/// </summary>
public class Detail : IRoleDTO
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
    /// Gets the id of the user who created the role.
    /// </summary>
    public long? CreatedBy { get; set; }
    
    /// <summary>
    /// Gets the creation date of the role.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
    
    /// <summary>
    /// Gets the id of the user who modified the role.
    /// </summary>
    public long? ModifiedBy { get; set; }
    
    /// <summary>
    /// Gets the modification date of the role.
    /// </summary>
    public DateTime? ModifiedAt { get; set; }

    /// <summary>
    /// Indicates whether the role has been deleted.
    /// </summary>
    public bool Deleted { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the user who deleted the role.
    /// </summary>
    public long? DeletedBy { get; set; }

    /// <summary>
    /// Gets or sets the date and time when the role was deleted.
    /// </summary>
    public DateTime? DeletedAt { get; set; }


    /// <summary>
    /// Initializes a new instance of the <see cref="Detail"/> class.
    /// </summary>
    public Detail()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Detail"/> class.
    /// </summary>
    /// <param name="role">The role context.</param>
    public Detail(Context.Users.Role role)
    {
        // The Range attribute is not enforced on this copy, so whatever level the entity holds is
        // copied as is.
        Level = role.Level;
        Code = role.Code;
        Label = role.Label;
        CanAdminItself = role.CanAdminItself;
        CreatedBy = role.CreatedBy;
        CreatedAt = role.CreatedAt;
        ModifiedBy = role.ModifiedBy;
        ModifiedAt = role.ModifiedAt;
        DeletedBy = role.DeletedBy;
        DeletedAt = role.DeletedAt;
        // Soft-delete state is passed through, so deleted roles still show up, carrying their
        // deletion audit data.
        Deleted = role.Deleted;
    }

    /// <summary>
    /// Gets a dummy role for testing purposes.
    /// </summary>
    public static Detail DummyRole { get; private set; } = new()
    {
        Level = 1,
        Code = "NEW_ROLE",
        Label = "New role",
        CanAdminItself = true,
        CreatedAt = DateTime.Now,
        CreatedBy = 1,
        ModifiedAt = null,
        ModifiedBy = null
    };

    /// <summary>
    /// Gets a list of dummy roles for testing purposes.
    /// </summary>
    public static List<Detail> DummyRoleList { get; private set; } = new ()
    {
        new Detail
        {
            // Sample levels run 1, 10 and 100 to show the spread of levels.
            Level = 1,
            Code = "ROLE_1",
            Label = "Role 1",
            CanAdminItself = true,
            CreatedAt = DateTime.Now,
            CreatedBy = 1,
            ModifiedAt = null,
            ModifiedBy = null
        },
        new Detail
        {
            Level = 10,
            Code = "ROLE_2",
            Label = "Role 2",
            CanAdminItself = true,
            CreatedAt = DateTime.Now,
            CreatedBy = 1,
            ModifiedAt = null,
            ModifiedBy = null
        },
        new Detail
        {
            Level = 100,
            Code = "ROLE_3",
            Label = "Role 3",
            CanAdminItself = true,
            CreatedAt = DateTime.Now,
            CreatedBy = 1,
            ModifiedAt = null,
            ModifiedBy = null
        }
    };
}
