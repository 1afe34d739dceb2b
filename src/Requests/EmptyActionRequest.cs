using Melnoren.Apis.Entities.Abstractions;
using Melnoren.Apis.Services.Abstractions;

namespace Melnoren.Apis.Requests;

/// <summary>
/// Body of create and update. Subclasses add their fields and set them on the update in
/// ToExpression.
/// </summary>
public class EmptyActionRequest<T> where T : IEntity
{
    /// <summary>
    /// The base request changes nothing beyond the audit fields of the service's fresh update.
    /// </summary>
    public virtual IUpdateExpression<T> ToExpression(IBaseService<T> service)
    {
        return service.CreateUpdateExpression();
    }
}
