/*
 * Publishes ProductMessage values under the names its attributes give: the Kafka "product-events",
 * the RabbitMQ "products" exchange with key "product", and the Redis "product-list".
 */
using Melnoren.Apis.Messages;
using Melnoren.Apis.Messages.Kafka.Attributes;
using Melnoren.Apis.Messages.Rabbit.Attributes;
using Melnoren.Apis.Messages.Redis.Attributes;

namespace Melnoren.Example.Messages;

[KafkaProducer("product-events")]
[RabbitProducer("products", "product")]
[RedisProducer("product-list")]
public class ProductProducer(IServiceProvider provider, ILogger<MelnorenProducer<ProductMessage>> logger)
    : MelnorenProducer<ProductMessage>(provider, logger)
{
}
