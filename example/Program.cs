// Does the host's part: loads a module that depends on the RabbitMQ event bus, publishes each
// command-line argument as an event and runs until stopped.
using Fake.EventBus.Distributed;
using Fake.EventBus.RabbitMQ;
using Fake.Modularity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder();
builder.Services.AddApplication<ExampleModule>(builder.Configuration);
using var host = builder.Build();
await host.StartAsync();

var eventBus = host.Services.GetRequiredService<IDistributedEventBus>();
foreach (var text in args)
{
    await eventBus.PublishAsync(new GreetingEvent(text));
}

await host.WaitForShutdownAsync();

[DependsOn(typeof(FakeEventBusRabbitMqModule))]
public class ExampleModule : FakeModule
{
}

public record GreetingEvent(string Text);

public class GreetingHandler(ILogger<GreetingHandler> logger) : IEventHandler<GreetingEvent>
{
    public Task HandleEventAsync(GreetingEvent eventData)
    {
        logger.LogInformation("Handled greeting: {Text}", eventData.Text);
        return Task.CompletedTask;
    }
}
