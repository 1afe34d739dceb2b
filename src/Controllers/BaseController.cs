/*
 * Exposes a generic set of POST endpoints over a BaseEntity type: list active records, page
 * through a filter, look up by id or code, create, update, delete, publish and unpublish. The
 * constructor resolves IBaseService<T>, and each endpoint delegates storage work to that service.
 * Update, delete, publish and unpublish first pass the CanUpdateAsync gate. Create and update then
 * run an optional FluentValidation validator, build an update with GetAction followed by
 * PrepareActionDefinition, and call the service. After a successful write, the matching Post* hook
 * runs, then PostExecuteAsync. Subclasses change behaviour by overriding these virtual steps.
 */
using System.Linq.Expressions;
using Melnoren.Apis.Entities;
using Melnoren.Apis.Models;
using Melnoren.Apis.Requests;
using Melnoren.Apis.Services.Abstractions;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using Swashbuckle.AspNetCore.Annotations;

namespace Melnoren.Apis.Controllers
{
    /// <summary>
    /// TFilter must supply ToExpression(IServiceProvider) and Text for paging, and TAction must
    /// supply ToExpression(IBaseService&lt;T&gt;), which GetAction uses to build the update.
    /// </summary>
    public abstract class BaseController<T, TFilter, TAction> : MelnorenController
        where T : BaseEntity
        where TFilter : EmptyFilterRequest<T>
        where TAction : EmptyActionRequest<T>
    {
        /// <summary>
        /// Kept so optional validators can be resolved per call and so filters can resolve their
        /// own dependencies in ToExpression.
        /// </summary>
        private readonly IServiceProvider _provider;
        private readonly IBaseService<T> _service;

        protected BaseController(IServiceProvider provider) : base()
        {
            _provider = provider;
            // GetRequiredService throws when no IBaseService<T> is registered, so the controller
            // cannot be constructed without one.
            _service = provider.GetRequiredService<IBaseService<T>>();
        }

        [HttpPost]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(summary: "Danh sách tất cả bản ghi")]
        public virtual async Task<ActionResult<IEnumerable<T>>> GetSelectizeAsync(
            CancellationToken token)
        {
            // Returns every record whose Status is "ACTIVE", sorted by Name, with no paging.
            var sort = _service
                .CreateSortExpression()
                .Ascending(x => x.Name);
            Expression<Func<T, bool>> filter = x => x.Status == "ACTIVE";
            var values = await _service.GetByExpression(filter, sort, null, token);
            return Ok(values);
        }

        [HttpPost("{page:int}/{quantity:int}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(summary: "Tìm kiếm bản ghi theo phân trang")]
        public virtual async Task<ActionResult<FetchResult<T>>> GetByPageAndQuantityAsync(
            int page,
            int quantity,
            [FromBody] TFilter filter,
            CancellationToken token)
        {
            // GetService returns null when no validator is registered for TFilter, and validation
            // is then skipped entirely.
            var validator = _provider.GetService<IValidator<TFilter>>();
            if (validator is not null)
            {
                var result = await validator.ValidateAsync(filter, token);
                if (!result.IsValid)
                {
                    return ToBadRequest(result);
                }
            }

            // The filter's free text goes to the service separately from the expression, and a
            // null Text is sent as an empty string.
            var expression = await filter.ToExpression(_provider);
            // The default GetSort ignores the query string, so results sort by Code ascending,
            // then CreatedDate descending.
            var sort = GetSort(Request.Query);
            var values = await _service.SearchPagingByExpression(page, quantity, filter.Text ?? string.Empty, expression, sort, null, token);
            return Ok(values);
        }

        [HttpPost("{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(summary: "Tìm kiếm bản ghi theo mã")]
        public virtual async Task<ActionResult<T>> GetByCodeAsync(
            string idOrCode,
            CancellationToken token)
        {
            // A null result from the service becomes a 404 with a message naming the requested
            // idOrCode.
            var values = await _service.GetByIdOrCode(idOrCode, token);
            if (values is null)
            {
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });
            }

            return Ok(values);
        }

        [HttpPost("create")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(summary: "Thêm mới bản ghi")]
        public virtual async Task<ActionResult<T>> CreateAsync(
            [FromBody] TAction request,
            CancellationToken token)
        {
            var validator = _provider.GetService<IValidator<TAction>>();
            if (validator is not null)
            {
                // Only rules in the "create" rule set run here, so TAction validators must put
                // their create rules in that set.
                var result = await validator.ValidateAsync(request, options =>
                {
                    options.IncludeRuleSets("create");
                }, token);

                if (!result.IsValid)
                {
                    return ToBadRequest(result);
                }
            }

            // The filter compares Id with a freshly generated ObjectId string, which no stored
            // record is expected to carry.
            Expression<Func<T, bool>> filter = x => x.Id == ObjectId.GenerateNewId().ToString();
            var actionDefinition = await GetAction(request);
            // Overrides of PrepareActionDefinition should keep the base call, or created records
            // lose the Status of "ACTIVE" that GetSelectizeAsync filters on.
            var action = await PrepareActionDefinition(request, actionDefinition);
            var entity = await _service.CreateAsync(filter, action, token);

            await PostCreateAsync(entity, token);
            // Create passes the request body as the value, so PostExecuteAsync sees what the
            // client sent.
            await PostExecuteAsync("create", entity.Code, request);

            return Ok(entity);
        }

        [HttpPost("update/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(summary: "Cập nhật bản ghi")]
        public virtual async Task<IActionResult> UpdateAsync(
            [FromRoute] string idOrCode,
            [FromBody] TAction request,
            CancellationToken token)
        {
            // The CanUpdateAsync gate runs before validation, so a refused record returns this 400
            // even when the body is also invalid.
            var valid = await CanUpdateAsync(idOrCode, token);
            if (!valid)
            {
                return BadRequest(new MessageResponse
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });
            }

            var validator = _provider.GetService<IValidator<TAction>>();
            if (validator is not null)
            {
                var result = await validator.ValidateAsync(request, options =>
                {
                    options.IncludeRuleSets("update");
                }, token);

                if (!result.IsValid)
                {
                    return ToBadRequest(result);
                }
            }

            // The service builds the match for idOrCode, and the same lookup is used by delete.
            var filter = _service.GetFilterExpression(idOrCode);
            var actionDefinition = await GetAction(request);
            var action = await PrepareActionDefinition(request, actionDefinition);
            var entity = await _service.UpdateAsync(filter, action, token);
            // A null result means nothing matched, so the hooks are skipped and a 404 is returned.
            if (entity is null)
            {
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });
            }

            await PostUpdateAsync(entity, token);
            await PostExecuteAsync("update", entity.Code, request);

            // Unlike create, a successful update returns an empty 200 rather than the entity.
            return Ok();
        }

        [HttpPost("delete/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(summary: "Xóa bản ghi")]
        public virtual async Task<ActionResult<T>> DeleteAsync(
            [FromRoute] string idOrCode,
            CancellationToken token)
        {
            // Delete reuses the update gate and the same "cannot update" message.
            var valid = await CanUpdateAsync(idOrCode, token);
            if (!valid)
            {
                return BadRequest(new MessageResponse
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });
            }

            var filter = _service.GetFilterExpression(idOrCode);
            // The service returns the removed entity, and the delete hooks receive it after it is
            // gone from storage.
            var entity = await _service.FindOneDelete(filter, token);

            if (entity is null)
            {
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });
            }

            await PostDeleteAsync(entity, token);
            // No value is passed, so PostExecuteAsync gets null for delete.
            await PostExecuteAsync("delete", entity.Code);

            return Ok(new MessageResponse
            {
                Message = "Xóa bản ghi thành công"
            });
        }

        [HttpPost("published/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(summary: "Xuất bản bản ghi")]
        public virtual async Task<ActionResult<T>> PublishedAsync(string idOrCode, CancellationToken token)
        {
            var valid = await CanUpdateAsync(idOrCode, token);
            if (!valid)
            {
                return BadRequest(new MessageResponse
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });
            }
            // Publishing reuses PostUpdateAsync, so update-side overrides also fire for publish
            // and unpublish.
            var entity = await _service.Published(idOrCode, token);
            if (entity is null)
            {
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });
            }

            await PostUpdateAsync(entity, token);
            await PostExecuteAsync("published", entity.Code);

            return Ok(entity);
        }

        [HttpPost("unpublished/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(summary: "Hủy xuất bản bản ghi")]
        public virtual async Task<ActionResult<T>> UnpublishedAsync(string idOrCode, CancellationToken token)
        {
            var valid = await CanUpdateAsync(idOrCode, token);
            if (!valid)
            {
                return BadRequest(new MessageResponse
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });
            }
            // Mirrors PublishedAsync but calls Unpublished, with the same gate, 404 handling and
            // update hook.
            var entity = await _service.Unpublished(idOrCode, token);
            if (entity is null)
            {
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });
            }

            await PostUpdateAsync(entity, token);
            await PostExecuteAsync("unpublished", entity.Code);

            return Ok(entity);
        }

        /// <summary>
        /// The Post* hooks do nothing by default and run only after the service call returns a
        /// non-null entity.
        /// </summary>
        protected virtual Task PostCreateAsync(T entity, CancellationToken token)
        {
            return Task.CompletedTask;
        }

        protected virtual Task PostUpdateAsync(T entity, CancellationToken token)
        {
            return Task.CompletedTask;
        }

        protected virtual Task PostDeleteAsync(T entity, CancellationToken token)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// command is "create", "update", "delete", "published" or "unpublished". value holds the
        /// request body for create and update, and null otherwise.
        /// </summary>
        protected virtual Task PostExecuteAsync(string command, string code, object? value = null)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true by default, so every record passes the gate unless a subclass overrides it.
        /// </summary>
        protected virtual Task<bool> CanUpdateAsync(string idOrCode, CancellationToken token)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Adds SetOnInsert of Status to "ACTIVE" on top of the update built by GetAction. Create
        /// and update both pass through here.
        /// </summary>
        protected virtual async Task<IUpdateExpression<T>> PrepareActionDefinition(TAction model, IUpdateExpression<T> definition)
        {
            await Task.CompletedTask;
            return definition
                .SetOnInsert(x => x.Status, "ACTIVE");
        }

        /// <summary>
        /// Converts the request into an update by handing it the service, which the request uses to
        /// build the expression.
        /// </summary>
        protected virtual Task<IUpdateExpression<T>> GetAction(TAction value)
        {
            return Task.FromResult(value.ToExpression(_service));
        }

        /// <summary>
        /// The query collection is available for subclasses that sort by query-string parameters,
        /// and the base version does not read it.
        /// </summary>
        protected virtual ISortExpression<T> GetSort(IQueryCollection queries)
        {
            return _service
                .CreateSortExpression()
                .Ascending(x => x.Code)
                .Descending(x => x.CreatedDate);
        }

        protected BadRequestObjectResult ToBadRequest(ValidationResult result)
        {
            // Joins every validation error message with ", ". For example, errors "Name is
            // required" and "Code too long" give "Name is required, Code too long", returned with
            // the fixed Code "400.00" and a fixed Title.
            var message = string.Join(", ", result.Errors.Select(v => v.ErrorMessage));
            return new BadRequestObjectResult(new
            {
                Code = "400.00",
                Title = "Dữ liệu không hợp lệ. Vui lòng kiểm tra lại",
                Message = message,
            });
        }
    }
}
