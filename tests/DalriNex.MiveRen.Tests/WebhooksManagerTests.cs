/*
 * Runs a webhook manager through its whole life on a test host: it creates three webhooks and
 * rejects one whose callback is not a URL, then reads them back by id, by type and as paged,
 * sorted and searched lists, and finally deletes one. A new manager is taken from host.Fresh
 * between phases, so later checks run on a different instance than the one that did the writes.
 */
using DalriNex.MiveRen.JobCode;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Managers.Webhooks;
using DalriNex.MiveRen.JobCode.Models.MetaData;
using DalriNex.MiveRen.JobCode.Models.Webhooks;

namespace DalriNex.MiveRen.Tests;

public class WebhooksManagerTests
{
    [Fact]
    public async Task Create_fetch_list_and_delete_webhooks()
    {
        using var host = new TestHost();
        var webhooks = host.Fresh<WebhooksManager>();
        var alpha = await webhooks.CreateWebhookAsync(new Create { Name = "alpha", Type = "RoleCreate", CallbackUrl = "http://127.0.0.1:9/a" }, 1);
        await webhooks.CreateWebhookAsync(new Create { Name = "beta", Type = "UserModified", CallbackUrl = "http://127.0.0.1:9/b" }, 1);
        await webhooks.CreateWebhookAsync(new Create { Name = "gamma", Type = "RoleCreate", CallbackUrl = "http://127.0.0.1:9/c" }, 1);
        // A callback that is not a URL fails with the UNKNOWN error type.
        Assert.Equal(JobException.TypeError.UNKNOWN, (await Assert.ThrowsAsync<JobException>(() => webhooks.CreateWebhookAsync(new Create { Type = "RoleCreate", CallbackUrl = "not a url" }, 1))).Type);

        webhooks = host.Fresh<WebhooksManager>();
        Assert.Equal("http://127.0.0.1:9/a", (await webhooks.FetchWebhookAsync(alpha.Id)).CallbackUrl);
        Assert.Equal(["alpha", "gamma"], (await webhooks.FetchAllInstancesByTypeAsync("RoleCreate")).Select(w => w.Name).Order());

        var pagination = new Pagination(1, 2);
        Assert.Equal(["gamma", "beta"], (await webhooks.FetchListAsync(1, pagination, "name", "desc")).Select(w => w.Name));
        // With three webhooks and two per page, the list call writes Total 3 and PageCount 2 back
        // into the pagination object it was given.
        Assert.Equal((3, 2), (pagination.Total, pagination.PageCount));
        // "MM" matches only "gamma", so the search ignores case.
        Assert.Equal(["gamma"], (await webhooks.FetchListAsync(1, new Pagination(), "type", "asc", new QueryableEx.SearchQuery { Content = "MM" })).Select(w => w.Name));

        await webhooks.DeleteWebhookAsync(alpha.Id, 1);
        webhooks = host.Fresh<WebhooksManager>();
        Assert.Equal(["beta", "gamma"], (await webhooks.FetchAllInstancesAsync()).Select(w => w.Name).Order());
        // The deleted webhook is left out of the full list above but can still be fetched by id
        // with Deleted set, and deleting it again reports RESSOURCE_NOT_FOUND.
        Assert.True((await webhooks.FetchWebhookAsync(alpha.Id)).Deleted);
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, (await Assert.ThrowsAsync<JobException>(() => webhooks.DeleteWebhookAsync(alpha.Id, 1))).Type);
    }
}
