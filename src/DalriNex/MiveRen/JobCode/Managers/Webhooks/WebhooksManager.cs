/*
 * Creates, reads, lists and soft-deletes webhook records through the EF Core context, and raises
 * static events after each creation and deletion. Creation validates input first and throws a
 * JobException on any error; deletion flags the row rather than removing it. Both write methods
 * can skip SaveChangesAsync through saveDb so a caller can batch several changes, but the events
 * fire either way. Listing hides deleted rows and applies optional search, sorting and paging.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.JobCode.Dependancies.ModelValidator;
using static DalriNex.MiveRen.JobCode.Dependancies.QueryableEx;
using DalriNex.MiveRen.JobCode.Models.Webhooks;
using DalriNex.MiveRen.JobCode.Models.MetaData;

namespace DalriNex.MiveRen.JobCode.Managers.Webhooks;

/// <summary>
/// Manager for webhook CRUD.
/// </summary>
public class WebhooksManager
{
    protected EvoDbContext _dbContext;
    protected ModelValidator _modelValidator;

    public WebhooksManager(EvoDbContext dbContext, ModelValidator modelValidator)
    {
        _dbContext = dbContext;
        _modelValidator = modelValidator;
    }

    public virtual async Task<ListItem> CreateWebhookAsync(Create data, long currentUserId, bool saveDb = true)
    {
        var errors = _modelValidator.Validate(data);
        if (errors.Any())
            throw new JobException(errors, JobException.TypeError.UNKNOWN);

        // A null Name or Type is stored as an empty string, while CallbackUrl is copied unchanged.
        var webhook = new Context.Webhooks.Instance
        {
            Name = data.Name ?? "",
            Type = data.Type ?? "",
            CallbackUrl = data.CallbackUrl
        };
        webhook.MarkCreated(currentUserId);

        _dbContext.Webhooks.Add(webhook);
        if(saveDb)
            await _dbContext.SaveChangesAsync();

        // The event fires even when saveDb is false. TrackedInstance is true because the entity
        // was just added to this context.
        InvokeWebhookCreated(this, new WebhookEventArg { Instance = webhook, TrackedInstance = true, Id = webhook.Id, Op = WebhookEventArg.Operation.CREATION });
        return new ListItem(webhook);
    }

    public virtual async Task<Context.Webhooks.Instance> FetchWebhookAsync(Guid id)
    {
        // No Deleted filter is applied here, so a soft-deleted webhook is still returned.
        return await _dbContext.Webhooks
            .Where(w => w.Id == id)
            .FirstOrDefaultAsync() ?? throw new JobException($"Webhook {id} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
    }

    public virtual async Task<List<ListItem>> FetchListAsync(long currentUserId, Pagination pagination, string? orderby = null, string? order = null, SearchQuery? search = null)
    {
        // Each OrderByIf applies only when orderby matches case-insensitively. For example, "Name"
        // sorts by name ascending unless order says otherwise, while "createdat" defaults to
        // descending. An unrecognised orderby leaves the rows unsorted before paging.
        return await _dbContext.Webhooks
            .Where(w => !w.Deleted)
            .Search(search, a => EF.Functions.Like(a.Name.ToLower(), $"%{search!.Content.ToLower()}%"))
            .OrderByIf(orderby != null && orderby.ToLower().Equals("name"), a => a.Name, order ?? "asc")
            .OrderByIf(orderby != null && orderby.ToLower().Equals("type"), a => a.Type, order ?? "asc")
            .OrderByIf(orderby != null && orderby.ToLower().Equals("createdat"), a => a.CreatedAt, order ?? "desc")
            .Paged(ref pagination)
            .Select(w => new ListItem(w))
            .ToListAsync();
    }

    public virtual async Task<List<Context.Webhooks.Instance>> FetchAllInstancesAsync()
    {
        return await _dbContext.Webhooks
            .Where(w => !w.Deleted)
            .ToListAsync();
    }

    public virtual async Task<List<Context.Webhooks.Instance>> FetchAllInstancesByTypeAsync(string type)
    {
        return await _dbContext.Webhooks
            .Where(w => !w.Deleted && w.Type == type)
            .ToListAsync();
    }

    public virtual async Task DeleteWebhookAsync(Guid id, long currentUserId, bool saveDb = true)
    {
        // Only non-deleted rows match, so deleting the same id twice throws not found.
        var webhook = await _dbContext.Webhooks
            .Where(w => w.Id == id && !w.Deleted)
            .FirstOrDefaultAsync() ?? throw new JobException($"Webhook {id} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);

        webhook.MarkDeleted(currentUserId);
        if(saveDb)
            await _dbContext.SaveChangesAsync();

        // Deletion is announced through the modified event, with Op set to DELETION so subscribers
        // can tell it apart.
        InvokeWebhookModified(this, new WebhookEventArg { Instance = webhook, TrackedInstance = true, Id = webhook.Id, Op = WebhookEventArg.Operation.DELETION });
    }

    #region events

    /// <summary>
    /// Both events are static, so subscribers receive events from every WebhooksManager instance.
    /// </summary>
    public static event EventHandler<WebhookEventArg> WebhookCreatedHandler = null!;
    public static event EventHandler<WebhookEventArg> WebhookModifiedHandler = null!;

    public class WebhookEventArg : EventArgs
    {
        public Context.Webhooks.Instance Instance { get; set; } = null!;
        public bool TrackedInstance { get; set; }
        public Guid? Id { get; set; }
        public Operation Op { get; set; }
        public enum Operation
        {
            CREATION,
            MUTATION,
            DELETION
        }
    }

    public static void InvokeWebhookCreated(object sender, WebhookEventArg args)
    {
        // The null-conditional call makes this a no-op when nothing is subscribed.
        WebhookCreatedHandler?.Invoke(sender, args);
    }

    public static void InvokeWebhookModified(object sender, WebhookEventArg args)
    {
        WebhookModifiedHandler?.Invoke(sender, args);
    }

    #endregion

}
