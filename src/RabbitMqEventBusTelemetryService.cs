using System.Diagnostics;

namespace Fake.EventBus.RabbitMQ;

/// <summary>
/// Traces each publish and each handled delivery of the event bus.
/// </summary>
public class RabbitMqEventBusTelemetryService : IDisposable
{
    public ActivitySource ActivitySource { get; } = new("Fake.EventBus.RabbitMQ");

    public Activity? StartActivity(string operation, ActivityKind kind, Type eventType)
    {
        return ActivitySource.StartActivity($"{eventType.Name} {operation}", kind)?
            .SetTag("messaging.system", "rabbitmq");
    }

    public void Dispose() => ActivitySource.Dispose();
}
