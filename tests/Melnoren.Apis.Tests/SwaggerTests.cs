/*
 * Reads the example's generated OpenAPI document through the shared ExampleFixture client and
 * checks its paths, a date-formatted property, the Bearer scheme and a request example. The second
 * test starts its own hosts to show how swagger:prefix and swagger:enabled shape the document in
 * each environment.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Tests;

/// <summary>
/// The API documents of the example, and the settings that shape them.
/// </summary>
[Collection("example")]
public class SwaggerTests(ExampleFixture example)
{
    [Fact]
    public async Task Documents_list_the_actions_with_types_security_and_examples()
    {
        var document = JObject.Parse(await example.Client.GetStringAsync("swagger/v1/swagger.json"));
        var paths = (JObject)document["paths"]!;
        // These include route templates with parameters, and they must appear exactly as listed.
        foreach (var path in new[] { "/categories", "/categories/{page}/{quantity}", "/categories/create", "/products/{idOrCode}", "/products/released/{date}" })
            Assert.Contains(path, paths.Properties().Select(x => x.Name));

        // A date-only property is described as a string with format date.
        var release = document.SelectToken("components.schemas.ProductActionRequest.properties.releaseDate")!;
        Assert.Equal("string", release["type"]?.ToString());
        Assert.Equal("date", release["format"]?.ToString());

        // [Authorize] on the products controller, [AllowAnonymous] on its reads.
        Assert.NotNull(document.SelectToken("components.securitySchemes.Bearer"));
        // Bracket notation is needed because the path keys contain slashes and braces.
        Assert.NotNull(paths.SelectToken("['/products/create'].post.security"));
        // The anonymous product read carries no security entry even though its controller requires
        // authorization.
        Assert.Null(paths.SelectToken("['/products/{idOrCode}'].post.security"));
        Assert.Null(paths.SelectToken("['/categories/create'].post.security"));

        var create = paths.SelectToken("['/products/create'].post.requestBody.content['application/json'].example")!;
        Assert.Equal("Điện thoại Lumen 5", create["name"]?.ToString());
    }

    [Fact]
    public async Task Prefix_adds_a_server_and_production_turns_documents_off_unless_enabled()
    {
        // The prefix is given with surrounding spaces and comes out trimmed as the server URL
        // /api/.
        await using (var app = await TestHost.StartAsync(new() { ["swagger:prefix"] = " /api/ " }))
        {
            using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
            var document = JObject.Parse(await client.GetStringAsync("swagger/v1/swagger.json"));
            Assert.Equal("/api/", document.SelectToken("servers[0].url")?.ToString());
        }

        // With swagger:enabled set to false, Production answers 404 while Development still serves
        // the document with 200, as the pairs record.
        foreach (var (environment, expected) in new[] { ("Production", HttpStatusCode.NotFound), ("Development", HttpStatusCode.OK) })
        {
            await using var app = await TestHost.StartAsync(new() { ["swagger:enabled"] = "false" }, environment);
            using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
            Assert.Equal(expected, (await client.GetAsync("swagger/v1/swagger.json")).StatusCode);
        }
    }
}
