/*
 * Starts one RabbitConsumerHandler per RabbitMQ queue when the host runs. Consumer classes that
 * derive from MelnorenConsumer<> and carry RabbitConsumerAttribute are found in the entry assembly
 * and grouped by attribute. Each group is instantiated once, and every handler shares the
 * RabbitOptions registered by AddMelnorenMessageRabbit.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Melnoren.Apis.Messages.Rabbit.Attributes;
using Melnoren.Apis.Messages.Rabbit.Handlers;
using Melnoren.Apis.Messages.Rabbit.Options;

namespace Melnoren.Apis.Messages.Rabbit.Services;

internal class RabbitConsumerBackgroundService : BackgroundService
{
    private readonly IServiceProvider _provider;
    private readonly RabbitOptions _options;
    private readonly ConcurrentDictionary<RabbitConsumerAttribute, RabbitConsumerHandler> _runtimes;

    public RabbitConsumerBackgroundService(IServiceProvider provider)
    {
        _runtimes = new ConcurrentDictionary<RabbitConsumerAttribute, RabbitConsumerHandler>();
        _provider = provider;
        // The options are resolved in the constructor, so the singleton must be registered;
        // AddMelnorenMessageRabbit registers it together with this service.
        _options = provider.GetRequiredService<RabbitOptions>();
    }
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ConcurrentDictionary<RabbitConsumerAttribute, List<Type>> maps = GetMaps();
        
        List<Task> tasks = new List<Task>();
        foreach ((RabbitConsumerAttribute key, List<Type> consumers) in maps)
        {
            List<MelnorenConsumer> instances = new List<MelnorenConsumer>();
            foreach (Type consumer in consumers) if (ActivatorUtilities.GetServiceOrCreateInstance(_provider, consumer) is MelnorenConsumer instance) instances.Add(instance);
            // Constructing the handler opens a broker connection right away. If that throws,
            // ExecuteAsync fails before any later queue starts.
            RabbitConsumerHandler handler = new RabbitConsumerHandler(_options, key, instances);
            RabbitConsumerHandler runtime = _runtimes.GetOrAdd(key, handler);
            tasks.Add(runtime.Start(stoppingToken));
        }

        // Each Start returns right after BasicConsume, so this completes quickly while deliveries
        // keep arriving on the channels.
        await Task.WhenAll(tasks);
    }
    
    private static ConcurrentDictionary<RabbitConsumerAttribute, List<Type>> GetMaps()
    {
        Assembly? assembly = Assembly.GetEntryAssembly();
        ConcurrentDictionary<RabbitConsumerAttribute, List<Type>> maps = new ConcurrentDictionary<RabbitConsumerAttribute, List<Type>>();
        if (assembly is null) return maps;
        List<TypeInfo> consumers = assembly.DefinedTypes.Where(x => x.IsBasedOn(typeof(MelnorenConsumer<>)) && x.HasAttribute<RabbitConsumerAttribute>()).ToList();

        foreach (TypeInfo consumer in consumers)
        {
            IEnumerable<RabbitConsumerAttribute> attributes = consumer.GetCustomAttributes<RabbitConsumerAttribute>();
            // A class with several attributes is added to several groups and receives messages
            // from each of those queues.
            foreach (RabbitConsumerAttribute attribute in attributes) maps.GetOrAdd(attribute, new List<Type>()).Add(consumer);
        }

        return maps;
    }
}
