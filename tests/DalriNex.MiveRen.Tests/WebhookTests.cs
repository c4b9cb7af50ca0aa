/*
 * Tests WebhooksSender end to end: webhooks are registered through WebhooksManager, a manager
 * method fires an event, and a local HTTP listener collects what is posted. One host is started
 * lazily and shared by all the tests, and it is not handed out until the sender has subscribed to
 * the managers' static events. Each test opens its own Listener on a free port and sorts bodies by
 * URL path, so Next can wait for a post to one webhook, and a check for an empty bag shows that a
 * webhook received nothing else.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text.Json;
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Technical;
using DalriNex.MiveRen.JobCode.Managers.Technical;
using DalriNex.MiveRen.JobCode.Managers.User;
using DalriNex.MiveRen.JobCode.Managers.Webhooks;
using GlobalParameterModels = DalriNex.MiveRen.JobCode.Models.Technical.GlobalParameter;
using RoleCreate = DalriNex.MiveRen.JobCode.Models.Users.Role.Create;
using UserCreate = DalriNex.MiveRen.JobCode.Models.Users.User.Create;
using WebhookCreate = DalriNex.MiveRen.JobCode.Models.Webhooks.Create;

namespace DalriNex.MiveRen.Tests;

/// <summary>
/// WebhooksSender, in one started host kept for the whole run: its handlers stay on the managers'
/// static events.
/// </summary>
public class WebhookTests
{
    /// <summary>
    /// The host is shared because the handlers sit on static events; returning only after
    /// RolesManager's private RoleCreatedHandler is set ensures that events fired by a test reach
    /// the sender.
    /// </summary>
    private static readonly Lazy<TestHost> _started = new(() =>
    {
        var host = new TestHost();
        host.Host.StartAsync().GetAwaiter().GetResult();
        var field = typeof(RolesManager).GetField("RoleCreatedHandler", BindingFlags.NonPublic | BindingFlags.Static)!;
        TestHost.WaitUntil(() => field.GetValue(null) != null).GetAwaiter().GetResult();
        return host;
    });

    /// <summary>
    /// Collects the JSON bodies posted to http://127.0.0.1:PORT/{name}.
    /// </summary>
    private sealed class Listener : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// One blocking bag per path name, so a test can wait for the posts to one webhook.
        /// </summary>
        public ConcurrentDictionary<string, BlockingCollection<JsonElement>> Received { get; } = new();
        public string Url { get; }

        public Listener()
        {
            Url = $"http://127.0.0.1:{TestHost.FreeLoopbackPort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Clone makes the element independent of its JsonDocument, so it can be kept
                    // after the request ends.
                    var body = JsonDocument.Parse(context.Request.InputStream).RootElement.Clone();
                    // The path without slashes names the bag, so ".../role" goes to "role".
                    Bag(context.Request.Url!.AbsolutePath.Trim('/')).Add(body);
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// GetOrAdd lets Next wait on a bag before anything has arrived.
        /// </summary>
        public BlockingCollection<JsonElement> Bag(string name) => Received.GetOrAdd(name, _ => new BlockingCollection<JsonElement>());

        public JsonElement Next(string name)
        {
            // Waits up to ten seconds and fails with the path name if nothing comes.
            Assert.True(Bag(name).TryTake(out var body, TimeSpan.FromSeconds(10)), $"nothing posted to {name}");
            return body;
        }

        public void Dispose() => _listener.Close();
    }

    private static async Task Register(string type, string url)
    {
        // Name and Type are both set to the event type, and the caller is the superadmin (id 1).
        await _started.Value.Fresh<WebhooksManager>().CreateWebhookAsync(new WebhookCreate { Name = type, Type = type, CallbackUrl = url }, 1);
    }

    [Fact]
    public async Task CreateRole_posts_RoleCreate_and_saves_LastCall()
    {
        using var listener = new Listener();
        await Register("RoleCreate", listener.Url + "role");

        _started.Value.Fresh<RolesManager>().CreateRole(new RoleCreate { Code = "HOOKED", Label = "Hooked", Level = 5 }, 1);

        var body = listener.Next("role");
        Assert.Equal("HOOKED", body.GetProperty("Code").GetString());
        Assert.Equal("HOOKED", body.GetProperty("Role").GetProperty("Code").GetString());
        // Op is posted as the enum's integer value.
        Assert.Equal((int)RolesManager.RoleEventArg.Operation.CREATION, body.GetProperty("Op").GetInt32());

        // LastCall is saved after the post, so the test polls for it.
        DateTime? LastCall() => _started.Value.Fresh<EvoDbContext>().Webhooks.Single(w => w.CallbackUrl == listener.Url + "role").LastCall;
        await TestHost.WaitUntil(() => LastCall() != null);
        Assert.NotNull(LastCall());
    }

    [Fact]
    public async Task User_and_parameter_changes_post_their_types_only()
    {
        using var listener = new Listener();
        await Register("UserModified", listener.Url + "user");
        await Register("GlobalParameterChange", listener.Url + "parameter");
        // RoleGrantsChange is registered only to show that it receives nothing.
        await Register("RoleGrantsChange", listener.Url + "other");

        var user = _started.Value.Fresh<UsersManager>().CreateUser(new UserCreate
        {
            Identifier = "hooked", Email = "hooked@example.com", FirstName = "Hoo", LastName = "Ked", CanLogIn = true
        }, 1);
        // The first post to "user" is expected to be the deletion, and the empty check at the end
        // shows it is the only one, so the creation posted nothing there.
        _started.Value.Fresh<UsersManager>().DeleteUser(user.Id, 1);

        var body = listener.Next("user");
        Assert.Equal(user.Id, body.GetProperty("Id").GetInt64());
        Assert.Equal(("hooked", user.Id), (body.GetProperty("User").GetProperty("Identifier").GetString(), body.GetProperty("User").GetProperty("Id").GetInt64()));
        Assert.Equal((int)UsersManager.UserEventArg.Operation.DELETION, body.GetProperty("Op").GetInt32());

        var parameters = _started.Value.Fresh<GlobalParameterManager>();
        parameters.CreateGlobalParameter(new GlobalParameterModels.Create { Code = "HOOK_LIMIT", Value = "10", Type = GlobalParameter.ValueType.NUMBER, MinLevel = 3 }, 1);
        // Only the update is expected on "parameter", and it carries the new value "20".
        parameters.UpdateGlobalParameter("HOOK_LIMIT", new GlobalParameterModels.Update { Code = "HOOK_LIMIT", Value = "20", Type = GlobalParameter.ValueType.NUMBER, MinLevel = 3 }, 1);

        body = listener.Next("parameter");
        Assert.Equal("HOOK_LIMIT", body.GetProperty("Code").GetString());
        Assert.Equal("20", body.GetProperty("Instance").GetProperty("Value").GetString());
        Assert.Equal((int)GlobalParameterManager.GlobalParameterEventArg.Operation.MUTATION, body.GetProperty("Op").GetInt32());

        // Gives any extra posts time to arrive before the bags are checked for emptiness.
        await Task.Delay(500);
        Assert.Empty(listener.Bag("other"));
        Assert.Empty(listener.Bag("user"));
        Assert.Empty(listener.Bag("parameter"));
    }
}
