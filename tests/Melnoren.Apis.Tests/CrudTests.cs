/*
 * Drives the example's category endpoints over HTTP through the shared fixture. The tests cover
 * creating records and looking them up by code, id, list and paged search; the update, unpublish,
 * publish and delete cycle; page-size and page-number fallbacks; and the error bodies for refused,
 * invalid, unbindable and unknown records. Because every test writes to the same backing store,
 * the tests make names unique or search by a marker so that records from other tests do not change
 * counts.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Tests;

/// <summary>
/// The categories controller of the example, a BaseController over a MongoService.
/// </summary>
[Collection("example")]
public class CrudTests(ExampleFixture example)
{
    /// <summary>
    /// A 32-character GUID without hyphens is appended, so a name matches only the record this test
    /// created, even when other records with the same text remain in the store.
    /// </summary>
    private static string Unique(string text) => $"{text} {Guid.NewGuid():N}";

    [Fact]
    public async Task Created_records_get_codes_from_a_counter_and_audit_fields_and_are_found()
    {
        var name = Unique("Điện thoại");
        var first = await example.PostJsonAsync("categories/create", new { name, description = "phones" });
        var second = await example.PostJsonAsync("categories/create", new { name = Unique("Máy tính") });

        // yyyyMM, a five-digit counter kept per tag and month, three random characters.
        var code = first["code"]!.ToString();
        Assert.Matches($@"^{DateTime.Now:yyyyMM}\d{{5}}[A-Z0-9]{{3}}$", code);
        // code[6..11] skips the six yyyyMM characters and reads the five counter digits, so if the
        // first record's counter is 41, the second record's must be 42.
        Assert.Equal(int.Parse(code[6..11]) + 1, int.Parse(second["code"]!.ToString()[6..11]));
        Assert.Equal("ACTIVE", first["status"]?.ToString());
        // Both bounds use local time, matching the yyyyMM check above, and the record must have
        // been created within the last minute.
        Assert.InRange(first["createdDate"]!.Value<DateTime>(), DateTime.Now.AddMinutes(-1), DateTime.Now);
        Assert.True(first["lastModified"]!.Value<DateTime>() >= first["createdDate"]!.Value<DateTime>());

        // The same lookup route accepts either the code or the id.
        var byCode = await example.PostJsonAsync($"categories/{code}");
        var byId = await example.PostJsonAsync($"categories/{first["id"]}");
        Assert.Equal(name, byCode["name"]?.ToString());
        Assert.Equal(code, byId["code"]?.ToString());

        var list = (JArray)await example.PostJsonAsync("categories");
        var names = list.Select(x => x["name"]!.ToString()).ToList();
        Assert.Contains(name, names);
        // The list must come back in ordinal order of name and must hold only active records.
        Assert.Equal(names.OrderBy(x => x, StringComparer.Ordinal), names);
        Assert.All(list, x => Assert.Equal("ACTIVE", x["status"]?.ToString()));

        // The search text matches the code's prefix or the accent-free name.
        var byText = await example.PostJsonAsync("categories/1/10", new { text = name.Replace("Điện thoại", "DIEN THOAI") });
        // The replacement keeps the GUID suffix, so only this record can match, and the match
        // shows that the search ignores accents and letter case.
        Assert.Equal(code, Assert.Single(byText["models"]!)["code"]?.ToString());
        Assert.Equal(1, byText["count"]!.Value<int>());
        // A full code also counts as a prefix of itself.
        var byCodePrefix = await example.PostJsonAsync("categories/1/10", new { text = code });
        Assert.Equal(code, Assert.Single(byCodePrefix["models"]!)["code"]?.ToString());
    }

    [Fact]
    public async Task Records_are_updated_unpublished_published_and_deleted()
    {
        var code = (await example.PostJsonAsync("categories/create", new { name = Unique("Tivi") }))["code"]!.ToString();

        var update = await example.PostAsync($"categories/update/{code}", new { name = "Tivi 4K", description = "new" });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        // A successful update answers 200 with an empty body, so the record has to be fetched
        // again to see the change.
        Assert.Empty(await update.Content.ReadAsStringAsync());
        var updated = await example.PostJsonAsync($"categories/{code}");
        Assert.Equal("Tivi 4K", updated["name"]?.ToString());
        Assert.Equal("ACTIVE", updated["status"]?.ToString());

        Assert.Equal("INACTIVE", (await example.PostJsonAsync($"categories/unpublished/{code}"))["status"]?.ToString());
        // An unpublished record drops out of the plain list but can still be published back.
        Assert.DoesNotContain(code, ((JArray)await example.PostJsonAsync("categories")).Select(x => x["code"]!.ToString()));
        Assert.Equal("ACTIVE", (await example.PostJsonAsync($"categories/published/{code}"))["status"]?.ToString());

        Assert.Equal("Xóa bản ghi thành công", (await example.PostJsonAsync($"categories/delete/{code}"))["message"]?.ToString());
        var missing = await example.PostAsync($"categories/{code}");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // After delete the record is gone, and the 404 body names the missing code.
        Assert.Equal($"Không tìm thấy bản ghi với mã {code}", JObject.Parse(await missing.Content.ReadAsStringAsync())["message"]?.ToString());
    }

    [Fact]
    public async Task Paging_falls_back_to_ten_rows_and_the_first_page()
    {
        var marker = Guid.NewGuid().ToString("N");
        // Eleven records share one marker, so a search on the marker counts exactly these.
        for (var i = 0; i < 11; i++) await example.PostJsonAsync("categories/create", new { name = $"{marker} {i}" });

        var defaultQuantity = await example.PostJsonAsync("categories/1/0", new { text = marker });
        Assert.Equal(11, defaultQuantity["count"]!.Value<int>());
        // A quantity of 0 falls back to ten rows, while the count still reports all 11 matches.
        Assert.Equal(10, defaultQuantity["models"]!.Count());

        var pageZero = await example.PostJsonAsync("categories/0/4", new { text = marker });
        var pageOne = await example.PostJsonAsync("categories/1/4", new { text = marker });
        var pageThree = await example.PostJsonAsync("categories/3/4", new { text = marker });
        // Page 0 is treated as page 1, so both return the same rows.
        Assert.Equal(pageOne["models"]!.ToString(), pageZero["models"]!.ToString());
        // With four rows a page, page 3 starts after row 8, which leaves 11 - 8 = 3 rows.
        Assert.Equal(3, pageThree["models"]!.Count());
    }

    [Fact]
    public async Task Refused_invalid_and_missing_records_get_their_answers()
    {
        // The example refuses changes to a category that products still name.
        var token = await example.GetTokenAsync("bob");
        var used = (await example.PostJsonAsync("categories/create", new { name = Unique("Phụ kiện") }))["code"]!.ToString();
        // Only the product creation sends the token; the category calls in this test go without
        // one.
        await example.PostJsonAsync("products/create", new { name = "Sạc nhanh", categoryCode = used }, token);
        foreach (var path in new[] { "update", "delete", "published", "unpublished" })
        {
            var refused = await example.PostAsync($"categories/{path}/{used}", new { name = "x" });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            // All four changes, delete included, are refused with the same "cannot update" message
            // once a product names the category.
            Assert.Equal($"Không thể cập nhật bản ghi với mã {used}", JObject.Parse(await refused.Content.ReadAsStringAsync())["message"]?.ToString());
        }

        // Create runs the "create" rule set, update the "update" one; messages are joined.
        var invalid = await example.PostAsync("categories/create", new { name = "", description = new string('x', 201) });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        var body = JObject.Parse(await invalid.Content.ReadAsStringAsync());
        Assert.Equal("400.00", body["code"]?.ToString());
        // The two broken create rules give one message with their texts joined by a comma and a
        // space, and the code is "400.00".
        Assert.Equal("Tên danh mục là bắt buộc, Mô tả tối đa 200 ký tự", body["message"]?.ToString());
        var free = (await example.PostJsonAsync("categories/create", new { name = Unique("Loa") }))["code"]!.ToString();
        var invalidUpdate = await example.PostAsync($"categories/update/{free}", new { name = "", description = new string('x', 201) });
        // The exact match shows that the update rule set reports only the empty name, even though
        // the description is still over 200 characters.
        Assert.Equal("Tên danh mục không được để trống", JObject.Parse(await invalidUpdate.Content.ReadAsStringAsync())["message"]?.ToString());

        // The raw client is used so that malformed JSON reaches the server unchanged.
        var unbindable = await example.Client.PostAsync("categories/create", new StringContent("{not json", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, unbindable.StatusCode);
        // Both sides are parsed and printed again, so formatting differences do not matter, but
        // the body must have exactly these two fields in this order.
        Assert.Equal(JObject.Parse("""{"code":"400.00","message":"Dữ liệu không hợp lệ. Vui lòng kiểm tra lại"}""").ToString(),
            JObject.Parse(await unbindable.Content.ReadAsStringAsync()).ToString());

        foreach (var path in new[] { "update/NOPE", "delete/NOPE", "published/NOPE", "unpublished/NOPE" })
        {
            var missing = await example.PostAsync($"categories/{path}", new { name = "x" });
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            // An unknown code gives 404 on every change route, and the message names the code that
            // was asked for.
            Assert.Equal("Không tìm thấy bản ghi với mã NOPE", JObject.Parse(await missing.Content.ReadAsStringAsync())["message"]?.ToString());
        }
    }
}
