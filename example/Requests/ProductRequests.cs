/*
 * Turns product requests into queries and updates. The filter adds a category match to the base
 * expression, and the action request sets every product field on the base update.
 */
using System.Linq.Expressions;
using Melnoren.Apis.Logs.Attributes;
using Melnoren.Apis.Requests;
using Melnoren.Apis.Services.Abstractions;
using Melnoren.Commons;
using Melnoren.Example.Entities;

namespace Melnoren.Example.Requests;

public class ProductFilterRequest : EmptyFilterRequest<Product>
{
    public string? CategoryCode { get; set; }

    public override async Task<Expression<Func<Product, bool>>> ToExpression(IServiceProvider provider)
    {
        var expression = await base.ToExpression(provider);
        // A blank CategoryCode keeps the base expression, so products of any category match;
        // otherwise only products with exactly that code match.
        return CategoryCode.IsStringEmpty() ? expression : expression.And(x => x.CategoryCode == CategoryCode);
    }
}

public class ProductActionRequest : EmptyActionRequest<Product>
{
    public string? Name { get; set; }

    /// <summary>
    /// Free text that may be long, so it is left out of the request log.
    /// </summary>
    [JsonExclude]
    public string? Description { get; set; }

    public string CategoryCode { get; set; } = string.Empty;

    public decimal Price { get; set; }

    public DateOnly ReleaseDate { get; set; }

    /// <summary>
    /// Personal data, logged as "***".
    /// </summary>
    [JsonMask]
    public string? SupplierPhone { get; set; }

    public override IUpdateExpression<Product> ToExpression(IBaseService<Product> service)
    {
        // Each value is passed on as the request holds it, so a body that omits Price passes 0 and
        // one that omits Name passes null.
        return base.ToExpression(service)
            .Set(x => x.Name, Name)
            .Set(x => x.Description, Description)
            .Set(x => x.CategoryCode, CategoryCode)
            .Set(x => x.Price, Price)
            .Set(x => x.ReleaseDate, ReleaseDate)
            .Set(x => x.SupplierPhone, SupplierPhone);
    }
}
