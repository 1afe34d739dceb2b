/*
 * Logs the chosen result before it executes, unless the endpoint carries NoLogAttribute, and then
 * lets the result run. The duration counts from the request filter's "StartTime", so it leaves out
 * the time spent writing the response. LogResponse reduces each kind of result to a loggable body.
 */
using Melnoren.Apis.Logs.Attributes;
using Melnoren.Commons;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Logs.Filters;

public class MelnorenResponseFilterAttribute(ILogger<MelnorenResponseFilterAttribute> logger) : IAsyncResultFilter
{
    private readonly ILogger<MelnorenResponseFilterAttribute> _logger = logger;
    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        // Depends on MelnorenRequestFilterAttribute having stored "StartTime" earlier in the same
        // request.
        var start = MelnorenConverts.GetDateTime(context.HttpContext.Items["StartTime"]);
        var headers = context.HttpContext.Request.Headers;
        // Read before next(): a result that carries its own status, such as NotFound, sets it only
        // when it executes, so that status is taken from the result.
        var status = context.Result is IStatusCodeActionResult { StatusCode: { } code } ? code : context.HttpContext.Response.StatusCode;
        // This is an exact type match, as in the other filters, so subclasses of NoLogAttribute do
        // not count.
        var noLog = context.ActionDescriptor.EndpointMetadata.Any(em =>
            em.GetType() == typeof(NoLogAttribute));
        if (!noLog) await LogResponse(headers, status, context.Result, (long)DateTime.Now.Subtract(start).TotalMilliseconds);
        await next();
    }

    /// <summary>
    /// Object results log their value, file results log only metadata and never the file content,
    /// and content results log the raw text with its content type and status.
    /// </summary>
    private async Task LogResponse(IHeaderDictionary headers, int status, IActionResult result, long duration)
    {
        switch (result)
        {
            case ObjectResult objectResult:
                await _logger.LogResponse(headers, status, objectResult.Value, duration);
                break;
            case FileResult fileResult:
                await _logger.LogResponse(headers, status, new
                {
                    fileResult.ContentType,
                    fileResult.FileDownloadName,
                    fileResult.LastModified,
                    fileResult.EntityTag,
                    fileResult.EnableRangeProcessing
                }, duration);
                break;
            case ContentResult contentResult:
                await _logger.LogResponse(headers, status, new {
                    contentResult.ContentType,
                    contentResult.StatusCode,
                    contentResult.Content
                }, duration);
                break;
            default:
                // Results without a body, such as StatusCodeResult or EmptyResult, log an empty
                // object, so only the status and timing remain.
                await _logger.LogResponse(headers, status, new {}, duration);
                break;
        }
    }

}
