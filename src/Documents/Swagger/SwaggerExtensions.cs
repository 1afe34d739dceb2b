/*
 * Registers and serves Swagger generation and the Swagger UI according to the "swagger"
 * configuration section. AddMelnorenSwagger sets up schemas, annotations, example filters,
 * optional bearer security and a server prefix, and UseMelnorenSwagger adds the middleware. Both
 * return early only when Swagger is disabled and the host runs in production, so in other
 * environments Swagger stays on even when disabled.
 */
using System.Reflection;
using Melnoren.Apis.Documents.Swagger.Options;
using Melnoren.Apis.Documents.Swagger.Secures;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.Filters;

namespace Melnoren.Apis.Documents.Swagger
{
    internal static class SwaggerExtensions
    {
        public static void AddMelnorenSwagger(this IServiceCollection services, WebHostBuilderContext context)
        {
            var swagger = GetSwaggerOptions(context.Configuration);
            // Uses the same condition as UseMelnorenSwagger, so services and middleware are turned
            // on or off together.
            if (!swagger.Enabled && context.HostingEnvironment.IsProduction()) return;
            services.AddSwaggerGen(options =>
            {
                // DateOnly and TimeOnly become string schemas whose examples are the current local
                // date or time at the moment the schema is built.
                options.MapType<DateOnly>(() => new OpenApiSchema
                {
                    Type = "string",
                    Format = "date",
                    Example = new Microsoft.OpenApi.Any.OpenApiString(DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd"))
                });
                options.MapType<TimeOnly>(() => new OpenApiSchema
                {
                    Type = "string",
                    Format = "time",
                    Example = new Microsoft.OpenApi.Any.OpenApiString(TimeOnly.FromDateTime(DateTime.Now).ToString("HH:mm:ss"))
                });
                options.EnableAnnotations(true, true);
                options.ExampleFilters();
                if (swagger.Authorization)
                {
                    options.AddSecurityDefinition(SecureEndpointAuthRequirementFilter.SCHEME.Reference.Id, SecureEndpointAuthRequirementFilter.SCHEME);
                    options.OperationFilter<SecureEndpointAuthRequirementFilter>();
                }
                var prefix = swagger.Prefix.Trim();
                // Removes slashes and spaces from both ends and wraps the result in slashes, so "
                // /api/v1/ " becomes "/api/v1/".
                if (!string.IsNullOrEmpty(prefix)) options.AddServer(new OpenApiServer { Url = $"/{prefix.Trim(['/', ' '])}/" });

            });
            // Scans the entry assembly for example providers; the null-forgiving operator assumes
            // that an entry assembly exists.
            services.AddSwaggerExamplesFromAssemblies(Assembly.GetEntryAssembly()!);
        }
        /// <summary>
        /// Lets both methods read the section in the same way.
        /// </summary>
        private static SwaggerOptions GetSwaggerOptions(this IConfiguration configuration) => new(configuration.GetSection("swagger"));
        public static void UseMelnorenSwagger(this WebApplication app)
        {
            if (!app.Configuration.GetSwaggerOptions().Enabled && app.Environment.IsProduction()) return;
            app.UseSwagger();
            app.UseSwaggerUI();
        }
    }
}
