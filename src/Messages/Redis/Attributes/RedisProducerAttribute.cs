/*
 * Names a queue on a producer class. A class may carry several, and attributes with equal Queue
 * values are equal.
 */
namespace Melnoren.Apis.Messages.Redis.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RedisProducerAttribute : Attribute, IEquatable<RedisProducerAttribute>
{
    public string Queue { get; init; }

    public RedisProducerAttribute(string queue) => Queue = queue;

    public bool Equals(RedisProducerAttribute? other) => Queue == other?.Queue;
    public override bool Equals(object? obj) => obj is RedisProducerAttribute attribute && Equals(attribute);
    /// <summary>
    /// A constant hash stays consistent with equality by Queue.
    /// </summary>
    public override int GetHashCode() => 0;
}
