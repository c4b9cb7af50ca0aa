/*
 * Gives each e-mail setting one shared Def instance, created with the class, so callers name a
 * property instead of retyping its code string.
 */
namespace DalriNex.MiveRen.Context.DataDefs;

/// <summary>
/// The codes of the e-mail settings, as stored in EmailSettings and in the DefaultEmailSettings
/// section of the configuration.
/// </summary>
public class EmailSettingCode
{
    /// <summary>
    /// Def only wraps the code and does not override equality, so two Defs with the same code are
    /// different objects; compare their Code values.
    /// </summary>
    public class Def
    {
        public string Code { get; }

        public Def(string code)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Each string is the key that stored settings are found by, so changing one no longer matches
    /// settings saved under the old text.
    /// </summary>
    public static Def SenderFrom { get; } = new Def("SenderFrom");
    public static Def SenderName { get; } = new Def("SenderName");
    public static Def SMTP_server { get; } = new Def("SMTP_server");
    public static Def SMTP_port { get; } = new Def("SMTP_port");
    public static Def SMTP_user { get; } = new Def("SMTP_user");
    public static Def SMTP_mdp { get; } = new Def("SMTP_mdp");
    public static Def ApiProvider_Name { get; } = new Def("ApiProvider_Name");
    public static Def ApiProvider_API_Key { get; } = new Def("ApiProvider_API_Key");
    public static Def LogoUrl { get; } = new Def("LogoUrl");
    public static Def AppUrl { get; } = new Def("AppUrl");
    public static Def ResetPasswordLink { get; } = new Def("ResetPasswordLink");
}
