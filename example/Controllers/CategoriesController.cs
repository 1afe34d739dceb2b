using Melnoren.Apis.Controllers;
using Melnoren.Example.Entities;
using Melnoren.Example.Requests;
using Melnoren.Example.Services;
using Microsoft.AspNetCore.Mvc;

namespace Melnoren.Example.Controllers;

[ApiController]
[Route("categories")]
public class CategoriesController(IServiceProvider provider, IProductService products)
    : BaseController<Category, CategoryFilterRequest, CategoryActionRequest>(provider)
{
    /// <summary>
    /// A category that products still name cannot be changed, deleted or unpublished.
    /// </summary>
    protected override async Task<bool> CanUpdateAsync(string idOrCode, CancellationToken token)
    {
        return await products.Count(x => x.CategoryCode == idOrCode, token) == 0;
    }
}
