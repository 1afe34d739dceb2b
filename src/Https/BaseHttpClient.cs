/*
 * Generic typed client for one entity resource. Each virtual method maps a list, lookup, create,
 * update, delete or publish toggle onto a POST to a relative route, handing it to the inherited
 * PostJsonAsync or PostAsync. Filter and action requests go through GetJsonContent as the body,
 * while lookups, deletes and publish toggles send none. Subclasses choose the entity, filter and
 * action types through the generic parameters and may override any call.
 */
using Melnoren.Apis.Entities;
using Melnoren.Apis.Models;
using Melnoren.Apis.Requests;

namespace Melnoren.Apis.Https;

public abstract class BaseHttpClient<T, TFilter, TAction>
    : MelnorenHttpClient
    where T : BaseEntity
    where TFilter : EmptyFilterRequest<T>
    where TAction : EmptyActionRequest<T>
{
    protected BaseHttpClient(string name, IServiceProvider provider) : base(name, provider)
    {
    }

    protected BaseHttpClient(string name, string path, IServiceProvider provider) : base(name, path, provider)
    {
    }

    public virtual async Task<FetchResult<T>?> GetByPageAndQuantityAsync(int page, int quantity, TFilter filter,
        CancellationToken token = default)
    {
        // Page and quantity travel in the route, so page 2 with quantity 20 posts to "/2/20"; the
        // filter travels as the JSON body.
        return await PostJsonAsync<FetchResult<T>>($"/{page}/{quantity}", GetJsonContent(filter), null, token);
    }

    public virtual async Task<T?> GetByIdOrCodeAsync(string idOrCode, CancellationToken token = default)
    {
        // idOrCode is appended as is, so the caller must pass a value that is already a valid path
        // segment.
        return await PostJsonAsync<T>("/" + idOrCode, null, null, token);
    }
    public virtual async Task<IEnumerable<T>?> GetSelectizeAsync(CancellationToken token = default)
    {
        return await PostJsonAsync<IEnumerable<T>?>("/", null, null, token);
    }
        public virtual async Task<T?> CreateAsync(TAction request, CancellationToken token = default)
    {
        return await PostJsonAsync<T>("/create", GetJsonContent(request), null, token);
    }
    public virtual async Task UpdateAsync(string idOrCode, TAction request, CancellationToken token = default)
    {
        await PostAsync("/update/" + idOrCode, GetJsonContent(request), null, token);
    }

    public virtual async Task<T?> DeleteAsync(string idOrCode, CancellationToken token = default)
    {
        return await PostJsonAsync<T>("/delete/" + idOrCode, null, null, token);
    }

    public virtual async Task<T?> PublishedAsync(string idOrCode, CancellationToken token = default)
    {
        return await PostJsonAsync<T>("/published/" + idOrCode, null, null, token);
    }

    public virtual async Task<T?> UnpublishedAsync(string idOrCode, CancellationToken token = default)
    {
        return await PostJsonAsync<T>("/unpublished/" + idOrCode, null, null, token);
    }
}
