/*
 * Contract for sending to a named Redis queue, as a prepared string or an object value.
 */
namespace Melnoren.Apis.Messages.Redis.Handlers.Abstractions;

public interface IRedisProducerHandler
{
    public Task SendAsync(string queue, string message, CancellationToken token = default);
    public Task SendAsync(string queue, object value, CancellationToken token = default);
}
