/*
 * Builds read-only MongoDB aggregation queries that return entities reshaped as a view type.
 * CreateEntityAggregate starts a pipeline from the repository and adds optional match and sort
 * stages. ConvertToViewAggreagate is then the single hook that turns that entity pipeline into a
 * view pipeline. Every public method accepts only a MongoSortExpression and falls back to
 * CreateSortExpression when no sort is given. The paging methods count the matches first, then
 * skip and limit the same pipeline.
 */
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Melnoren.Apis.Entities;
using Melnoren.Apis.Models;
using Melnoren.Apis.Services.Abstractions;
using Melnoren.Commons;
using Melnoren.Commons.Exceptions;
using Melnoren.Apis;

namespace Melnoren.Apis.Services.Mongo;

public class MongoService<TEntity, TView> : MongoService<TEntity>, IBaseService<TEntity, TView>
    where TEntity : BaseEntity
    where TView : TEntity
{
    protected MongoService(IServiceProvider provider) : base(provider)
    {

    }

    protected MongoService(IServiceProvider provider, string name) : base(provider, name)
    {

    }


    /// <summary>
    /// Each stage call returns a new pipeline, so the result must be reassigned. Stages are added
    /// only for non-null arguments, so passing neither yields an unfiltered, unsorted pipeline.
    /// </summary>
    protected IAggregateFluent<TEntity> CreateEntityAggregate(FilterDefinition<TEntity>? filter = null, SortDefinition<TEntity>? sort = null)
    {
        var aggregate = GetRepository().GetAggregate();

        if (filter is not null)
        {
            aggregate = aggregate.Match(filter);
        }

        if (sort is not null)
        {
            aggregate = aggregate.Sort(sort);
        }

        return aggregate;
    }

    /// <summary>
    /// Override to append stages that shape entities into TView. This default appends no stage and
    /// only changes the declared result type, so the view fields get only what the stored entity
    /// document carries.
    /// </summary>
    protected virtual IAggregateFluent<TView> ConvertToViewAggreagate(IAggregateFluent<TEntity> mappings)
    {

        return mappings.As<TView>(null!);
    }

    /// <summary><inheritdoc cref="IBaseService{TEntity, TView}.GetViewByIdOrCode(string, CancellationToken)" select="summary"/></summary>
    public async Task<TView> GetViewByIdOrCode(string value, CancellationToken token = default)
    {
        // Empty input returns default without querying the database.
        if (value.IsStringEmpty())
        {
            return default!;
        }

        // Any sort implementation other than MongoSortExpression cannot produce a SortDefinition,
        // so it is rejected with an exception rather than ignored.
        var sortExpression = CreateSortExpression() as MongoSortExpression<TEntity> ?? throw new CaughtableException(MSG_SORT);

        var aggregate = CreateEntityAggregate(GetFilterExpression(value), sortExpression.GetSortDefinition());

        // If several documents match, the sort decides which one is returned.
        return await ConvertToViewAggreagate(aggregate).FirstOrDefaultAsync(token);
    }

    /// <summary><inheritdoc cref="IBaseService{TEntity, TView}.GetViewByExpression(Expression{Func{TEntity, bool}}, ISortExpression{TEntity}?, CancellationToken)" select="summary"/></summary>
    public async Task<List<TView>> GetViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken token = default)
    {
        if (sort == null)
        {
            sort = CreateSortExpression();
        }

        // A caller-supplied ISortExpression from another backend fails here as well.
        var sortExpression = sort as MongoSortExpression<TEntity> ?? throw new CaughtableException(MSG_SORT);

        var aggregate = CreateEntityAggregate(filter, sortExpression.GetSortDefinition());

        return await ConvertToViewAggreagate(aggregate).ToListAsync(token);
    }

    /// <summary><inheritdoc cref="IBaseService{TEntity, TView}.GetAsyncViewByExpression(Expression{Func{TEntity, bool}}, ISortExpression{TEntity}?, CancellationToken)" select="summary"/></summary>
    public async IAsyncEnumerable<TView> GetAsyncViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, [EnumeratorCancellation] CancellationToken token = default)
    {
        if (sort == null)
        {
            sort = CreateSortExpression();
        }

        var sortExpression = sort as MongoSortExpression<TEntity> ?? throw new CaughtableException(MSG_SORT);

        var aggregate = CreateEntityAggregate(filter, sortExpression.GetSortDefinition());

        using IAsyncCursor<TView> cursor = await ConvertToViewAggreagate(aggregate).ToCursorAsync(token);

        while (await cursor.MoveNextAsync(token))
        {
            foreach (TView doc in cursor.Current)
            {
                yield return doc;
            }
        }
    }

    /// <summary><inheritdoc cref="IBaseService{TEntity, TView}.SearchViewPagingByExpression(int, int, string, Expression{Func{TEntity, bool}}, ISortExpression{TEntity}?, CancellationToken)" select="summary"/></summary>
    public async Task<FetchResult<TView>> SearchViewPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken token = default)
    {
        if (sort == null)
        {
            sort = CreateSortExpression();
        }

        var sortExpression = sort as MongoSortExpression<TEntity> ?? throw new CaughtableException(MSG_SORT);

        // After normalization, a text that is still non-empty narrows the caller's filter. Matches
        // must have a Code that starts with the text or a Text that contains it.
        text = text.Or(string.Empty).ViToEn(true).NormalizeString().Trim();
        if (text.IsStringNotEmpty())
        {
            filter = filter.And(x => x!.Code!.StartsWith(text) || x!.Text!.Contains(text));
        }

        var aggregate = CreateEntityAggregate(filter, sortExpression.GetSortDefinition());

        // Count runs on the filtered pipeline before Skip and Limit, so it reports all matches
        // rather than one page. With no matches the count stage yields no document, so the result
        // falls back to 0.
        var totalCountResult = await aggregate.Count().FirstOrDefaultAsync(token);
        var result = new FetchResult<TView>
        {
            Count = totalCountResult?.Count ?? 0,
        };

        // Pages are 1-based. For page 3 and quantity 20 this skips 40 and takes 20. Page 0 or 1
        // skips nothing. For quantity 0 the skip is 0 on any page and the limit falls back to 10.
        result.Models = await ConvertToViewAggreagate(aggregate
            .Skip(Math.Max(0, page - 1) * quantity)
            .Limit(quantity > 0 ? quantity : 10))
            .ToListAsync(token);

        return result;
    }

    /// <summary><inheritdoc cref="IBaseService{TEntity, TView}.GetViewPagingByExpression(int, int, Expression{Func{TEntity, bool}}, ISortExpression{TEntity}?, CancellationToken)" select="summary"/></summary>
    public async Task<FetchResult<TView>> GetViewPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken token = default)
    {
        if (sort == null)
        {
            sort = CreateSortExpression();
        }

        var sortExpression = sort as MongoSortExpression<TEntity> ?? throw new CaughtableException(MSG_SORT);

        var aggregate = CreateEntityAggregate(filter, sortExpression.GetSortDefinition());

        var totalCountResult = await aggregate.Count().FirstOrDefaultAsync(token);
        var result = new FetchResult<TView>
        {
            Count = totalCountResult?.Count ?? 0,
        };

        // Uses the same paging arithmetic as SearchViewPagingByExpression, but without the text
        // filter.
        result.Models = await ConvertToViewAggreagate(aggregate
            .Skip(Math.Max(0, page - 1) * quantity)
            .Limit(quantity > 0 ? quantity : 10))
            .ToListAsync(token);

        return result;
    }

    /// <summary><inheritdoc cref="IBaseService{TEntity, TView}.GetSingleViewByExpression(Expression{Func{TEntity, bool}}, ISortExpression{TEntity}?, int, CancellationToken)" select="summary"/></summary>
    public async Task<TView> GetSingleViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, int position = 1, CancellationToken token = default)
    {
        if (sort == null)
        {
            sort = CreateSortExpression();
        }

        var sortExpression = sort as MongoSortExpression<TEntity> ?? throw new CaughtableException(MSG_SORT);

        // Position is 1-based, so the default of 1 skips nothing and position 3 skips 2, returning
        // the third match in sort order. Past the end, FirstOrDefaultAsync yields default.
        var aggregate = CreateEntityAggregate(filter, sortExpression.GetSortDefinition())
            .Skip(position - 1);

        return await ConvertToViewAggreagate(aggregate).FirstOrDefaultAsync(token);
    }



}
