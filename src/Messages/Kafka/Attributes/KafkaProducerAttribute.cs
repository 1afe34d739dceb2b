/*
 * Marks a class with a Kafka topic, and a class can carry several of these; two instances are
 * equal when their topics match case-sensitively.
 */
namespace Melnoren.Apis.Messages.Kafka.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class KafkaProducerAttribute
    : Attribute, IEquatable<KafkaProducerAttribute>
{
    public string Topic { get; init; }

    public KafkaProducerAttribute(string topic)
    {
        Topic = topic;
    }

    public bool Equals(KafkaProducerAttribute? other)
    {
        return Topic == other?.Topic;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not KafkaProducerAttribute other)
        {
            return false;
        }
        
        return Equals(other);
    }

    public override int GetHashCode()
    {
        // All instances share one hash, so dictionaries and sets compare them through Equals.
        return 0;
    }
}
