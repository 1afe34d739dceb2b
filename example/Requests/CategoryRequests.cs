/*
 * Turns category requests into queries and updates. The filter narrows the base expression by
 * status, and the action request sets name and description on the base update.
 */
using System.Linq.Expressions;
using Melnoren.Apis.Requests;
using Melnoren.Apis.Services.Abstractions;
using Melnoren.Commons;
using Melnoren.Example.Entities;

namespace Melnoren.Example.Requests;

public class CategoryFilterRequest : EmptyFilterRequest<Category>
{
    /// <summary>
    /// ACTIVE or INACTIVE; empty gives both.
    /// </summary>
    public string? Status { get; set; }

    public override async Task<Expression<Func<Category, bool>>> ToExpression(IServiceProvider provider)
    {
        var expression = await base.ToExpression(provider);
        // A blank or whitespace Status keeps the base expression. "ACTIVE" adds x.Status ==
        // "ACTIVE" through And, which keeps a single lambda parameter so MongoDB can translate the
        // result.
        return Status.IsStringEmpty() ? expression : expression.And(x => x.Status == Status);
    }
}

public class CategoryActionRequest : EmptyActionRequest<Category>
{
    public string? Name { get; set; }

    public string? Description { get; set; }

    public override IUpdateExpression<Category> ToExpression(IBaseService<Category> service)
    {
        return base.ToExpression(service)
            .Set(x => x.Name, Name)
            .Set(x => x.Description, Description);
    }
}
