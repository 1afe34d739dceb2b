using Melnoren.Example.Requests;
using Swashbuckle.AspNetCore.Filters;

namespace Melnoren.Example.Examples;

/// <summary>
/// The request shown in the API documents for creating a product.
/// </summary>
public class ProductActionRequestExample : IExamplesProvider<ProductActionRequest>
{
    public ProductActionRequest GetExamples() => new()
    {
        Name = "Điện thoại Lumen 5",
        CategoryCode = "CATEGORY-20261200001ABC",
        Price = 4990000,
        ReleaseDate = new DateOnly(2026, 12, 18),
        SupplierPhone = "0900000000"
    };
}
