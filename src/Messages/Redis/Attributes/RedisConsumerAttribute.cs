/*
 * Names a queue that a consumer class reads from. A class may carry several, and attributes with
 * equal Queue values are equal.
 */
namespace Melnoren.Apis.Messages.Redis.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RedisConsumerAttribute : Attribute, IEquatable<RedisConsumerAttribute>
{
    public string Queue { get; init; }

    public RedisConsumerAttribute(string queue) => Queue = queue;

    public bool Equals(RedisConsumerAttribute? other) => Queue == other?.Queue;

    public override bool Equals(object? obj) => obj is RedisConsumerAttribute attribute && Equals(attribute);
    /// <summary>
    /// A constant hash stays consistent with equality by Queue.
    /// </summary>
    public override int GetHashCode() => 0;
}
