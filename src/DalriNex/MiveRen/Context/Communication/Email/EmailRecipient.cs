namespace DalriNex.MiveRen.Context.Communication.Email;

public class EmailRecipient
{
    public long Id { get; set; }
    public Users.User UserAssociated { get; set; }
    /// <summary>
    /// To, Cc and Bcc are ";"-separated address lists.
    /// </summary>
    public string To { get; set; }
    public string Cc { get; set; }
    public string Bcc { get; set; }
    public bool Sent { get; set; }
    public DateTime? SendDate { get; set; }
    public bool Error { get; set; }
    public DateTime? ErrorDate { get; set; }
}
