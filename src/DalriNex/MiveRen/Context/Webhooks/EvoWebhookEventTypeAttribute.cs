namespace DalriNex.MiveRen.Context.Webhooks;

/// <summary>
/// Marks a manager's static event as a webhook event type, with the DTO posted as its payload.
/// </summary>
[AttributeUsage(AttributeTargets.Event)]
public class EvoWebhookEventTypeAttribute : Attribute
{
    public string WebhookType { get; }
    public Type DtoType { get; }

    public EvoWebhookEventTypeAttribute(string webhookType, Type dtoType)
    {
        WebhookType = webhookType;
        DtoType = dtoType;
    }

    public override string ToString() => WebhookType;
}
