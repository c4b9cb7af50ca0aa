namespace DalriNex.MiveRen.Context.Communication.Email;

/// <summary>
/// One e-mail setting, by its code (see DataDefs.EmailSettingCode).
/// </summary>
public class EmailSettings
{
    public long Id { get; set; }
    public string Setting { get; set; }
    public string Value { get; set; }
}
