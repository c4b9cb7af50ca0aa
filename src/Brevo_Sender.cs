/*
 * Sends an HTML email through the Brevo transactional API, taking the sender name and address from
 * EmailSettingsProvider. The constructor registers the API key once on the process-wide
 * Configuration.Default. SendEmailAsync builds recipient lists from semicolon-separated strings,
 * then makes one API call. It returns an empty string on success and the exception message on
 * failure, logging either way.
 */
using brevo_csharp.Api;
using brevo_csharp.Client;
using brevo_csharp.Model;
using DalriNex.MiveRen.Context.DataDefs;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Services.Emails;
using Microsoft.Extensions.Logging;
using System.Net.Mail;
using System.Security.Cryptography;

public class Brevo_Sender : IEmail_Sender
{
    private readonly ILogger<EmailWorker> _logger;
    private readonly EmailSettingsProvider _emailSettingsProvider;
    public Brevo_Sender(EmailSettingsProvider emailSettingsProvider, ILogger<EmailWorker> logger)
    {
        _logger = logger;

        _emailSettingsProvider = emailSettingsProvider;

        //config de l'api
        var apiKey = emailSettingsProvider.GetEmailSetting<string>(EmailSettingCode.ApiProvider_API_Key);

        // Configuration.Default is shared by every instance, so only the first non-blank key is
        // registered; a later instance with a different key leaves it unchanged.
        if (!string.IsNullOrWhiteSpace(apiKey) && !Configuration.Default.ApiKey.ContainsKey("api-key"))
        {
            Configuration.Default.AddApiKey("api-key", apiKey);
        }
    }


    public async Task<string> SendEmailAsync(string MailTo, string Subject, string Message, string MailCc, string MailCci,
        List<string> attachments
        , string ReplyTo = null
        , CancellationToken cancellationToken = default(CancellationToken))
    {
        // Created without its own configuration, so it sends with the key registered on
        // Configuration.Default in the constructor.
        var apiInstance = new TransactionalEmailsApi();

        var senderFrom = _emailSettingsProvider.GetEmailSetting<string>(EmailSettingCode.SenderFrom);

        SendSmtpEmailSender sender = new SendSmtpEmailSender(_emailSettingsProvider.GetEmailSetting<string>(EmailSettingCode.SenderName), senderFrom);

        List<SendSmtpEmailTo> smtpEmailTo = new List<SendSmtpEmailTo>();

        if (!string.IsNullOrEmpty(MailTo))
        {
            // Pieces are used as they stand, without trimming or skipping empty ones, so "a;b"
            // gives two recipients. Cc and Bcc below are split the same way.
            var tabName = MailTo.Split(";");

            if (tabName.Length > 0)
            {
                foreach (var name in tabName)
                {
                    smtpEmailTo.Add(new SendSmtpEmailTo(name));
                }
            }
        }

        List<SendSmtpEmailCc> smtpEmailCc = new List<SendSmtpEmailCc>();
        if (!string.IsNullOrEmpty(MailCc))
        {
            var tab = MailCc.Split(";");

            if (tab.Length > 0)
            {
                foreach (var name in tab)
                {
                    smtpEmailCc.Add(new SendSmtpEmailCc(name));
                }
            }
        }

        List<SendSmtpEmailBcc> smtpEmailCci = new List<SendSmtpEmailBcc>();

        if (!string.IsNullOrEmpty(MailCci))
        {
            var tab = MailCci.Split(";");

            if (tab.Length > 0)
            {
                foreach (var name in tab)
                {
                    smtpEmailCci.Add(new SendSmtpEmailBcc(name));
                }
            }
        }

        // Runs before the try block, so a null attachments list throws to the caller instead of
        // being returned as a message.
        List<SendSmtpEmailAttachment> smtpEmailAttachment = attachments.Select(att => new SendSmtpEmailAttachment(att)).ToList();

        SendSmtpEmailReplyTo replyToMail = null;

        if (!string.IsNullOrEmpty(ReplyTo))
        {
            replyToMail = new SendSmtpEmailReplyTo(ReplyTo);
        }


        try
        {
            // Empty Cc, Bcc and attachment lists are sent as null, while To is sent even when
            // empty. The cancellation token is not passed to this call.
            await apiInstance.SendTransacEmailAsync(new SendSmtpEmail
            {
                To = smtpEmailTo,
                Cc = smtpEmailCc.Count == 0 ? null : smtpEmailCc,
                Bcc = smtpEmailCci.Count == 0 ? null : smtpEmailCci,
                ReplyTo = replyToMail,
                Subject = Subject,
                HtmlContent = Message,
                Attachment = smtpEmailAttachment.Count == 0 ? null : smtpEmailAttachment,
                Sender = sender
            });
            _logger.LogInformation("Email sent.");
            return String.Empty;
        }
        catch (Exception e)
        {
            // The log line includes the sender address and the full HTML body.
            _logger.LogError(e, "sendMailError: " + senderFrom + " | " + e.Message + " | " + Message);
            return e.Message;
        }
    }
}
