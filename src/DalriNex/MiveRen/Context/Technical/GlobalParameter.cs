namespace DalriNex.MiveRen.Context.Technical;

public class GlobalParameter : AuditedEntity
{
    public enum ValueType
    {
        BOOL,
        NUMBER,
        STRING,
        URL
    }

    public long Id { get; set; }
    public string Code { get; set; }
    public string Value { get; set; }
    public ValueType? Type { get; set; }
    public string Description { get; set; }
    public string Group { get; set; }
    public string ValueList { get; set; }
    /// <summary>
    /// The highest role level (lowest right) that may see and change the parameter.
    /// </summary>
    public uint MinLevel { get; set; }
}
