/*
 * Drives the shared example service over HTTP through ExampleFixture. It checks that product
 * writes are refused without a valid token, that the token's user fills the audit fields on create
 * and update, and that the update's outgoing message names the user who made the update.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Tests;

/// <summary>
/// The example's product writes need a token of the realm in its "keycloak" section.
/// </summary>
[Collection("example")]
public class SignInTests(ExampleFixture example)
{
    [Fact]
    public async Task Writes_need_a_realm_token_whose_user_fills_the_audit_fields()
    {
        var category = await example.PostJsonAsync("categories/create", new { name = "Bảo mật" });
        var body = new { name = "Khóa", categoryCode = category["code"] };

        // A request with no token and a request with a malformed token are both refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await example.PostAsync("products/create", body)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await example.PostAsync("products/create", body, "not.a.token")).StatusCode);

        var created = await example.PostJsonAsync("products/create", body, await example.GetTokenAsync("judy"));
        Assert.Equal(("judy", "judy"), (created["createdBy"]?.ToString(), created["lastModifiedBy"]?.ToString()));

        var code = created["code"]!.ToString();
        // An update by a second user changes only lastModifiedBy; createdBy keeps the creator.
        var update = await example.PostAsync($"products/update/{code}", body, await example.GetTokenAsync("kim"));
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        // The product is read back without sending a token.
        var updated = await example.PostJsonAsync($"products/{code}");
        Assert.Equal(("judy", "kim"), (updated["createdBy"]?.ToString(), updated["lastModifiedBy"]?.ToString()));

        // AUTH_USERNAME names the user in the message the controller sends.
        var sent = (await example.WaitForLogsAsync(x => x.SelectToken("message.queue")?.ToString() == "producer-message"
            && x.SelectToken("content.message")?.ToString().Contains($"\"command\":\"update\",\"code\":\"{code}\"") == true)).Single();
        // content.message holds JSON as a string, so it is parsed a second time to read its by
        // field.
        Assert.Equal("kim", JObject.Parse(sent.SelectToken("content.message")!.ToString())["by"]?.ToString());
    }
}
