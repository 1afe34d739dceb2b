/*
 * Registers each broker's services only when its configuration section exists. Kafka and RabbitMQ
 * also need their options to report IsConfigured; they then get singleton options, a transient
 * producer handler under both its interface and its concrete type, a hosted consumer service and a
 * health check. Redis gets only the producer handler and the consumer service, and its handlers
 * resolve an AsyncLazy<IConnectionMultiplexer> from the container. Producer classes are found by
 * scanning the entry assembly, and two helpers log consumed and produced messages as warning-level
 * tracing entries.
 */
namespace Melnoren.Apis.Messages;

using System.Collections.Concurrent;
using System.Reflection;
using Melnoren.Apis.Logs;
using Melnoren.Apis.Messages.Kafka.Handlers;
using Melnoren.Apis.Messages.Kafka.Handlers.Abstractions;
using Melnoren.Apis.Messages.Kafka.Healths;
using Melnoren.Apis.Messages.Kafka.Options;
using Melnoren.Apis.Messages.Kafka.Services;
using Melnoren.Apis.Messages.Models;
using Melnoren.Apis.Messages.Rabbit.Handlers;
using Melnoren.Apis.Messages.Rabbit.Handlers.Abstractions;
using Melnoren.Apis.Messages.Rabbit.Healths;
using Melnoren.Apis.Messages.Rabbit.Options;
using Melnoren.Apis.Messages.Rabbit.Services;
using Melnoren.Apis.Messages.Redis.Attributes;
using Melnoren.Apis.Messages.Redis.Handlers;
using Melnoren.Apis.Messages.Redis.Handlers.Abstractions;
using Melnoren.Apis.Messages.Redis.Services;
using Melnoren.Commons;
using Microsoft.Extensions.Diagnostics.HealthChecks;

internal static class MessageExtensions
{
    public static void AddMelnorenMessageKafka(this IServiceCollection services, WebHostBuilderContext context)
    {
        IConfigurationSection section = context.Configuration.GetSection("kafka");
        // With no "kafka" section nothing is registered, so no Kafka consumer runs and no producer
        // handler can be injected.
        if (!section.Exists()) return;
        KafkaOptions options = new KafkaOptions(section);
        if (!options.IsConfigured) return;
        services.AddSingleton(options);
        // Both registrations are transient, so every injection, whether by interface or by
        // concrete type, gets its own handler.
        services.AddTransient<IKafkaProducerHandler, KafkaProducerHandler>();
        services.AddTransient<KafkaProducerHandler>();
        services.AddHostedService<KafkaConsumerBackgroundService>();
        services.AddHealthChecks().AddKafka(options);
    }
    
    /// <summary>
    /// The health check is created once here from the producer config. A null failure status, tags
    /// and timeout leave the HealthCheckRegistration defaults, so a failed check reports Unhealthy.
    /// </summary>
    private static IHealthChecksBuilder AddKafka(this IHealthChecksBuilder builder, KafkaOptions options,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
        => builder.Add(new HealthCheckRegistration(
            name: "kafka",
            instance: new KafkaHealthCheck(options.GetProducerConfig()),
            failureStatus: failureStatus,
            tags: tags,
            timeout: timeout
        ));

    public static void AddMelnorenMessageRabbit(this IServiceCollection services, WebHostBuilderContext context)
    {
        IConfigurationSection section = context.Configuration.GetSection("rabbit");
        if (!section.Exists()) return;
        RabbitOptions options = new RabbitOptions(section);
        if (!options.IsConfigured) return;
        // RabbitConsumerBackgroundService resolves this singleton with GetRequiredService, and
        // that hosted service is registered only on this same path.
        services.AddSingleton(options);
        services.AddTransient<IRabbitProducerHandler, RabbitProducerHandler>();
        services.AddTransient<RabbitProducerHandler>();
        services.AddHostedService<RabbitConsumerBackgroundService>();
        services.AddHealthChecks().AddRabbit(options);
    }
    
    private static IHealthChecksBuilder AddRabbit(this IHealthChecksBuilder builder, RabbitOptions options,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
        => builder.Add(new HealthCheckRegistration(
            name: "rabbit",
            instance: new RabbitHealthCheck(options.GetConnectionFactory()),
            failureStatus: failureStatus,
            tags: tags,
            timeout: timeout
        ));
    
    public static void AddMelnorenMessageRedis(this IServiceCollection services, WebHostBuilderContext context)
    {
        IConfigurationSection section = context.Configuration.GetSection("redis");
        // Unlike Kafka and RabbitMQ, only the section's existence is checked, and no options or
        // health check are registered.
        if (!section.Exists()) return;
        services.AddTransient<IRedisProducerHandler, RedisProducerHandler>();
        services.AddTransient<RedisProducerHandler>();
        services.AddHostedService<RedisConsumerBackgroundService>();
    }
    
    public static void AddMelnorenProducers(this IServiceCollection services)
    {
        Assembly? assembly = Assembly.GetEntryAssembly();
        // Without an entry assembly, no producers are registered.
        if (assembly is null) return;
        foreach (TypeInfo producer in assembly.DefinedTypes.Where(x => x.IsBasedOn(typeof(MelnorenProducer<>)) && !x.IsAbstract).ToList())
        {
            // Each producer is a singleton keyed by its concrete type. ActivatorUtilities builds
            // it on first resolution and fills its constructor parameters from the provider.
            services.AddSingleton(producer, provider => ActivatorUtilities.CreateInstance(provider, producer));
        }
    }

    /// <summary>
    /// The log call runs on a thread-pool task, so awaiting it keeps the caller waiting for the
    /// write but off the caller's own thread. The "queue" field under "message" is a fixed label,
    /// while the real queue name goes under "content".
    /// </summary>
    public static async Task LogConsumerMessage(this ILogger logger,  string queue, string message, long duration)
    {
        await Task.Factory.StartNew(() =>
        {
            Dictionary<string, object> messages = new()
            {
                ["message"] = new { queue = "consumer-message", duration },
                ["content"] = new { queue, message }
            };

            logger.LogJsonWarning(new TracingComponent(messages));
        });
    }
    
    /// <summary>
    /// Same shape as LogConsumerMessage but with no queue name, since only the message and duration
    /// are passed.
    /// </summary>
    public static async Task LogProducerMessage(this ILogger logger,  string message, long duration)
    {
        await Task.Factory.StartNew(() =>
        {
            Dictionary<string, object> messages = new()
            {
                ["message"] = new { queue = "producer-message", duration },
                ["content"] = new { message }
            };

            logger.LogJsonWarning(new TracingComponent(messages));
        });
    }
}
