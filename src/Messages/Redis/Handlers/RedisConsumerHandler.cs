/*
 * Consumes one Redis queue by pairing pub/sub with a list. The channel named after the queue only
 * signals; on each signal the items are popped one by one from the left of the list with the same
 * name until it is empty, and each is handed to every consumer at once.
 */
using Melnoren.Apis.Messages.Redis.Attributes;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Melnoren.Apis.Messages.Redis.Handlers;

internal class RedisConsumerHandler
{
    private readonly AsyncLazy<IConnectionMultiplexer> _connection;
    private readonly RedisConsumerAttribute _attribute;
    private readonly IEnumerable<MelnorenConsumer> _consumers;
    private readonly ILogger<RedisConsumerHandler> _logger;

    internal RedisConsumerHandler(IServiceProvider provider, RedisConsumerAttribute attribute, IEnumerable<MelnorenConsumer> consumers)
    {
        _connection = provider.GetRequiredService<AsyncLazy<IConnectionMultiplexer>>();
        _logger = provider.GetRequiredService<ILogger<RedisConsumerHandler>>();
        _attribute = attribute;
        _consumers = consumers;
    }

    internal async Task Start(CancellationToken token)
    {
        try
        {
            // The AsyncLazy connection is created by its first awaiter and shared by all later
            // ones.
            IConnectionMultiplexer connection = await _connection;
            IDatabase database = connection.GetDatabase();
            ISubscriber subscriber = connection.GetSubscriber();
            (await subscriber.SubscribeAsync(_attribute.Queue)).OnMessage(async value =>
            {
                // Each signal drains the list, so items left by missed signals are taken too. If
                // another subscriber took them first, the pop is empty and nothing is dispatched.
                RedisValue message;
                while ((message = await database.ListLeftPopAsync(_attribute.Queue)).HasValue)
                {
                    try
                    {
                        List<Task> tasks = new List<Task>();
                        foreach (MelnorenConsumer consumer in _consumers) tasks.Add(consumer.ReceiveAsync(_attribute.Queue, message!, token));
                        await Task.WhenAll(tasks);
                    }
                    catch (Exception e)
                    {
                        // The item has already left the list; the error is logged and the next
                        // item is taken.
                        _logger.LogError($"RedisConsumerHandler consumer exception for {_attribute.Queue} with message {e.Message} and trace {e.StackTrace}");
                    }
                }
            });
        }
        catch (Exception e)
        {
            // This covers only connecting and subscribing; the message callback runs later and
            // logs its own errors.
            _logger.LogError($"RedisConsumerHandler consumer exception for {_attribute.Queue} with message {e.Message} and trace {e.StackTrace}");
        }
    }
}
