/*
 * Marks OpenAPI operations as needing a JWT bearer token when the endpoint carries an authorize
 * attribute and no allow-anonymous attribute. The static scheme is first registered as a security
 * definition, and each secured operation then points to it through its reference id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Melnoren.Apis.Documents.Swagger.Secures
{
    internal class SecureEndpointAuthRequirementFilter : IOperationFilter
    {
        /// <summary>
        /// Expression-bodied, so each access builds a new instance; the reference id links the
        /// requirements to the registered definition.
        /// </summary>
        public static OpenApiSecurityScheme SCHEME => new()
        {
            Scheme = "Bearer",
            BearerFormat = "JWT",
            Name = "Bearer",
            In = ParameterLocation.Header,
            Type = SecuritySchemeType.Http,
            Description = "JWT Authorization header using the Bearer scheme.",
            Reference = new OpenApiReference { Id = "Bearer", Type = ReferenceType.SecurityScheme }
        };
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var attributes = context.ApiDescription.ActionDescriptor.EndpointMetadata.OfType<AuthorizeAttribute>();
            if (attributes.Any())
            {
                var anonymous = context.ApiDescription.ActionDescriptor.EndpointMetadata.OfType<AllowAnonymousAttribute>();
                // Allow-anonymous wins over authorize, so the operation gets no security
                // requirement.
                if (anonymous.Any()) return;
                operation.Security = [
                    new()
                    {
                    // Empty scope list, since bearer schemes have no scopes.
                    [SCHEME] = []
                    }
                    ];
            }
        }
    }
}
