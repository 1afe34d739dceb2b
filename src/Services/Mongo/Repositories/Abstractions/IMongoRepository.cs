/*
 * Declares the operations on one MongoDB collection of BaseEntity documents, with most queries,
 * updates and deletes offered twice: once taking a lambda expression and once taking a driver
 * FilterDefinition. MongoService<TEntity, TView> builds its view queries on GetAggregate and
 * appends its own Match, Sort, Skip and Limit stages. Read methods accept optional SortDefinition
 * and ProjectionDefinition arguments that default to null, and every method except GetAggregate
 * and GetCollection ends with an optional cancellation token.
 */
using System.Linq.Expressions;
using Melnoren.Apis.Entities;
using MongoDB.Driver;

namespace Melnoren.Apis.Services.Mongo.Repositories.Abstractions;

/// <summary>
/// Access to one collection of T. Most operations take either a lambda or a FilterDefinition.
/// </summary>
public interface IMongoRepository<T> where T : BaseEntity
{
    /// <summary>
    /// CreateEntityAggregate in MongoService calls this once per query and chains Match and Sort
    /// onto the result, so the returned pipeline must be one a caller can extend.
    /// </summary>
    IAggregateFluent<T> GetAggregate();
    /// <summary>
    /// Hands out the driver collection itself, for operations this interface does not wrap.
    /// </summary>
    IMongoCollection<T> GetCollection();

    /// <summary>
    /// The FieldDefinition fixes TField, so the values come back as a List of that type.
    /// </summary>
    Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, FilterDefinition<T> filter, CancellationToken token = default);
    Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, Expression<Func<T, bool>> filter, CancellationToken token = default);

    Task<List<T>> GetByExpression(Expression<Func<T, bool>> filter, SortDefinition<T>? sort = null, ProjectionDefinition<T>? projection = null, CancellationToken token = default);
    Task<List<T>> GetByExpression(FilterDefinition<T> filter, SortDefinition<T>? sort = null, ProjectionDefinition<T>? projection = null, CancellationToken token = default);
    /// <summary>
    /// MongoService's paging does not call these; it applies its own Skip and Limit to the
    /// aggregate pipeline.
    /// </summary>
    Task<List<T>> GetPagingByExpression(int page, int quantity, Expression<Func<T, bool>> filter, SortDefinition<T>? sort = null, ProjectionDefinition<T>? projection = null, CancellationToken token = default);
    Task<List<T>> GetPagingByExpression(int page, int quantity, FilterDefinition<T> filter, SortDefinition<T>? sort = null, ProjectionDefinition<T>? projection = null, CancellationToken token = default);
    /// <summary>
    /// Returns a nullable T, and position defaults to 1, the same default as
    /// MongoService.GetSingleViewByExpression, where position 1 means the first sorted match.
    /// </summary>
    Task<T?> GetSingleByExpression(Expression<Func<T, bool>> filter, SortDefinition<T>? sort = null, ProjectionDefinition<T>? projection = null, int position = 1, CancellationToken token = default);
    Task<T?> GetSingleByExpression(FilterDefinition<T> filter, SortDefinition<T>? sort = null, ProjectionDefinition<T>? projection = null, int position = 1, CancellationToken token = default);

    /// <summary>
    /// The parameterless overload takes no filter at all.
    /// </summary>
    Task<long> Count(CancellationToken token = default);
    Task<long> Count(Expression<Func<T, bool>> filter, CancellationToken token = default);
    Task<long> Count(FilterDefinition<T> filter, CancellationToken token = default);

    /// <summary>
    /// Each update takes a driver UpdateDefinition describing the change, applied to the documents
    /// chosen by the filter.
    /// </summary>
    Task UpdateOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpdateOne(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpsertOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpsertOne(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default);
    /// <summary>
    /// ReturnDocument defaults to After, which in the driver asks for the document as it stands
    /// once the update has been applied rather than before it.
    /// </summary>
    Task<T?> FindOneUpdate(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default);
    Task<T?> FindOneUpdate(FilterDefinition<T> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default);
    Task<T?> FindOneUpsert(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default);
    Task<T?> FindOneUpsert(FilterDefinition<T> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default);
    Task<T?> FindOneDelete(Expression<Func<T, bool>> filter, CancellationToken token = default);
    Task<T?> FindOneDelete(FilterDefinition<T> filter, CancellationToken token = default);
    Task UpdateMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpdateMany(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpsertMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpsertMany(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default);

    Task InsertOne(T entity, CancellationToken token = default);
    Task InsertMany(List<T> entities, CancellationToken token = default);
    Task ReplaceOne(T entity, CancellationToken token = default);
    Task ReplaceOne(string code, T entity, CancellationToken token = default);

    /// <summary>
    /// BulkWrite takes WriteModel requests the caller has already built.
    /// </summary>
    Task BulkWrite(List<WriteModel<T>> requests, CancellationToken token = default);
    /// <summary>
    /// These helpers take plain caller models and two callbacks, one building each model's filter
    /// and one its UpdateDefinition, plus a required size argument.
    /// </summary>
    Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken token = default);
    Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken token = default);
    Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken token = default);

    Task DeleteOne(Expression<Func<T, bool>> filter, CancellationToken token = default);
    Task DeleteOne(FilterDefinition<T> filter, CancellationToken token = default);
    Task DeleteMany(Expression<Func<T, bool>> filter, CancellationToken token = default);
    Task DeleteMany(FilterDefinition<T> filter, CancellationToken token = default);

    /// <summary>
    /// Sparse defaults to false; of the two CreateIndexes overloads, only the one whose tuples
    /// carry a third bool lets each index choose its own sparse setting.
    /// </summary>
    Task CreateIndex(string name, IndexKeysDefinition<T> definition, bool sparse = false, CancellationToken token = default);
    Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition)> definitions, CancellationToken token = default);
    Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition, bool sparse)> definitions, CancellationToken token = default);
}
