/*
 * Before the action runs, stores in HttpContext.Items the start time, a formatted request time,
 * and a tracing snapshot of the request and its action arguments. The response and exception
 * filters read these items later. It then logs the request unless the endpoint carries
 * NoLogAttribute, and calls next.
 */
using Melnoren.Apis.Logs.Attributes;
using Melnoren.Apis.Logs.Constants;
using Melnoren.Commons;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace Melnoren.Apis.Logs.Filters;

internal class MelnorenRequestFilterAttribute(ILogger<MelnorenRequestFilterAttribute> logger) : IAsyncActionFilter
{
    private readonly ILogger<MelnorenRequestFilterAttribute> _logger = logger;
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var headers = context.HttpContext.Request.Headers;
        context.HttpContext.Items["StartTime"] = DateTime.Now;
        context.HttpContext.Items["RequestTime"] = DateTime.Now.ToString(LogConstants.DATETIME_LOG_DEFAULT_FORMAT);
        context.HttpContext.Items["AspNetCoreTracing"] = context.HttpContext.Request.CreateAspNetCoreTracing(context.ActionArguments);
        // This is an exact type match, so a subclass of NoLogAttribute would not suppress logging.
        var noLog = context.ActionDescriptor.EndpointMetadata.Any(em =>
            em.GetType() == typeof(NoLogAttribute));
        if (!noLog) await _logger.LogRequest(headers);
        await next();
    }

}
