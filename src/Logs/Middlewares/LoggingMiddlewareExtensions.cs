/*
 * Turns ASP.NET Core requests, responses and exceptions into structured log entries.
 * CreateAspNetCoreTracing builds a JSON object from request metadata, including the client address
 * from GetIp, and the request payload, which is either a form summary or the body parsed as JSON.
 * LogRequest, LogResponse and LogException each build a dictionary, mask sensitive headers through
 * GetHeaderValue and pass a TracingComponent to the logger. Body reads rewind the streams
 * afterwards so later readers see the full content.
 */
using Melnoren.Apis.Logs.Middlewares.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using System.Text;

namespace Melnoren.Apis.Logs.Middlewares
{
    internal static class LoggingMiddlewareExtensions
    {
        /// <summary>
        /// GetHeaderValue compares these case-insensitively; a matching header is logged as "***"
        /// instead of its value.
        /// </summary>
        private static readonly string[] SensitiveHeaders = { "authorization", "cookie", "set-cookie" };

        #region Requests

        /// <summary>
        /// Fills the message part synchronously, then awaits the payload read, and serializes both
        /// into one JObject.
        /// </summary>
        public static async ValueTask<JObject> CreateAspNetCoreTracing(this HttpRequest request)
        {
            var aspNetCoreTracing = new AspNetCoreTracing();

            aspNetCoreTracing.Message = CreateAspNetCoreMessage(request);

            aspNetCoreTracing.Request = await CreateAspNetCoreRequest(request);

            return JObject.FromObject(aspNetCoreTracing);
        }

        private static AspNetCoreMessage CreateAspNetCoreMessage(HttpRequest request)
        {
            // RequestTime is empty unless earlier code stored it in
            // HttpContext.Items["RequestTime"]; Uri leaves out the query string, which is recorded
            // as Param.
            return new AspNetCoreMessage
            {
                Method = request.Method,
                Ip = GetIp(request),
                Correlation = request.HttpContext.TraceIdentifier,
                Protocol = request.Protocol,
                RequestTime = request.HttpContext.Items["RequestTime"]?.ToString() ?? string.Empty,
                Uri = $"{request.Scheme}://{request.Host}{request.Path}"
            };
        }

        public static async Task<AspNetCoreRequest> CreateAspNetCoreRequest(HttpRequest request)
        {
            // Form content types are summarized field by field; any other body is read and parsed
            // as JSON.
            return new AspNetCoreRequest
            {
                Param = request.QueryString.ToString(),
                Payload = request.HasFormContentType ? GetRequestFormContent(request) : await GetRequestContent(request)
            };
        }

        private static JToken GetRequestFormContent(HttpRequest request)
        {
            var aspnetcoreForm = new AspNetCoreForm();

            // Several values for one field are joined with "|", so a=1&a=2 logs as "1|2".
            foreach (var name in request.Form.Keys)
                aspnetcoreForm.Infos.TryAdd(name, string.Join("|", request.Form[name].ToList()));

            // Only file metadata is recorded, never the bytes; TryAdd keeps the first file when
            // several share a field name.
            foreach (var file in request.Form.Files)
                aspnetcoreForm.Files.TryAdd(file.Name, GetFileContent(file));

            return JToken.FromObject(aspnetcoreForm);
        }

        private static AspNetCoreFile GetFileContent(IFormFile file)
        {
            return new AspNetCoreFile
            {
                ContentType = file.ContentType,
                ContentDisposition = file.ContentDisposition,
                Length = file.Length,
                Name = file.Name,
                FileName = file.FileName
            };
        }

        private static async Task<JToken> GetRequestContent(HttpRequest request)
        {
            try
            {
                // Buffering makes the body seekable so it can be rewound after reading and the
                // endpoint still receives it from the start.
                request.EnableBuffering();

                var content = string.Empty;

                // A missing or zero ContentLength, as with chunked bodies, skips reading and
                // yields an empty object.
                if (request.ContentLength > 0)
                {
                    using var reader = new StreamReader(request.Body, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);

                    content = await reader.ReadToEndAsync().ConfigureAwait(false);
                }

                request.Body.Seek(0, SeekOrigin.Begin);

                return string.IsNullOrEmpty(content)
                            ? JToken.FromObject(new object())
                            : JToken.Parse(content);
            }
            catch
            {
                // Any failure, including a body such as a=1 that is not valid JSON, logs an empty
                // object instead of throwing.
                return JToken.FromObject(new object());
            }
        }

        #endregion Requests

        #region Settings

        /// <summary>
        /// Headers are checked in this order and the first present wins, returned whole; only when
        /// none is present does it fall back to the connection address, or empty.
        /// </summary>
        public static string GetIp(this HttpRequest request)
        {
            if (request.Headers.TryGetValue("x-original-forwarded-for", out var originalForwardedFor))
                return originalForwardedFor;

            if (request.Headers.TryGetValue("x-real-ip", out var realIp))
                return realIp;

            if (request.Headers.TryGetValue("x-forwarded-for", out var forwardedFor))
                return forwardedFor;

            return request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        }

        #endregion Settings

        #region Logger

        /// <summary>
        /// Logs only the headers and a request type marker; the request entry is an empty object
        /// and the body is not read.
        /// </summary>
        public static async Task LogRequest(this ILogger logger, HttpRequest request)
        {
            await Task.Factory.StartNew(() =>
            {
                var tracing = new Dictionary<string, object>
                {
                    { "headers", request.Headers.ToDictionary(x => x.Key.ToLower(), x => GetHeaderValue(x)) },
                    { "message", new { type = "request" } },
                    { "request", new object() }
                };

                logger.LogJsonInformation(new TracingComponent(tracing));
            });
        }

        public static async Task LogResponse(this ILogger logger, HttpResponse response, long duration = 0)
        {
            // StartNew with an async lambda returns a task of a task; Unwrap makes the await last
            // until the response body has been read and logged.
            await Task.Factory.StartNew(async () =>
            {
                var tracing = new Dictionary<string, object>
                {
                    { "headers", response.Headers.ToDictionary(x => x.Key.ToLower(), x => GetHeaderValue(x)) },
                    { "message", new { type = "response", duration } }
                };

                // When a Content-Disposition header is present, the body is not read and content
                // is an empty string.
                var content = response.Headers.Any(x => "content-disposition".Equals(x.Key, StringComparison.CurrentCultureIgnoreCase))
                                    ? (JToken)string.Empty
                                    : await GetResponseContent(response);

                tracing.Add("response", new { content, statusCode = response.StatusCode });

                logger.LogJsonInformation(new TracingComponent(tracing));
            }).Unwrap();
        }

        public static async Task LogException(this ILogger logger, Exception exception)
        {
            await Task.Factory.StartNew(() =>
            {
                var tracing = new Dictionary<string, object>
                {
                    { "message", new { name = "exception" } },
                    { "content", new AspNetCoreException(exception) }
                };

                logger.LogJsonCritical(new TracingComponent(tracing));
            });
        }

        private static string GetHeaderValue(KeyValuePair<string, StringValues> header)
        {
            return SensitiveHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase)
                        ? "***"
                        : string.Join("|", header.Value.ToList());
        }

        /// <summary>
        /// Text that is not valid JSON is kept as a string token, so "ok" logs as "ok" while
        /// {"a":1} logs as an object.
        /// </summary>
        private static JToken TryParseJToken(this string value)
        {
            try
            {
                return JToken.Parse(value);
            }
            catch
            {
                return JToken.FromObject(value);
            }
        }

        private static async Task<JToken> GetResponseContent(HttpResponse response)
        {
            // Requires a seekable response body; it is rewound before reading and again afterwards
            // so it can still be sent.
            response.Body.Seek(0, SeekOrigin.Begin);

            var content = await new StreamReader(response.Body).ReadToEndAsync();

            response.Body.Seek(0, SeekOrigin.Begin);

            return TryParseJToken(content);
        }

        #endregion Logger
    }
}
