/*
 * Builds account notification emails and records them for sending. Each notification gathers
 * template parameters, including the logo and app URLs from EmailSettingsProvider, and sometimes
 * stores a fresh password-reset token on the user first. It then calls SendTemplatedEmail, which
 * renders a Markdown template and loads the recipient users. That method saves an Email with Sent
 * and Error set to false and one recipient per user, and only then raises the static
 * EmailRegisterHandler event with the saved entity. This class does not transmit mail itself; it
 * stores the row and signals listeners.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Communication.Email;
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.JobCode.Managers.Users;
using DalriNex.MiveRen.Dependancies;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.Context.DataDefs;
using System.Web;

namespace DalriNex.MiveRen.JobCode.Managers.Communication.Emails
{
	using User = DalriNex.MiveRen.Context.Users.User;
	public class EmailsManager
	{
		protected EvoDbContext _dbContext;
		protected IConfiguration _configuration;
		protected ITemplateManager _evoTemplatesManager;
        protected EmailSettingsProvider _emailSettingsProvider;
		/// <summary>
		/// SendTemplatedEmail fills Id after SaveChanges, so it holds the generated key. It also
		/// passes the same Email object the context tracks, with TrackedInstance set to true.
		/// </summary>
		public class EmailSendEventArg : EventArgs
		{
			public long Id { get; set; }
            public Email Instance { get; set; }
			public bool TrackedInstance { get; set; }
        }
		/// <summary>
		/// The event is static, so every subscriber receives emails from every EmailsManager
		/// instance. Handlers run synchronously inside SendTemplatedEmail, after the save. An
		/// exception thrown by a handler reaches the caller even though the email row is already
		/// committed.
		/// </summary>
		public static event EventHandler<EmailSendEventArg> EmailRegisterHandler;
		public static void InvokeEmailRegister(Object sender, EmailSendEventArg args)
        {
            EmailRegisterHandler?.Invoke(sender, args);
        }
		public EmailsManager(EmailSettingsProvider emailSettingsProvider, EvoDbContext dbContext, ITemplateManager evoTemplatesManager, IConfiguration configuration)
        {
            _dbContext = dbContext;
            _evoTemplatesManager = evoTemplatesManager;
            _configuration = configuration;
            _emailSettingsProvider = emailSettingsProvider;
        }

        /// <summary>
        /// A null user returns false and nothing is saved or sent. The Login parameter shows the
        /// identifier and the email joined by " / ". Passing noLink skips both the token and the
        /// Link parameter.
        /// </summary>
        public virtual async Task<bool> NotifyUserAccountCreated(User user, long currentUserId, bool noLink = false) {
            if(user != null) {
                string userLanguage = !string.IsNullOrWhiteSpace(user.PreferedLanguageNotifications) ? user.PreferedLanguageNotifications : "en";
                bool useEmailAsIdentifier = _configuration.GetSection("MiveRen").GetSection("Auth").GetValue<bool>("UseEmailAsIdentifier");

                Dictionary<string, dynamic> emailParams = new Dictionary<string, dynamic>()
                {
                    { "Username", user.GetFullName(false, " ") },
                    { "AppName", AppInfos.Instance.Name },
                    { "Login", user.Identifier + " / " + user.Email },
                    { "LogoURL", _emailSettingsProvider.GetEmailSetting<String>(EmailSettingCode.LogoUrl) }
                };

                // The link is AppUrl followed by the ResetPasswordLink pattern, with {token}
                // replaced by the URL-encoded token. For example, the pattern "/reset/{token}"
                // with token "ab+c/=" becomes "/reset/ab%2bc%2f%3d", because Base64 characters
                // must be escaped.
                if (!noLink)
                {
                    // Generate a token
                    string token = new CheckToken(15).ToBase64();

                    string appUrl = _emailSettingsProvider.GetEmailSetting<String>(EmailSettingCode.AppUrl);
                    string resetPasswordLink = _emailSettingsProvider.GetEmailSetting<String>(EmailSettingCode.ResetPasswordLink);

                    string resetLink = appUrl + resetPasswordLink.Replace("{token}", HttpUtility.UrlEncode(token));

                    user.PasswordRequestToken = token;
                    user.PasswordRequestedAt = DateTime.UtcNow;
                    // The token is committed before the email is built. If rendering or saving the
                    // email throws afterwards, the user still holds the new token and request
                    // time.
                    _dbContext.SaveChanges(currentUserId);

                    emailParams.Add("Link", resetLink);
                }

                return await SendTemplatedEmail(
                   AppInfos.Instance.Name + " - Compte créé",
                   "AccountCreated",
                   "en", // Must be English as it will be send to newly created users
                   emailParams,
                   new [] {user.Id}, currentUserId, false
                );
            }
            return false;
        }

        public virtual async Task<bool> NotifyUserChangeFromAdmin(User user, long currentUserId) {
            if(user != null) {
                string userLanguage = !string.IsNullOrWhiteSpace(user.PreferedLanguageNotifications) ? user.PreferedLanguageNotifications : "en";

                return await SendTemplatedEmail(
                   AppInfos.Instance.Name + " - Compte modifié",
                   "AccountModified",
                   userLanguage,
                   new Dictionary<string, dynamic>() {
                        { "Username", user.GetFullName(false, " ") },
                        { "AppName", AppInfos.Instance.Name },
                        { "LogoURL", _emailSettingsProvider.GetEmailSetting<String>(EmailSettingCode.LogoUrl) }
                    },
                    new [] {user.Id}, currentUserId, false
                );
            }
            return false;
        }

        /// <summary>
        /// The token is saved before the AppUrl, ResetPasswordLink and LogoUrl settings are read. A
        /// missing setting therefore throws a JobException after the token is already stored. The
        /// email is flagged technical and uses the user's preferred language, falling back to "en".
        /// The method returns false only for a null user.
        /// </summary>
        public virtual async Task<bool> RegisterResetPasswordEmail(User user, long currentUserId) {
            bool result = false;

            if(user != null) {
                string userLanguage = !string.IsNullOrWhiteSpace(user.PreferedLanguageNotifications) ? user.PreferedLanguageNotifications : "en";

                // Generate a token
                string token = new CheckToken(15).ToBase64();

                user.PasswordRequestToken = token;
                user.PasswordRequestedAt = DateTime.UtcNow;
                _dbContext.SaveChanges(currentUserId);

                string appUrl = _emailSettingsProvider.GetEmailSetting<String>(EmailSettingCode.AppUrl);
                string resetPasswordLink = appUrl + _emailSettingsProvider.GetEmailSetting<String>(EmailSettingCode.ResetPasswordLink);

                string resetLink = resetPasswordLink.Replace("{token}", HttpUtility.UrlEncode(token));

                result = await SendTemplatedEmail(
                   AppInfos.Instance.Name + " - Réinitialiser votre mot de passe",
                   "ResetPassword",
                   userLanguage,
                   new Dictionary<string, dynamic>()
                   {
                       { "AppURL", appUrl },
                       { "LogoURL", _emailSettingsProvider.GetEmailSetting<String>(EmailSettingCode.LogoUrl) },
                       { "ResetLink", resetLink },
                       { "Username", user.GetFullName(false, " ") }
                   },
                   new [] { user.Id }, currentUserId, true
                );
            }
            return result;
        }

        public virtual async Task<bool> SendTemplatedEmail(string subject, string templateName, string language,
            Dictionary<string, dynamic> parameters,
            IEnumerable<long> recipientsUserIds, long currentUserId, bool isTechnical = false)
        {
            // Rendering happens before any database work, so a template failure leaves nothing
            // saved.
            string renderedContent = await _evoTemplatesManager.RenderToStringAsync(templateName, language, ITemplateManager.TemplateType.MARKDOWN, parameters);
            
            // Ids that match no user are dropped without error. An empty match still produces and
            // saves an Email with no recipients. The method always returns true, and failures
            // surface as exceptions.
            List<User> users = _dbContext.Users.Where(u => recipientsUserIds.Contains(u.Id)).ToList();

            Email email = GenerateEmailObject(subject, renderedContent, users, isTechnical);

            _dbContext.Emails.Add(email);
            _dbContext.SaveChanges(currentUserId);

            InvokeEmailRegister(this, new EmailSendEventArg
            {
                Id = email.Id,
                Instance = email,
				TrackedInstance = true
			});

            return true;
        }
        /// <summary>
        /// Each recipient copies the user's current Email address into To and keeps a link to the
        /// user. Sent and Error start false so the email counts as pending.
        /// </summary>
        protected static Email GenerateEmailObject(string subject, string content, List<User> recipientUsers, bool isTechnical = false) {
            Email email = new Email {
                IsTechnical = isTechnical,
                Subject = subject,
                Attachments = null //No attachments for now
            };
            email.Recipients = recipientUsers.Select(user => new EmailRecipient { UserAssociated = user, To = user.Email}).ToList();
            email.Body = content;
            email.Sent = false;
            email.Error = false;
            return email;
        }
	}
}
