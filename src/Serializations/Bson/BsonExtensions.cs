using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace Melnoren.Apis.Serializations.Bson;

public static class BsonExtensions
{
    private static int _registered;

    /// <summary>
    /// Registers, once per process, the BSON serializers the entities need: DateTime read back as
    /// the local time the services stamp with DateTime.Now (MongoDB stores UTC), and DateOnly and
    /// TimeOnly, which the driver cannot store by itself.
    /// </summary>
    public static void UseMelnorenBson(this IServiceCollection services)
    {
        if (Interlocked.Exchange(ref _registered, 1) == 1) return;

        BsonSerializer.RegisterSerializer(new DateTimeSerializer(DateTimeKind.Local));
        BsonSerializer.RegisterSerializer(new DateOnlySerializer());
        BsonSerializer.RegisterSerializer(new TimeOnlySerializer());
    }

    /// <summary>
    /// DateOnly as "yyyy-MM-dd" text, which sorts and compares in date order.
    /// </summary>
    private class DateOnlySerializer : SerializerBase<DateOnly>
    {
        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, DateOnly value)
            => context.Writer.WriteString(value.ToString("yyyy-MM-dd"));

        public override DateOnly Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
            => DateOnly.ParseExact(context.Reader.ReadString(), "yyyy-MM-dd");
    }

    /// <summary>
    /// TimeOnly as "HH:mm:ss" text.
    /// </summary>
    private class TimeOnlySerializer : SerializerBase<TimeOnly>
    {
        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, TimeOnly value)
            => context.Writer.WriteString(value.ToString("HH:mm:ss"));

        public override TimeOnly Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
            => TimeOnly.ParseExact(context.Reader.ReadString(), "HH:mm:ss");
    }
}
