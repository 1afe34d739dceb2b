/*
 * Collects ascending and descending keys into one MongoDB sort definition. Each call appends a key
 * after the earlier ones and returns the same instance for chaining.
 */
using Melnoren.Apis.Entities;
using Melnoren.Apis.Services.Abstractions;
using MongoDB.Driver;
using System.Linq.Expressions;
namespace Melnoren.Apis.Services.Mongo;

internal class MongoSortExpression<T> : ISortExpression<T> where T : BaseEntity
{
    /// <summary>
    /// Stays null until the first key is added, so an unused expression adds no sort stage.
    /// </summary>
    private SortDefinition<T>? _definition;

    public ISortExpression<T> Ascending(Expression<Func<T, object>> field)
    {
        if (_definition is null)
        {
            _definition = Builders<T>.Sort.Ascending(field);
        }
        else
        {
            // Appends the key so that earlier keys keep precedence.
            _definition = SortDefinitionExtensions.Ascending(_definition, field);
        }
        return this;
    }

    public ISortExpression<T> Descending(Expression<Func<T, object>> field)
    {
        if (_definition is null)
        {
            _definition = Builders<T>.Sort.Descending(field);
        }
        else
        {
            _definition = SortDefinitionExtensions.Descending(_definition, field);
        }
        return this;
    }

    public SortDefinition<T>? GetSortDefinition()
    {
        return _definition;
    }
}
