/*
 * Serves products under the "products" route. The read endpoints are overridden only to add
 * AllowAnonymous, while the class-level Authorize covers every other endpoint. Create and update
 * first check the request's category against the remote categories service. After each write, the
 * producer sends a ProductMessage carrying the command, the code and the user.
 */
using Melnoren.Apis.Controllers;
using Melnoren.Apis.Documents.Swagger.Attributes;
using Melnoren.Apis.Models;
using Melnoren.Apis.Services.Abstractions;
using Melnoren.Commons.Exceptions;
using Melnoren.Example.Clients;
using Melnoren.Example.Entities;
using Melnoren.Example.Examples;
using Melnoren.Example.Messages;
using Melnoren.Example.Requests;
using Melnoren.Example.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Melnoren.Example.Controllers;

/// <summary>
/// Anyone may read products; writing them needs a signed-in user.
/// </summary>
[ApiController]
[Route("products")]
[Authorize]
public class ProductsController(IServiceProvider provider, IProductService products, CategoryHttpClient categories, ProductProducer producer)
    : BaseController<Product, ProductView, ProductFilterRequest, ProductActionRequest>(provider)
{
    [AllowAnonymous]
    public override Task<ActionResult<IEnumerable<Product>>> GetSelectizeAsync(CancellationToken token)
        => base.GetSelectizeAsync(token);

    [AllowAnonymous]
    public override Task<ActionResult<FetchResult<ProductView>>> GetByPageAndQuantityAsync(int page, int quantity, [FromBody] ProductFilterRequest filter, CancellationToken token)
        => base.GetByPageAndQuantityAsync(page, quantity, filter, token);

    [AllowAnonymous]
    public override Task<ActionResult<ProductView>> GetByCodeAsync(string idOrCode, CancellationToken token)
        => base.GetByCodeAsync(idOrCode, token);

    /// <summary>
    /// Only documents ProductActionRequestExample as the request body; creation itself is the base
    /// behaviour.
    /// </summary>
    [MelnorenSwaggerRequestExample(typeof(ProductActionRequest), typeof(ProductActionRequestExample))]
    public override Task<ActionResult<Product>> CreateAsync([FromBody] ProductActionRequest request, CancellationToken token)
        => base.CreateAsync(request, token);

    /// <summary>
    /// The products released on a day, such as GET products/released/2026-12-18.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("released/{date}")]
    public async Task<ActionResult<List<Product>>> GetReleasedAsync(DateOnly date, CancellationToken token)
    {
        // Matches ReleaseDate exactly, so released/2026-12-18 returns only products whose date is
        // that day.
        return Ok(await products.GetByExpression(x => x.ReleaseDate == date, token: token));
    }

    /// <summary>
    /// A product must name a category that the categories service knows.
    /// </summary>
    protected override async Task<IUpdateExpression<Product>> PrepareActionDefinition(ProductActionRequest model, IUpdateExpression<Product> definition)
    {
        // Runs for both create and update, before the base adds the insert-only status. A missing
        // category stops the write with a CaughtableException, which carries code "400" and this
        // message.
        if (await categories.GetByIdOrCodeAsync(model.CategoryCode) is null)
        {
            throw new CaughtableException($"Không tìm thấy danh mục {model.CategoryCode}");
        }
        return await base.PrepareActionDefinition(model, definition);
    }

    protected override async Task PostExecuteAsync(string command, string code, object? value = null)
    {
        // Name is filled only when value is the ProductActionRequest that create and update pass.
        // Delete, publish and unpublish pass nothing, so their messages carry a null Name.
        await producer.SendAsync(new ProductMessage
        {
            Command = command,
            Code = code,
            Name = (value as ProductActionRequest)?.Name,
            By = AUTH_USERNAME
        });
    }
}
