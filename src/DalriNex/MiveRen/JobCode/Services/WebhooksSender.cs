/*
 * Scans every loaded assembly once at startup for types whose names end in Manager and collects
 * their events that carry EvoWebhookEventTypeAttribute. It subscribes a handler built for each
 * event's argument type. When an event fires, the handler builds the attribute's DTO from the
 * event arguments and posts it as JSON to every stored webhook instance of the attribute's webhook
 * type. It then stamps each instance's last call time and saves. After registration ExecuteAsync
 * completes, while the subscriptions stay attached.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Webhooks;
using DalriNex.MiveRen.JobCode.Managers.Webhooks;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalriNex.MiveRen.JobCode.Services
{
    public class WebhooksSender : BackgroundService
    {
        protected readonly IServiceProvider _serviceProvider;
        protected readonly IHttpClientFactory _httpClientFactory;
        protected readonly ILogger<WebhooksSender> _logger;

        public WebhooksSender(ILogger<WebhooksSender> logger, IServiceProvider serviceProvider, IHttpClientFactory httpClientFactory)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _httpClientFactory = httpClientFactory;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // GetEvents returns only public events. When an event carries several matching
            // attributes, the first one is used.
            var events =
                // Get all events
                AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes().Where(t => t.Name.EndsWith("Manager"))
                .SelectMany(t => t.GetEvents()))
                // With the EvoWebhookEventTypeAttribute
                .Select(ev => new { ev, attrs = ev.GetCustomAttributes<EvoWebhookEventTypeAttribute>(true).ToArray() })
                // Which have one
                .Where(obj => obj.attrs.Length > 0)
                // Map the event to its attribute
                .ToDictionary(obj => obj.ev, obj => obj.attrs[0]);

            foreach (var ev in events)
            {
                _logger.LogInformation("Add webhook monitor for type {webhook}", ev.Value);
                var eventInfo = ev.Key;
                var type = ev.Value.WebhookType;
                var dtoType = ev.Value.DtoType;
                var handler = CreateEventHandler(eventInfo.EventHandlerType!, type, dtoType);
                // With a null target only static events can be subscribed; an instance event would
                // throw here.
                eventInfo.AddEventHandler(null, handler); // null for static events
            }

            await Task.CompletedTask;
        }

        // Create a correctly typed delegate for a specific event
        private Delegate CreateEventHandler(Type eventHandlerType, string webhookType, Type dtoType)
        {
            // The second parameter of the delegate's Invoke is the event-args type of a (sender,
            // args) handler. CreateTypedHandler is then closed over that type.
            var eventArgsType = eventHandlerType.GetMethod("Invoke")!.GetParameters()[1].ParameterType;
            var method = this.GetType()
                .GetMethod(nameof(CreateTypedHandler), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(eventArgsType);

            // AddEventHandler accepts this EventHandler<T> only if the event is declared with that
            // same delegate type.
            return (Delegate)method.Invoke(this, [webhookType, dtoType])!;
        }

        // Create typed handler that can be assigned to the event
        private EventHandler<TEventArgs> CreateTypedHandler<TEventArgs>(string webhookType, Type dtoType)
            where TEventArgs : EventArgs
        {
            return async (sender, args) =>
            {
                // The handler is async void: an exception let out here would end the host
                // process, so it is logged instead.
                try
                {
                    // Each firing gets its own scope, so the manager and database context are
                    // fresh for that event and disposed when the handler ends.
                    using var scope = _serviceProvider.CreateScope();
                    var webhookManager = scope.ServiceProvider.GetRequiredService<WebhooksManager>();
                    var dbContext = scope.ServiceProvider.GetRequiredService<EvoDbContext>();
                    var httpClient = _httpClientFactory.CreateClient();

                    // The DTO type needs a public constructor taking exactly the event-args type.
                    // When it is missing, the thrown exception is caught and logged by the outer
                    // catch.
                    var dtoConstructor = dtoType.GetConstructor([typeof(TEventArgs)]);
                    if (dtoConstructor is null)
                    {
                        _logger.LogCritical("DTO type {dtoType} don't have any constructor accepting {eventArgType} as parameter", dtoType.FullName, typeof(TEventArgs).FullName);
                        throw new Exception($"DTO type {dtoType} don't have any constructor accepting {typeof(TEventArgs).FullName} as parameter");
                    }

                    var instances = await webhookManager.FetchAllInstancesByTypeAsync(webhookType);

                    foreach (var webhook in instances)
                    {
                        try
                        {
                            _logger.LogInformation("Trigger webhook ID {webhookId} of type {webhookType}....", webhook.Id, webhook.Type);
                            // The DTO is rebuilt from the event arguments for every webhook, and
                            // reference cycles are skipped during serialization.
                            var response = await httpClient.PostAsJsonAsync(webhook.CallbackUrl, dtoConstructor.Invoke([args]), new JsonSerializerOptions() { ReferenceHandler = ReferenceHandler.IgnoreCycles }); // IgnoreCycles allows to handle Gc reference that could lead to infinite loop on serialization
                            // The call time is stamped for any response, including error status
                            // codes; only a thrown exception leaves it unchanged.
                            webhook.LastCall = DateTime.UtcNow;
                            _logger.Log(response.IsSuccessStatusCode ? LogLevel.Information : LogLevel.Warning, "Webhook ID {webhookId} of type {webhookType} URL responded with code {responseStatusCode}", webhook.Id, webhook.Type, response.StatusCode);
                        }
                        catch (Exception ex)
                        {
                            // A failing callback is logged and the loop moves on, so one bad URL
                            // does not block the other webhooks.
                            _logger.LogError(ex, "Error when calling callback URL ({webhookCallbackUrl}) of webhook ID {webhookId} of type {webhookType}", webhook.CallbackUrl, webhook.Id, webhook.Type);
                        }
                    }

                    // Saves once after all posts, so the call times stamped above are written
                    // together.
                    await dbContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error when sending the webhooks of type {webhookType}", webhookType);
                }
            };
        }
    }
}
