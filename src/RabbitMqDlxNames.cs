/*
 * Builds dead-letter exchange, queue and routing-key names by prefixing "DLX.", and the routing
 * key equals the queue name.
 */
namespace Fake.EventBus.RabbitMQ;

internal static class RabbitMqDlxNames
{
    public static string Exchange(string exchangeName) => $"DLX.{exchangeName}";

    public static string Queue(string queueName) => $"DLX.{queueName}";

    public static string RoutingKey(string queueName) => Queue(queueName);
}
