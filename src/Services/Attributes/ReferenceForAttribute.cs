namespace Melnoren.Apis.Services.Attributes;

/// <summary>
/// Marks a view property that is joined from another collection: documents of Collection whose
/// Foreign field equals this document's Local field are put under As.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ReferenceForAttribute : Attribute
{
    public ReferenceForAttribute(string collection, string local, string foreign, string @as)
    {
        Collection = collection;
        Local = local;
        Foreign = foreign;
        As = @as;
    }

    public string Collection { get; }
    public string Local { get; }
    public string Foreign { get; }
    public string As { get; }
}
