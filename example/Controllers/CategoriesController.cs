/*
 * Exposes categories under the "categories" route and refuses to change a category while any
 * product still points to it through its CategoryCode.
 */
using Melnoren.Apis.Controllers;
using Melnoren.Example.Entities;
using Melnoren.Example.Requests;
using Melnoren.Example.Services;
using Microsoft.AspNetCore.Mvc;

namespace Melnoren.Example.Controllers;

[ApiController]
[Route("categories")]
public class CategoriesController(IServiceProvider provider, ICategoryService categories, IProductService products)
    : BaseController<Category, CategoryFilterRequest, CategoryActionRequest>(provider)
{
    /// <summary>
    /// A category that products still name cannot be changed, deleted or unpublished.
    /// </summary>
    protected override async Task<bool> CanUpdateAsync(string idOrCode, CancellationToken token)
    {
        var category = await categories.GetByIdOrCode(idOrCode, token);
        // An unknown id or code passes this check; otherwise the check holds only when no product
        // matches, so a category with 3 products coded to it gives false.
        return category is null || await products.Count(x => x.CategoryCode == category.Code, token) == 0;
    }
}
