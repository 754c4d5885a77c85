// Stand-in for the module framework's Fake.EventBus package, which can't be had here.
using Fake.DependencyInjection;
using Fake.EventBus.Distributed;
using Fake.Modularity;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Fake.EventBus
{
    public class FakeEventBusModule : FakeModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.TryAddSingleton<IEventRoutingKeyResolver, EventRoutingKeyResolver>();
        }
    }
}

namespace Fake.EventBus.Distributed
{
    /// <summary>
    /// Marks an event handler, so the convention registers it.
    /// </summary>
    public interface IEventHandler : ITransientDependency
    {
    }

    public interface IEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class;
    }

    public interface IPhysicalDistributedEventBus : IDistributedEventBus
    {
    }

    public interface IEventRoutingKeyResolver
    {
        string Resolve(Type eventType);
    }

    /// <summary>
    /// Routes an event by its type's name.
    /// </summary>
    public class EventRoutingKeyResolver : IEventRoutingKeyResolver
    {
        public string Resolve(Type eventType) => eventType.Name;
    }
}
