/*
 * Pairs a list of models with a separate Count, which may exceed Models.Count.
 */
namespace Melnoren.Apis.Models;

public class FetchResult<T>
{
    public long Count { get; set; }

    public List<T> Models { get; set; } = new();
}
