using System.Linq.Expressions;

namespace Melnoren.Apis.Services.Abstractions;

/// <summary>
/// An update built by chained calls, each adding one change to the same definition.
/// </summary>
public interface IUpdateExpression<T>
{
    IUpdateExpression<T> Set<TField>(Expression<Func<T, TField>> field, TField value);
    IUpdateExpression<T> SetOnInsert<TField>(Expression<Func<T, TField>> field, TField value);
    IUpdateExpression<T> Inc<TField>(Expression<Func<T, TField>> field, TField value);
    IUpdateExpression<T> AddToSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value);
    IUpdateExpression<T> RemoveFromSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value);
}
