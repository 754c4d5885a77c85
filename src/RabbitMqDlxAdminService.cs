/*
 * Lets an admin preview, requeue or discard messages in the dead-letter queue paired with this
 * application's subscription queue. A preview pulls up to 200 messages without ack on one shared
 * channel and gives each a random id. It keeps the delivery tag, properties and body in a pending
 * map, and requeue or discard must name one of those ids. A new preview first hands back any
 * messages still held. One lock serializes channel use, and reopening the channel empties the
 * pending map.
 */
using System.Collections.Concurrent;
using System.Text;
using Fake.Messaging.Admin;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Fake.RabbitMQ;
using RabbitMQ.Client;

namespace Fake.EventBus.RabbitMQ;

public class RabbitMqDlxAdminService : IMessagingDlxAdminService, IDisposable
{
    private readonly IRabbitMqConnectionPool _connectionPool;
    private readonly RabbitMqEventBusOptions _options;
    private readonly string _queueName;
    private readonly string _dlxQueueName;
    private readonly string _exchangeName;
    private readonly ILogger<RabbitMqDlxAdminService> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Maps each preview id to its unacked delivery. An entry is removed when it is requeued,
    /// discarded or released, and it is only valid for the channel that fetched it.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingDlxMessage> _pending = new();
    /// <summary>
    /// Created lazily by EnsureChannel, replaced when found closed, and null after Dispose.
    /// </summary>
    private IModel? _channel;

    public RabbitMqDlxAdminService(
        IRabbitMqConnectionPool connectionPool,
        IOptions<RabbitMqEventBusOptions> options,
        IApplicationInfo applicationInfo,
        ILogger<RabbitMqDlxAdminService> logger)
    {
        _connectionPool = connectionPool;
        _options = options.Value;
        _logger = logger;
        _exchangeName = _options.ExchangeName;
        _queueName = _options.GetSubscriptionQueueName(applicationInfo);
        // Derived from the subscription queue name: a queue named "orders" gives a dead-letter
        // queue named "DLX.orders".
        _dlxQueueName = RabbitMqDlxNames.Queue(_queueName);
    }

    public bool IsAvailable => _options.EnableDlx;

    public Task<IReadOnlyList<MessagingDlxMessageDto>> GetMessagesAsync(int maxCount = 50, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable)
        {
            return Task.FromResult<IReadOnlyList<MessagingDlxMessageDto>>([]);
        }

        // For example, 0 becomes 1 and 500 becomes 200, so one call holds at most 200 unacked
        // messages.
        maxCount = Math.Clamp(maxCount, 1, 200);
        EnsureChannel();
        // Messages held from the last preview are nacked with requeue. While they stay unacked,
        // BasicGet would not return them, so this preview would skip them.
        ReleasePending(requeue: true);

        var messages = new List<MessagingDlxMessageDto>();
        lock (_sync)
        {
            for (var i = 0; i < maxCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // With autoAck false, each message stays on the broker as unacked until its tag is
                // settled. A null result means the queue is empty and ends the loop early.
                var result = _channel!.BasicGet(_dlxQueueName, autoAck: false);
                if (result is null)
                {
                    break;
                }

                // A new id is made on each fetch, so the same message gets a different id in every
                // preview and ids from earlier previews are rejected.
                var id = Guid.NewGuid().ToString("N");
                var body = Encoding.UTF8.GetString(result.Body.Span);
                var headers = ReadHeaders(result.BasicProperties);
                var dto = new MessagingDlxMessageDto(
                    Id: id,
                    RoutingKey: result.RoutingKey,
                    SourceExchange: result.Exchange,
                    EventId: TryGetHeader(headers, "fake-event-id"),
                    MessageType: TryGetHeader(headers, "fake-event-type"),
                    Body: body,
                    Headers: headers,
                    DeadLetteredAt: TryGetDeathTime(result.BasicProperties),
                    Reason: TryGetDeathReason(result.BasicProperties));

                // The body is copied into an array and kept with the original properties so the
                // message can be republished later.
                _pending[id] = new PendingDlxMessage(
                    result.DeliveryTag,
                    result.RoutingKey,
                    result.Exchange,
                    result.BasicProperties,
                    result.Body.ToArray());

                messages.Add(dto);
            }
        }

        return Task.FromResult<IReadOnlyList<MessagingDlxMessageDto>>(messages);
    }

    public Task RequeueAsync(string messageId, CancellationToken cancellationToken = default)
    {
        EnsureChannel();
        // The id is removed before any broker call, so a second requeue or discard with the same
        // id throws instead of settling the tag twice.
        if (!_pending.TryRemove(messageId, out var pending))
        {
            throw new InvalidOperationException($"DLX message {messageId} is not in the current preview set. Call GetMessages first.");
        }

        lock (_sync)
        {
            // The routing key comes from the x-death history first, then from the key the message
            // carried into the DLX. If neither is found, the call throws.
            var routingKey = TryGetOriginalRoutingKey(pending) ?? pending.RoutingKey
                ?? throw new InvalidOperationException("Cannot resolve original routing key for requeue.");

            var properties = _channel!.CreateBasicProperties();
            // A delivery mode of 2 marks the republished copy as persistent.
            properties.DeliveryMode = 2;
            properties.Headers = pending.Properties.Headers is not null
                ? new Dictionary<string, object>(pending.Properties.Headers)
                : new Dictionary<string, object>();
            // The dead-letter history headers are removed so the copy carries no record of earlier
            // deaths. All other headers are copied from the original.
            properties.Headers.Remove("x-death");
            properties.Headers.Remove("x-first-death-exchange");
            properties.Headers.Remove("x-first-death-queue");
            properties.Headers.Remove("x-first-death-reason");

            // Publishing happens before the ack. If the publish throws, the ack is never sent and
            // the original stays unacked in the DLX.
            _channel.BasicPublish(_exchangeName, routingKey, mandatory: true, properties, pending.Body);
            _channel.BasicAck(pending.DeliveryTag, multiple: false);
            _logger.LogInformation("DLX message {MessageId} requeued to {Exchange}/{RoutingKey}", messageId, _exchangeName, routingKey);
        }

        return Task.CompletedTask;
    }

    public Task DiscardAsync(string messageId, CancellationToken cancellationToken = default)
    {
        EnsureChannel();
        if (!_pending.TryRemove(messageId, out var pending))
        {
            throw new InvalidOperationException($"DLX message {messageId} is not in the current preview set. Call GetMessages first.");
        }

        lock (_sync)
        {
            // The message is acked without being republished, which removes it from the DLX.
            _channel!.BasicAck(pending.DeliveryTag, multiple: false);
            _logger.LogInformation("DLX message {MessageId} discarded", messageId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Held messages are handed back before the channel closes. A failure there is only logged, so
    /// the channel is still disposed.
    /// </summary>
    public void Dispose()
    {
        try
        {
            ReleasePending(requeue: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to release pending DLX messages on dispose");
        }

        lock (_sync)
        {
            _channel?.Dispose();
            _channel = null;
        }
    }

    private void EnsureChannel()
    {
        lock (_sync)
        {
            if (_channel is { IsOpen: true })
            {
                return;
            }

            _channel?.Dispose();
            // A new channel cannot ack tags from the old one, and the broker has already returned
            // the messages held on a closed channel, so their preview ids are dropped.
            _pending.Clear();
            _channel = _connectionPool.Get(_options.ConnectionName).CreateModel();
        }
    }

    private void ReleasePending(bool requeue)
    {
        // If nothing is held or the channel is not open, the pending ids are dropped without any
        // call to the broker.
        if (_pending.IsEmpty || _channel is not { IsOpen: true })
        {
            _pending.Clear();
            return;
        }

        lock (_sync)
        {
            // The keys are snapshotted so entries can be removed during the loop. A failed nack or
            // ack is logged, and the loop continues with the next tag.
            foreach (var id in _pending.Keys.ToList())
            {
                // A concurrent requeue or discard may have taken this id first, and in that case
                // the entry is skipped.
                if (!_pending.TryRemove(id, out var message))
                {
                    continue;
                }

                try
                {
                    if (requeue)
                    {
                        _channel!.BasicNack(message.DeliveryTag, multiple: false, requeue: true);
                    }
                    else
                    {
                        _channel!.BasicAck(message.DeliveryTag, multiple: false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to release DLX delivery tag {DeliveryTag}", message.DeliveryTag);
                }
            }
        }
    }

    private static string? TryGetOriginalRoutingKey(PendingDlxMessage pending)
    {
        if (pending.Properties.Headers is null)
        {
            return null;
        }

        // The header must be a non-empty list whose first entry is a dictionary. Any other shape
        // gives null, and the caller then uses the delivery's routing key.
        if (!pending.Properties.Headers.TryGetValue("x-death", out var deathObj) ||
            deathObj is not List<object> deaths ||
            deaths.Count == 0 ||
            deaths[0] is not Dictionary<string, object> death)
        {
            return null;
        }

        if (death.TryGetValue("routing-keys", out var keys) &&
            keys is List<object> routingKeys &&
            routingKeys.Count > 0)
        {
            // Uses the first routing key of the most recent death record; the client hands its
            // strings as UTF-8 bytes.
            return routingKeys[0] is byte[] bytes ? Encoding.UTF8.GetString(bytes) : routingKeys[0]?.ToString();
        }

        // If there is no routing-keys list, a single routing-key field is used instead.
        if (death.TryGetValue("routing-key", out var key))
        {
            return key is byte[] keyBytes ? Encoding.UTF8.GetString(keyBytes) : key?.ToString();
        }

        return null;
    }

    private static Dictionary<string, string> ReadHeaders(IBasicProperties properties)
    {
        // Keys are case-insensitive, so lookups such as fake-event-id match whatever casing the
        // publisher used.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (properties.Headers is null)
        {
            return headers;
        }

        foreach (var (key, value) in properties.Headers)
        {
            // Byte arrays are decoded as UTF-8 and null becomes an empty string. Other values,
            // such as the x-death list, become their ToString text.
            headers[key] = value switch
            {
                byte[] bytes => Encoding.UTF8.GetString(bytes),
                string s => s,
                null => string.Empty,
                _ => value.ToString() ?? string.Empty
            };
        }

        return headers;
    }

    private static string? TryGetHeader(IReadOnlyDictionary<string, string> headers, string key)
    {
        return headers.TryGetValue(key, out var value) ? value : null;
    }

    private static DateTime? TryGetDeathTime(IBasicProperties properties)
    {
        if (properties.Headers is null ||
            !properties.Headers.TryGetValue("x-death", out var deathObj) ||
            deathObj is not List<object> deaths ||
            deaths.Count == 0 ||
            deaths[0] is not Dictionary<string, object> death ||
            !death.TryGetValue("time", out var time))
        {
            return null;
        }

        // An AmqpTimestamp holds Unix seconds and is converted to UTC. A DateTime is shifted to
        // UTC, and any other type gives null.
        return time switch
        {
            AmqpTimestamp ts => DateTimeOffset.FromUnixTimeSeconds(ts.UnixTime).UtcDateTime,
            DateTime dt => dt.ToUniversalTime(),
            _ => null
        };
    }

    private static string? TryGetDeathReason(IBasicProperties properties)
    {
        if (properties.Headers is null)
        {
            return null;
        }

        // x-first-death-reason is used when present. Otherwise the reason comes from the first
        // x-death entry.
        if (properties.Headers.TryGetValue("x-first-death-reason", out var first))
        {
            return first switch
            {
                byte[] bytes => Encoding.UTF8.GetString(bytes),
                string s => s,
                _ => first?.ToString()
            };
        }

        if (properties.Headers.TryGetValue("x-death", out var deathObj) &&
            deathObj is List<object> deaths &&
            deaths.Count > 0 &&
            deaths[0] is Dictionary<string, object> death &&
            death.TryGetValue("reason", out var reason))
        {
            return reason is byte[] bytes ? Encoding.UTF8.GetString(bytes) : reason?.ToString();
        }

        return null;
    }

    /// <summary>
    /// Holds what is needed to republish or settle one previewed message. The delivery tag only has
    /// meaning on the channel that fetched it.
    /// </summary>
    private sealed record PendingDlxMessage(
        ulong DeliveryTag,
        string? RoutingKey,
        string? Exchange,
        IBasicProperties Properties,
        byte[] Body);
}
