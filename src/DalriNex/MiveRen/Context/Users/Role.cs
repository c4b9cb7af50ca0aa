namespace DalriNex.MiveRen.Context.Users;

/// <summary>
/// A lower level is the higher right; level 0 manages all.
/// </summary>
public class Role : AuditedEntity
{
    public long Id { get; set; }
    public string Code { get; set; }
    public string Label { get; set; }
    public uint Level { get; set; }
    public bool CanAdminItself { get; set; }
    public List<User> Users { get; set; } = new List<User>();
    public List<Grant> Grants { get; set; } = new List<Grant>();
}
