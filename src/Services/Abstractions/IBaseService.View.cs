using System.Linq.Expressions;
using Melnoren.Apis.Entities.Abstractions;
using Melnoren.Apis.Models;

namespace Melnoren.Apis.Services.Abstractions;

/// <summary>
/// Storage contract for an entity that is read back as a richer view, such as the entity with its
/// referenced documents joined in.
/// </summary>
public interface IBaseService<TEntity, TView> : IBaseService<TEntity>
    where TEntity : IEntity
    where TView : TEntity
{
    /// <summary>
    /// The view of the record whose id or code is the value, or null when none matches.
    /// </summary>
    Task<TView> GetViewByIdOrCode(string value, CancellationToken token = default);

    /// <summary>
    /// Every view matching the filter, in the given sort order.
    /// </summary>
    Task<List<TView>> GetViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken token = default);

    /// <summary>
    /// The views matching the filter, streamed batch by batch.
    /// </summary>
    IAsyncEnumerable<TView> GetAsyncViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken token = default);

    /// <summary>
    /// One page of views matching the filter and the search text (code prefix or accent-free
    /// name), with the total count of matches.
    /// </summary>
    Task<FetchResult<TView>> SearchViewPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken token = default);

    /// <summary>
    /// One page of views matching the filter, with the total count of matches.
    /// </summary>
    Task<FetchResult<TView>> GetViewPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken token = default);

    /// <summary>
    /// The view at the given 1-based position among the matches in sort order.
    /// </summary>
    Task<TView> GetSingleViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, int position = 1, CancellationToken token = default);
}
