/*
 * Declares the data-access contract for one entity type implementing IEntity: sort and update
 * builders, a filter built from one string, reads (single, list, paged, count, distinct), writes
 * (create, insert, replace, find-and-modify, bulk, update, delete), publish status changes, index
 * creation and code generation. Filters are LINQ expressions while projections use
 * MongoDB.Driver's ProjectionDefinition, so implementations work against that driver. Every
 * single-record result is typed TEntity?, so callers must handle null.
 */
using System.Linq.Expressions;
using Melnoren.Apis.Entities.Abstractions;
using Melnoren.Apis.Logs.Attributes;
using Melnoren.Apis.Messages.Kafka.Handlers.Abstractions;
using Melnoren.Apis.Messages.Rabbit.Handlers.Abstractions;
using Melnoren.Apis.Messages.Redis.Handlers.Abstractions;
using Melnoren.Apis.Models;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Melnoren.Apis.Services.Abstractions;

public interface IBaseService<TEntity> where TEntity: IEntity
{
    /// <summary>
    /// Returns a sort builder that callers chain, such as Ascending on one field then Descending on
    /// another.
    /// </summary>
    ISortExpression<TEntity> CreateSortExpression();
    IUpdateExpression<TEntity> CreateUpdateExpression();
    /// <summary>
    /// Builds a filter expression from one string value, usable with any method here that takes a
    /// filter.
    /// </summary>
    Expression<Func<TEntity, bool>> GetFilterExpression(string value);
    Task<TEntity?> GetByIdOrCode(string value, CancellationToken token = default);
    /// <summary>
    /// Sort and projection are optional and default to null; the whole matching list is returned.
    /// </summary>
    Task<List<TEntity>> GetByExpression(Expression<Func<TEntity, bool>> filter,ISortExpression<TEntity>? sort = null,ProjectionDefinition<TEntity>? projection = null,CancellationToken token = default);
    /// <summary>
    /// Differs from GetPagingByExpression by an extra search text alongside the filter; both return
    /// the page as a FetchResult.
    /// </summary>
    Task<FetchResult<TEntity>> SearchPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, ProjectionDefinition<TEntity>? projection = null,       CancellationToken token = default);
    Task<FetchResult<TEntity>> GetPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, ProjectionDefinition<TEntity>? projection = null,       CancellationToken token = default);
    Task<TEntity?> GetSingleByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, ProjectionDefinition<TEntity>? projection = null, int position = 1, CancellationToken token = default);
    Task<long> Count(string code, CancellationToken token = default);
    Task<long> Count(Expression<Func<TEntity, bool>> filter, CancellationToken token = default);
    /// <summary>
    /// Returns the distinct values of the selected field among records matching the filter, typed
    /// as that field.
    /// </summary>
    Task<List<TResponse>> Distinct<TResponse>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, TResponse>> field,CancellationToken token = default);
    /// <summary>
    /// Creation takes a filter and an update definition rather than an entity, so a new record is
    /// shaped by update operations; InsertOne and InsertMany take whole entities instead.
    /// </summary>
    Task<TEntity?> CreateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token);
    Task<TEntity?> UpdateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update,CancellationToken token);
    Task InsertOne(TEntity entity, CancellationToken token = default);
    Task InsertMany(List<TEntity> entities, CancellationToken token = default);
    /// <summary>
    /// The four find-and-modify variants share one signature, a filter plus an update, and a
    /// nullable result.
    /// </summary>
    Task<TEntity?> FindOneBeforeUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task<TEntity?> FindOneAfterUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task<TEntity?> FindOneBeforeUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task<TEntity?> FindOneAfterUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task<TEntity?> FindOneDelete(Expression<Func<TEntity, bool>> filter, CancellationToken token = default);
    Task ReplaceOne(TEntity value, CancellationToken token = default);
    /// <summary>
    /// The bulk methods map each model to its own filter and update through the two functions, with
    /// an int size passed alongside the list.
    /// </summary>
    Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default);
    Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default);
    Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default);
    Task DeleteOne(Expression<Func<TEntity, bool>> filter, CancellationToken token = default);
    Task DeleteMany(Expression<Func<TEntity, bool>> filter, CancellationToken token = default);
    Task UpdateOne(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task UpdateMany(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    /// <summary>
    /// Published and Unpublished take only a code string and return a nullable record.
    /// </summary>
    Task<TEntity?> Published(string code, CancellationToken token = default);
    public Task<TEntity?> Unpublished(string code, CancellationToken token = default);
    /// <summary>
    /// Takes only a token, so which indexes are created is decided by the implementation.
    /// </summary>
    Task CreateIndexes(CancellationToken token = default);
    /// <summary>
    /// The code is generated from the given entity; increment defaults to 1.
    /// </summary>
    Task<string> GenerateCode(TEntity value, int increment = 1, CancellationToken token = default);
}
