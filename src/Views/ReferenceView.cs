/*
 * Holds a code, name and status read from BSON, skipping unknown stored fields.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Melnoren.Apis.Views;

[BsonIgnoreExtraElements]
public class ReferenceView
{
    /// <summary>
    /// Starts empty, while Name and Status start null.
    /// </summary>
    public virtual string Code { get; set; } = string.Empty;
    public virtual string Name { get; set; }
    public virtual string Status { get; set; }
}
