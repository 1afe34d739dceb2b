/*
 * Registers MongoDB services from the "mongo" configuration section. At startup it builds the
 * options, one client and one database, and shares them as singletons together with an open
 * generic repository and a "mongo" health check. The health check resolves IMongoDatabase from the
 * container when it runs, so it depends on the database registration made earlier in the same
 * method. GetRepository builds repositories directly instead of resolving them from the container.
 */
using Melnoren.Apis.Services.Mongo.Options;
using Melnoren.Apis.Services.Mongo.Repositories;
using Melnoren.Apis.Services.Mongo.Repositories.Abstractions;
using Elastic.Apm.MongoDb;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using Melnoren.Apis.Services.Mongo.Healths;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Melnoren.Apis.Entities;

namespace Melnoren.Apis.Services.Mongo
{
    internal static class MongoExtensions
    {
        public static void UseMelnorenMongo(this IServiceCollection services, WebHostBuilderContext context)
        {
            var section = context.Configuration.GetSection("mongo");
            // Without a mongo section nothing is registered, including the health check and the
            // repositories.
            if (!section.Exists())
                return;
            var options = new MongoOptions(section);
            var client = GetClient(options);
            var database = client.GetDatabase(options.Database);
            services.AddSingleton(options);
            services.AddSingleton(client);
            services.AddSingleton(database);

            services.AddSingleton(typeof(IMongoRepository<>), typeof(MongoRepository<>));
            services.AddHealthChecks().AddMongo();
        }

        private static IHealthChecksBuilder AddMongo(
            this IHealthChecksBuilder builder,
            HealthStatus? failureStatus = default,
            IEnumerable<string>? tags = default,
            TimeSpan? timeout = default)
        {
            return builder
                .Add(new HealthCheckRegistration(
                    "mongo",
                    sp => new MongoHealthCheck(sp.GetRequiredService<IMongoDatabase>()),
                    failureStatus,
                    tags,
                    timeout));
        }

        /// <summary>
        /// Each call constructs a new repository, outside the container's singleton registration.
        /// </summary>
        public static IMongoRepository<T> GetRepository<T>(this IServiceProvider provider) where T : BaseEntity => new MongoRepository<T>(provider);
        public static IMongoRepository<T> GetRepository<T>(this IServiceProvider provider, string name) where T : BaseEntity => new MongoRepository<T>(provider, name);

        private static IMongoClient GetClient(MongoOptions options)
        {
            MongoClientSettings settings = MongoClientSettings.FromConnectionString(options.ConnectionString);
            // This assignment overrides any pool size given in the connection string.
            settings.MaxConnectionPoolSize = 512;
            if (options.Apm)
            {
                // When Apm is set, the Elastic APM subscriber is attached to the cluster so driver
                // commands are traced. The cast through object is needed to pass it as the
                // driver's IEventSubscriber.
                settings.ClusterConfigurator = builder =>
                {
                    MongoDbEventSubscriber subscriber = new MongoDbEventSubscriber();
                    builder.Subscribe((MongoDB.Driver.Core.Events.IEventSubscriber)(object)subscriber);
                };
            }

            return new MongoClient(settings);
        }
    }
}
