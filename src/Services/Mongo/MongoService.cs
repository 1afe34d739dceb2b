/*
 * Generic MongoDB data service for any BaseEntity type. Every storage call goes to an
 * IMongoRepository that is resolved once from the service provider in the constructor. Callers
 * build sort and update objects with CreateSortExpression and CreateUpdateExpression. The query
 * and update methods take the interfaces but accept only the Mongo implementations, which they
 * turn into driver definitions before calling the repository. When an inserted or created entity
 * has no code, GenerateCode increments a counter document in the CodeGenerate collection, keyed by
 * tag and prefix, and builds a code from it. Subclasses can override the prefix, format, tag,
 * lookup filter and index set.
 */
using Melnoren.Apis.Entities;
using Melnoren.Apis.Models;
using Melnoren.Commons.Exceptions;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Melnoren.Apis.Services.Abstractions;
using Melnoren.Apis.Services.Mongo.Repositories.Abstractions;
using Melnoren.Commons;
using Melnoren.Apis.Serializations.Bson;
using MongoDB.Bson;

namespace Melnoren.Apis.Services.Mongo
{
    /// <summary>
    /// Shared base for entity services: the constructors are protected, and most of the behaviour
    /// that needs customising is virtual.
    /// </summary>
    public class MongoService<TEntity> : BaseService, IBaseService<TEntity> where TEntity : BaseEntity
    {
        #region Constant
        /// <summary>
        /// Used as the exception message when an update object is not a MongoUpdateExpression.
        /// </summary>
        protected const string MSG_UPDATE = "";

        /// <summary>
        /// Used as the exception message when a sort object is not a MongoSortExpression.
        /// </summary>
        protected const string MSG_SORT = "";
        #endregion

        #region Constructor

        /// <summary>
        /// Resolved once at construction; every CRUD method below uses this instance.
        /// </summary>
        private readonly IMongoRepository<TEntity> _repository;
        /// <summary>
        /// Kept so that update expressions can be built and the separate CodeGenerate repository
        /// can be resolved in GenerateCode.
        /// </summary>
        private readonly IServiceProvider _provider;

        protected MongoService(IServiceProvider provider) : base(provider)
        {
            _repository = provider.GetRepository<TEntity>();
            _provider = provider;
        }

        /// <summary>
        /// Passes the given name on to the repository lookup instead of using the parameterless
        /// overload.
        /// </summary>
        protected MongoService(IServiceProvider provider, string name) : base(provider)
        {
            _repository = provider.GetRepository<TEntity>(name);
            _provider = provider;
        }

        /// <summary>
        /// Lets subclasses reach repository operations that this class does not wrap.
        /// </summary>
        protected IMongoRepository<TEntity> GetRepository()
        {
            return _repository;
        }


        #endregion

        #region ISortExpression
        /// <summary>
        /// Returns a new, empty sort each time; methods that receive a null sort use one of these.
        /// </summary>
        public ISortExpression<TEntity> CreateSortExpression()
        {
            return new MongoSortExpression<TEntity>();
        }
        #endregion

        #region IUpdateExpression
        public IUpdateExpression<TEntity> CreateUpdateExpression()
        {
            return new MongoUpdateExpression<TEntity>(_provider);
        }
        #endregion

        #region IBaseService

        #region Get

        /// <summary>
        /// An empty value returns null without a query. Otherwise the first document matching
        /// GetFilterExpression (code, or id when applicable) is read, unsorted and unprojected.
        /// </summary>
        public async Task<TEntity> GetByIdOrCode(string value, CancellationToken token = default)
        {
            if (value.IsStringEmpty())
            {
                return null;
            }
            return await _repository.GetSingleByExpression(GetFilterExpression(value), null, null, 1, token);
        }

        public async Task<List<TEntity>> GetByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, ProjectionDefinition<TEntity> projection = null, CancellationToken token = default)
        {
            if (sort == null)
            {
                sort = CreateSortExpression();
            }
            // Only MongoSortExpression can yield a driver SortDefinition, so any other
            // ISortExpression implementation causes an exception instead of a query.
            if (sort is not MongoSortExpression<TEntity> sorting)
            {
                throw new CaughtableException(MSG_SORT);
            }
            return await _repository.GetByExpression(filter, sorting.GetSortDefinition(), projection, token);
        }

        public Task<FetchResult<TEntity>> SearchPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, ProjectionDefinition<TEntity> projection = null, CancellationToken token = default)
        {
            // Null text becomes empty before ViToEn, NormalizeString and Trim run, so the blank
            // check below sees the normalised form.
            text = text.Or(string.Empty).ViToEn(true).NormalizeString().Trim();
            if (text.IsStringNotEmpty())
            {
                // Narrows the caller's filter to a Code prefix or a Text substring match. Blank
                // text leaves the filter as given.
                filter = filter.And(x => x.Code.StartsWith(text) || x.Text.Contains(text));
            }
            return GetPagingByExpression(page, quantity, filter, sort, projection, token);
        }

        public async Task<FetchResult<TEntity>> GetPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, ProjectionDefinition<TEntity> projection = null, CancellationToken token = default)
        {
            if (sort == null)
            {
                sort = CreateSortExpression();
            }
            if (sort is not MongoSortExpression<TEntity> sorting)
            {
                throw new CaughtableException(MSG_SORT);
            }
            // Count uses the filter without paging, so it is the total number of matches. The page
            // size falls back to 10 when quantity is zero or negative, for example quantity 0
            // gives 10 models.
            return new FetchResult<TEntity>()
            {
                Count = await _repository.Count(filter, token),
                Models = await _repository.GetPagingByExpression(page, (quantity > 0 ? quantity : 10), filter, sorting.GetSortDefinition(), projection, token)
            };
        }

        /// <summary>
        /// Position picks which match to return after sorting; the default of 1 asks for the first.
        /// </summary>
        public async Task<TEntity> GetSingleByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, ProjectionDefinition<TEntity> projection = null, int position = 1, CancellationToken token = default)
        {
            if (sort == null)
            {
                sort = CreateSortExpression();
            }
            if (sort is not MongoSortExpression<TEntity> sorting)
            {
                throw new CaughtableException(MSG_SORT);
            }
            return await _repository.GetSingleByExpression(filter, sorting.GetSortDefinition(), projection, position, token);
        }

        public async Task<List<TResponse>> Distinct<TResponse>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, TResponse>> field, CancellationToken token = default)
        {
            // Wraps the field lambda in a driver field definition so the repository can run a
            // distinct over it.
            return await _repository.Distinct(new ExpressionFieldDefinition<TEntity, TResponse>(field), filter, token);
        }

        #endregion

        #region Count

        /// <summary>
        /// Uses the same code-or-id filter as GetByIdOrCode. The insert loops rely on this to see
        /// whether a generated code is already taken.
        /// </summary>
        public async Task<long> Count(string code, CancellationToken token = default)
        {
            return await _repository.Count(GetFilterExpression(code), token);
        }

        public async Task<long> Count(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
        {
            return await _repository.Count(filter, token);
        }

        #endregion

        #region Insert

        /// <summary>
        /// A null entity is ignored. PrepareInsertModel runs before the Code check, so a code it
        /// sets stops generation.
        /// </summary>
        public async Task InsertOne(TEntity entity, CancellationToken token = default)
        {
            if (entity == null)
            {
                return;
            }
            this.PrepareInsertModel(entity);
            if (entity.Code.IsStringEmpty())
            {
                string code;
                // Each attempt calls GenerateCode, which increments the shared counter. A code is
                // thrown away and retried only when Count reports exactly one existing match.
                do
                {
                    code = await GenerateCode(entity, 1, token);
                    if (await Count(code, token) == 1)
                    {
                        code = string.Empty;
                    }
                }
                while (code.IsStringEmpty());
                entity.Code = code;
            }
            await _repository.InsertOne(entity, token);
        }

        public async Task InsertMany(List<TEntity> entities, CancellationToken token = default)
        {
            if (entities == null)
            {
                return;
            }
            // Preparation and code generation run for at most three entities at a time. Each
            // GenerateCode call gets its own counter value from the upsert. The insert itself
            // happens once, after every entity is prepared.
            await Parallel.ForEachAsync(entities, new ParallelOptions() { MaxDegreeOfParallelism = 3 },
                async (entity, _) =>
                {
                    this.PrepareInsertModel(entity);
                    if (entity.Code.IsStringEmpty())
                    {
                        string code;
                        do
                        {
                            code = await GenerateCode(entity, 1, token);
                            if (await Count(code, token) == 1)
                            {
                                code = string.Empty;
                            }
                        }
                        while (code.IsStringEmpty());
                        entity.Code = code;
                    }
                });
            await _repository.InsertMany(entities, token);
        }

        #endregion

        #region Update

        /// <summary>
        /// A null update becomes an empty MongoUpdateExpression. The repository is asked for the
        /// document as it was before the change.
        /// </summary>
        public async Task<TEntity> FindOneBeforeUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
        {
            if (update == null)
            {
                update = CreateUpdateExpression();
            }
            if (update is not MongoUpdateExpression<TEntity> modifying)
            {
                throw new CaughtableException(MSG_UPDATE);
            }
            return await _repository.FindOneUpdate(filter, modifying.GetUpdateDefinition(), ReturnDocument.Before, token);
        }

        /// <summary>
        /// Same as FindOneBeforeUpdate, but the document is returned as it is after the change.
        /// </summary>
        public async Task<TEntity> FindOneAfterUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
        {
            if (update == null)
            {
                update = CreateUpdateExpression();
            }
            if (update is not MongoUpdateExpression<TEntity> modifying)
            {
                throw new CaughtableException(MSG_UPDATE);
            }
            return await _repository.FindOneUpdate(filter, modifying.GetUpdateDefinition(), ReturnDocument.After, token);
        }

        /// <summary>
        /// Upsert form that asks for the pre-change document.
        /// </summary>
        public async Task<TEntity> FindOneBeforeUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
        {
            if (update == null)
            {
                update = CreateUpdateExpression();
            }
            if (update is not MongoUpdateExpression<TEntity> modifying)
            {
                throw new CaughtableException(MSG_UPDATE);
            }
            return await _repository.FindOneUpsert(filter, modifying.GetUpdateDefinition(), ReturnDocument.Before, token);
        }

        /// <summary>
        /// Upsert form that asks for the post-change document. CreateAsync relies on it to get the
        /// stored entity back.
        /// </summary>
        public async Task<TEntity> FindOneAfterUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
        {
            if (update == null)
            {
                update = CreateUpdateExpression();
            }
            if (update is not MongoUpdateExpression<TEntity> modifying)
            {
                throw new CaughtableException(MSG_UPDATE);
            }
            return await _repository.FindOneUpsert(filter, modifying.GetUpdateDefinition(), ReturnDocument.After, token);
        }

        /// <summary>
        /// PrepareReplaceModel runs on the value before the whole document is replaced through the
        /// repository.
        /// </summary>
        public async Task ReplaceOne(TEntity value, CancellationToken token = default)
        {
            this.PrepareReplaceModel(value);
            await _repository.ReplaceOne(value, token);
        }

        public async Task<TEntity> FindOneDelete(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
        {
            return await _repository.FindOneDelete(filter, token);
        }

        /// <summary>
        /// The mapper is wrapped so the repository can turn each request into an update definition.
        /// A null result becomes an empty update. Of the three bulk methods, only this upsert
        /// applies AutoID. Size is passed through unchanged.
        /// </summary>
        public async Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default)
        {
            var update = new Func<TModel, UpdateDefinition<TEntity>>((TModel value) =>
            {
                var expression = mapper(value);
                if (expression == null)
                {
                    expression = CreateUpdateExpression();
                }
                if (expression is not MongoUpdateExpression<TEntity> modifying)
                {
                    throw new CaughtableException(MSG_UPDATE);
                }
                return modifying.AutoID().GetUpdateDefinition();
            });
            await _repository.BulkUpsert(requests, filter, update, size, token);
        }

        /// <summary>
        /// Same wrapping as BulkUpsert, but AutoID is not applied before each definition is built.
        /// </summary>
        public async Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default)
        {
            var update = new Func<TModel, UpdateDefinition<TEntity>>((TModel value) =>
            {
                var expression = mapper(value);
                if (expression == null)
                {
                    expression = CreateUpdateExpression();
                }
                if (expression is not MongoUpdateExpression<TEntity> modifying)
                {
                    throw new CaughtableException(MSG_UPDATE);
                }
                return modifying.GetUpdateDefinition();
            });
            await _repository.BulkUpdateOne(requests, filter, update, size, token);
        }

        /// <summary>
        /// Same as BulkUpdateOne, but delegates to the repository's many-document bulk update.
        /// </summary>
        public async Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default)
        {
            var update = new Func<TModel, UpdateDefinition<TEntity>>((TModel value) =>
            {
                var expression = mapper(value);
                if (expression == null)
                {
                    expression = CreateUpdateExpression();
                }
                if (expression is not MongoUpdateExpression<TEntity> modifying)
                {
                    throw new CaughtableException(MSG_UPDATE);
                }
                return modifying.GetUpdateDefinition();
            });
            await _repository.BulkUpdateMany(requests, filter, update, size, token);
        }
        #endregion

        #region Delete
        /// <summary>
        /// Deletes through FindOneDelete and discards the returned document. ForceDeleteOne calls
        /// the repository's DeleteOne instead.
        /// </summary>
        public async Task DeleteOne(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
        {
            await _repository.FindOneDelete(filter, token);
        }

        public async Task DeleteMany(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
        {
            await _repository.DeleteMany(filter, token);
        }

        public async Task UpdateOne(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
        {
            if (update == null)
            {
                update = CreateUpdateExpression();
            }
            if (update is not MongoUpdateExpression<TEntity> modifying)
            {
                throw new CaughtableException(MSG_UPDATE);
            }
            // AutoID is applied before the definition is built. UpdateMany does the same.
            await _repository.UpdateOne(filter, modifying.AutoID().GetUpdateDefinition(), token);
        }

        public async Task UpdateMany(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
        {
            if (update == null)
            {
                update = CreateUpdateExpression();
            }
            if (update is not MongoUpdateExpression<TEntity> modifying)
            {
                throw new CaughtableException(MSG_UPDATE);
            }
            await _repository.UpdateMany(filter, modifying.AutoID().GetUpdateDefinition(), token);
        }



        #endregion

        #region Handler

        /// <summary>
        /// Sets Status to ACTIVE on the document matched by code or id and returns it as it is
        /// after the update.
        /// </summary>
        public async Task<TEntity> Published(string code, CancellationToken token = default)
        {
            var filter = GetFilterExpression(code);
            var update = CreateUpdateExpression().Set(x => x.Status, "ACTIVE") as MongoUpdateExpression<TEntity>;
            return await _repository.FindOneUpdate(filter, update.GetUpdateDefinition(), ReturnDocument.After, token);
        }

        /// <summary>
        /// Counterpart of Published that sets Status to INACTIVE.
        /// </summary>
        public async Task<TEntity> Unpublished(string code, CancellationToken token = default)
        {
            var filter = GetFilterExpression(code);
            var update = CreateUpdateExpression().Set(x => x.Status, "INACTIVE") as MongoUpdateExpression<TEntity>;
            return await _repository.FindOneUpdate(filter, update.GetUpdateDefinition(), ReturnDocument.After, token);
        }

        #endregion

        #region Index

        /// <summary>
        /// Creates seven descending indexes over Name, Code and CreatedDate. Each is named from the
        /// entity type name passed through ToRegular, plus a suffix, all lowercased (for example
        /// "&lt;name&gt;_code_name_created"). Each call passes false. Override to change the set.
        /// </summary>
        public virtual async Task CreateIndexes(CancellationToken token = default)
        {
            await _repository.CreateIndex(($"{typeof(TEntity).Name.ToRegular()}_name").ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Name), false, token);
            await _repository.CreateIndex(($"{typeof(TEntity).Name.ToRegular()}_name_created").ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Name).Descending(x => x.CreatedDate), false, token);
            await _repository.CreateIndex(($"{typeof(TEntity).Name.ToRegular()}_code").ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code), false, token);
            await _repository.CreateIndex(($"{typeof(TEntity).Name.ToRegular()}_code_created").ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.CreatedDate), false, token);
            await _repository.CreateIndex(($"{typeof(TEntity).Name.ToRegular()}_code_name").ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.Name), false, token);
            await _repository.CreateIndex(($"{typeof(TEntity).Name.ToRegular()}_code_name_created").ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.Name).Descending(x => x.CreatedDate), false, token);
            await _repository.CreateIndex(($"{typeof(TEntity).Name.ToRegular()}_created").ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.CreatedDate), false, token);
        }

        #endregion

        #region Deleted

        /// <summary>
        /// Calls the repository's DeleteOne directly, unlike DeleteOne above.
        /// </summary>
        public async Task ForceDeleteOne(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
        {
            await _repository.DeleteOne(filter, token);
        }

        public async Task ForceDeleteMany(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
        {
            await _repository.DeleteMany(filter, token);

        }

        #endregion

        #endregion

        #region Prepare

        /// <summary>
        /// Builds the counter key "TAG-prefix", increments that counter atomically, and formats the
        /// result with Coding. Example with the default overrides and a counter reaching 42: the
        /// code is the prefix followed by "00042" and three random uppercase characters.
        /// </summary>
        public virtual async Task<string> GenerateCode(TEntity value, int increment = 1, CancellationToken token = default)
        {
            var prefix = await PrefixCode(value);
            var code = $"{Tag()}-{prefix}";
            // SetOnInsert creates the counter document the first time a key is seen, and Inc adds
            // the increment each call. Because the document is returned after the update, the
            // first code for a key gets Count equal to increment, which is 1 by default.
            var filter = Builders<CodeGenerate>.Filter.Where(x => x.Code == code);
            var update = Builders<CodeGenerate>.Update
                .SetOnInsert(x => x.Code, code)
                .SetOnInsert(x => x.CreatedDate, DateTime.Now)
                .Set(x => x.LastModified, DateTime.Now)
                .Inc(x => x.Count, (long)increment);
            // The counter lives in its own CodeGenerate repository, resolved on each call from the
            // stored provider.
            var model = await _provider.GetRepository<CodeGenerate>().FindOneUpsert(filter, update, ReturnDocument.After, token);
            return await Coding(prefix, model, value);
        }

        /// <summary>
        /// The default prefix is the current local year and month. Since the counter key includes
        /// it, numbering restarts when the month changes.
        /// </summary>
        protected virtual Task<string> PrefixCode(TEntity value)
        {
            return Task.FromResult(DateTime.Now.ToString("yyyyMM"));
        }

        protected virtual Task<string> Coding(string prefix, CodeGenerate model, TEntity value)
        {
            // D5 pads the count to five digits; counts above 99999 simply produce more digits. The
            // three random characters are added after the count.
            return Task.FromResult($"{prefix}{model.Count.ToString("D5")}{MelnorenUtils.RandomString(3).ToUpper()}");
        }

        protected virtual string Tag()
        {
            // Uppercased ToRegular form of the entity type name. It prefixes the counter key but
            // is not part of the returned code.
            return typeof(TEntity).Name.ToRegular().ToUpper();
        }

        /// <summary>
        /// Always matches on Code. An Id alternative is ORed in only when IsObjectIdEmpty returns
        /// false for the value.
        /// </summary>
        public virtual Expression<Func<TEntity, bool>> GetFilterExpression(string value)
        {
            Expression<Func<TEntity, bool>> filter = x => x.Code.Equals(value);
            if (!value.IsObjectIdEmpty())
            {
                filter = filter.Or(x => x.Id == value);
            }
            return filter;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Upserts and reads back the resulting document. A code is generated when Code is empty or
        /// equals the string form of ObjectId.Empty, using the same retry loop as InsertOne.
        /// ReplaceOne then runs in every case, so PrepareReplaceModel is applied and any new code
        /// is stored.
        /// </summary>
        public async Task<TEntity> CreateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token)
        {
            var entity = await FindOneAfterUpsert(filter, update, token);
            if (entity.Code.IsStringEmpty() || ObjectId.Empty.ToString().Equals(entity.Code))
            {
                string code;
                do
                {
                    code = await GenerateCode(entity, 1, token);
                    if (await Count(code, token) == 1)
                    {
                        code = string.Empty;
                    }
                }
                while (code.IsStringEmpty());
                entity.Code = code;
            }
            await ReplaceOne(entity, token);
            return entity;
        }

        /// <summary>
        /// Returns null when no document matched. Otherwise the updated document is written back
        /// through ReplaceOne so that PrepareReplaceModel is applied.
        /// </summary>
        public async Task<TEntity> UpdateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token)
        {
            var entity = await FindOneAfterUpdate(filter, update, token);
            if (entity == null)
            {
                return null;
            }
            await ReplaceOne(entity, token);
            return entity;
        }

        #endregion
    }
}
