/*
 * Contract for sending to a Kafka topic, either a prepared string or an object value.
 */
namespace Melnoren.Apis.Messages.Kafka.Handlers.Abstractions;

public interface IKafkaProducerHandler
{
    Task SendAsync(string topic, string message, CancellationToken token = default);
    Task SendAsync(string topic, object value, CancellationToken token = default);
}
