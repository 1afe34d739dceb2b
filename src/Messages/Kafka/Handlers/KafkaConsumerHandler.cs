/*
 * Runs one subscription loop for a single topic and group. It hands each message's value to all
 * registered consumers at once and commits the offset only after every one of them finishes.
 * Cancelling the token closes the client and ends the loop; an error is logged and the loop goes
 * on to the next message.
 */
using Melnoren.Apis.Messages.Kafka.Attributes;
using Melnoren.Apis.Messages.Kafka.Options;
using Confluent.Kafka;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Melnoren.Apis.Messages.Kafka.Handlers;

internal class KafkaConsumerHandler
{
    private readonly KafkaConsumerAttribute _attribute;
    
    private readonly IEnumerable<MelnorenConsumer> _consumers;

    private readonly IConsumer<Null, string> _client;

    private readonly ILogger<KafkaConsumerHandler> _logger;

    internal KafkaConsumerHandler(IServiceProvider provider, KafkaOptions options,
        KafkaConsumerAttribute attribute, IEnumerable<MelnorenConsumer> consumers)
    {
        _attribute = attribute;

        _consumers = consumers;
        
        var consumerConfig = options.GetConsumerConfig(_attribute.Group);
        
        _client = new ConsumerBuilder<Null, string>(consumerConfig).Build();

        _logger = provider.GetRequiredService<ILogger<KafkaConsumerHandler>>();
    }

    internal async Task Start(CancellationToken token)
    {
        // CancellationToken.None never cancels, so there is nothing to register.
        if (token != CancellationToken.None)
        {
            token.Register(() =>
            {
                _client.Close();
            });
        }

        await Task.Factory.StartNew(async () =>
        {
            _client.Subscribe(_attribute.Topic);

            while (token.IsCancellationRequested is false)
            {
                try
                {
                    // Blocks until a message arrives. On cancellation it throws; the exception is
                    // logged, and then the loop condition ends the loop.
                    var message = _client.Consume(token);

                    if (message is not null)
                    {
                        List<Task> tasks = new();
                        
                        foreach (var consumer in _consumers)
                        {
                            tasks.Add(consumer.ReceiveAsync(_attribute.Topic, message.Message.Value, token));
                        }

                        // If any consumer throws, WhenAll rethrows, the commit is skipped and the
                        // error is logged. The loop then goes on, and the next message's commit
                        // moves the group past this one too.
                        await Task.WhenAll(tasks);
                        
                        _client.Commit(message);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError($"KafkaConsumerHandler consumer exception for {_attribute.Topic} with message {exception.Message} and trace {exception.StackTrace}");
                }
            }
            
            try
            {
                _client.Unsubscribe();
            }
            catch (ObjectDisposedException)
            {
                // Close, run when the token cancelled, has already left the group and released
                // the client.
            }
        }, token).Unwrap();
    }
}
