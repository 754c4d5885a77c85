// Stand-in for the module framework's Fake.Modularity package and the host part that loads
// modules, which can't be had here.
using System.Reflection;
using Fake.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.Modularity;

public abstract class FakeModule
{
    public virtual void PreConfigureServices(ServiceConfigurationContext context)
    {
    }

    public virtual void ConfigureServices(ServiceConfigurationContext context)
    {
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class DependsOnAttribute(params Type[] dependedTypes) : Attribute
{
    public Type[] DependedTypes { get; } = dependedTypes;
}

public class ServiceConfigurationContext(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}

public static class FakeApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Loads the startup module and its DependsOn tree, dependencies first and each once: every
    /// PreConfigureServices, then the modules' assemblies by convention, then every ConfigureServices.
    /// </summary>
    public static IServiceCollection AddApplication<TStartupModule>(this IServiceCollection services, IConfiguration configuration)
        where TStartupModule : FakeModule
    {
        services.AddSingleton(configuration);
        services.AddSingleton<IApplicationInfo>(new ApplicationInfo(
            configuration["ApplicationName"] ?? typeof(TStartupModule).Assembly.GetName().Name!));

        var modules = new List<FakeModule>();
        AddWithDependencies(typeof(TStartupModule), modules);
        var context = new ServiceConfigurationContext(services);
        modules.ForEach(m => m.PreConfigureServices(context));
        foreach (var assembly in modules.Select(m => m.GetType().Assembly).Distinct())
        {
            services.AddAssemblyByConvention(assembly);
        }

        modules.ForEach(m => m.ConfigureServices(context));
        return services;
    }

    private static void AddWithDependencies(Type moduleType, List<FakeModule> modules)
    {
        if (modules.Any(m => m.GetType() == moduleType))
        {
            return;
        }

        foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes))
        {
            AddWithDependencies(dependency, modules);
        }

        modules.Add((FakeModule)Activator.CreateInstance(moduleType)!);
    }
}
