/*
 * Defines the sending side of message queues. A subclass of MelnorenProducer<T> declares its
 * destinations with RabbitProducer, KafkaProducer and RedisProducer attributes, and SendAsync
 * delivers each element to every declared destination in turn. Each transport handler is resolved
 * from the container only when its attribute is present, and is disposed right after use. Every
 * send is timed and logged with the element's text or JSON, whether or not delivery succeeded.
 */
using System.Diagnostics;
using System.Reflection;
using Melnoren.Apis.Messages.Kafka.Attributes;
using Melnoren.Apis.Messages.Kafka.Handlers;
using Melnoren.Apis.Messages.Rabbit.Attributes;
using Melnoren.Apis.Messages.Rabbit.Handlers;
using Melnoren.Apis.Messages.Redis.Attributes;
using Melnoren.Apis.Messages.Redis.Handlers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Melnoren.Apis.Messages;

/// <summary>
/// MelnorenProducer
/// implementasi umum tempat queue atau produce memasukkan modelnya 
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class MelnorenProducer<T> where T : class
{
    #region Readonly 

    private readonly ILogger<MelnorenProducer<T>> _logger;
    
    #endregion
    
    #region Private 

    /// <summary>
    /// Used to resolve the transport handlers on demand, so no handler is held between sends.
    /// </summary>
    private readonly IServiceProvider _provider;

    /// <summary>
    /// Its token is passed to every handler call this producer makes.
    /// </summary>
    private readonly CancellationTokenSource _source;
    #endregion
    
    #region Constructor 
    protected MelnorenProducer(IServiceProvider provider, ILogger<MelnorenProducer<T>> logger)
    {
        _provider = provider;
        _logger = logger;
        _source = new CancellationTokenSource();
    }

    #endregion 

    #region Protected 

    /// <summary>
    /// SendAsync 
    ///  di gunakan pada producer memasukkan pesan ke jenis pesannya 
    /// </summary>
    /// <param name="element"></param>
    public async Task SendAsync(T element)
    {
        var stopWatch = new Stopwatch();
        stopWatch.Start();

        try
        {
            // Transports run one after another in a fixed order: Rabbit, Kafka, Redis. If one
            // throws, the later ones are skipped, but the finally block still logs.
            await TrySendRabbitAsync(element, _source.Token);
            await TrySendKafkaAsync(element, _source.Token);
            await TrySendRedisAsync(element, _source.Token);
        }
        finally
        {
            stopWatch.Stop();

            // Strings are logged as they are. Anything else is serialized to JSON only for this
            // log entry.
            await _logger.LogProducerMessage(
                element is string textElement 
                    ? textElement
                    : JsonConvert.SerializeObject(element),
                stopWatch.ElapsedMilliseconds);
        }
    }
    
    /// <summary>
    /// Elements are sent one at a time, each with its own timing and log entry. The first failure
    /// stops the remaining elements.
    /// </summary>
    public async Task SendAsync(IEnumerable<T> elements)
    {
        foreach (var element in elements)
            await SendAsync(element);
    }

    /// <summary>
    /// Kirim data ke rabbit mq
    /// </summary>
    /// <param name="value"></param>
    /// <param name="token"></param>
    private async Task TrySendRabbitAsync(T value, CancellationToken token = default)
    {
        // GetType() returns the concrete subclass, so the attributes are read from that class. A
        // class with two RabbitProducer attributes sends the same value twice, once for each
        // exchange and routing pair.
        var routes = GetType().GetCustomAttributes<RabbitProducerAttribute>();

        if(routes.Any())
        {
            // The handler is resolved only when at least one route exists, so a producer without
            // Rabbit attributes needs no Rabbit handler registered. The using statement disposes
            // the handler after the loop.
            using var handler = _provider.GetRequiredService<RabbitProducerHandler>();
            foreach (var route in routes)
                await handler.SendAsync(route.Exchange, route.Routing, value, token);
        }
    }


    /// <summary>
    /// Kirim data ke kafka
    /// </summary>
    /// <param name="value"></param>
    /// <param name="token"></param>
    private async Task TrySendKafkaAsync(T value, CancellationToken token = default)
    {
        // Same pattern for Kafka: one send for each KafkaProducer attribute's topic.
        var routes = GetType().GetCustomAttributes<KafkaProducerAttribute>();

        if (routes.Any())
        {
            using var handler = _provider.GetRequiredService<KafkaProducerHandler>();
            foreach (var route in routes)
                await handler.SendAsync(route.Topic, value, token);
        }
    }


    /// <summary>
    /// Kirim data ke redis
    /// </summary>
    /// <param name="value"></param>
    /// <param name="token"></param>
    private async Task TrySendRedisAsync(T value, CancellationToken token = default)
    {
        var routes = GetType().GetCustomAttributes<RedisProducerAttribute>();

        if (routes.Any())
        {
            // Same pattern for Redis: the handler is resolved only when routes exist, and one send
            // is made per queue.
            using var handler = _provider.GetRequiredService<RedisProducerHandler>();
            foreach (var route in routes)
                await handler.SendAsync(route.Queue, value, token);
        }
    }

    #endregion
}
