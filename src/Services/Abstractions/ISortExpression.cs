using System.Linq.Expressions;

namespace Melnoren.Apis.Services.Abstractions;

/// <summary>
/// A sort built by chained calls; the first field called is the primary key.
/// </summary>
public interface ISortExpression<T>
{
    ISortExpression<T> Ascending(Expression<Func<T, object>> field);
    ISortExpression<T> Descending(Expression<Func<T, object>> field);
}
