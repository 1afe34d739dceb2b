/*
 * Lets a method carry Swashbuckle request-example attributes under its own name, with unchanged
 * behavior.
 */
using Swashbuckle.AspNetCore.Filters;

namespace Melnoren.Apis.Documents.Swagger.Attributes
{
    /// <summary>
    /// Can be applied several times to one action, and is not inherited by overriding methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public class MelnorenSwaggerRequestExampleAttribute(Type requestType, Type examplesProviderType) : SwaggerRequestExampleAttribute(requestType, examplesProviderType)
    {
    }
}
