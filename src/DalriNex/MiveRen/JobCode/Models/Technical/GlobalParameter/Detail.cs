using DalriNex.MiveRen.Context.Technical;
using DalriNex.MiveRen.JobCode.Models.Users.Role;

namespace DalriNex.MiveRen.JobCode.Models.Technical.GlobalParameter;

/// <summary>
/// Represents the detailed information of a global parameter.
/// </summary>
public class Detail : IGlobalParameterDTO
{
    /// <summary>
    /// Gets or sets the unique identifier of the global parameter.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the code of the global parameter.
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// Gets or sets the value of the global parameter.
    /// </summary>
    public string? Value { get; set; }

    /// <summary>
    /// Gets or sets the type of the global parameter.
    /// </summary>
    public string? Type { get; set; }

    /// <summary>
    /// Gets or sets the description of the global parameter.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the group to which the global parameter belongs.
    /// </summary>
    public string? Group { get; set; }

    /// <summary>
    /// Gets or sets the list of possible values for the global parameter.
    /// </summary>
    public string? ValueList { get; set; }

    /// <summary>
    /// Gets or sets the minimum level required to access the global parameter.
    /// </summary>
    public uint MinLevel { get; set; }

    /// <summary>
    /// Gets or sets the unique identifier of the user who created the parameter.
    /// </summary>
    public long? CreatedBy { get; set; }

    /// <summary>
    /// Gets or sets the date and time when the parameter was created.
    /// </summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets the unique identifier of the user who last modified the parameter.
    /// </summary>
    public long? ModifiedBy { get; set; }

    /// <summary>
    /// Gets or sets the date and time when the parameter was last modified.
    /// </summary>
    public DateTime? ModifiedAt { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Detail"/> class.
    /// </summary>
    public Detail()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Detail"/> class with the specified <see cref="Context.Technical.GlobalParameter"/>.
    /// </summary>
    /// <param name="globalParameter">The global parameter context.</param>
    public Detail(Context.Technical.GlobalParameter globalParameter)
    {
        // Every field is copied one to one from the stored parameter, so the detail reflects the
        // entity as it was when this constructor ran.
        Id = globalParameter.Id;
        Code = globalParameter.Code;
        Value = globalParameter.Value;
        // The enum type is turned into its name, so clients get the type name as text rather than
        // its numeric value.
        Type = globalParameter.Type.ToString();
        
        Description = globalParameter.Description;
        Group = globalParameter.Group;
        ValueList = globalParameter.ValueList;
        // MinLevel is copied without any check, so a detail can carry any level the entity holds,
        // including zero.
        MinLevel = globalParameter.MinLevel;
        CreatedBy = globalParameter.CreatedBy;
        CreatedAt = globalParameter.CreatedAt;
        ModifiedBy = globalParameter.ModifiedBy;
        ModifiedAt = globalParameter.ModifiedAt;
    }

    /// <summary>
    /// Gets a dummy global parameter for testing purposes.
    /// </summary>
    public static Detail DummyGlobalParameter { get; private set; } = new()
    {
        Id = 1,
        Code = "LANGUAGE",
        Value = "en",
        Type = "string",
        Group = "Divers",
        Description = "Define default app language",
        ValueList = null,
        MinLevel = 0,
        CreatedBy = 0,
        CreatedAt = DateTime.Now,
        ModifiedBy = null,
        ModifiedAt = null
    };

    /// <summary>
    /// Gets a list of dummy global parameters for testing purposes.
    /// </summary>
    public static List<Detail> DummyGlobalParameterList { get; private set; } = new ()
    {
        new Detail
        {
            // The DateTime.Now values in these samples are taken once, when the class is first
            // used, and are not refreshed on later reads.
            Id = 1,
            Code = "LANGUAGE",
            Value = "en",
            Type = "string",
            Group = "Divers",
            Description = "Define default app language",
            ValueList = null,
            MinLevel = 0,
            CreatedBy = 0,
            CreatedAt = DateTime.Now,
            ModifiedBy = null,
            ModifiedAt = null
        },
        new Detail
        {
            Code = "DEFAULT_GRID_LIMIT",
            Value = "25",
            Type = "number",
            Group = "Divers",
            Description = "Maximum count of elements in grid.",
            ValueList = null,
            MinLevel = 0,
            CreatedBy = 0,
            CreatedAt = DateTime.Now,
            ModifiedBy = null,
            ModifiedAt = null
        }
    };
}
