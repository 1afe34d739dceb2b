/*
 * Marks a class with a RabbitMQ exchange and routing key, and a class can carry several of these;
 * two instances are equal only when both strings match exactly, with case-sensitive comparison.
 */
namespace Melnoren.Apis.Messages.Rabbit.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RabbitProducerAttribute : Attribute, IEquatable<RabbitProducerAttribute>
{
    public string Exchange { get; init; }
    
    public string Routing { get; init; }

    public RabbitProducerAttribute(string exchange, string routing)
    {
        Exchange = exchange;
        Routing = routing;
    }

    public bool Equals(RabbitProducerAttribute? other)
    {
        return Exchange == other?.Exchange && Routing == other?.Routing;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not RabbitProducerAttribute other)
        {
            return false;
        }
        
        return Equals(other);
    }

    /// <summary>
    /// The constant hash leaves any hashed lookup to Equals alone.
    /// </summary>
    public override int GetHashCode()
    {
        return 0;
    }
}
