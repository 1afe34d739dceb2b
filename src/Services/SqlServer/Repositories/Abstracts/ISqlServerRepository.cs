/*
 * Declares for SqlServerBaseEntity tables the same members as IOracleRepository, with matching
 * signatures apart from the entity and context types, so services over either store take the same
 * shape. Filters are LINQ expression trees over TEntity, and every query and write method takes a
 * required cancellation token.
 */
using System.Linq.Expressions;
using Melnoren.Apis.Services.SqlServer.Entities;
using Microsoft.EntityFrameworkCore;

namespace Melnoren.Apis.Services.SqlServer.Repositories.Abstracts
{
    /// <summary>
    /// Queries and writes of one SqlServerBaseEntity table through the scoped context.
    /// </summary>
    public interface ISqlServerRepository<TEntity> where TEntity : SqlServerBaseEntity
    {
        /// <summary>
        /// Takes a Type argument rather than using TEntity, so it can be asked about any type.
        /// </summary>
        string GetTableName(Type childType);
        /// <summary>
        /// GetDataSet and GetDbContextAsync hand out the underlying DbSet and SqlServerDbContext,
        /// so callers can compose queries these members do not cover.
        /// </summary>
        Task<DbSet<TEntity>> GetDataSet();
        Task<SqlServerDbContext> GetDbContextAsync();

        Task<IEnumerable<TEntity>> GetAllAsync(CancellationToken cancellation);
        Task<TEntity> GetSingleByExpressionAsync(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation);
        Task<IEnumerable<TEntity>> GetListByExpressionAsync(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation);
        Task<IEnumerable<TResult>> DistinctAsync<TResult>(Expression<Func<TEntity, TResult>> selector, Expression<Func<TEntity, bool>> filter, CancellationToken cancellation);
        Task<long> CountAsync(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation);
        Task<List<TEntity>> GetPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, CancellationToken cancellation);

        Task InsertOneAsync(TEntity entity, CancellationToken cancellation);
        /// <summary>
        /// In the Oracle counterpart this pair differs in that InsertOneTransactionAsync only
        /// tracks the entity and leaves writing to a later commit, while InsertOneAsync commits at
        /// once.
        /// </summary>
        Task InsertOneTransactionAsync(TEntity entity, CancellationToken cancellation);
        Task InsertManyAsync(IEnumerable<TEntity> entities, CancellationToken cancellation);
        Task UpdateOneAsync(TEntity entity, CancellationToken cancellation);
        /// <summary>
        /// FindOneAndUpdateAsync takes an Action that changes the found entity, and
        /// FindOneUpsertAsync takes a Func that builds a new TEntity, which the Oracle counterpart
        /// calls only when nothing matches.
        /// </summary>
        Task<TEntity> FindOneAndUpdateAsync(Expression<Func<TEntity, bool>> filter, Action<TEntity> updateAction, CancellationToken cancellation);
        Task<TEntity> FindOneUpsertAsync(Expression<Func<TEntity, bool>> filter, Func<TEntity> createFunc, CancellationToken cancellation);
        Task DeleteOneAsync(TEntity entity, CancellationToken cancellation);
        Task DeleteManyAsync(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation);

        /// <summary>
        /// Properties arrive as params, so one index can span several columns; CreateIndexesAsync
        /// keys each index by name, so a name appears at most once per call.
        /// </summary>
        Task CreateIndexAsync(string indexName, params string[] properties);
        Task CreateIndexesAsync(Dictionary<string, string[]> indexes);
        Task<IList<TEntity>> ExecuteProcReturnList(string storedProcedureName, params object[] parameters);
    }
}
