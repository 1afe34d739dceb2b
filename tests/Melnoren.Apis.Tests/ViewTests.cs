/*
 * Creates a fresh category and a product in it through the example, then checks the responses. The
 * single-product read and the paged read return views with the category embedded, while the
 * unpaged list returns entities without it. Only the product creation carries carol's token, and
 * category creation works without one.
 */
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Tests;

/// <summary>
/// The products controller of the example answers with views that join the category.
/// </summary>
[Collection("example")]
public class ViewTests(ExampleFixture example)
{
    [Fact]
    public async Task Product_views_carry_the_category_they_name()
    {
        var token = await example.GetTokenAsync("carol");
        // The GUID makes the category unique on the shared fixture, so filtering by its code finds
        // only this test's product.
        var category = await example.PostJsonAsync("categories/create", new { name = $"Đồng hồ {Guid.NewGuid():N}" });
        var categoryCode = category["code"]!.ToString();
        var product = await example.PostJsonAsync("products/create",
            new { name = "Đồng hồ thông minh", categoryCode, price = 1.5, releaseDate = "2026-12-18" }, token);

        // The read route is a POST with no body, and the id-or-code segment takes the product's
        // code here.
        var view = await example.PostJsonAsync($"products/{product["code"]}");
        Assert.Equal(category["name"]?.ToString(), view["category"]?["name"]?.ToString());
        Assert.Equal(categoryCode, view["category"]?["code"]?.ToString());

        var page = await example.PostJsonAsync("products/1/10", new { categoryCode });
        // The category is new, so the filtered page counts exactly the one product created above.
        Assert.Equal(1, page["count"]!.Value<int>());
        Assert.Equal(categoryCode, Assert.Single(page["models"]!)["category"]?["code"]?.ToString());

        // The list is of entities, not views.
        var list = (JArray)await example.PostJsonAsync("products");
        // Other tests' products share this list, so the product is found by its code.
        Assert.Null(list.Single(x => x["code"]!.ToString() == product["code"]!.ToString())["category"]);
    }
}
