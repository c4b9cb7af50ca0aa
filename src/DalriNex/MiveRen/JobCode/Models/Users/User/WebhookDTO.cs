/*
 * Copies a user event into one object, with a ListItem summary of the user, its id and the
 * operation.
 */
using DalriNex.MiveRen.JobCode.Managers.User;

namespace DalriNex.MiveRen.JobCode.Models.Users.User;

public class WebhookDTO
{
    public ListItem? User { get; set; }
    public long? Id { get; set; }
    public UsersManager.UserEventArg.Operation Op { get; set; }

    public WebhookDTO(UsersManager.UserEventArg args)
    {
        // A null instance leaves User null.
        User = args.Instance == null ? null : new ListItem(args.Instance);
        Id = args.Id;
        Op = args.Op;
    }
}
