using Melnoren.Apis.Messages;
using Melnoren.Apis.Messages.Kafka.Attributes;
using Melnoren.Apis.Messages.Rabbit.Attributes;
using Melnoren.Apis.Messages.Redis.Attributes;
using Melnoren.Commons;
using RabbitMQ.Client;

namespace Melnoren.Example.Messages;

/// <summary>
/// Receives the product messages from all three brokers and logs each one it accepts.
/// </summary>
[KafkaConsumer("product-events", "example")]
[RabbitConsumer("product-queue")]
[RedisConsumer("product-list")]
public class ProductConsumer : MelnorenConsumer<ProductMessage>
{
    private readonly ILogger<MelnorenConsumer<ProductMessage>> _logger;

    public ProductConsumer(IServiceProvider provider, ILogger<MelnorenConsumer<ProductMessage>> logger, IConfiguration configuration)
        : base(provider, logger)
    {
        _logger = logger;

        // RabbitMQ delivers only to a declared queue, so the producer's exchange, this queue and
        // their binding are declared before the queue is consumed.
        var rabbit = configuration.GetSection("rabbit");
        if (string.IsNullOrEmpty(rabbit["url"])) return;
        var factory = new ConnectionFactory
        {
            HostName = rabbit["url"],
            Port = rabbit.GetValue("port", 5672),
            UserName = rabbit["username"],
            Password = rabbit["password"]
        };
        using var connection = factory.CreateConnection();
        using var channel = connection.CreateModel();
        channel.ExchangeDeclare("products", ExchangeType.Direct);
        channel.QueueDeclare("product-queue", durable: false, exclusive: false, autoDelete: false);
        channel.QueueBind("product-queue", "products", "product");
    }

    /// <summary>
    /// Only messages that carry the product's name are handled; delete, publish and unpublish
    /// carry none.
    /// </summary>
    public override ValueTask<bool> Validate(ProductMessage value)
    {
        return ValueTask.FromResult(value.Name.IsStringNotEmpty());
    }

    public override Task ExecuteAsync(string queue, ProductMessage value, CancellationToken token)
    {
        _logger.LogInformation("{Queue} handled {Command} of {Code} by {By}", queue, value.Command, value.Code, value.By);
        return Task.CompletedTask;
    }
}
