/*
 * Queues a message in Redis by pushing it onto the tail of the list named after the queue, then
 * publishing on the channel with the same name. That publish wakes RedisConsumerHandler
 * subscribers, which pop from the list's head, so messages come out first-in, first-out.
 */
using Melnoren.Apis.Messages.Redis.Handlers.Abstractions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace Melnoren.Apis.Messages.Redis.Handlers;

internal class RedisProducerHandler : IRedisProducerHandler, IDisposable
{
    private readonly AsyncLazy<IConnectionMultiplexer> _connection;
    private readonly ILogger<RedisProducerHandler> _logger;

    public RedisProducerHandler(AsyncLazy<IConnectionMultiplexer> connection, ILogger<RedisProducerHandler> logger)
    {
        _connection = connection;
        _logger = logger;
    }
    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    ~RedisProducerHandler()
    {
        Dispose(false);
    }
    
    public async Task SendAsync(string queue, string message, CancellationToken token = default)
    {
        try
        {
            var connection = await _connection;
            IDatabase database = connection.GetDatabase();
            // The push must come before the publish, or a woken subscriber could pop before the
            // item exists.
            await database.ListRightPushAsync(queue, message);
            ISubscriber subscriber = connection.GetSubscriber();
            await subscriber.PublishAsync(queue, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        catch (Exception e)
        {
            // Failures are logged and rethrown, so the caller learns that nothing was stored.
            _logger.LogError($"RedisProducerHandler send exception with message {e.Message} and trace {e.StackTrace}");
            throw;
        }
    }

    public async Task SendAsync(string queue, object value, CancellationToken token = default)
    {
        // Strings are sent as they are rather than through JSON, which would wrap them in quotes.
        if (value is string message)
        {
            await SendAsync(queue, message, token);
            return;
        }
        await SendAsync(queue, JsonConvert.SerializeObject(value), token);
    }
}
