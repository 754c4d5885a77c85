// Stand-in for the module framework's Fake.Messaging package, which can't be had here.
using Fake.Modularity;

namespace Fake.Messaging
{
    public class FakeMessagingModule : FakeModule
    {
    }
}

namespace Fake.Messaging.Admin
{
    public interface IMessagingDashboardSubscriptionsProvider
    {
        IReadOnlyList<MessagingSubscriptionDto> GetSubscriptions();
    }

    public interface IMessagingDlxAdminService
    {
        bool IsAvailable { get; }

        Task<IReadOnlyList<MessagingDlxMessageDto>> GetMessagesAsync(int maxCount = 50, CancellationToken cancellationToken = default);

        Task RequeueAsync(string messageId, CancellationToken cancellationToken = default);

        Task DiscardAsync(string messageId, CancellationToken cancellationToken = default);
    }

    public record MessagingDlxMessageDto(
        string Id,
        string? RoutingKey,
        string? SourceExchange,
        string? EventId,
        string? MessageType,
        string Body,
        IReadOnlyDictionary<string, string> Headers,
        DateTime? DeadLetteredAt,
        string? Reason);

    public record MessagingSubscriptionDto(
        string SubscriptionId,
        string EventType,
        string Routing,
        IReadOnlyList<string> Handlers);
}
