// Stand-in for the brevo_csharp client package (see Client.cs): the models of a transactional
// e-mail, with the members that Brevo_Sender sets.
namespace brevo_csharp.Model;

public class SendSmtpEmail
{
    public SendSmtpEmailSender Sender { get; set; }
    public List<SendSmtpEmailTo> To { get; set; }
    public List<SendSmtpEmailCc> Cc { get; set; }
    public List<SendSmtpEmailBcc> Bcc { get; set; }
    public SendSmtpEmailReplyTo ReplyTo { get; set; }
    public string Subject { get; set; }
    public string HtmlContent { get; set; }
    public List<SendSmtpEmailAttachment> Attachment { get; set; }
}

public class SendSmtpEmailSender(string name, string email)
{
    public string Name { get; set; } = name;
    public string Email { get; set; } = email;
}

/// <summary>
/// Only the address is taken here; the library's recipient model also carries an optional display
/// name, which this stub lacks.
/// </summary>
public class SendSmtpEmailTo(string email)
{
    public string Email { get; set; } = email;
}

public class SendSmtpEmailCc(string email)
{
    public string Email { get; set; } = email;
}

public class SendSmtpEmailBcc(string email)
{
    public string Email { get; set; } = email;
}

public class SendSmtpEmailReplyTo(string email)
{
    public string Email { get; set; } = email;
}

public class SendSmtpEmailAttachment(string url)
{
    public string Url { get; set; } = url;
}
