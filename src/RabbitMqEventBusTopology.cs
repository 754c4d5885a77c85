/*
 * Builds the subscription list shown on a messaging dashboard from the configured event types.
 * Each distinct event type, sorted by full name, becomes one entry. Its handlers are first looked
 * up as services keyed by that type in a fresh scope. If none are keyed, the handlers registered
 * as IEventHandler<T> are used instead. Handler names are unwrapped from proxies, deduplicated and
 * sorted ordinally, and routing comes from the routing key resolver.
 */
using Fake.EventBus.Distributed;
using Fake.Messaging.Admin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Fake.EventBus.RabbitMQ;

public class RabbitMqEventBusTopology : IMessagingDashboardSubscriptionsProvider
{
    private readonly IOptions<EventBusSubscriptionOptions> _subscriptionOptions;
    private readonly IEventRoutingKeyResolver _routingKeyResolver;
    private readonly IServiceProvider _serviceProvider;

    public RabbitMqEventBusTopology(
        IOptions<EventBusSubscriptionOptions> subscriptionOptions,
        IEventRoutingKeyResolver routingKeyResolver,
        IServiceProvider serviceProvider)
    {
        _subscriptionOptions = subscriptionOptions;
        _routingKeyResolver = routingKeyResolver;
        _serviceProvider = serviceProvider;
    }

    public IReadOnlyList<MessagingSubscriptionDto> GetSubscriptions()
    {
        // Several keys may map to the same type, so Distinct keeps one entry per type.
        var eventTypes = _subscriptionOptions.Value.EventTypes
            .Values
            .Distinct()
            .OrderBy(t => t.FullName)
            .ToList();

        // Disposing the scope on return releases any scoped handlers created only to read their
        // type names.
        using var scope = _serviceProvider.CreateScope();

        var result = new List<MessagingSubscriptionDto>(eventTypes.Count);

        foreach (var eventType in eventTypes)
        {
            var handlers = scope.ServiceProvider.GetKeyedServices<IEventHandler>(eventType)
                .Select(FormatHandlerType)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();

            // The generic lookup runs only when the keyed lookup found nothing, so the two sources
            // are never merged.
            if (handlers.Count == 0)
            {
                var handlerType = typeof(IEventHandler<>).MakeGenericType(eventType);
                handlers = scope.ServiceProvider.GetServices(handlerType)
                    .Where(h => h is not null)
                    .Select(h => FormatHandlerType(h!))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToList();
            }

            result.Add(new MessagingSubscriptionDto(
                SubscriptionId: eventType.FullName ?? eventType.Name,
                EventType: eventType.Name,
                Routing: _routingKeyResolver.Resolve(eventType),
                Handlers: handlers));
        }

        return result;
    }

    private static string FormatHandlerType(object handler)
    {
        // A proxied handler would otherwise report its generated proxy type instead of the handler
        // class.
        var unProxied = Fake.Helpers.ProxyHelper.GetUnProxiedType(handler);
        return unProxied.FullName ?? unProxied.Name;
    }
}
