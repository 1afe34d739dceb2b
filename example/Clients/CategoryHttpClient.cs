using Melnoren.Apis.Https;
using Melnoren.Example.Entities;
using Melnoren.Example.Requests;

namespace Melnoren.Example.Clients;

/// <summary>
/// The categories service as a remote one, through the "http:categories" section.
/// </summary>
public class CategoryHttpClient(IServiceProvider provider)
    : BaseHttpClient<Category, CategoryFilterRequest, CategoryActionRequest>("categories", "categories", provider)
{
}
