/*
 * Holds one e-mail: its subject, body and reply address, flags and dates for draft, sent and
 * error, and its recipient and attachment rows. AuditedEntity adds the creation, change and
 * soft-delete stamps.
 */
namespace DalriNex.MiveRen.Context.Communication.Email;

public class Email : AuditedEntity
{
    public long Id { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public string ReplyTo { get; set; }
    public bool IsTechnical { get; set; }
    public bool Draft { get; set; }
    public bool Sent { get; set; }
    public DateTime? SendOn { get; set; }
    public bool Error { get; set; }
    public DateTime? ErrorOn { get; set; }
    public List<EmailRecipient> Recipients { get; set; }
    public List<EmailAttachment> Attachments { get; set; }
}
