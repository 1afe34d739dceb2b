using Melnoren.Apis.Entities;

namespace Melnoren.Example.Entities;

public class Product : BaseEntity
{
    /// <summary>
    /// Code of the category the product belongs to; the view joins that category in.
    /// </summary>
    public string CategoryCode { get; set; } = string.Empty;

    public decimal Price { get; set; }

    public DateOnly ReleaseDate { get; set; }

    public string? SupplierPhone { get; set; }
}
