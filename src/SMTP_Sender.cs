/*
 * Sends an HTML email over SMTP with SSL, reading sender, server, port and credentials from
 * EmailSettingsProvider on every call. Recipients come from semicolon-separated strings and
 * attachments from file paths. It returns an empty string on success or the exception message on
 * failure, so failures reach the caller as that string rather than as an exception.
 */
using DalriNex.MiveRen.Context.DataDefs;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Services.Emails;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Mail;

public class SMTP_Sender : IEmail_Sender
{
    private readonly ILogger<EmailWorker> _logger;
    private readonly EmailSettingsProvider _emailSettingsProvider;
    public SMTP_Sender(EmailSettingsProvider emailSettingsProvider, ILogger<EmailWorker> logger)
    {
        _logger = logger;
        _emailSettingsProvider = emailSettingsProvider;
    }


    public async Task<string> SendEmailAsync(string MailTo, string Subject, string Message, string MailCc, string MailCci,
      List<string> attachments
      , string ReplyTo = null
      , CancellationToken cancellationToken = default(CancellationToken))
    {
        // Building the message sits inside the try block, so a malformed sender, reply-to,
        // recipient or attachment path is returned as the error message. The message is disposed
        // on return, which closes its attachment files.
        using MailMessage msg = new MailMessage();
        try
        {
            // MailAddress throws on a null, empty or malformed setting, and that error becomes the
            // returned message.
            msg.From = new MailAddress(_emailSettingsProvider.GetEmailSetting<string>(EmailSettingCode.SenderFrom));
            if (!String.IsNullOrEmpty(ReplyTo))
            {
                msg.ReplyToList.Add(new MailAddress(ReplyTo));

            }

            if(!String.IsNullOrEmpty(MailTo))
            {
                // Pieces are not trimmed or filtered, so a trailing ";" yields an empty piece that
                // MailAddress rejects, which fails the whole send. Cc and Bcc below split the same
                // way.
                var tab = MailTo.Split(";");

                if (tab.Length > 0)
                {
                    foreach (var item in tab)
                    {
                        msg.To.Add(new MailAddress(item));
                    }
                }
            }
        
            if(!string.IsNullOrEmpty(MailCc))
            {
                var tab = MailCc.Split(";");

                if (tab.Length > 0)
                {
                    foreach (var item in tab)
                    {
                        msg.CC.Add(new MailAddress(item));
                    }
                }
            }

            if (!string.IsNullOrEmpty(MailCci))
            {
                var tab = MailCci.Split(";");

                if (tab.Length > 0)
                {
                    foreach (var item in tab)
                    {
                        msg.Bcc.Add(new MailAddress(item));
                    }
                }
            }
        
            // Each path is opened as a file attachment; a missing file or a null list throws here
            // and is returned as the message.
            attachments.ForEach(att => {
                msg.Attachments.Add(new Attachment(att));
            });
            msg.Subject = Subject;
            msg.IsBodyHtml = true;
            msg.Body = Message;

            string smtpServer = _emailSettingsProvider.GetEmailSetting<string>(EmailSettingCode.SMTP_server);
            // Read as an int, unlike the other settings here, which are strings.
            int port = _emailSettingsProvider.GetEmailSetting<int>(EmailSettingCode.SMTP_port);
            string mailUser = _emailSettingsProvider.GetEmailSetting<string>(EmailSettingCode.SMTP_user);
            string mdp = _emailSettingsProvider.GetEmailSetting<string>(EmailSettingCode.SMTP_mdp);

            using SmtpClient client = new SmtpClient()
            {
                Host = smtpServer,
                Port = port,
                Credentials = new NetworkCredential(mailUser, mdp),
                UseDefaultCredentials = false,
                EnableSsl = true
            };
            // SmtpClient.Send is synchronous and is moved to the thread pool. The cancellation
            // token is not passed on.
            await Task.Run(() =>
            {
                client.Send(msg);
            });
            
            // An empty string means success, the same contract Brevo_Sender uses.
            return string.Empty;
        }
        catch (Exception e)
        {
            // From may still be null when the failure happened before it was set, hence the
            // null-conditional; the full body is logged.
            _logger.LogError(e, "sendMailError: " + msg.From?.ToString() + " | " + e.Message + " | " + msg.Body);
            return e.Message;
        }
    }
}
