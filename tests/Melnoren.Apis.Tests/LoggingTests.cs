/*
 * Checks the log lines written around controller requests and what callers get back from
 * exceptions. Most tests send requests to the shared example process and search its captured
 * console lines by trace id or content. The middleware test runs its own example process on a free
 * port so that only its own lines are read. The last test uses local hosts to show that the body
 * can be read again and that an earlier middleware can still write after logging.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Melnoren.Apis.Logs.Filters;
using Melnoren.Apis.Models;
using Melnoren.Commons.Exceptions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Tests;

/// <summary>
/// The request, response and exception lines of controller requests, and the answer an exception
/// gets.
/// </summary>
[Collection("example")]
public class LoggingTests(ExampleFixture example)
{
    /// <summary>
    /// Returns null for lines without `message.uri`, so the `== true` checks below skip them.
    /// </summary>
    private static string? Uri(JObject line) => line.SelectToken("message.uri")?.ToString();

    [Fact]
    public async Task Requests_are_logged_with_their_trace_and_hidden_fields()
    {
        var trace = Guid.NewGuid().ToString("N")[..16];
        // The filter text is one that no category has, so the logged answer has a count of 0.
        var request = new HttpRequestMessage(HttpMethod.Post, "categories/1/3")
        {
            Content = new StringContent("""{"text":"zzz-none"}""", Encoding.UTF8, "application/json")
        };
        request.Headers.Add("x-b3-traceid", trace);
        request.Headers.Add("x-b3-spanid", "span-1");
        await example.Client.SendAsync(request);

        // Waits for both the request line and the response line that share this trace.
        var lines = await example.WaitForLogsAsync(x => x["traceId"]?.ToString() == trace, 2);
        var requestLine = lines.Single(x => x.SelectToken("message.title")?.ToString() == "request");
        var responseLine = lines.Single(x => x.SelectToken("message.title")?.ToString() == "response");
        Assert.Equal("span-1", requestLine["spanId"]?.ToString());
        Assert.Equal("INFO", requestLine["level"]?.ToString());
        Assert.Equal("melnoren-example", requestLine["application_name"]?.ToString());
        // The line is written by the request filter attribute, not by the middleware, because the
        // middleware is off in the shared process.
        Assert.Equal("Melnoren.Apis.Logs.Filters.MelnorenRequestFilterAttribute", requestLine["logger_name"]?.ToString());
        // The payload is keyed by the action's argument name, here `filter`, and then by the
        // body's fields.
        Assert.Equal("zzz-none", requestLine.SelectToken("request.payload.filter.text")?.ToString());
        Assert.Equal(200, responseLine.SelectToken("response.status")?.Value<int>());
        Assert.Equal(0, responseLine.SelectToken("response.value.count")?.Value<int>());
        // The response line also carries the time the request took.
        Assert.NotNull(responseLine.SelectToken("message.duration"));

        // A result that sets its own status, such as NotFound, is logged with that status.
        var missing = Guid.NewGuid().ToString("N")[..16];
        var notFound = new HttpRequestMessage(HttpMethod.Post, "categories/NO-SUCH-CODE");
        notFound.Headers.Add("x-b3-traceid", missing);
        Assert.Equal(HttpStatusCode.NotFound, (await example.Client.SendAsync(notFound)).StatusCode);
        // `Single` proves that one response line was written for the not-found request, and the
        // next assertion checks that it holds 404.
        var notFoundLine = (await example.WaitForLogsAsync(x => x["traceId"]?.ToString() == missing && x.SelectToken("message.title")?.ToString() == "response")).Single();
        Assert.Equal(404, notFoundLine.SelectToken("response.status")?.Value<int>());

        // Without B3 headers both codes come from the request's trace identifier.
        var category = await example.PostJsonAsync("categories/create", new { name = "Không có trace" });
        // The category's new code only appears in its own response line, so that line is found
        // without knowing its trace.
        var created = (await example.WaitForLogsAsync(x => x.SelectToken("response.value.code")?.ToString() == category["code"]!.ToString())).Single();
        // With no B3 header, the trace is 16 lowercase hex characters, the same format the tests
        // use for their own traces.
        Assert.Matches("^[0-9a-f]{16}$", created["traceId"]!.ToString());
        Assert.Equal(created["traceId"]?.ToString(), created["spanId"]?.ToString());

        // [NoLog] endpoints write nothing; [JsonMask] values show as *** and [JsonExclude] ones not at all.
        await example.Client.GetStringAsync("health/ping");
        var token = await example.GetTokenAsync("dave");
        // `supplierPhone` and `description` are sent so the logged payload can show one of them
        // masked and the other left out.
        await example.PostAsync("products/create", new { name = "Ẩn", categoryCode = category["code"], supplierPhone = "0900", description = "secret" }, token);
        // `First` is used because the match is on name and URI only, and more than one line could
        // share them.
        var productLine = (await example.WaitForLogsAsync(x => Uri(x)?.EndsWith("/products/create") == true && x.SelectToken("request.payload.request.name")?.ToString() == "Ẩn")).First();
        Assert.Equal("***", productLine.SelectToken("request.payload.request.supplierPhone")?.ToString());
        Assert.Null(productLine.SelectToken("request.payload.request.description"));
        // This runs after the other requests and waits, so a ping line, if written, would have had
        // time to reach the queue.
        Assert.DoesNotContain(example.Logs(), x => Uri(x)?.EndsWith("/health/ping") == true);
    }

    [Fact]
    public async Task Exceptions_are_logged_and_answered_with_their_code_and_message()
    {
        var token = await example.GetTokenAsync("erin");
        // An unknown category code makes the product write fail, and that failure comes back as
        // 400.
        var response = await example.PostAsync("products/create", new { name = "Lạc", categoryCode = "NO-SUCH-CATEGORY" }, token);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("400", body["code"]?.ToString());
        Assert.Equal("Không tìm thấy danh mục NO-SUCH-CATEGORY", body["message"]?.ToString());

        // The exception line's message matches the text returned to the caller.
        var exception = (await example.WaitForLogsAsync(x => x.SelectToken("content.message")?.ToString() == "Không tìm thấy danh mục NO-SUCH-CATEGORY")).Single();
        Assert.Equal("CRITICAL", exception["level"]?.ToString());
        Assert.Equal("exception", exception.SelectToken("message.category")?.ToString());

        // Calls the filter's static handler directly, so the exception-to-answer mapping can be
        // checked without a request.
        MessageResponse Answer(Exception ex) => (MessageResponse)MelnorenExceptionFilterAttribute.HandleException(ex).Value!;
        Assert.Equal(("500", "đứt"), (Answer(new UncaughtableException("đứt")).Code, Answer(new UncaughtableException("đứt")).Message));
        Assert.Equal(("404", "Không tìm thấy nội dung."), (Answer(new FileNotFoundException()).Code, Answer(new FileNotFoundException()).Message));
        Assert.Equal(("500", "Có lỗi xảy ra, vui lòng thử lại sau."), (Answer(new InvalidOperationException("x")).Code, Answer(new InvalidOperationException("x")).Message));
        // A missing file gives a body code of `404` but an HTTP status of 400, so the body code
        // and the status are separate values.
        Assert.Equal(400, MelnorenExceptionFilterAttribute.HandleException(new FileNotFoundException()).StatusCode);
    }

    [Fact]
    public async Task The_logging_middleware_logs_requests_and_responses_when_turned_on()
    {
        // A separate queue keeps this process's lines apart from the shared instance's lines.
        var lines = new ConcurrentQueue<string>();
        var url = ExampleFixture.FreeUrl();
        // The quiet settings stop this second instance from taking broker messages away from the
        // shared one.
        var settings = ExampleFixture.Quiet;
        // A double underscore in the environment name maps to the `logs:controller` setting.
        settings["logs__controller"] = "true";
        var process = await ExampleFixture.StartAsync(settings, lines, url);
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri(url) };
            var request = new HttpRequestMessage(HttpMethod.Post, "categories/1/1") { Content = new StringContent("""{"text":"mw"}""", Encoding.UTF8, "application/json") };
            // The bearer token does not need to be valid, because the header is masked as `***`
            // whatever its value.
            request.Headers.Add("Authorization", "Bearer not-a-token");
            await client.SendAsync(request);
            // The output lines arrive through events, so the test waits a little before reading
            // them.
            await Task.Delay(500);

            // Only the middleware's lines are kept, since the filter attribute also logs this
            // request.
            var logged = ExampleFixture.Parse(lines).Where(x => x["logger_name"]?.ToString()?.EndsWith("RequestResponseLoggingMiddleware") == true).ToList();
            var requestLine = logged.Single(x => x.SelectToken("message.type")?.ToString() == "request");
            Assert.Equal("***", requestLine.SelectToken("headers.authorization")?.ToString());
            Assert.Equal("mw", requestLine.SelectToken("request.payload.text")?.ToString());
            var responseLine = logged.Single(x => x.SelectToken("message.type")?.ToString() == "response");
            // The middleware logs the status as `statusCode`, not `status` as the filter does, and
            // it logs the body under `response.content`.
            Assert.Equal(200, responseLine.SelectToken("response.statusCode")?.Value<int>());
            Assert.NotNull(responseLine.SelectToken("response.content.count"));
        }
        finally
        {
            ExampleFixture.Stop(process);
        }
    }

    [Fact]
    public async Task Controllers_can_read_the_body_again_and_earlier_middleware_can_still_write()
    {
        // Buffering is on for controller requests, so an action or filter can read the body again.
        await using (var app = await TestHost.StartAsync(new()))
        {
            using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
            var response = await client.PostAsync("echo", new StringContent("""{"text":"lại"}""", Encoding.UTF8, "application/json"));
            Assert.Equal("""{"text":"lại"}""", await response.Content.ReadAsStringAsync());
        }

        // The logging middleware puts the response body back, so middleware before it still writes.
        await using (var app = await TestHost.StartAsync(new() { ["logs:controller"] = "true" }, configure: app => app.Use(async (context, next) =>
        {
            await next();
            await context.Response.WriteAsync("!");
        })))
        {
            using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
            // `pong!` shows that the ping body and the appended text both reached the client.
            Assert.Equal("pong!", await client.GetStringAsync("health/ping"));
        }
    }
}

/// <summary>
/// Reads the request body once more after model binding has read it.
/// </summary>
[ApiController, Route("echo")]
public class EchoController : ControllerBase
{
    [HttpPost]
    public async Task<string> Post([FromBody] JObject value)
    {
        // Rewinding works here only because the request body is buffered for controller requests.
        // The model binder has already read to the end, so without rewinding the read below would
        // return nothing.
        Request.Body.Position = 0;
        return await new StreamReader(Request.Body).ReadToEndAsync();
    }
}
