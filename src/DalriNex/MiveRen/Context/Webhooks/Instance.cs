namespace DalriNex.MiveRen.Context.Webhooks;

/// <summary>
/// A registered webhook: each event of its Type is posted to CallbackUrl.
/// </summary>
public class Instance : AuditedEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string CallbackUrl { get; set; }
    public DateTime? LastCall { get; set; }
}
