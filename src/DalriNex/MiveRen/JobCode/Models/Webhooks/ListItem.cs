/*
 * Flat view of a stored webhook instance. The constructor that takes an instance copies its id,
 * name, callback URL and type. The empty constructor leaves the strings empty rather than null.
 */
using DalriNex.MiveRen.Context.Webhooks;

namespace DalriNex.MiveRen.JobCode.Models.Webhooks
{
    public class ListItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string CallbackUrl { get; set; } = "";
        public string Type { get; set; } = "";

        public ListItem() { }

        public ListItem(Instance webhook) {
            Id = webhook.Id;
            Name = webhook.Name;
            CallbackUrl = webhook.CallbackUrl;
            Type = webhook.Type;
        }
    }
}
