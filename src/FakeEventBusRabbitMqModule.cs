/*
 * Registers the RabbitMQ event bus. Whenever a service is exposed, each closed generic event
 * handler interface it implements is also exposed under the non-generic handler interface with its
 * event type. That event type is recorded by simple name in the subscription options. The bus
 * options are then bound to configuration. One bus instance is registered behind both event bus
 * interfaces and as a hosted service, along with the dashboard topology provider and the DLX admin
 * service.
 */
using Fake.DependencyInjection;
using Fake.EventBus.Distributed;
using Fake.Messaging;
using Fake.Messaging.Admin;
using Fake.Modularity;
using Fake.RabbitMQ;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Fake.EventBus.RabbitMQ;

[DependsOn(typeof(FakeEventBusModule))]
[DependsOn(typeof(FakeRabbitMqModule))]
[DependsOn(typeof(FakeMessagingModule))]
public class FakeEventBusRabbitMqModule : FakeModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.OnServiceExposing(exposingContext =>
        {
            foreach (var @interface in exposingContext.ImplementationType.GetInterfaces())
            {
                if (@interface.IsGenericType &&
                    @interface.GetGenericTypeDefinition() == typeof(IEventHandler<>))
                {
                    var eventType = @interface.GenericTypeArguments[0];
                    // Adds a second exposure built from the event type and the non-generic handler
                    // interface, so the handler can also be found through its event type.
                    exposingContext.ExposedServices.TryAdd(new ServiceIdentifier(eventType, typeof(IEventHandler)));

                    context.Services.Configure<EventBusSubscriptionOptions>(o =>
                    {
                        // The key is Type.Name, so event types with the same simple name in
                        // different namespaces share one entry, and the last one configured wins.
                        o.EventTypes[eventType.Name] = eventType;
                    });
                }
            }
        });
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        context.Services.Configure<RabbitMqEventBusOptions>(
            configuration.GetSection("RabbitMQ:EventBus"));

        context.Services.AddSingleton<RabbitMqEventBusTelemetryService>();
        context.Services.AddSingleton<RabbitMqEventBus>();
        // Both interfaces and the hosted service resolve the one RabbitMqEventBus singleton, so
        // they all share a single instance and its connection state.
        context.Services.AddSingleton<IPhysicalDistributedEventBus>(sp => sp.GetRequiredService<RabbitMqEventBus>());
        context.Services.AddSingleton<IDistributedEventBus>(sp => sp.GetRequiredService<RabbitMqEventBus>());
        context.Services.AddHostedService(sp => sp.GetRequiredService<RabbitMqEventBus>());
        // TryAddEnumerable adds this provider next to any others but skips it if the same
        // implementation is already registered. TryAddSingleton keeps any DLX admin service
        // registered earlier.
        context.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IMessagingDashboardSubscriptionsProvider, RabbitMqEventBusTopology>());
        context.Services.TryAddSingleton<IMessagingDlxAdminService, RabbitMqDlxAdminService>();
    }
}
