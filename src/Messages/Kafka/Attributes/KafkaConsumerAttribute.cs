/*
 * Names the Kafka topic and consumer group a class listens on. Attributes with the same topic and
 * group are equal, which is how the background service merges classes into one shared handler.
 */
namespace Melnoren.Apis.Messages.Kafka.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class KafkaConsumerAttribute : Attribute, IEquatable<KafkaConsumerAttribute>
{
    public string Topic { get; init; }
    
    public string Group { get; init; }
    
    public KafkaConsumerAttribute(string topic, string group)
    {
        Topic = topic;
        Group = group;
    }
    
    public bool Equals(KafkaConsumerAttribute? other)
    {
        return Topic == other?.Topic && Group == other?.Group;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not KafkaConsumerAttribute other)
        {
            return false;
        }
        
        return Equals(other);
    }

    /// <summary>
    /// Because the hash is constant, grouping depends on Equals alone.
    /// </summary>
    public override int GetHashCode()
    {
        return 0;
    }
}
