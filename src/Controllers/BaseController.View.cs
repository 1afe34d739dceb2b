/*
 * Provides generic POST endpoints over one entity type, all delegating to an IBaseService resolved
 * from dependency injection: a list of active records, paged search, lookup by id or code, create,
 * update, delete, publish and unpublish. Create and update optionally validate with a "create" or
 * "update" rule set, build the update through GetAction then PrepareActionDefinition, and call the
 * service. Update, delete, publish and unpublish first ask CanUpdateAsync. After a successful
 * write, the matching Post*Async hook runs and then PostExecuteAsync with a command name, so
 * subclasses add behaviour by overriding these virtual hooks.
 */
using System.Linq.Expressions;
using System.Threading;
using Melnoren.Apis.Entities;
using Melnoren.Apis.Models;
using Melnoren.Apis.Requests;
using Melnoren.Apis.Services.Abstractions;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Swashbuckle.AspNetCore.Annotations;

namespace Melnoren.Apis.Controllers;

/// <summary>
/// TView derives from TEntity, so a view record carries every entity field plus whatever the view
/// type adds.
/// </summary>
public abstract class BaseController<TEntity, TView, TFilter, TAction>: MelnorenController
    where TEntity : BaseEntity
    where TView : TEntity
    where TFilter : EmptyFilterRequest<TEntity>
    where TAction : EmptyActionRequest<TEntity>
{
    /// <summary>
    /// Kept for per-request lookups: optional validators are resolved from it on each call, and it
    /// is handed to filter.ToExpression.
    /// </summary>
    private readonly IServiceProvider _provider;
    private readonly IBaseService<TEntity, TView> _service;

    protected BaseController(IServiceProvider provider)
    {
        _provider = provider;
        // GetRequiredService throws when no IBaseService<TEntity, TView> is registered, so a
        // missing registration fails when the controller is constructed, before any action runs.
        _service = provider.GetRequiredService<IBaseService<TEntity, TView>>();
    }

    /// <summary>
    /// Returns every record whose Status is "ACTIVE", sorted by Name ascending, with no paging and
    /// no request body.
    /// </summary>
    [HttpPost]
    [SwaggerOperation("Danh sách tất cả bản ghi")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerResponse(StatusCodes.Status400BadRequest, null, typeof(MessageResponse))]
    [SwaggerResponse(StatusCodes.Status500InternalServerError)]
    public virtual async Task<ActionResult<IEnumerable<TEntity>>> GetSelectizeAsync(CancellationToken token)
    {
        var sort = _service.CreateSortExpression().Ascending(x => x.Name);
        Expression<Func<TEntity, bool>> filter = x => x.Status == "ACTIVE";
        var entities = await _service.GetByExpression(filter, sort, token: token);
        return Ok(entities);
    }

    [HttpPost("{page:int}/{quantity:int}")]
    [SwaggerOperation("Tìm kiếm bản ghi theo phân trang")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerResponse(StatusCodes.Status400BadRequest, null, typeof(MessageResponse))]
    [SwaggerResponse(StatusCodes.Status500InternalServerError)]
    public virtual async Task<ActionResult<FetchResult<TView>>> GetByPageAndQuantityAsync(int page, int quantity, [FromBody] TFilter filter, CancellationToken token)
    {
        // GetService returns null when no validator is registered for TFilter, and the filter is
        // then used unchecked; validation comes first so an invalid filter returns 400 before any
        // query is built.
        var validator = _provider.GetService<IValidator<TFilter>>();
        if (validator is not null)
        {
            var validatorResult = await validator.ValidateAsync(filter, token);
            if (!validatorResult.IsValid)
            {
                return ToBadRequest(validatorResult);
            }
        }

        var sort = GetSort(Request.Query);
        var expression = await filter.ToExpression(_provider);
        // A null Text is passed as an empty string, so the service always receives a non-null
        // search text.
        var entities = await _service.SearchViewPagingByExpression(page, quantity, filter.Text ?? string.Empty, expression, sort, token: token);
        return Ok(entities);
    }

    /// <summary>
    /// A null result from the service becomes 404 with a message naming the requested idOrCode.
    /// </summary>
    [HttpPost("{idOrCode}")]
    [SwaggerOperation("Tìm kiếm bản ghi theo mã")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerResponse(StatusCodes.Status400BadRequest, null, typeof(MessageResponse))]
    [SwaggerResponse(StatusCodes.Status500InternalServerError)]
    public virtual async Task<ActionResult<TView>> GetByCodeAsync(string idOrCode, CancellationToken token)
    {
        var entity = await _service.GetViewByIdOrCode(idOrCode, token: token);
        if (entity is null)
        {
            return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
        }
        return Ok(entity);
    }

    [HttpPost("create")]
    [SwaggerOperation("Thêm mới bản ghi")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerResponse(StatusCodes.Status400BadRequest, null, typeof(MessageResponse))]
    [SwaggerResponse(StatusCodes.Status500InternalServerError)]
    public virtual async Task<ActionResult<TEntity>> CreateAsync([FromBody] TAction request, CancellationToken token)
    {
        // With IncludeRuleSets("create"), FluentValidation runs only the rules in the "create"
        // rule set, so rules declared outside any rule set are skipped here.
        var validator = _provider.GetService<IValidator<TAction>>();
        if (validator is not null)
        {
            var validatorResult = await validator.ValidateAsync(request, options => { options.IncludeRuleSets("create"); }, token);
            if (!validatorResult.IsValid)
            {
                return ToBadRequest(validatorResult);
            }
        }

        // The filter compares Id with an ObjectId string produced by GenerateNewId and is handed
        // to the service together with the update built from the request.
        Expression<Func<TEntity, bool>> filter = x => x.Id == ObjectId.GenerateNewId().ToString();
        // The update is built in two steps: GetAction converts the request, then
        // PrepareActionDefinition adds defaults; overriding either step changes both create and
        // update.
        var definition = await GetAction(request);
        var update = await PrepareActionDefinition(request, definition);
        var entity = await _service.CreateAsync(filter, update, token);
        // The post-create hook runs before PostExecuteAsync, which receives "create", the new
        // record's Code and the original request.
        await PostCreateAsync(entity, token);
        await PostExecuteAsync("create", entity.Code, request);
        return Ok(entity);
    }

    [HttpPost("update/{idOrCode}")]
    [SwaggerOperation("Cập nhật bản ghi")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerResponse(StatusCodes.Status400BadRequest, null, typeof(MessageResponse))]
    [SwaggerResponse(StatusCodes.Status500InternalServerError)]
    public virtual async Task<IActionResult> UpdateAsync([FromRoute] string idOrCode, [FromBody] TAction request, CancellationToken token)
    {
        // The CanUpdateAsync gate runs before validation, so a refused idOrCode returns 400 even
        // when the body is valid.
        var isOK = await CanUpdateAsync(idOrCode, token);
        if (!isOK)
        {
            return BadRequest(new MessageResponse {Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"});
        }
        var validator = _provider.GetService<IValidator<TAction>>();
        if (validator is not null)
        {
            var validatorResult = await validator.ValidateAsync(request, options => { options.IncludeRuleSets("update"); }, token);
            if (!validatorResult.IsValid)
            {
                return ToBadRequest(validatorResult);
            }
        }

        // A null result from UpdateAsync is answered with 404.
        var filter = _service.GetFilterExpression(idOrCode);
        var definition = await GetAction(request);
        var update = await PrepareActionDefinition(request, definition);
        var entity = await _service.UpdateAsync(filter, update, token);
        if (entity is null)
        {
            return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
        }
        await PostUpdateAsync(entity, token);
        await PostExecuteAsync("update", entity.Code, request);
        // Success returns an empty 200 body, whereas create returns the record.
        return Ok();
    }

    [HttpPost("delete/{idOrCode}")]
    [SwaggerOperation("Xóa bản ghi")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerResponse(StatusCodes.Status400BadRequest, null, typeof(MessageResponse))]
    [SwaggerResponse(StatusCodes.Status500InternalServerError)]
    public virtual async Task<ActionResult<TEntity>> DeleteAsync([FromRoute] string idOrCode, CancellationToken token)
    {
        // Gated by CanUpdateAsync; delete takes no body, so no validator runs.
        var isOK = await CanUpdateAsync(idOrCode, token);
        if (!isOK)
        {
            return BadRequest(new MessageResponse {Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"});
        }
        var filter = _service.GetFilterExpression(idOrCode);
        var entity = await _service.FindOneDelete(filter, token);
        if (entity is null)
        {
            return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
        }
        // PostExecuteAsync gets no value here because delete has no request body.
        await PostDeleteAsync(entity, token);
        await PostExecuteAsync("delete", entity.Code);
        return Ok(new MessageResponse { Message = "Xóa bản ghi thành công" });
    }

    [HttpPost("published/{idOrCode}")]
    [SwaggerOperation("Xuất bản bản ghi")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerResponse(StatusCodes.Status400BadRequest, null, typeof(MessageResponse))]
    [SwaggerResponse(StatusCodes.Status500InternalServerError)]
    public virtual async Task<ActionResult<TEntity>> PublishedAsync(string idOrCode, CancellationToken token)
    {
        var isOK = await CanUpdateAsync(idOrCode, token);
        if (!isOK)
        {
            return BadRequest(new MessageResponse {Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"});
        }
        // idOrCode goes straight to the service; publishing reuses PostUpdateAsync as its hook,
        // then reports the "published" command.
        var entity = await _service.Published(idOrCode, token);
        if (entity is null)
        {
            return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
        }
        await PostUpdateAsync(entity, token);
        await PostExecuteAsync("published", entity.Code);
        return Ok(entity);
    }

    [HttpPost("unpublished/{idOrCode}")]
    [SwaggerOperation("Hủy xuất bản bản ghi")]
    [SwaggerResponse(StatusCodes.Status200OK)]
    [SwaggerResponse(StatusCodes.Status400BadRequest, null, typeof(MessageResponse))]
    [SwaggerResponse(StatusCodes.Status500InternalServerError)]
    public virtual async Task<ActionResult<TEntity>> UnpublishedAsync(string idOrCode, CancellationToken token)
    {
        var isOK = await CanUpdateAsync(idOrCode, token);
        if (!isOK)
        {
            return BadRequest(new MessageResponse {Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"});
        }
        // Mirrors PublishedAsync, reporting the "unpublished" command.
        var entity = await _service.Unpublished(idOrCode, token);
        if (entity is null)
        {
            return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
        }
        await PostUpdateAsync(entity, token);
        await PostExecuteAsync("unpublished", entity.Code);
        return Ok(entity);
    }

    /// <summary>
    /// Post hooks do nothing by default; overrides run only after the service write returned a
    /// record, within the same request.
    /// </summary>
    protected virtual Task PostCreateAsync(TEntity entity, CancellationToken token)
    {
        return Task.CompletedTask;
    }

    protected virtual Task PostUpdateAsync(TEntity entity, CancellationToken token)
    {
        return Task.CompletedTask;
    }

    protected virtual Task PostDeleteAsync(TEntity entity, CancellationToken token)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called last by every write endpoint with create, update, delete, published or unpublished as
    /// command; value is the request for create and update and null otherwise.
    /// </summary>
    protected virtual Task PostExecuteAsync(string command, string code, object? value = null)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Default allows every idOrCode; returning false makes update, delete, publish and unpublish
    /// answer 400 without calling the service.
    /// </summary>
    protected virtual Task<bool> CanUpdateAsync(string idOrCode, CancellationToken token)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Adds a SetOnInsert of Status "ACTIVE", the status GetSelectizeAsync filters on; overrides
    /// that build their own definition need it for newly inserted records to appear in that list.
    /// </summary>
    protected virtual async Task<IUpdateExpression<TEntity>> PrepareActionDefinition(TAction model, IUpdateExpression<TEntity> definition)
    {
        // Awaiting a completed task keeps the method async with no real work, so overrides can
        // await freely.
        await Task.CompletedTask;
        return definition
            .SetOnInsert(x => x.Status, "ACTIVE");
    }

    protected virtual Task<IUpdateExpression<TEntity>> GetAction(TAction value)
    {
        // Default conversion delegates to the request's own ToExpression, given the service.
        return Task.FromResult(value.ToExpression(_service));
    }

    /// <summary>
    /// Overrides receive the query string to choose a sort; the default sorts by Code ascending,
    /// then CreatedDate descending among equal codes.
    /// </summary>
    protected virtual ISortExpression<TEntity> GetSort(IQueryCollection queries)
    {
        return _service.CreateSortExpression().Ascending(x => x.Code).Descending(x => x.CreatedDate);
    }

    protected BadRequestObjectResult ToBadRequest(FluentValidation.Results.ValidationResult result)
    {
        // All messages are joined with ", ": errors "Name is required" and "Code too long" give
        // data "Name is required, Code too long", sent with error_code "400.00" and a fixed
        // message.
        var message = string.Join(", ", result.Errors.Select(v => v.ErrorMessage));
        return new BadRequestObjectResult(new
        {
            error_code = "400.00",
            message = "Dữ liệu không hợp lệ. Vui lòng kiểm tra lại",
            data = message
        });
    }
}
