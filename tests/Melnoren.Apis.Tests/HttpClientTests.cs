/*
 * Calls the example's category endpoints through its typed client, and checks the HTTP log line
 * that client writes when the example calls itself. The first test builds the client inside a
 * local host pointed at the running example process. Every create, read, update, publish and
 * delete then goes through the client against live data. The second test sends a product write
 * with B3 headers and then finds the resulting outgoing category call in the example's logs by its
 * trace.
 */
using System.Text;
using Melnoren.Example.Clients;
using Melnoren.Example.Requests;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Tests;

/// <summary>
/// The example's typed client of its categories endpoints, configured by "http:categories".
/// </summary>
[Collection("example")]
public class HttpClientTests(ExampleFixture example)
{
    [Fact]
    public async Task Every_call_of_the_typed_client_reaches_the_controller()
    {
        // `http:categories:url` points the client at the shared example process, so these calls
        // reach its real controllers and database.
        await using var app = await TestHost.StartAsync(new() { ["http:categories:url"] = ExampleFixture.Url });
        // Built as the library's registration builds the clients it finds in a service's assembly.
        var client = ActivatorUtilities.CreateInstance<CategoryHttpClient>(app.Services);
        // The GUID makes the name unique, so the filtered page query further down matches exactly
        // one category even on a database that earlier runs left data in.
        var name = $"Máy ảnh {Guid.NewGuid():N}";

        var created = (await client.CreateAsync(new CategoryActionRequest { Name = name }))!;
        Assert.Equal(name, created.Name);
        Assert.Equal(created.Id, (await client.GetByIdOrCodeAsync(created.Code))!.Id);
        // An unknown code gives null instead of an exception, so the client treats not-found as an
        // empty result.
        Assert.Null(await client.GetByIdOrCodeAsync("NOPE"));
        Assert.Contains(await client.GetSelectizeAsync() ?? [], x => x.Code == created.Code);
        // Page 1 with size 5, filtered by the unique name, has to hold only the created category.
        // `Assert.Single` checks that.
        var page = (await client.GetByPageAndQuantityAsync(1, 5, new CategoryFilterRequest { Text = name }))!;
        Assert.Equal(created.Code, Assert.Single(page.Models).Code);

        await client.UpdateAsync(created.Code, new CategoryActionRequest { Name = "Máy ảnh số" });
        Assert.Equal("Máy ảnh số", (await client.GetByIdOrCodeAsync(created.Code))!.Name);
        Assert.Equal("INACTIVE", (await client.UnpublishedAsync(created.Code))!.Status);
        Assert.Equal("ACTIVE", (await client.PublishedAsync(created.Code))!.Status);
        Assert.NotNull(await client.DeleteAsync(created.Code));
        Assert.Null(await client.GetByIdOrCodeAsync(created.Code));
    }

    [Fact]
    public async Task Calls_are_logged_with_the_callers_trace_passed_on()
    {
        var category = await example.PostJsonAsync("categories/create", new { name = "Theo dõi" });
        // The first 16 hex characters of a GUID make a trace id that is unique within this run, so
        // the log search below finds only this request's lines.
        var trace = Guid.NewGuid().ToString("N")[..16];
        var request = new HttpRequestMessage(HttpMethod.Post, "products/create")
        {
            Content = new StringContent($$"""{"name":"Dấu vết","categoryCode":"{{category["code"]}}"}""", Encoding.UTF8, "application/json")
        };
        // The product write is made as a signed-in user, using a token from the sign-in server.
        request.Headers.Add("Authorization", $"Bearer {await example.GetTokenAsync("ivan")}");
        // B3 headers are matched whatever the casing they arrive in.
        request.Headers.Add("X-B3-TraceId", trace);
        request.Headers.Add("X-B3-SpanId", "caller-span");
        await example.Client.SendAsync(request);

        // The product's category check goes out through the typed client.
        var call = (await example.WaitForLogsAsync(x => x.SelectToken("message.type")?.ToString() == "http" && x["traceId"]?.ToString() == trace)).Single();
        Assert.EndsWith($"/categories/{category["code"]}", call.SelectToken("content.uri")?.ToString());
        // The logged header names are lowercase, and they carry the caller's trace and span
        // unchanged. This is how the trace passes on to the downstream call.
        Assert.Equal(trace, call.SelectToken("content.requestHeaders['x-b3-traceid']")?.ToString());
        Assert.Equal("caller-span", call.SelectToken("content.requestHeaders['x-b3-spanid']")?.ToString());
        // The logged response holds the category body returned by the example, so its name matches
        // the category created above.
        Assert.Equal(category["name"]?.ToString(), call.SelectToken("content.response.content.name")?.ToString());

        var health = JObject.Parse(await example.Client.GetStringAsync("health"));
        // The example's health lists its own typed client as `ms-categories`. That entry is
        // healthy because the client's target is the example itself.
        Assert.Equal("Healthy", health.SelectToken("entries.ms-categories.status")?.ToString());
    }
}
