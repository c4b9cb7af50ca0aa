using DalriNex.MiveRen.Context.Users;

namespace DalriNex.MiveRen.JobCode.Models.Users.Grant;

/// <summary>
/// Represents the data transfer object for a grant.
/// </summary>
public class Detail : IGrantDTO
{
    /// <summary>
    /// Gets or sets the identifier of the grant.
    /// </summary>
    public string Code { get; set; } = "";

    /// <summary>
    /// Initializes a new instance of the <see cref="Detail"/> class.
    /// </summary>
    public Detail()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="Detail"/> class.
    /// </summary>
    /// <param name="grant">The grant context.</param>
    public Detail(Context.Users.Grant grant)
    {
        // Only the code is carried over; a grant detail holds nothing else.
        Code = grant.Code;
    }

    /// <summary>
    /// Gets a dummy grant for testing purposes.
    /// </summary>
    public static Detail DummyGrant { get; private set; } = new()
    {
        Code = "NEW_GRANT"
    };

    /// <summary>
    /// Gets a dummy grants list for testing purposes.
    /// </summary>
    public static GrantList DummyGrantList { get; private set; } = new() 
    {
        Codes = ["USER_READ", "GRANT_READ", "GLOBAL_PARAMETER_READ"]
    };
    /// <summary>
    /// Wrapper that lets grant codes be sent as one object; Codes defaults to an empty array, never
    /// null.
    /// </summary>
    public class GrantList
    {
        public string[] Codes { get; set; } = [];
    }
}
