/*
 * Holds the event-name-to-type map and the JSON options for subscribed events. Each instance
 * starts from its own copy of one shared default.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Fake.EventBus.RabbitMQ;

public class EventBusSubscriptionOptions
{
    /// <summary>
    /// With reflection serialization disabled, the default resolver combines no resolvers, so no
    /// type resolves until one is added.
    /// </summary>
    internal static readonly JsonSerializerOptions DefaultSerializerOptions = new()
    {
        TypeInfoResolver = JsonSerializer.IsReflectionEnabledByDefault
            ? CreateDefaultTypeResolver()
            : JsonTypeInfoResolver.Combine([])
    };

    private static IJsonTypeInfoResolver CreateDefaultTypeResolver()
    {
        return new DefaultJsonTypeInfoResolver();
    }

    public Dictionary<string, Type> EventTypes { get; } = [];

    public JsonSerializerOptions JsonSerializerOptions { get; set; } = new(DefaultSerializerOptions);
}
