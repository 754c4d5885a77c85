// Stand-in for the module framework's Fake.DependencyInjection package, which can't be had here.
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.DependencyInjection;

/// <summary>
/// Marks a class that the convention registers as transient.
/// </summary>
public interface ITransientDependency
{
}

public readonly record struct ServiceIdentifier(object? ServiceKey, Type ServiceType);

public class OnServiceExposingContext(Type implementationType)
{
    public Type ImplementationType { get; } = implementationType;

    public List<ServiceIdentifier> ExposedServices { get; } =
        [new(null, implementationType), .. implementationType.GetInterfaces().Select(i => new ServiceIdentifier(null, i))];
}

public static class FakeServiceCollectionExtensions
{
    private static readonly ConditionalWeakTable<IServiceCollection, List<Action<OnServiceExposingContext>>> ExposingActions = new();

    public static void OnServiceExposing(this IServiceCollection services, Action<OnServiceExposingContext> action)
    {
        ExposingActions.GetOrCreateValue(services).Add(action);
    }

    /// <summary>
    /// Registers each concrete ITransientDependency class of the assembly as transient under every
    /// service the exposing actions leave it with, keyed where the service has a key.
    /// </summary>
    public static void AddAssemblyByConvention(this IServiceCollection services, Assembly assembly)
    {
        var exposingActions = ExposingActions.GetOrCreateValue(services);
        foreach (var type in assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }
                     && typeof(ITransientDependency).IsAssignableFrom(t)))
        {
            var context = new OnServiceExposingContext(type);
            exposingActions.ForEach(action => action(context));
            foreach (var service in context.ExposedServices)
            {
                if (service.ServiceKey is null)
                {
                    services.AddTransient(service.ServiceType, type);
                }
                else
                {
                    services.AddKeyedTransient(service.ServiceType, service.ServiceKey, type);
                }
            }
        }
    }

    public static IConfiguration GetConfiguration(this IServiceCollection services)
    {
        return (IConfiguration)services.Last(d => d.ServiceType == typeof(IConfiguration) && d.ImplementationInstance is not null)
            .ImplementationInstance!;
    }

    public static bool TryAdd<T>(this ICollection<T> source, T item)
    {
        if (source.Contains(item))
        {
            return false;
        }

        source.Add(item);
        return true;
    }
}
