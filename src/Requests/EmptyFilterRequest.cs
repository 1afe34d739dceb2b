using System.Linq.Expressions;

namespace Melnoren.Apis.Requests;

/// <summary>
/// Body of the paging search. Text is the free search text; subclasses add their own fields and
/// turn them into a condition in ToExpression.
/// </summary>
public class EmptyFilterRequest<T>
{
    public string? Text { get; set; }

    /// <summary>
    /// The base request adds no condition, so every record matches.
    /// </summary>
    public virtual Task<Expression<Func<T, bool>>> ToExpression(IServiceProvider provider)
    {
        Expression<Func<T, bool>> expression = x => true;
        return Task.FromResult(expression);
    }
}
