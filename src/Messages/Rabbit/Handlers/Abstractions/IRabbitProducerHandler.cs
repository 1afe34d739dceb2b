/*
 * Contract for publishing to a RabbitMQ exchange with a routing key, as a string or an object.
 */
namespace Melnoren.Apis.Messages.Rabbit.Handlers.Abstractions;

public interface IRabbitProducerHandler
{
    Task SendAsync(string exchange, string routing, string message, CancellationToken token = default);

    Task SendAsync(string exchange, string routing, object value, CancellationToken token = default);
}
