using Melnoren.Apis.Services.Attributes;

namespace Melnoren.Example.Entities;

/// <summary>
/// A product with the category it names.
/// </summary>
public class ProductView : Product
{
    [ReferenceFor("category", nameof(CategoryCode), nameof(Code), nameof(Category))]
    public Category? Category { get; set; }
}
