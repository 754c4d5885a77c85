// Stand-in for the module framework's Fake.RabbitMQ package, which can't be had here.
using System.Collections.Concurrent;
using Fake.Modularity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RabbitMQ.Client;

namespace Fake.RabbitMQ;

public class FakeRabbitMqModule : FakeModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.TryAddSingleton<IRabbitMqConnectionPool, RabbitMqConnectionPool>();
    }
}

public interface IRabbitMqConnectionPool
{
    IConnection Get(string? connectionName);
}

/// <summary>
/// One connection per name, its factory bound from "RabbitMQ:Connections:{name}" ("Default" when
/// the name is null); the connections close when the container disposes the pool.
/// </summary>
public sealed class RabbitMqConnectionPool(IConfiguration configuration) : IRabbitMqConnectionPool, IDisposable
{
    private readonly ConcurrentDictionary<string, Lazy<IConnection>> _connections = new();

    public IConnection Get(string? connectionName)
    {
        return _connections.GetOrAdd(connectionName ?? "Default", name => new Lazy<IConnection>(() =>
        {
            var factory = new ConnectionFactory();
            configuration.GetSection($"RabbitMQ:Connections:{name}").Bind(factory);
            return factory.CreateConnection();
        })).Value;
    }

    public void Dispose()
    {
        foreach (var connection in _connections.Values.Where(c => c.IsValueCreated))
        {
            connection.Value.Dispose();
        }
    }
}
