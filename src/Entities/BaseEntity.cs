/*
 * Defines the common MongoDB document shape: a string id, code and name, audit fields, status, and
 * a derived text stored as __text. CodeGenerate adds a counter to this shape.
 */
using Newtonsoft.Json;
using Melnoren.Apis.Entities.Abstractions;
using Melnoren.Commons;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;

namespace Melnoren.Apis.Entities
{
    public class BaseEntity : IEntity
    {
        /// <summary>
        /// The generator creates an ObjectId string when Id is empty on insert, and the custom
        /// serializer also accepts documents whose stored id is a real ObjectId.
        /// </summary>
        [BsonId(IdGenerator = typeof(StringObjectIdGenerator))]
        [BsonSerializer(typeof(Serializers.StringObjectIdSerializer))]
        public string Id { get; set; } = string.Empty;
        public virtual string Code { get; set; } = string.Empty;
        [BsonIgnoreIfNull]
        [BsonIgnoreIfDefault]
        public virtual string? Name { get; set; }
        [BsonIgnoreIfNull]
        [BsonIgnoreIfDefault]
        public virtual string? Description { get; set; } = null;
        [BsonIgnoreIfNull]
        [BsonIgnoreIfDefault]
        public string? CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        [BsonIgnoreIfNull]
        [BsonIgnoreIfDefault]
        public string? LastModifiedBy { get; set; }
        public DateTime LastModified { get; set; }
        public string Status { get; set; } = string.Empty;
        [JsonIgnore]
        [BsonElement("__text")]
        public virtual string? Text => $"{Code} {Name}".ViToEn(true).NormalizeString().Trim();
    }

    /// <summary>
    /// Stored fields without a matching property are skipped instead of making deserialization
    /// fail.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class CodeGenerate : BaseEntity
    {
        public long Count { get; set; }
    }
}
