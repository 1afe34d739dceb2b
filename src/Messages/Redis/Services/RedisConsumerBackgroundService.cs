/*
 * Starts one RedisConsumerHandler per Redis queue when the host runs. GetMaps scans the entry
 * assembly for MelnorenConsumer<>-based classes that carry RedisConsumerAttribute and groups them
 * by attribute. The attribute compares by Queue, so every class naming the same queue lands in one
 * group and receives each popped message.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Melnoren.Apis.Messages.Redis.Attributes;
using Melnoren.Apis.Messages.Redis.Handlers;

namespace Melnoren.Apis.Messages.Redis.Services;

internal class RedisConsumerBackgroundService : BackgroundService
{
    private readonly IServiceProvider _provider;
    private readonly ConcurrentDictionary<RedisConsumerAttribute, RedisConsumerHandler> _runtimes;

    public RedisConsumerBackgroundService(IServiceProvider provider)
    {
        _runtimes = new ConcurrentDictionary<RedisConsumerAttribute, RedisConsumerHandler>();
        _provider = provider;
    }
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ConcurrentDictionary<RedisConsumerAttribute, List<Type>> maps = GetMaps();
        
        List<Task> tasks = new List<Task>();
        foreach ((RedisConsumerAttribute key, List<Type> consumers) in maps)
        {
            List<MelnorenConsumer> instances = new List<MelnorenConsumer>();
            // GetServiceOrCreateInstance returns a registered service or builds one by constructor
            // injection. Anything that is not a MelnorenConsumer is skipped without notice.
            foreach (Type consumer in consumers) if (ActivatorUtilities.GetServiceOrCreateInstance(_provider, consumer) is MelnorenConsumer instance) instances.Add(instance);
            RedisConsumerHandler handler = new RedisConsumerHandler(_provider, key, instances);
            // GetOrAdd keeps a handler already stored for the queue, so a repeated run does not
            // replace it.
            RedisConsumerHandler runtime = _runtimes.GetOrAdd(key, handler);
            tasks.Add(runtime.Start(stoppingToken));
        }

        // Each Start returns once its subscription is set up, so this await ends early while
        // messages keep arriving through the subscription callbacks.
        await Task.WhenAll(tasks);
    }
    
    private static ConcurrentDictionary<RedisConsumerAttribute, List<Type>> GetMaps()
    {
        Assembly? assembly = Assembly.GetEntryAssembly();
        ConcurrentDictionary<RedisConsumerAttribute, List<Type>> maps = new ConcurrentDictionary<RedisConsumerAttribute, List<Type>>();
        if (assembly is null) return maps;
        List<TypeInfo> consumers = assembly.DefinedTypes.Where(x => x.IsBasedOn(typeof(MelnorenConsumer<>)) && x.HasAttribute<RedisConsumerAttribute>()).ToList();

        foreach (TypeInfo consumer in consumers)
        {
            IEnumerable<RedisConsumerAttribute> attributes = consumer.GetCustomAttributes<RedisConsumerAttribute>();
            // A class with several attributes joins several groups, one per queue.
            foreach (RedisConsumerAttribute attribute in attributes) maps.GetOrAdd(attribute, new List<Type>()).Add(consumer);
        }

        return maps;
    }
}
