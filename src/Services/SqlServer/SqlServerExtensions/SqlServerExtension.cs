/*
 * Registers the SQL Server DbContext, repositories and unit of work from configuration.
 * ConnectionStringAttribute marks a class with the name of one connection string, at most once per
 * class. UseSqlServer builds a SqlServerOption for each matching top-level section. It adds a
 * pooled context when PoolSize is positive and a scoped one otherwise, then adds the options and
 * data services.
 */
using Melnoren.Apis.Services.SqlServer.Options;
using Melnoren.Apis.Services.SqlServer.Repositories;
using Melnoren.Apis.Services.SqlServer.Repositories.Abstracts;
using Melnoren.Apis.Services.SqlServer.UnitOfWork;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Melnoren.Apis.Services.SqlServer.SqlServerExtensions
{
    [AttributeUsage(AttributeTargets.Class,
                    AllowMultiple = false)]

    public class ConnectionStringAttribute : Attribute
    {
        public string ConnectionStringName { get; }

        public ConnectionStringAttribute(string connectionStringName)
        {
            ConnectionStringName = connectionStringName;
        }
    }

    public static class SqlServerExtension
    {
        public static void UseSqlServer(this IServiceCollection service, WebHostBuilderContext context)
        {
            IConfiguration configuration = context.Configuration;
            // Every top-level section whose key contains "database" and that has a ConnectionString
            // is treated as a database config; the credentials section "database" has none.
            var databaseInits = context.Configuration.GetChildren().Where(x => x.Key.Contains("database") && x["ConnectionString"] is not null);
            foreach (var item in databaseInits)
            {
                if (!item.Exists())
                {
                    // This return leaves the whole method, not just the current section, so any
                    // later sections are never registered.
                    return;
                }
                var options = new SqlServerOption(item, configuration);
                if (!options.IsConfigured)
                {
                    // An unconfigured section likewise stops the loop, and sections after it are
                    // skipped.
                    return;
                }

                if (options.PoolSize > 0)
                {
                    // Pooled contexts are reused across requests, up to PoolSize instances.
                    service.AddDbContextPool<SqlServerDbContext>(option =>
                    {
                        option.UseSqlServer(options.Url, null);
                    }, options.PoolSize);
                }
                else
                {
                    // The options are scoped along with the context, so they are rebuilt for each
                    // request scope.
                    service.AddDbContext<SqlServerDbContext>(option =>
                    {
                        option.UseSqlServer(options.Url, null);
                    }, contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);
                }

                // If more than one section gets this far, each pass registers the context and
                // services again, and single resolutions get the last registration.
                service.AddSingleton(options);
                service.AddScoped(typeof(SqlServerRepository<>));
                service.AddScoped(typeof(ISqlServerRepository<>), typeof(SqlServerRepository<>));
                service.AddScoped<ISqlUnitOfWork, SqlUnitOfWork>();
            }
        }
    }
}
