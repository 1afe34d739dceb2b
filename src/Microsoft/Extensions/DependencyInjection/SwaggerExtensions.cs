/*
 * Registers Swagger document generation and later turns on the Swagger JSON endpoint and UI. Both
 * steps read the "swagger" configuration section and share one gate: they are skipped only when
 * that section disables Swagger and the host runs in Production. Call AddMelnorenSwagger while
 * configuring services and UseMelnorenSwagger on the built app. The configuration should not
 * change in between, or the middleware could run without its generator.
 */
#region

using System.Reflection;
using Melnoren.Apis.Documents.Swagger.Options;
using Melnoren.Apis.Documents.Swagger.Secures;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.Filters;
using Swashbuckle.AspNetCore.SwaggerGen;
using SwaggerOptions = Melnoren.Apis.Documents.Swagger.Options.SwaggerOptions;

#endregion

namespace Microsoft.Extensions.DependencyInjection;

internal static class SwaggerExtensions
{
    public static void AddMelnorenSwagger(this IServiceCollection services, WebHostBuilderContext context)
    {
        var swagger = GetSwaggerOptions(context.Configuration);

        // If not, don't register the swagger dependencies
        if (!swagger.Enabled && context.HostingEnvironment.IsProduction())
        {
            return;
        }

        services.AddSwaggerGen(options =>
        {
            // The example is a quoted yyyy-MM-dd string taken from the local clock when the schema
            // is built. The quotes are needed because CreateFromJson parses JSON, and a bare date
            // is not a JSON value.
            options.MapType<DateOnly>(() => new OpenApiSchema
            {
                Type = "string",
                Format = "date",
                Example = OpenApiAnyFactory.CreateFromJson("\"" +
                                                           DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd") +
                                                           "\"")
            });
            
            options.MapType<TimeOnly>(() => new OpenApiSchema
            {
                Type = "string",
                Format = "time",
                Example = OpenApiAnyFactory.CreateFromJson("\"" + TimeOnly.FromDateTime(DateTime.Now).ToString("HH:mm:ss") +
                                                           "\"")
            });
            
            // Dont remove this line. It is needed to enable the annotations in the swagger documentation
            options.EnableAnnotations(true, true);
            options.ExampleFilters();

            // If we added JWT auth, update swagger
            if (swagger.Authorization)
            {
                // The definition is keyed by the scheme's own reference id, so operation
                // requirements that point at SCHEME resolve to this definition.
                options.AddSecurityDefinition(SecureEndpointAuthRequirementFilter.SCHEME.Reference.Id,
                    SecureEndpointAuthRequirementFilter.SCHEME);

                options.OperationFilter<SecureEndpointAuthRequirementFilter>();
            }
            
            // Prepend prefix to swagger paths
            var prefix = swagger.Prefix.Trim();
            // Whitespace is trimmed first, then slashes and spaces, and the result is wrapped in
            // single slashes: " /api/v1/ " becomes "/api/v1/".
            if (!string.IsNullOrEmpty(prefix))
            {
                options.AddServer(new OpenApiServer
                {
                    Url = "/" + prefix.Trim('/', ' ') + "/"
                });
            }
        });

        // Example providers are discovered only in the entry assembly.
        services.AddSwaggerExamplesFromAssemblies(Assembly.GetEntryAssembly());
    }

    private static SwaggerOptions GetSwaggerOptions(this IConfiguration configuration)
        => new(configuration.GetSection("swagger"));

    public static void UseMelnorenSwagger(this WebApplication app)
    {
        var swagger = GetSwaggerOptions(app.Configuration);
        // This is the same gate as in registration, so the middleware is added exactly when the
        // generator was registered.
        if (!swagger.Enabled && app.Environment.IsProduction())
        {
            return;
        }

        app.UseSwagger();
        app.UseSwaggerUI();
    }
}
