/*
 * Sends plain or JSON-serialized text to Kafka topics with null keys. It uses one producer client,
 * built from KafkaOptions and kept until disposal.
 */
using Melnoren.Apis.Messages.Kafka.Handlers.Abstractions;
using Melnoren.Apis.Messages.Kafka.Options;
using Confluent.Kafka;
using Newtonsoft.Json;

namespace Melnoren.Apis.Messages.Kafka.Handlers;

internal class KafkaProducerHandler : IKafkaProducerHandler, IDisposable
{
    private readonly IProducer<Null, string> _client;

    public KafkaProducerHandler(KafkaOptions options)
    {
        var config = options.GetProducerConfig();
        
        _client = new ProducerBuilder<Null, string>(config).Build();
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
            // Only an explicit Dispose releases the client; the finalizer path leaves it alone.
            _client?.Dispose();
        }
    }

    ~KafkaProducerHandler()
    {
        Dispose(false);
    }

    public async Task SendAsync(string topic, string message, CancellationToken token = default)
    {
        // Awaiting ProduceAsync waits for the broker's delivery report. Flush then blocks until
        // any queued messages are sent or the token is cancelled.
        await _client.ProduceAsync(topic, new Message<Null, string>() 
        { 
            Value = message 
        }, token);
        
        _client.Flush(token);
    }

    public async Task SendAsync(string topic, object value, CancellationToken token = default)
    {
        // Serializes with Newtonsoft's default settings.
        await SendAsync(topic, JsonConvert.SerializeObject(value), token);
    }
}
