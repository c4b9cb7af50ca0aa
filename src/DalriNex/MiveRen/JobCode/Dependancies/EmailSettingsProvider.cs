/*
 * Copies email settings from a configuration section into the EmailSettings table and reads them
 * back as typed values. Init walks the configuration tree and adds each leaf whose key is not yet
 * stored. Only the outermost call saves, so one SaveChanges commits the whole pass.
 * GetEmailSetting prefers the stored row and otherwise falls back to the DefaultEmailSettings
 * configuration section, converting stored strings with the invariant culture.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Communication.Email;
using DalriNex.MiveRen.Context.DataDefs;
using DalriNex.MiveRen.Context.Webhooks;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Models.Users.User;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Authentication;
using Microsoft.Extensions.Logging;

namespace DalriNex.MiveRen.JobCode.Dependancies
{
    public class EmailSettingsProvider
    {
        protected IConfiguration _configuration;
        private EvoDbContext _dbContext;
        private ILogger<EmailSettingsProvider> _logger;
        public EmailSettingsProvider(EvoDbContext dbContext, IConfiguration configuration, ILogger<EmailSettingsProvider> logger)
        {
            _configuration = configuration;
            _dbContext = dbContext;
            _logger = logger;
        }

        public void Init(IConfigurationSection emailSettings, string section = "", bool SaveChanges = true)
        {
            if(SaveChanges) { _logger.LogInformation("EmailSettings initialyzed at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); }

            foreach (var configSetting in emailSettings.GetChildren())
            {
                if (configSetting.GetChildren().Count() > 0) {
                    // Nested sections recurse with saving turned off. The prefix is only the
                    // immediate parent key, so Smtp:Host becomes Smtp_Host but A:B:C becomes B_C.
                    Init(configSetting, configSetting.Key, false);
                }
                string settingKey = ( !string.IsNullOrWhiteSpace(section) ? section + "_" : "" ) + configSetting.Key;
                // Keys match case-insensitively, and section nodes with a null Value are skipped.
                // The lookup queries the database, so a row Added earlier in the same unsaved pass
                // is not found by it.
                if(_dbContext.EmailSettings.FirstOrDefault(es => es.Setting.ToLower().Equals(settingKey.ToLower())) == null && configSetting.Value != null) {
                    _logger.LogInformation("EmailSettings adding " + settingKey + " into database");

                    _dbContext.EmailSettings.Add(new EmailSettings {
                        Setting = settingKey,
                        Value = configSetting.Value
                    });
                }
            }

            if(SaveChanges) {
                _dbContext.SaveChanges(1); // Admin assumed = 1
                _logger.LogInformation("EmailSettings ended at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }

        public virtual T GetEmailSetting<T>(EmailSettingCode.Def setting)
        {
            return GetEmailSetting<T>(setting.Code);
        }

        public virtual T GetEmailSetting<T>(string setting)
        {
            string emailSetting = _dbContext?.EmailSettings?.AsNoTracking().FirstOrDefault(es => es.Setting.ToLower().Equals(setting.ToLower()))?.Value;

            if (emailSetting == null)
            {
                // The fallback looks up the setting name as given. GetValue returns default(T) for
                // a missing key, so the null check only throws for a reference or nullable T; for
                // int, a missing default yields 0.
                T? parameter = _configuration.GetSection("DefaultEmailSettings").GetValue<T>(setting);
                if (parameter == null)
                {
                    throw new JobException($"EmailSetting {setting} not found.", JobException.TypeError.CONFIG_ERROR);
                }
                return parameter;
            }
            else
            {
                // The invariant culture makes "1.5" parse as 1.5 whatever the server culture is. A
                // string that cannot be converted throws from Convert.
                return (T)Convert.ChangeType(emailSetting, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }
}
