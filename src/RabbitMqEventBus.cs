/*
 * Runs the RabbitMQ side of the distributed event bus as a hosted service. StartAsync opens one
 * channel from the pool and declares a durable direct exchange and the subscription queue, plus
 * its dead-letter exchange and queue when EnableDlx is on. It binds the queue once per subscribed
 * event type and then starts a manual-ack consumer. PublishAsync serializes an event to JSON and
 * sends it with its type name in a header. The consumer reads that header back, runs the keyed
 * handlers in a fresh scope, then acks or nacks. Publishes, acks and nacks share the one channel
 * under a lock, so StartAsync must run before any publish.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Fake.EventBus.Distributed;
using Fake.RabbitMQ;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Fake.EventBus.RabbitMQ;

/// <summary>
/// Publishes events to the exchange and hands each delivery of the subscription queue to the
/// handlers of its event type. A delivery whose handler throws is nacked without requeue, so the
/// broker dead-letters it when EnableDlx is on.
/// </summary>
public class RabbitMqEventBus : IPhysicalDistributedEventBus, IHostedService
{
    private readonly IRabbitMqConnectionPool _connectionPool;
    private readonly RabbitMqEventBusOptions _options;
    private readonly EventBusSubscriptionOptions _subscriptionOptions;
    private readonly IEventRoutingKeyResolver _routingKeyResolver;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly RabbitMqEventBusTelemetryService _telemetry;
    private readonly ILogger<RabbitMqEventBus> _logger;
    private readonly string _queueName;
    /// <summary>
    /// Serializes every call on _channel between callers that publish and the consumer's delivery
    /// callbacks, because one channel is not meant for concurrent calls.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Null until StartAsync sets it; PublishAsync and the ack and nack paths dereference it
    /// without a check.
    /// </summary>
    private IModel? _channel;

    public RabbitMqEventBus(
        IRabbitMqConnectionPool connectionPool,
        IOptions<RabbitMqEventBusOptions> options,
        IOptions<EventBusSubscriptionOptions> subscriptionOptions,
        IEventRoutingKeyResolver routingKeyResolver,
        IServiceScopeFactory scopeFactory,
        RabbitMqEventBusTelemetryService telemetry,
        IApplicationInfo applicationInfo,
        ILogger<RabbitMqEventBus> logger)
    {
        _connectionPool = connectionPool;
        _options = options.Value;
        _subscriptionOptions = subscriptionOptions.Value;
        _routingKeyResolver = routingKeyResolver;
        _scopeFactory = scopeFactory;
        _telemetry = telemetry;
        _logger = logger;
        // Computed once, so the queue name cannot change while the bus runs. When QueueName is
        // unset the application name is used, and trailing dots are trimmed: "orders." gives
        // "orders.Queue".
        _queueName = _options.GetSubscriptionQueueName(applicationInfo);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _channel = _connectionPool.Get(_options.ConnectionName).CreateModel();
        _channel.ExchangeDeclare(_options.ExchangeName, ExchangeType.Direct, durable: true);

        // The queue type enum member's name, lower-cased, becomes the broker's x-queue-type
        // argument.
        var arguments = new Dictionary<string, object>
        {
            ["x-queue-type"] = _options.QueueType.ToString().ToLowerInvariant()
        };
        // The dead-letter exchange and queue are declared and bound first because the subscription
        // queue's declaration below names them. Without DLX, the broker drops a nacked delivery.
        if (_options.EnableDlx)
        {
            var dlxExchange = RabbitMqDlxNames.Exchange(_options.ExchangeName);
            var dlxQueue = RabbitMqDlxNames.Queue(_queueName);
            var dlxRoutingKey = RabbitMqDlxNames.RoutingKey(_queueName);
            _channel.ExchangeDeclare(dlxExchange, ExchangeType.Direct, durable: true);
            _channel.QueueDeclare(dlxQueue, durable: true, exclusive: false, autoDelete: false);
            _channel.QueueBind(dlxQueue, dlxExchange, dlxRoutingKey);
            arguments["x-dead-letter-exchange"] = dlxExchange;
            arguments["x-dead-letter-routing-key"] = dlxRoutingKey;
        }

        // The broker fixes a queue's arguments at first declaration and refuses a later
        // declaration of the same queue with other arguments. Changing QueueType or EnableDlx
        // therefore needs a new queue name.
        _channel.QueueDeclare(_queueName, durable: true, exclusive: false, autoDelete: false, arguments);
        // PublishAsync uses the same resolver for its routing keys. A published event reaches this
        // queue only if its type is one of the subscribed types.
        foreach (var eventType in _subscriptionOptions.EventTypes.Values)
        {
            _channel.QueueBind(_queueName, _options.ExchangeName, _routingKeyResolver.Resolve(eventType));
        }

        var consumer = new EventingBasicConsumer(_channel);
        // Blocks the consumer callback until the handlers have run and the ack or nack is sent.
        consumer.Received += (_, delivery) => HandleDeliveryAsync(delivery).GetAwaiter().GetResult();
        // With autoAck off, a delivery stays unacknowledged until HandleDeliveryAsync settles it.
        // If the channel closes first, the broker returns the delivery to the queue.
        _channel.BasicConsume(_queueName, autoAck: false, consumer);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Closing the channel ends the consumer and hands unacknowledged deliveries back to the
        // broker. The pooled connection stays open.
        _channel?.Close();
        return Task.CompletedTask;
    }

    public Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class
    {
        // The runtime type, not TEvent, picks the JSON shape, the routing key and the type header.
        // An event passed as object still goes out as its concrete type.
        var eventType = eventData.GetType();
        using var activity = _telemetry.StartActivity("publish", ActivityKind.Producer, eventType);
        var body = JsonSerializer.SerializeToUtf8Bytes(eventData, eventType, _subscriptionOptions.JsonSerializerOptions);
        lock (_sync)
        {
            var properties = _channel!.CreateBasicProperties();
            // Delivery mode 2 marks the message persistent, so together with the durable queue it
            // survives a broker restart.
            properties.DeliveryMode = 2;
            // fake-event-id is a fresh 32-hex-digit GUID on each publish. fake-event-type is the
            // short type name that the consumer looks up in EventTypes.
            properties.Headers = new Dictionary<string, object>
            {
                ["fake-event-id"] = Guid.NewGuid().ToString("N"),
                ["fake-event-type"] = eventType.Name
            };
            _channel.BasicPublish(_options.ExchangeName, _routingKeyResolver.Resolve(eventType), properties, body);
        }

        return Task.CompletedTask;
    }

    private async Task HandleDeliveryAsync(BasicDeliverEventArgs delivery)
    {
        try
        {
            // The client gives string header values as byte arrays, hence the cast and decode. A
            // missing header or an unknown name throws and ends in the nack below.
            var typeName = Encoding.UTF8.GetString((byte[])delivery.BasicProperties.Headers["fake-event-type"]);
            var eventType = _subscriptionOptions.EventTypes[typeName];
            using var activity = _telemetry.StartActivity("process", ActivityKind.Consumer, eventType);
            var eventData = JsonSerializer.Deserialize(delivery.Body.Span, eventType, _subscriptionOptions.JsonSerializerOptions);
            // Found by reflection because the event type is known only at run time.
            var handleMethod = typeof(IEventHandler<>).MakeGenericType(eventType)
                .GetMethod(nameof(IEventHandler<object>.HandleEventAsync))!;

            // A new scope per delivery, so handlers and their scoped dependencies are disposed
            // after each one.
            using var scope = _scopeFactory.CreateScope();
            // Handlers registered as IEventHandler keyed by the event Type run one after another.
            // With none registered, the delivery is simply acked.
            foreach (var handler in scope.ServiceProvider.GetKeyedServices<IEventHandler>(eventType))
            {
                await (Task)handleMethod.Invoke(handler, [eventData])!;
            }

            // The ack comes only after every handler has completed.
            lock (_sync)
            {
                _channel!.BasicAck(delivery.DeliveryTag, multiple: false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Handling delivery {DeliveryTag} from {Queue} failed; it is dead-lettered", delivery.DeliveryTag, _queueName);
            lock (_sync)
            {
                // If a later handler throws, the earlier ones have already run, yet the whole
                // delivery is rejected without requeue. Sending it back from the dead-letter queue
                // runs every handler again.
                _channel!.BasicNack(delivery.DeliveryTag, multiple: false, requeue: false);
            }
        }
    }
}
