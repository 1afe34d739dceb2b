/*
 * Runs as a hosted service that finds consumer classes in the entry assembly and groups them by
 * the topic and group in their attributes. It then starts one KafkaConsumerHandler for each
 * distinct pair. Each handler owns one consumer client and passes every message to all consumers
 * in its group, so classes that share a topic and group see the same messages. The service's task
 * completes only after every handler task has completed.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Melnoren.Apis.Messages.Kafka.Attributes;
using Melnoren.Apis.Messages.Kafka.Handlers;
using Melnoren.Apis.Messages.Kafka.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Melnoren.Apis.Messages.Kafka.Services;

internal class KafkaConsumerBackgroundService : BackgroundService
{
    private readonly IServiceProvider _provider;

    private readonly KafkaOptions _options;

    private readonly ConcurrentDictionary<KafkaConsumerAttribute, KafkaConsumerHandler> _handlers;

    public KafkaConsumerBackgroundService(IServiceProvider provider)
    {
        _handlers = new ConcurrentDictionary<KafkaConsumerAttribute, KafkaConsumerHandler>();

        _provider = provider;
        
        _options = provider.GetRequiredService<KafkaOptions>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ConcurrentDictionary<KafkaConsumerAttribute, List<Type>> maps = GetMaps();

        List<Task> tasks = new();

        // Released once every handler's loop has ended.
        using var scope = _provider.CreateScope();
        
        foreach ((var attribute, List<Type> consumers) in maps)
        {
            List<MelnorenConsumer> instances = new();
            
            foreach (var consumerType in consumers)
            {
                // A registered service is taken from the container; otherwise the type is built
                // with constructor injection. Any result that is not a MelnorenConsumer is skipped
                // silently.
                if (ActivatorUtilities.GetServiceOrCreateInstance(_provider, consumerType) is MelnorenConsumer consumer)
                {
                    instances.Add(consumer);
                }
            }

            // Example: two classes both marked with topic "orders" and group "billing" share one
            // map entry, so they get one handler and one client.
            var handler = new KafkaConsumerHandler(scope.ServiceProvider, _options, attribute, instances);
            
            var runtime = _handlers.GetOrAdd(attribute, handler);

            tasks.Add(runtime.Start(stoppingToken));
        }

        await Task.WhenAll(tasks);
    }

    private static ConcurrentDictionary<KafkaConsumerAttribute, List<Type>> GetMaps()
    {
        Assembly? assembly = Assembly.GetEntryAssembly();
        
        ConcurrentDictionary<KafkaConsumerAttribute, List<Type>> maps = new();

        if (assembly is not null)
        {
            // Keeps only types that pass the IsBasedOn check against MelnorenConsumer<> and carry
            // the attribute. A class with two attributes is added to two lists and resolved once
            // for each.
            var types = assembly.DefinedTypes.Where(x => x.IsBasedOn(typeof(MelnorenConsumer<>)) 
                                                         && x.HasAttribute<KafkaConsumerAttribute>()).ToList();
        
            foreach (TypeInfo type in types)
            {
                var attributes = type.GetCustomAttributes<KafkaConsumerAttribute>();

                foreach (var attribute in attributes)
                {
                    maps.GetOrAdd(attribute, new List<Type>()).Add(type);
                }
            }
        }
        
        return maps;
    }
}
