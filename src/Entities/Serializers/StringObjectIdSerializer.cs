/*
 * Serializes string ids: it always writes BSON strings, but reads either strings or ObjectIds.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace Melnoren.Apis.Entities.Serializers
{
    internal class StringObjectIdSerializer : SerializerBase<string>
    {
        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, string value)
        {
            context.Writer.WriteString(value);
        }
        public override string? Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            // Turns an ObjectId into its hex string, so documents stored with either id type load
            // into the same string property.
            return context.Reader.CurrentBsonType == BsonType.ObjectId ? context.Reader.ReadObjectId().ToString() : context.Reader.ReadString();
        }
    }
}
