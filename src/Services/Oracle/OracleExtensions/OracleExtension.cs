using Melnoren.Apis.Services.Oracle.Options;
using Melnoren.Apis.Services.Oracle.Repositories;
using Melnoren.Apis.Services.Oracle.Repositories.Abstracts;
using Melnoren.Apis.Services.Oracle.UnitOfWork;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace Melnoren.Apis.Services.Oracle.OracleExtensions
{
    /// <summary>
    /// Registers the Oracle database services from every configuration section whose key contains
    /// "OrclDbW4ConnectionInfo" and that has a ConnectionString, so a section holding only the
    /// UserID and Password is not registered as a database.
    /// </summary>
    public static class OracleExtension
    {
        public static void UseOracle(this IServiceCollection service, WebHostBuilderContext context)
        {
            //Retorna as configuções da conexão com o banco de dados
            var configuration = context.Configuration;

            // Sections are visited in configuration order. Each one adds another context
            // registration, and the service container resolves the last registration it holds.
            foreach (var configSection in context.Configuration.GetChildren().Where(x => x.Key.Contains("OrclDbW4ConnectionInfo") && x["ConnectionString"] is not null))
            {
                // A section that is absent or not configured returns from the whole method, so any
                // later matching sections are never registered.
                if (!configSection.Exists())
                    return;

                OracleOption options = new(configSection, configuration);

                if (!options.IsConfigured)
                    return;

                //Configura informações referentes a sessões do banco de dados
                if (options.PoolSize > 0)
                {
                    // A positive PoolSize reuses context instances from a pool of that size. Zero
                    // or a negative value falls back to a new context per scope.
                    service.AddDbContextPool<OracleDbContext>(option =>
                    {
                        option.UseOracle(options.Url);
                    }, options.PoolSize);
                }
                else
                {
                    service.AddDbContext<OracleDbContext>(option =>
                    {
                        option.UseOracle(options.Url);
                    });
                }

                // The repositories and unit of work are scoped, so they share the scoped context
                // within one request.
                service.AddSingleton(options);
                service.AddScoped(typeof(OracleRepository<>));
                service.AddScoped(typeof(IOracleRepository<>), typeof(OracleRepository<>));
                service.AddScoped<IOracleUnitOfWork, OracleUnitOfWork>();
            }
        }
    }
}
