/*
 * Lists the built-in grants as static Def properties, each a READ or WRITE code for one area:
 * users, roles, grants, global parameters, e-mails, personal tokens and webhooks. Role.SuperAdmin
 * collects them by reflection over the public static properties of type Def, so a grant added here
 * that way joins that role with no other change.
 */
namespace DalriNex.MiveRen.Context.DataDefs;

/// <summary>
/// The built-in grants: every public static Def property is seeded by BaseRolesGrantsUsers.
/// </summary>
public class Grant
{
    /// <summary>
    /// Def keeps default reference equality, so match grants by Code, not by instance.
    /// </summary>
    public class Def
    {
        public string Code { get; }

        public Def(string code)
        {
            Code = code;
        }
    }

    public static Def UserRead { get; } = new Def("USER_READ");
    public static Def UserWrite { get; } = new Def("USER_WRITE");
    public static Def RoleRead { get; } = new Def("ROLE_READ");
    public static Def RoleWrite { get; } = new Def("ROLE_WRITE");
    public static Def GrantRead { get; } = new Def("GRANT_READ");
    public static Def GrantWrite { get; } = new Def("GRANT_WRITE");
    public static Def GlobalParameterRead { get; } = new Def("GLOBAL_PARAMETER_READ");
    public static Def GlobalParameterWrite { get; } = new Def("GLOBAL_PARAMETER_WRITE");
    public static Def EmailRead { get; } = new Def("EMAIL_READ");
    public static Def EmailWrite { get; } = new Def("EMAIL_WRITE");
    public static Def PersonalTokenRead { get; } = new Def("PERSONAL_TOKEN_READ");
    public static Def PersonalTokenWrite { get; } = new Def("PERSONAL_TOKEN_WRITE");
    public static Def WebhookRead { get; } = new Def("WEBHOOK_READ");
    public static Def WebhookWrite { get; } = new Def("WEBHOOK_WRITE");
}
