/*
 * Integration tests that start a real host with the RabbitMQ event bus module against the broker
 * on localhost. They check delivery to handlers, the subscription listing and dead-letter
 * administration. Each test builds its host through StartHostAsync, which keeps it in _host so
 * DisposeAsync can stop it and delete the exchanges and queues carrying the test's unique name.
 * Handlers write into the singleton Inbox channel. Tests await its entries with NextReceivedAsync
 * or poll the dead-letter queue with NextDeadLetterAsync, and each gives up after about ten
 * seconds.
 */
using System.Reflection;
using System.Threading.Channels;
using Fake.EventBus.Distributed;
using Fake.Messaging.Admin;
using Fake.Modularity;
using Fake.RabbitMQ;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RabbitMQ.Client;
using Xunit;

namespace Fake.EventBus.RabbitMQ.Tests;

[DependsOn(typeof(FakeEventBusRabbitMqModule))]
public class TestModule : FakeModule
{
}

public record OrderPlaced(string OrderId);

public record PaymentFailed(string OrderId);

/// <summary>
/// What the handlers of one test's host received.
/// </summary>
public class Inbox
{
    /// <summary>
    /// Unbounded, so a handler's write never waits for the test to read.
    /// </summary>
    public Channel<string> Received { get; } = Channel.CreateUnbounded<string>();
}

public class OrderPlacedAuditHandler(Inbox inbox) : IEventHandler<OrderPlaced>
{
    public Task HandleEventAsync(OrderPlaced eventData) => inbox.Received.Writer.WriteAsync($"audit {eventData.OrderId}").AsTask();
}

public class OrderPlacedMailHandler(Inbox inbox) : IEventHandler<OrderPlaced>
{
    public Task HandleEventAsync(OrderPlaced eventData) => inbox.Received.Writer.WriteAsync($"mail {eventData.OrderId}").AsTask();
}

public class PaymentFailedHandler(Inbox inbox) : IEventHandler<PaymentFailed>
{
    public async Task HandleEventAsync(PaymentFailed eventData)
    {
        await inbox.Received.Writer.WriteAsync($"payment {eventData.OrderId}");
        // Throws after writing, so the test sees the handling attempt and the bus then nacks the
        // delivery.
        throw new InvalidOperationException("payment service down");
    }
}

/// <summary>
/// Runs against the broker on localhost; each test has its own exchange and queues.
/// </summary>
public sealed class EventBusTests : IAsyncLifetime
{
    /// <summary>
    /// "test-" plus 32 hex digits, used as both exchange name and queue base name. The subscription
    /// queue becomes "{_name}.Queue", as DisposeAsync assumes.
    /// </summary>
    private readonly string _name = "test-" + Guid.NewGuid().ToString("N");
    private IHost? _host;

    [Fact]
    public async Task PublishedEventReachesEveryHandler()
    {
        var host = await StartHostAsync();

        await host.Services.GetRequiredService<IDistributedEventBus>().PublishAsync(new OrderPlaced("42"));

        string[] received = [await NextReceivedAsync(), await NextReceivedAsync()];
        // Sorted before comparing, so the assertion does not depend on which handler writes first.
        Assert.Equal(["audit 42", "mail 42"], received.Order());
    }

    [Fact]
    public async Task SubscriptionsListEventTypeWithRoutingKeyAndHandlers()
    {
        var host = await StartHostAsync();

        var subscriptions = host.Services.GetRequiredService<IMessagingDashboardSubscriptionsProvider>().GetSubscriptions();

        var orderPlaced = Assert.Single(subscriptions, s => s.EventType == nameof(OrderPlaced));
        Assert.Equal(nameof(OrderPlaced), orderPlaced.Routing);
        Assert.Equal([typeof(OrderPlacedAuditHandler).FullName!, typeof(OrderPlacedMailHandler).FullName!], orderPlaced.Handlers);
    }

    [Fact]
    public async Task FailedEventIsDeadLetteredThenRequeuedAndDiscarded()
    {
        var host = await StartHostAsync();
        var admin = host.Services.GetRequiredService<IMessagingDlxAdminService>();

        await host.Services.GetRequiredService<IDistributedEventBus>().PublishAsync(new PaymentFailed("7"));
        // The inbox entry appears before the nack, so the dead-lettered message is awaited
        // separately below.
        Assert.Equal("payment 7", await NextReceivedAsync());

        var message = await NextDeadLetterAsync(admin);
        Assert.True(Guid.TryParse(message.EventId, out _));
        Assert.Equal(nameof(PaymentFailed), message.MessageType);
        Assert.Equal("""{"OrderId":"7"}""", message.Body);
        // "rejected" is the reason RabbitMQ records for a delivery nacked without requeue.
        Assert.Equal("rejected", message.Reason);
        Assert.Equal($"DLX.{_name}", message.SourceExchange);

        // Requeueing sends the message back to the subscription queue. The handler runs and fails
        // again, so a second copy is dead-lettered.
        await admin.RequeueAsync(message.Id);
        Assert.Equal("payment 7", await NextReceivedAsync());

        var deadAgain = await NextDeadLetterAsync(admin);
        // When the admin's channel closes, the broker takes back the held message: its id is stale
        // and the next preview holds it again.
        var channelField = typeof(RabbitMqDlxAdminService).GetField("_channel", BindingFlags.NonPublic | BindingFlags.Instance)!;
        ((IModel)channelField.GetValue(admin)!).Close();
        // The test expects an id taken before the channel closed to be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.RequeueAsync(deadAgain.Id));
        deadAgain = await NextDeadLetterAsync(admin);
        // Uses the id from the fresh preview, which the admin still holds.
        await admin.DiscardAsync(deadAgain.Id);
        Assert.Empty(await admin.GetMessagesAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.RequeueAsync(deadAgain.Id));
        // message.Id belongs to the first copy, already requeued, so it is expected to be refused
        // as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.DiscardAsync(message.Id));
    }

    [Fact]
    public async Task DlxAdminIsUnavailableWhenDlxIsDisabled()
    {
        var admin = (await StartHostAsync(enableDlx: false)).Services.GetRequiredService<IMessagingDlxAdminService>();

        Assert.False(admin.IsAvailable);
        // The test expects an empty list when DLX is off rather than an exception.
        Assert.Empty(await admin.GetMessagesAsync());
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Null only when StartHostAsync failed before Build.
        if (_host is null)
        {
            return;
        }

        // Stopping first closes the bus's channel, so its consumer is gone before its queue is
        // deleted.
        await _host.StopAsync();
        // Opens a separate channel on the pool's default connection just for cleanup. Both DLX
        // names are deleted even when the test disabled DLX.
        using (var channel = _host.Services.GetRequiredService<IRabbitMqConnectionPool>().Get(null).CreateModel())
        {
            channel.QueueDelete($"{_name}.Queue");
            channel.QueueDelete($"DLX.{_name}.Queue");
            channel.ExchangeDelete(_name);
            channel.ExchangeDelete($"DLX.{_name}");
        }

        // Disposing the host disposes its container's singletons, including the connection pool.
        _host.Dispose();
    }

    private async Task<IHost> StartHostAsync(bool enableDlx = true)
    {
        var builder = Host.CreateApplicationBuilder();
        // Keys under "RabbitMQ:EventBus" bind to RabbitMqEventBusOptions. The queue base name
        // equals the exchange name so that cleanup can derive every name from _name.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["RabbitMQ:EventBus:ExchangeName"] = _name,
            ["RabbitMQ:EventBus:QueueName"] = _name,
            ["RabbitMQ:EventBus:EnableDlx"] = enableDlx.ToString()
        });
        // Registered before AddApplication, so all transient handlers of this host share one
        // Inbox.
        builder.Services.AddSingleton<Inbox>();
        builder.Services.AddApplication<TestModule>(builder.Configuration);
        // Each test starts a single host, and _host keeps the latest one for the helpers and
        // DisposeAsync.
        _host = builder.Build();
        await _host.StartAsync();
        return _host;
    }

    private async Task<string> NextReceivedAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Throws OperationCanceledException if nothing arrives within ten seconds.
        return await _host!.Services.GetRequiredService<Inbox>().Received.Reader.ReadAsync(timeout.Token);
    }

    private static async Task<MessagingDlxMessageDto> NextDeadLetterAsync(IMessagingDlxAdminService admin)
    {
        // Polls up to 100 times with 100 ms pauses, about ten seconds. Assert.Single fails the
        // test if more than one message is waiting.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var messages = await admin.GetMessagesAsync();
            if (messages.Count > 0)
            {
                return Assert.Single(messages);
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("No message reached the dead-letter queue.");
    }
}
