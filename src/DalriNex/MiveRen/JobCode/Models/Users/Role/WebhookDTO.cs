/*
 * Copies a role event into one object, with the role as a ListItem summary, plus its code and
 * operation.
 */
using DalriNex.MiveRen.JobCode.Managers.User;

namespace DalriNex.MiveRen.JobCode.Models.Users.Role;

public class WebhookDTO
{
    public ListItem? Role { get; set; }
    public string? Code { get; set; }
    public RolesManager.RoleEventArg.Operation Op { get; set; }

    public WebhookDTO(RolesManager.RoleEventArg args)
    {
        // A null instance leaves Role null.
        Role = args.Instance == null ? null : new ListItem(args.Instance);
        Code = args.Code;
        Op = args.Op;
    }
}
