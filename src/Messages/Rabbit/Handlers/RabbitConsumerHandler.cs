/*
 * Consumes one RabbitMQ queue on a connection opened when the handler is built. Start opens a
 * channel, closes it and the connection when the token cancels, and subscribes with
 * auto-acknowledge. Each delivery is decoded as UTF-8 and passed to every consumer concurrently.
 */
using System.Text;
using Melnoren.Apis.Messages.Rabbit.Attributes;
using Melnoren.Apis.Messages.Rabbit.Options;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Melnoren.Apis.Messages.Rabbit.Handlers;

internal class RabbitConsumerHandler
{
    private readonly IConnection _connection;
    private readonly RabbitConsumerAttribute _attribute;
    private readonly IEnumerable<MelnorenConsumer> _consumers;

    internal RabbitConsumerHandler(RabbitOptions options, RabbitConsumerAttribute attribute, IEnumerable<MelnorenConsumer> consumers)
    {
        _attribute = attribute;
        _consumers = consumers;
        _connection = options.GetConnectionFactory().CreateConnection();
    }

    internal async Task Start(CancellationToken token)
    {
        // Nothing real is awaited, so the method runs to its end synchronously.
        await Task.CompletedTask;
        IModel channel = _connection.CreateModel();
        // A default token can never cancel, so no close callback is needed.
        if (token != default)
        {
            token.Register(() =>
            {
                channel.Close();
                _connection.Dispose();
            });
        }
            
        AsyncEventingBasicConsumer consumer = new AsyncEventingBasicConsumer(channel);
        consumer.Received += async (_, args) =>
        {
            byte[] body = args.Body.ToArray();
            string message = Encoding.UTF8.GetString(body);
            List<Task> tasks = new List<Task>();
            foreach (MelnorenConsumer customConsumer in _consumers)
            {
                tasks.Add(customConsumer.ReceiveAsync(_attribute.Queue, message, token));
            }
            await Task.WhenAll(tasks);
        };
        // With autoAck set to true, the broker drops each message once it is delivered, so a
        // consumer that throws never receives it again.
        channel.BasicConsume(_attribute.Queue, true, consumer);
    }
}
