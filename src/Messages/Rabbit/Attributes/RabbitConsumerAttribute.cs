/*
 * Marks a class with a RabbitMQ queue name, and a class can carry several of these; two instances
 * are equal when their queue strings match.
 */
namespace Melnoren.Apis.Messages.Rabbit.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RabbitConsumerAttribute : Attribute, IEquatable<RabbitConsumerAttribute>
{
    public string Queue { get; init; }

    public RabbitConsumerAttribute(string queue)
    {
        Queue = queue;
    }

    public bool Equals(RabbitConsumerAttribute? other)
    {
        return Queue == other?.Queue;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not RabbitConsumerAttribute other)
        {
            return false;
        }
        
        return Equals(other);
    }

    /// <summary>
    /// Every instance hashes alike, so dictionaries and sets tell them apart only through Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return 0;
    }
}
