/*
 * Stamps each request with a time and, for matched endpoints without NoLogAttribute, logs the
 * request. It then runs the rest of the pipeline with the response body buffered in memory, and
 * HandleException turns any thrown exception into a JSON reply. Finally the buffer is copied to
 * the real body, the response and elapsed milliseconds are logged when logging is on, and the real
 * body is put back in place.
 */
using System.Diagnostics;
using Melnoren.Apis.Logs.Attributes;
using Melnoren.Apis.Logs.Constants;
using Melnoren.Commons.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Melnoren.Apis.Logs.Middlewares;

internal class RequestResponseLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<RequestResponseLoggingMiddleware> _logger;

    public RequestResponseLoggingMiddleware(
        RequestDelegate next,
        ILogger<RequestResponseLoggingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task Invoke(HttpContext context)
    {
        var endpoint = context.GetEndpoint();
        // Logging is off when no endpoint matched or it carries NoLogAttribute; the request time
        // below is stamped either way.
        var disabled = endpoint == null || endpoint.Metadata.Any(x => x is NoLogAttribute);

        // tracing purpose
        context.Items["RequestTime"] = DateTime.Now.ToString(LogConstants.DATETIME_LOG_DEFAULT_FORMAT);

        if (!disabled)
        {
            context.Items["AspNetCoreTracing"] = await context.Request.CreateAspNetCoreTracing();
        }

        var watch = Stopwatch.StartNew();

        if (!disabled)
        {
            await _logger.LogRequest(context.Request);
        }

        var originalBodyStream = context.Response.Body;

        // Later middleware and the error reply both write into this buffer, which reaches the
        // client only through the copy in finally.
        await using var responseBody = new MemoryStream();
        context.Response.Body = responseBody;
        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            // The error reply replaces whatever was written before the exception.
            responseBody.SetLength(0);
            await HandleException(context, ex);

            if (!disabled)
            {
                await _logger.LogException(ex);
            }
        }
        finally
        {
            watch.Stop();
            // Writing left the position at the end, so without rewinding nothing would be copied.
            responseBody.Seek(0, SeekOrigin.Begin);
            await responseBody.CopyToAsync(originalBodyStream);

            if (!disabled)
            {
                await _logger.LogResponse(context.Response, watch.ElapsedMilliseconds);
            }

            // The response log reads the buffer, so the real body goes back only after it.
            context.Response.Body = originalBodyStream;
        }
    }

    public static async Task HandleException(HttpContext context, Exception ex)
    {
        // Known exceptions keep their own code and message, file-not-found gives 404 and anything
        // else 500, while the HTTP status is always 400.
        var (code, message) = ex switch
        {
            CaughtableException c => (c.Code, c.Message),
            UncaughtableException u => (u.Code, u.Message),
            FileNotFoundException =>("404", "Không tìm thấy nội dung."),
            _ => ("500", "Có lỗi xảy ra, vui lòng thử lại sau.")
        };

        var json = JsonConvert.SerializeObject(new {code, message});

        context.Response.StatusCode = 400;
        context.Response.ContentType = "application/json";

        await context.Response.WriteAsync(json);
    }
}
