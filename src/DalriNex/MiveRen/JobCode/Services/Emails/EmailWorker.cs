/*
 * Runs a background loop that, once a minute, opens a fresh dependency scope and hands its
 * database context and email settings to a new Sender. Sender sends every email that is neither a
 * draft nor marked sent. It chooses SMTP or an API provider type found by name in the sender
 * interface's assembly, sends to each recipient not yet sent, and stores per-recipient and
 * per-email sent or error state as it goes. Because only recipients already sent are skipped, a
 * failed email is picked up again on the next pass for its remaining recipients.
 */
using Microsoft.EntityFrameworkCore;
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Communication.Email;
using DalriNex.MiveRen.JobCode.Dependancies;

namespace DalriNex.MiveRen.JobCode.Services.Emails
{
    public class EmailWorker : BackgroundService
    {
        private readonly ILogger<EmailWorker> _logger;

        private IServiceProvider _services;
        public static string Version = "0.1.1";

        public EmailWorker(ILogger<EmailWorker> logger, IServiceProvider services)
        {
            _logger = logger;
            _services = services;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("MailWorker v{VERSION} running at: {time}", Version, DateTimeOffset.Now);

                // A new scope on each pass gives a fresh database context, so tracked entities do
                // not pile up across passes; the scope is disposed once the pass finishes.
                using (var scope = _services.CreateScope())
                {
                    var dbContext =
                        scope.ServiceProvider.GetRequiredService<EvoDbContext>();
                    var emailSettingsProvider = 
                        scope.ServiceProvider.GetRequiredService<EmailSettingsProvider>();
                    // Building the Sender on each pass rereads the settings, so a change between
                    // SMTP and an API provider takes effect on the next minute.
                    Sender sender = new Sender(emailSettingsProvider, dbContext, _logger);
                    await sender.RunTask();
                }

                // log time, then wait 60
                await Task.Delay(1000 * 60, stoppingToken);
            }
        }
    }

    /// <summary>
    /// Does the work of a single pass. The SMTP-or-API decision is fixed in the constructor and
    /// reused for every mail of that pass.
    /// </summary>
    public class Sender
    {
        private EvoDbContext _dbContext;
        private ILogger<EmailWorker> _logger;
        private bool sendBySMTP;
        private EmailSettingsProvider _emailSettingsProvider;

        public Sender(EmailSettingsProvider emailSettingsProvider, EvoDbContext dbContext, ILogger<EmailWorker> logger)
        {
            _logger = logger;
            _dbContext = dbContext;
            _emailSettingsProvider = emailSettingsProvider;
            // If SMTP is not requested and the API key is blank or whitespace, SMTP is forced, so
            // PrepareMail never tries an API provider in that case.
            sendBySMTP = emailSettingsProvider.GetEmailSetting<bool>("SendBySMTP");
            var apiKey = emailSettingsProvider.GetEmailSetting<string>(Context.DataDefs.EmailSettingCode.ApiProvider_API_Key);
            if (!sendBySMTP && string.IsNullOrWhiteSpace(apiKey))
            {// if there is no api key, then fallback to smtp
                _logger.LogInformation("🔑No API Key found for Brevo, swithing to SMTP");
                sendBySMTP = true;
            }
        }

        /// <summary>
        /// Execute runs on a thread-pool thread; the returned task finishes with it, and Execute's
        /// bool result is dropped.
        /// </summary>
        public Task RunTask()
        {
            return Task.Run(async () =>
            {
                await Execute();
            });
        }

        public async Task<bool> Execute()
        {
            _logger.LogInformation($"Execution at {DateTime.Now}");

            try
            {

                // Attachments, recipients and recipient users are loaded eagerly because
                // PrepareMail and its error log read them. Mails flagged with an error still
                // match, since only Draft and Sent filter.
                var toProcess = _dbContext.Emails.Include(t => t.Attachments).Include(t => t.Recipients).ThenInclude(r => r.UserAssociated).Where(t => !t.Draft && !t.Sent).ToList();

                // An empty result ends the pass as a success.
                if (toProcess == null || toProcess.Count() == 0)
                {
                    _logger.LogInformation("No mail to send");
                    return true;
                }
                foreach (var mail in toProcess)
                {
                    // PrepareMail returns true only when no remaining recipient failed. A mail
                    // whose recipients were all sent earlier is therefore closed, while a mail
                    // with no recipients is flagged as an error on every pass.
                    if (await PrepareMail(mail))
                    {
                        mail.Sent = true;
                        mail.SendOn = mail.ModifiedAt = DateTime.Now;
                        mail.ModifiedBy = 0;
                        mail.Error = false;
                        mail.ErrorOn = null;
                        _logger.LogInformation("Mail sent");
                    }
                    else
                    {
                        mail.Sent = false;
                        mail.SendOn = null;
                        mail.ModifiedBy = 0;
                        mail.Error = true;
                        mail.ErrorOn = mail.ModifiedAt = DateTime.Now;

                        _logger.LogError("Mail not sent");
                    }
                    // Saving after each mail keeps earlier mails' results stored even if a later
                    // mail throws into the catch below.
                    _dbContext.SaveChanges(0);

                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining mails of this pass; they stay unsent and are
                // retried on the next pass.
                _logger.LogError("Service Send mail for " + AppInfos.Instance.Name + " crash\r\n" + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Resolves the sender provider for this mail, then sends to each pending recipient and
        /// records the outcome on that recipient.
        /// </summary>
        private async Task<bool> PrepareMail(Email mail)
        {
            if (mail.Recipients != null && mail.Recipients.Count > 0)
            {
                var sujet = mail.Subject;
                // Returns full attachment paths; the summed size is not used afterward.
                var attachments = GetAttachedFiles(mail.Id, out var size);

                var message = (mail.Body ?? "");

                var apiProvider = _emailSettingsProvider.GetEmailSetting<string>(Context.DataDefs.EmailSettingCode.ApiProvider_Name);
                IEmail_Sender senderProvider;
                if (sendBySMTP)
                {
                    senderProvider = new SMTP_Sender(_emailSettingsProvider, _logger);
                }
                else if (string.IsNullOrEmpty(apiProvider))
                {
                    _logger.LogError("No api provider found or missing. Switching to SMTP");
                    senderProvider = new SMTP_Sender(_emailSettingsProvider, _logger);
                }
                else
                {
                    // Takes the first type in the interface's assembly that implements it and
                    // whose name starts with the configured provider name, ignoring case. For
                    // example, a setting of "abc" would match a type named Abc_Sender.
                    var type = typeof(IEmail_Sender).Assembly.DefinedTypes.FirstOrDefault(t =>
                        t.IsAssignableTo(typeof(IEmail_Sender))
                        && apiProvider != null && t.Name.StartsWith(apiProvider, StringComparison.OrdinalIgnoreCase));

                    if (type == null)
                    {
                        _logger.LogError("No api sender found for " + apiProvider + ". Switching to SMTP");
                        senderProvider = new SMTP_Sender(_emailSettingsProvider, _logger);
                    }
                    else
                    {
                        // Only the first declared public constructor is called, with the settings
                        // provider and logger as arguments. A provider whose first constructor has
                        // another signature throws here, and Execute's catch ends the pass.
                        senderProvider = (IEmail_Sender)type.GetConstructors().First().Invoke([_emailSettingsProvider, _logger]);
                    }
                }

                // A recipient already sent on an earlier run is not sent again.
                bool allSent = true;
                foreach (var recipient in mail.Recipients.Where(r => !r.Sent))
                {
                    try
                    {
                        // A null or empty string from the provider means success; any other text
                        // is treated as the error.
                        var error = await senderProvider.SendEmailAsync(recipient.To, sujet, message, recipient.Cc, recipient.Bcc, attachments, mail.ReplyTo);

                        if (string.IsNullOrEmpty(error))
                        {
                            recipient.Sent = true;
                            recipient.SendDate = DateTime.Now;
                            recipient.Error = false;
                            recipient.ErrorDate = null;
                        }
                        else
                        {
                            recipient.Sent = false;
                            recipient.SendDate = null;
                            recipient.Error = true;
                            recipient.ErrorDate = DateTime.Now;
                            // Leaving this recipient unsent keeps the mail unsent, so this
                            // recipient is tried again on the next pass.
                            allSent = false;
                        }
                    }
                    catch (Exception ex)
                    {// Something went wrong with sending the mail

                        _logger.LogError("Mail not sent for " + AppInfos.Instance.Name + " : " + ex+
                            " | recipient : "+recipient.UserAssociated.Id + "|" + recipient.To + "|" + ex.Message);
                        // An exception skips this mail's remaining recipients and returns before
                        // this recipient is changed or saved; recipients already handled were
                        // saved after their own iteration.
                        return false;
                    }
                    // Saving per recipient stores each delivery at once, so a later failure cannot
                    // cause an already delivered recipient to be sent again.
                    _dbContext.SaveChanges(0);
                }
                
                return allSent;
            }

            // Reached when a mail has no recipients.
            return false;
        }

        /// <summary>
        /// Builds each path as the UploadDir setting directly followed by the email id, a slash and
        /// the file name. For example, "up/" with id 42 and file a.pdf gives "up/42/a.pdf". It also
        /// sums the attachment sizes into size.
        /// </summary>
        private List<string> GetAttachedFiles(long emailId, out int size)
        {
            size = 0;
            var files = new List<string>();


            // First throws if no email has this id, which ends the pass through Execute's catch.
            var emailAttachments = _dbContext.Emails.Include(t => t.Attachments).Include(t => t.Recipients).First(t => t.Id == emailId)
                .Attachments;
            if (emailAttachments == null)
            {
                emailAttachments = new List<EmailAttachment>();
            }

            var uploadDir = _emailSettingsProvider.GetEmailSetting<string>("UploadDir");
            uploadDir += emailId;
            foreach (var attachment in emailAttachments)
            {
                files.Add(uploadDir + "/" + attachment.File);
                size += attachment.Size;
            }

            return files;
        }

    }
}
