/*
 * Binds one MongoDB collection of T when the repository is constructed and sends every operation
 * to that same collection. The collection's database is taken from the service provider. Reads go
 * through CreateFluent, which builds a find that may use disk, with an optional sort and
 * projection; the paging and single-record methods then add skip and limit to it. Nearly every
 * operation comes in two overloads, one taking a lambda and one taking a FilterDefinition, and
 * both make the same driver call. The bulk methods split their input into chunks and send one bulk
 * write per chunk, one chunk after another.
 */
using Melnoren.Apis.Entities;
using Melnoren.Apis.Services.Mongo.Repositories.Abstractions;
using Melnoren.Commons;
using Melnoren.Commons.Exceptions;
using MongoDB.Driver;
using System.Linq.Expressions;

namespace Melnoren.Apis.Services.Mongo.Repositories;

/// <summary>
/// Every public member except the index methods is virtual, so a derived repository can override
/// one operation and keep the rest; BaseEntity must expose Id and Code because ReplaceOne filters
/// on them.
/// </summary>
internal class MongoRepository<T> : IMongoRepository<T> where T : BaseEntity
{
    /// <summary>
    /// Kept after construction so that GetService can resolve further services later, for example
    /// from derived classes.
    /// </summary>
    private readonly IServiceProvider _provider;
    /// <summary>
    /// Resolved once in the constructor and never reassigned, so a repository instance always
    /// targets the same collection.
    /// </summary>
    private readonly IMongoCollection<T> _collection;

    /// <summary>
    /// Needs an IMongoDatabase registered in the provider before construction; otherwise GetService
    /// throws here and the repository is never created.
    /// </summary>
    public MongoRepository(IServiceProvider provider)
    {
        _provider = provider;
        _collection = GetMongoCollection();
    }
    /// <summary>
    /// An empty name falls back to the same collection the parameterless constructor picks (see
    /// GetMongoCollection).
    /// </summary>
    public MongoRepository(IServiceProvider provider, string name)
    {
        _provider = provider;
        _collection = GetMongoCollection(name);
    }

    public virtual IAggregateFluent<T> GetAggregate()
    {
        // AllowDiskUse lets the server write large pipeline stages such as sorts or groups to
        // temporary files instead of failing at its memory limit.
        return _collection.Aggregate(new AggregateOptions { AllowDiskUse = true });
    }
    public virtual IMongoCollection<T> GetCollection() => _collection;

    /// <summary>
    /// Asks the server for the unique values of field among the documents that match filter, so the
    /// list holds no duplicates and its order is not guaranteed.
    /// </summary>
    public virtual async Task<List<TField>> Distinct<TField>(
        FieldDefinition<T, TField> field,
        FilterDefinition<T> filter,
        CancellationToken token = default)
    {
        return await _collection
            .DistinctAsync(field, filter: filter, cancellationToken: token)
            .ToListAsync(token);
    }
    public virtual async Task<List<TField>> Distinct<TField>(
        FieldDefinition<T, TField> field,
        Expression<Func<T, bool>> filter,
        CancellationToken token = default)
    {
        return await _collection
            .DistinctAsync(field, filter: filter, cancellationToken: token)
            .ToListAsync(token);
    }

    public virtual async Task<List<T>> GetByExpression(
        Expression<Func<T, bool>> filter,
        SortDefinition<T>? sort = null,
        ProjectionDefinition<T>? projection = null,
        CancellationToken token = default)
    {
        // Returns every matching document; when both sort and projection are null this is a plain
        // find.
        return await CreateFluent(filter, sort, projection)
            .ToListAsync(token);
    }
    public virtual async Task<List<T>> GetByExpression(
        FilterDefinition<T> filter,
        SortDefinition<T>? sort = null,
        ProjectionDefinition<T>? projection = null,
        CancellationToken token = default)
    {
        return await CreateFluent(filter, sort, projection)
            .ToListAsync(token);
    }

    public virtual async Task<List<T>> GetPagingByExpression(
        int page,
        int quantity,
        Expression<Func<T, bool>> filter,
        SortDefinition<T>? sort = null,
        ProjectionDefinition<T>? projection = null,
        CancellationToken token = default)
    {
        // The page is 1-based: page 3 with quantity 20 skips (3 - 1) * 20 = 40 records and returns
        // at most the next 20. A page of 0 or less is clamped to skip 0, and a quantity of 0 gives
        // Limit(0), which MongoDB treats as no limit. Without a sort the server's natural order
        // decides which records fall on each page.
        return await CreateFluent(filter, sort, projection)
            .Skip((Math.Max(0, page - 1) * quantity))
            .Limit(quantity)
            .ToListAsync(token);
    }
    public virtual async Task<List<T>> GetPagingByExpression(
        int page,
        int quantity,
        FilterDefinition<T> filter,
        SortDefinition<T>? sort = null,
        ProjectionDefinition<T>? projection = null,
        CancellationToken token = default)
    {
        return await CreateFluent(filter, sort, projection)
            .Skip((Math.Max(0, page - 1) * quantity))
            .Limit(quantity)
            .ToListAsync(token);
    }

    public virtual async Task<T?> GetSingleByExpression(
        Expression<Func<T, bool>> filter,
        SortDefinition<T>? sort = null,
        ProjectionDefinition<T>? projection = null,
        int position = 1,
        CancellationToken token = default)
    {
        // position is 1-based, so position 3 skips 2 records and returns the third match in sort
        // order; null comes back when fewer than position records match.
        return await CreateFluent(filter, sort, projection)
            .Skip(position - 1)
            .Limit(1)
            .FirstOrDefaultAsync(token);
    }
    public virtual async Task<T?> GetSingleByExpression(
        FilterDefinition<T> filter,
        SortDefinition<T>? sort = null,
        ProjectionDefinition<T>? projection = null,
        int position = 1,
        CancellationToken token = default)
    {
        return await CreateFluent(filter, sort, projection)
            .Skip(position - 1)
            .Limit(1)
            .FirstOrDefaultAsync(token);
    }

    public virtual async Task<long> Count(CancellationToken token = default)
    {
        // Reads the count from collection metadata without scanning documents, so it takes no
        // filter and may be approximate.
        return await _collection.EstimatedDocumentCountAsync(cancellationToken: token);
    }
    public virtual async Task<long> Count(Expression<Func<T, bool>> filter, CancellationToken token = default)
    {
        // Counts only the documents that match the filter, which makes it slower than the
        // parameterless Count on large collections.
        return await _collection.CountAsync(filter: filter, cancellationToken: token);
    }
    public virtual async Task<long> Count(FilterDefinition<T> filter, CancellationToken token = default)
    {
        return await _collection.CountAsync(filter: filter, cancellationToken: token);
    }

    public virtual async Task UpdateOne(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken token = default)
    {
        // Changes at most the first matching document; when nothing matches, nothing is written
        // and no error is raised.
        await _collection.UpdateOneAsync(filter: filter, update: update, cancellationToken: token);
    }
    public virtual async Task UpdateOne(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken token = default)
    {
        await _collection.UpdateOneAsync(filter: filter, update: update, cancellationToken: token);
    }

    public virtual async Task UpsertOne(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken token = default)
    {
        // When nothing matches, the server inserts a new document built from the filter's equality
        // fields with the update applied on top.
        await _collection.UpdateOneAsync(
            filter: filter,
            update: update,
            options: new UpdateOptions { IsUpsert = true },
            cancellationToken: token);
    }
    public virtual async Task UpsertOne(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken token = default)
    {
        await _collection.UpdateOneAsync(
            filter: filter,
            update: update,
            options: new UpdateOptions { IsUpsert = true },
            cancellationToken: token);
    }

    public virtual async Task<T?> FindOneUpdate(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After,
        CancellationToken token = default)
    {
        // With ReturnDocument.After the caller gets the document as it is after the update, with
        // Before as it was before; null is returned when no document matches.
        var options = new FindOneAndUpdateOptions<T, T>
        {
            ReturnDocument = @return
        };
        return await _collection
            .FindOneAndUpdateAsync(
                filter: filter,
                update: update,
                options: options,
                cancellationToken: token);
    }
    public virtual async Task<T?> FindOneUpdate(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After,
        CancellationToken token = default)
    {
        var options = new FindOneAndUpdateOptions<T, T>
        {
            ReturnDocument = @return
        };
        return await _collection
            .FindOneAndUpdateAsync(
                filter: filter,
                update: update,
                options: options,
                cancellationToken: token);
    }

    public virtual async Task<T?> FindOneUpsert(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After,
        CancellationToken token = default)
    {
        // Matches the non-upsert version, but an unmatched filter inserts a document. With
        // ReturnDocument.Before an insert therefore returns null, because there was no earlier
        // version.
        var options = new FindOneAndUpdateOptions<T, T>
        {
            IsUpsert = true,
            ReturnDocument = @return
        };
        return await _collection
            .FindOneAndUpdateAsync(
                filter: filter,
                update: update,
                options: options,
                cancellationToken: token);
    }
    public virtual async Task<T?> FindOneUpsert(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After,
        CancellationToken token = default)
    {
        var options = new FindOneAndUpdateOptions<T, T>
        {
            IsUpsert = true,
            ReturnDocument = @return
        };
        return await _collection
            .FindOneAndUpdateAsync(
                filter: filter,
                update: update,
                options: options,
                cancellationToken: token);
    }

    public virtual async Task<T?> FindOneDelete(
        Expression<Func<T, bool>> filter,
        CancellationToken token = default)
    {
        // Removes one matching document in a single atomic step and returns it as it was stored,
        // or null when nothing matched.
        return await _collection.FindOneAndDeleteAsync(filter: filter, cancellationToken: token);
    }
    public virtual async Task<T?> FindOneDelete(
        FilterDefinition<T> filter,
        CancellationToken token = default)
    {
        return await _collection.FindOneAndDeleteAsync(filter: filter, cancellationToken: token);
    }

    public virtual async Task UpdateMany(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken token = default)
    {
        // Applies the same update to every matching document in one call.
        await _collection.UpdateManyAsync(filter: filter, update: update, cancellationToken: token);
    }
    public virtual async Task UpdateMany(FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken token = default)
    {
        await _collection.UpdateManyAsync(filter: filter, update: update, cancellationToken: token);
    }

    public virtual async Task UpsertMany(
        Expression<Func<T, bool>> filter,
        UpdateDefinition<T> update,
        CancellationToken token = default)
    {
        // Updates every match; only when nothing matches does the upsert insert a single new
        // document.
        var options = new UpdateOptions { IsUpsert = true };
        await _collection.UpdateManyAsync(filter: filter, update: update, options: options, cancellationToken: token);
    }
    public virtual async Task UpsertMany(
        FilterDefinition<T> filter,
        UpdateDefinition<T> update,
        CancellationToken token = default)
    {
        var options = new UpdateOptions { IsUpsert = true };
        await _collection.UpdateManyAsync(filter: filter, update: update, options: options, cancellationToken: token);
    }

    public virtual async Task InsertOne(T entity, CancellationToken token = default)
    {
        await _collection.InsertOneAsync(entity, cancellationToken: token);
    }
    public virtual async Task InsertMany(List<T> entities, CancellationToken token = default)
    {
        // The list is sent as one insert batch; a duplicate Id in it makes the server report a
        // duplicate-key error.
        await _collection.InsertManyAsync(entities, cancellationToken: token);
    }

    public virtual async Task ReplaceOne(T entity, CancellationToken token = default)
    {
        // Matches on Id, and no upsert is set, so a record whose Id is not stored yet is not
        // written.
        var filter = Builders<T>.Filter.Eq(x => x.Id, entity.Id);
        await _collection.ReplaceOneAsync(filter, entity, cancellationToken: token);
    }
    public virtual async Task ReplaceOne(string code, T entity, CancellationToken token = default)
    {
        // Finds the first record with this Code and swaps its whole body for entity. The server
        // refuses a replacement whose _id differs from the matched record's, so entity should
        // carry the stored Id.
        var filter = Builders<T>.Filter.Eq(x => x.Code, code);
        await _collection.ReplaceOneAsync(filter, entity, cancellationToken: token);
    }

    public virtual async Task BulkWrite(List<WriteModel<T>> requests, CancellationToken token = default)
    {
        await _collection.BulkWriteAsync(requests, cancellationToken: token);
    }
    /// <summary>
    /// filter and mapper are called once per item to build its filter and update.
    /// </summary>
    public virtual async Task BulkUpsert<TModel>(List<TModel> requests,
        Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size,
        CancellationToken token = default)
    {
        // Chunk fails with ArgumentOutOfRangeException when size is below 1. With 2,500 requests
        // and size 1,000 it yields chunks of 1,000, 1,000 and 500, so three bulk writes are sent.
        // An empty list yields no chunks, so no write is sent.
        var groups = requests.Chunk(size);

        foreach (var chunk in groups)
        {
            var writes = new List<WriteModel<T>>();

            foreach (var item in chunk)
            {
                var updateDefinition = mapper(item);
                var write = new UpdateOneModel<T>(filter(item), updateDefinition)
                {
                    IsUpsert = true
                };
                writes.Add(write);
            }

            // Chunks are awaited one after another. If one fails, the chunks before it stay
            // written and the ones after it are never sent. By default the driver sends an ordered
            // bulk write, so a failure also stops the rest of its own chunk.
            await _collection.BulkWriteAsync(writes, cancellationToken: token);
        }
    }
    public virtual async Task BulkUpdateOne<TModel>(List<TModel> requests,
        Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size,
        CancellationToken token = default)
    {
        var groups = requests.Chunk(size);

        foreach (var chunk in groups)
        {
            var writes = new List<WriteModel<T>>();

            foreach (var item in chunk)
            {
                var updateDefinition = mapper(item);
                // IsUpsert is false, so an item whose filter matches nothing is skipped and no
                // error is raised.
                var write = new UpdateOneModel<T>(filter(item), updateDefinition)
                {
                    IsUpsert = false
                };
                writes.Add(write);
            }

            await _collection.BulkWriteAsync(writes, cancellationToken: token);
        }
    }
    public virtual async Task BulkUpdateMany<TModel>(List<TModel> requests,
        Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size,
        CancellationToken token = default)
    {
        var groups = requests.Chunk(size);

        foreach (var chunk in groups)
        {
            var writes = new List<WriteModel<T>>();

            foreach (var item in chunk)
            {
                var updateDefinition = mapper(item);
                // Each item's filter may match many documents, and all of them receive that item's
                // update.
                var write = new UpdateManyModel<T>(filter(item), updateDefinition)
                {
                    IsUpsert = false
                };
                writes.Add(write);
            }

            await _collection.BulkWriteAsync(writes, cancellationToken: token);
        }
    }

    public virtual async Task DeleteOne(Expression<Func<T, bool>> filter, CancellationToken token = default)
    {
        // Deletes only the first matching document; no match is not an error.
        await _collection.DeleteOneAsync(filter, token);
    }
    public virtual async Task DeleteOne(FilterDefinition<T> filter, CancellationToken token = default)
    {
        await _collection.DeleteOneAsync(filter, token);
    }

    public virtual async Task DeleteMany(Expression<Func<T, bool>> filter, CancellationToken token = default)
    {
        // An empty filter in the FilterDefinition overload matches and deletes every document in
        // the collection.
        await _collection.DeleteManyAsync(filter, token);
    }
    public virtual async Task DeleteMany(FilterDefinition<T> filter, CancellationToken token = default)
    {
        await _collection.DeleteManyAsync(filter, token);
    }

    public async Task CreateIndex(
        string name,
        IndexKeysDefinition<T> definition,
        bool sparse = false,
        CancellationToken token = default)
    {
        // The parameter sparse sets Sparse, which leaves documents that lack the indexed field out
        // of the index. Creating an index that already exists under the same name and keys changes
        // nothing, but the same name with different keys makes the server raise an error.
        var options = new CreateIndexOptions
        {
            Name = name,
            Sparse = sparse
        };

        await _collection.Indexes
            .CreateOneAsync(new CreateIndexModel<T>(definition, options), cancellationToken: token);
    }
    public async Task CreateIndexes(
        List<(string name, IndexKeysDefinition<T> definition)> definitions,
        CancellationToken token = default)
    {
        // Every index built by this overload is non-sparse; use the overload that takes a sparse
        // flag per tuple to choose.
        var models = new List<CreateIndexModel<T>>();
        foreach (var (name, definition) in definitions)
        {
            var options = new CreateIndexOptions
            {
                Name = name,
                Sparse = false
            };
            models.Add(new CreateIndexModel<T>(definition, options));
        }

        // All the index models go to the server in one call.
        await _collection.Indexes.CreateManyAsync(models, token);
    }
    public async Task CreateIndexes(
        List<(string name, IndexKeysDefinition<T> definition, bool sparse)> definitions,
        CancellationToken token = default)
    {
        var models = new List<CreateIndexModel<T>>();
        foreach (var (name, definition, sparse) in definitions)
        {
            var options = new CreateIndexOptions
            {
                Name = name,
                Sparse = sparse
            };
            models.Add(new CreateIndexModel<T>(definition, options));
        }

        await _collection.Indexes.CreateManyAsync(models, token);
    }

    private IFindFluent<T, T> CreateFluent(
        Expression<Func<T, bool>> filter,
        SortDefinition<T>? sort,
        ProjectionDefinition<T>? projection)
    {
        // The options set AllowDiskUse so that sorts too large for the server's memory can spill
        // to disk.
        var fluent = _collection
            .Find(filter, new() { AllowDiskUse = true });

        if (sort is not null)
            fluent.Sort(sort);

        if (projection is not null)
            fluent.Options.Projection = Builders<T>.Projection.Combine(projection);

        return fluent;
    }
    private IFindFluent<T, T> CreateFluent(
        FilterDefinition<T> filter,
        SortDefinition<T>? sort,
        ProjectionDefinition<T>? projection)
    {
        var fluent = _collection
            .Find(filter, new() { AllowDiskUse = true });

        if (sort is not null)
            fluent.Sort(sort);

        if (projection is not null)
            fluent.Options.Projection = Builders<T>.Projection.Combine(projection);

        return fluent;
    }

    protected TService GetService<TService>()
    {
        // The GetService extension returns null when TService is not registered, which is turned
        // into UncaughtableException below.
        var service = _provider.GetService<TService>();
        if (service is null)
            throw new UncaughtableException($"{typeof(TService)}");

        return service;
    }

    /// <summary>
    /// The collection name is whatever MelnorenExtensions.ToRegular&lt;T&gt;() returns for T.
    /// </summary>
    protected IMongoCollection<T> GetMongoCollection() => GetMongoCollection(MelnorenExtensions.ToRegular<T>());
    protected IMongoCollection<T> GetMongoCollection(string name)
    {
        var database = GetService<IMongoDatabase>();

        // A name that fails IsStringNotEmpty falls back to the ToRegular<T>() name, so both
        // constructors can end up on the same collection.
        var collectionName = name.IsStringNotEmpty() ? name : MelnorenExtensions.ToRegular<T>();

        return database.GetCollection<T>(collectionName);
    }
}
