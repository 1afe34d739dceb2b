/*
 * Registers MongoDB services only when a "mongo" configuration section exists. It builds one
 * client from the options and resolves the configured database. The options, client, database and
 * an open generic repository are then registered as singletons, along with a "mongo" health check.
 * Without the section this method registers nothing. The GetRepository helpers construct
 * repositories straight from a provider instead of taking them from the container.
 */
#pragma warning disable CS1591
// ReSharper disable CheckNamespace
using Melnoren.Apis.Services.Mongo.Healths;
using Melnoren.Apis.Services.Mongo.Options;
using Melnoren.Apis.Services.Mongo.Repositories;
using Melnoren.Apis.Services.Mongo.Repositories.Abstractions;
using Elastic.Apm.MongoDb;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MongoDB.Driver;

namespace Microsoft.Extensions.DependencyInjection;

internal static class MongoExtensions
{
    public static void UseMelnorenMongo(this IServiceCollection services, WebHostBuilderContext context)
    {
        var section = context.Configuration.GetSection("mongo");

        if (!section.Exists())
        {
            return;
        }

        var options = new MongoOptions(section);
        // The client is created eagerly during registration, before the container is built, and
        // that one instance is shared by every consumer.
        var mongo = GetClient(options);
        var db = mongo.GetDatabase(options.Database);

        services.AddSingleton(options);
        services.AddSingleton(mongo);
        services.AddSingleton(db);
        // Open generic mapping: a request for IMongoRepository<X> yields a MongoRepository<X>,
        // with one singleton per closed type.
        services.AddSingleton(typeof(IMongoRepository<>), typeof(MongoRepository<>));
        services.AddHealthChecks().AddMongo();
    }

    private static IHealthChecksBuilder AddMongo(
        this IHealthChecksBuilder builder,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
    {
        // The health check resolves IMongoDatabase at check time, so it depends on the database
        // singleton registered above; a null failureStatus means a failure reports Unhealthy.
        return builder.Add(new HealthCheckRegistration(
            name: "mongo", // Unique name for the health check
            sp => new MongoHealthCheck(sp.GetRequiredService<IMongoDatabase>()),
            failureStatus,
            tags,         
            timeout)
        );
    }

    public static IMongoRepository<T> GetRepository<T>(this IServiceProvider provider) where T : Melnoren.Apis.Entities.BaseEntity
    {
        // Builds a new repository on every call rather than returning the container's singleton.
        return new MongoRepository<T>(provider);
    }

    public static IMongoRepository<T> GetRepository<T>(this IServiceProvider provider, string name) where T : Melnoren.Apis.Entities.BaseEntity
    {
        return new MongoRepository<T>(provider, name);
    }
    
    private static IMongoClient GetClient(MongoOptions options)
    {
        var settings = MongoClientSettings.FromConnectionString(options.ConnectionString);
        // Set after parsing, so this overrides any pool size given in the connection string.
        settings.MaxConnectionPoolSize = 512;

        if (options.Apm)
        {
            settings.ClusterConfigurator = cb =>
            {
                // Casting through object makes this compile whatever the compiler knows about the
                // subscriber type; the actual type check happens at runtime when the cluster is
                // configured.
                cb.Subscribe((MongoDB.Driver.Core.Events.IEventSubscriber)(object)new MongoDbEventSubscriber());
            };
        }

        return new MongoClient(settings);
    }
}
