/*
 * Turns any unhandled action exception into a BadRequestObjectResult whose body holds a code and a
 * message, and marks the exception handled. It then logs the exception and the response unless the
 * endpoint carries NoLogAttribute. Elapsed time is measured from the "StartTime" item that
 * MelnorenRequestFilterAttribute stores.
 */
using Melnoren.Apis.Logs.Attributes;
using Melnoren.Apis.Logs.Constants;
using Melnoren.Apis.Models;
using Melnoren.Commons;
using Melnoren.Commons.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Logs.Filters;

public class MelnorenExceptionFilterAttribute(ILogger<MelnorenExceptionFilterAttribute> logger)
    : IAsyncExceptionFilter
{
    private readonly ILogger<MelnorenExceptionFilterAttribute> _logger = logger;
    public async Task OnExceptionAsync(ExceptionContext context)
    {
        var start = MelnorenConverts.GetDateTime(context.HttpContext.Items["StartTime"]);
        var noLog = context.ActionDescriptor.EndpointMetadata.Any(em =>
            em.GetType() == typeof(NoLogAttribute));
        var result = HandleException(context.Exception);
        context.Result = result;
        // This is set before the noLog return, so the result replaces the exception even when
        // logging is skipped.
        context.ExceptionHandled = true;
        if (noLog) return;
        await _logger.LogException(context.Exception);
        await _logger.LogResponse(context.HttpContext.Request.Headers, result.StatusCode, result.Value,
            (long)DateTime.Now.Subtract(start).TotalMilliseconds);
    }

    public static ObjectResult HandleException(Exception ex)
    {
        // Known exception types keep their own code and message, FileNotFoundException maps to
        // "404" and anything else to "500"; the code only goes in the body, and the HTTP status is
        // 400 in every case.
        var (code, message) = ex switch
        {
            CaughtableException caught => (caught.Code, caught.Message),
            UncaughtableException caught => (caught.Code, caught.Message),
            FileNotFoundException => ("404", "Không tìm thấy nội dung."),
            _ => ("500", "Có lỗi xảy ra, vui lòng thử lại sau.")
        };
        return new BadRequestObjectResult(new MessageResponse
        {
            Code = code,
            Message = message
        });
    }
}
