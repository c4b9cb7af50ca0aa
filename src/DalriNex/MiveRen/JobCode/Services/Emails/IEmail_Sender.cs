namespace DalriNex.MiveRen.JobCode.Services.Emails;

/// <summary>
/// Sends one e-mail; the result is an empty string on success and the error message on failure.
/// EmailWorker looks for the API senders in this interface's assembly.
/// </summary>
public interface IEmail_Sender
{
    Task<string> SendEmailAsync(string MailTo, string Subject, string Message, string MailCc, string MailCci,
        List<string> attachments
        , string ReplyTo = null
        , CancellationToken cancellationToken = default(CancellationToken));
}
