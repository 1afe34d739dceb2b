using Melnoren.Apis.Services.Oracle.Repositories.Abstracts;
using Melnoren.Apis.Services.Oracle.UnitOfWork;
using Melnoren.Apis.Services.Oracle.Entities;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Reflection;
using System.ComponentModel.DataAnnotations.Schema;

namespace Melnoren.Apis.Services.Oracle.Repositories
{
    public class OracleRepository<TEntity> : IOracleRepository<TEntity> where TEntity : OracleBaseEntity
    {
        private readonly OracleDbContext _dbContext;
        private readonly IOracleUnitOfWork _unitOfWork;
        
        public OracleRepository(
            OracleDbContext dbContext,
            IOracleUnitOfWork unitOfWork
        ) 
        {
            _dbContext = dbContext;
            _unitOfWork = unitOfWork;
        }

        public string GetTableName(Type childType)
        {
            // Returns an empty string when the type has no [Table] attribute.
            return childType.GetCustomAttribute<TableAttribute>()?.Name ?? string.Empty;
        }

        public async Task<DbSet<TEntity>> GetDataSet()
        {
            await Task.CompletedTask;

            return  _dbContext.Set<TEntity>();
        }

        public async Task<OracleDbContext> GetDbContextAsync()
        {
            await Task.CompletedTask;

            return _dbContext;
        }

        #region Queries
        public async Task<IEnumerable<TEntity>> GetAllAsync(CancellationToken cancellation)
        {
            return await _dbContext.Set<TEntity>().ToListAsync(cancellation);
        }
        
        public async Task<TEntity> GetSingleByExpressionAsync(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation)
        {
            return await _dbContext.Set<TEntity>().FirstOrDefaultAsync(filter, cancellation);
        }

        public async Task<IEnumerable<TEntity>> GetListByExpressionAsync(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation)
        {
            return await _dbContext.Set<TEntity>().Where(filter).ToListAsync(cancellation);
        }
        
        public async Task<IEnumerable<TResult>> DistinctAsync<TResult>(Expression<Func<TEntity, TResult>> selector, Expression<Func<TEntity, bool>> filter, CancellationToken cancellation)
        {
            return await _dbContext.Set<TEntity>().Where(filter).Select(selector).Distinct().ToListAsync(cancellation);
        }

        public async Task<long> CountAsync(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation)
        {
            return await _dbContext.Set<TEntity>().Where(filter).LongCountAsync(cancellation);
        }

        /// <summary>
        /// Page numbering starts at 1, and a page of zero or less is read as the first page. For
        /// example, page 3 with a quantity of 20 skips 40 rows. No OrderBy is applied, so the row
        /// order between pages is whatever the database returns.
        /// </summary>
        public async Task<List<TEntity>> GetPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, CancellationToken cancellation)
        {
            return await _dbContext.Set<TEntity>().Where(filter)
                .Skip(Math.Max(0, page - 1) * quantity).Take(quantity).ToListAsync(cancellation);
        }
        #endregion

        #region Commands
        /// <summary>
        /// Commits through the unit of work, which also saves any other changes pending on the
        /// shared context.
        /// </summary>
        public async Task InsertOneAsync(TEntity entity, CancellationToken cancellation)
        {
            await _dbContext.Set<TEntity>().AddAsync(entity, cancellation);
            await _unitOfWork.CommitAsync();
        }

        /// <summary>
        /// Only tracks the entity. Nothing is written until something later commits or saves the
        /// context.
        /// </summary>
        public async Task InsertOneTransactionAsync(TEntity entity, CancellationToken cancellation)
        {
            await _dbContext.Set<TEntity>().AddAsync(entity, cancellation);
        }

        public async Task InsertManyAsync(IEnumerable<TEntity> entities, CancellationToken cancellation)
        {
            await _dbContext.Set<TEntity>().AddRangeAsync(entities, cancellation);
            await _dbContext.SaveChangesAsync(cancellation);
        }

        public async Task UpdateOneAsync(TEntity entity, CancellationToken cancellation)
        {
            _dbContext.Set<TEntity>().Update(entity);
            await _dbContext.SaveChangesAsync(cancellation);
        }

        /// <summary>
        /// The entity is tracked, so changes made by updateAction are detected by SaveChangesAsync.
        /// Returns null when nothing matches, and no save happens in that case.
        /// </summary>
        public async Task<TEntity> FindOneAndUpdateAsync(Expression<Func<TEntity, bool>> filter, Action<TEntity> updateAction, CancellationToken cancellation)
        {
            var entity = await _dbContext.Set<TEntity>().FirstOrDefaultAsync(filter, cancellation);
            
            if(entity is not null)
            {
                updateAction(entity);
                await _dbContext.SaveChangesAsync(cancellation);
            }

            return entity;
        }

        /// <summary>
        /// The lookup and the insert are separate steps, so two concurrent callers can both miss
        /// and both insert. An existing match is returned unchanged.
        /// </summary>
        public async Task<TEntity> FindOneUpsertAsync(Expression<Func<TEntity, bool>> filter, Func<TEntity> createFunc, CancellationToken cancellation)
        {
            var entity = await _dbContext.Set<TEntity>().FirstOrDefaultAsync(filter, cancellation);
            if (entity is null)
            {
                entity = createFunc();
                _dbContext.Set<TEntity>().Add(entity);
                await _dbContext.SaveChangesAsync(cancellation);
            }

            return entity;
        }

        public async Task DeleteOneAsync(TEntity entity, CancellationToken cancellation)
        {
            _dbContext.Set<TEntity>().Remove(entity);
            await _dbContext.SaveChangesAsync(cancellation);
        }

        public async Task DeleteManyAsync(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation)
        {
            // Loads every matching row into memory before removing them, so one save deletes them
            // all.
            var entities = await _dbContext.Set<TEntity>().Where(filter).ToListAsync(cancellation);
            _dbContext.Set<TEntity>().RemoveRange(entities);
            await _dbContext.SaveChangesAsync(cancellation);
        }
        #endregion

        #region Indexes
        /// <summary>
        /// Names are double-quoted but never checked against the model, so an unknown column fails
        /// only when Oracle runs the statement. An index that already exists makes the command
        /// throw.
        /// </summary>
        public async Task CreateIndexAsync(string indexName, params string[] properties)
        {
            // Uses the mapped table name from the model, which includes any fluent configuration,
            // not the [Table] attribute read by GetTableName.
            var tableName = _dbContext.Model.FindEntityType(typeof(TEntity)).GetTableName();
            var columns = string.Join(",", properties.Select(QuoteIdentifier));
            var sqlText = $"CREATE INDEX {QuoteIdentifier(indexName)} ON {QuoteIdentifier(tableName)} ({columns})";

            await _dbContext.Database.ExecuteSqlRawAsync(sqlText);
        }

        public async Task CreateIndexesAsync(Dictionary<string, string[]> indexes)
        {
            // Runs one statement at a time with no transaction, so a failure leaves the earlier
            // indexes in place.
            foreach (var index in indexes)
            {
                await CreateIndexAsync(index.Key, index.Value);
            }
        }
        #endregion

        public async Task<IList<TEntity>> ExecuteProcReturnList(string storedProcedureName, params object[] parameters)
        {
            if (string.IsNullOrEmpty(storedProcedureName))
                throw new ArgumentNullException(nameof(storedProcedureName));
            if (parameters == null)
                throw new ArgumentNullException(nameof(parameters));

            // Builds one placeholder per argument, so three parameters give ":p0, :p1, :p2".
            // FromSqlRaw binds them by position, so the order of the parameters array must match
            // the procedure's parameter order.
            var parameterText = string.Join(", ", parameters.Select((p, i) => $":p{i}"));

            // Oracle returns rows from a pipelined table function rather than from EXECUTE, so the
            // named routine is selected from. Its rows must map onto TEntity's columns.
            return await _dbContext.Set<TEntity>().FromSqlRaw($"SELECT * FROM TABLE({QuoteIdentifier(storedProcedureName)}({parameterText}))", parameters).ToListAsync();
        }

        /// <summary>
        /// Double-quotes each dot-separated part so hr.Orders becomes "hr"."Orders". Outer
        /// quotes and spaces are trimmed first and an inner quote is doubled. A null name yields
        /// an empty quoted name.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return string.Join(".", (name ?? string.Empty).Split('.')
                .Select(part => "\"" + part.Trim().Trim('"').Replace("\"", "\"\"") + "\""));
        }
    }
}
