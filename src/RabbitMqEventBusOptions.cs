namespace Fake.EventBus.RabbitMQ;

/// <summary>
/// Settings bound from the "RabbitMQ:EventBus" configuration section.
/// </summary>
public class RabbitMqEventBusOptions
{
    public string ExchangeName { get; set; } = "Fake.EventBus";

    /// <summary>
    /// The subscription queue's base name; the application name when unset.
    /// </summary>
    public string? QueueName { get; set; }

    public bool EnableDlx { get; set; } = true;

    /// <summary>
    /// The connection to use from the pool; the default connection when unset.
    /// </summary>
    public string? ConnectionName { get; set; }

    public RabbitMqQueueType QueueType { get; set; }

    /// <summary>
    /// The subscription queue that the event bus declares and the DLX admin service derives its
    /// dead-letter queue from, so both use one name.
    /// </summary>
    internal string GetSubscriptionQueueName(IApplicationInfo applicationInfo)
    {
        return (QueueName ?? applicationInfo.ApplicationName).TrimEnd('.') + ".Queue";
    }
}
