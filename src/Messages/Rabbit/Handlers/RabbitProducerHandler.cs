/*
 * Publishes plain or JSON-serialized text to a RabbitMQ exchange with a routing key. It opens one
 * connection and one channel when the handler is built and keeps them until disposal, so every
 * send on an instance shares that channel.
 */
using System.Text;
using Melnoren.Apis.Messages.Rabbit.Handlers.Abstractions;
using Melnoren.Apis.Messages.Rabbit.Options;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace Melnoren.Apis.Messages.Rabbit.Handlers;

internal class RabbitProducerHandler : IRabbitProducerHandler, IDisposable
{
    private readonly IConnection _connection;

    private readonly IModel _channel;

    public RabbitProducerHandler(RabbitOptions options)
    {
        // The connection is opened eagerly, so the constructor throws if the broker cannot be
        // reached.
        _connection = options.GetConnectionFactory().CreateConnection();

        _channel = _connection.CreateModel();
    }
    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _connection?.Dispose();
            _channel?.Dispose();
        }
    }

    ~RabbitProducerHandler()
    {
        Dispose(false);
    }

    public async Task SendAsync(string exchange, string routing, string message, CancellationToken token = default)
    {
        await Task.CompletedTask;

        // Publishes with no basic properties and sends the text as UTF-8 bytes; the publish has
        // already happened by the time the returned task completes.
        _channel.BasicPublish(exchange, routing, default, Encoding.UTF8.GetBytes(message));
    }

    public async Task SendAsync(string exchange, string routing, object value, 
        CancellationToken token = default)
    {
        // Serializes with Newtonsoft's default settings, not the shared log settings.
        await SendAsync(exchange, routing, JsonConvert.SerializeObject(value), token);
    }
}
