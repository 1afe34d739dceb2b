using System.Reflection;
using Melnoren.Apis.Logs.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Melnoren.Apis.Serializations.Json.Resolvers;

/// <summary>
/// Used for logged payloads: members marked [JsonExclude] are left out and members marked
/// [JsonMask] are written as "***".
/// </summary>
public class MelnorenContractResolver : DefaultContractResolver
{
    private const string MASK = "***";

    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);

        if (member.IsDefined(typeof(JsonExcludeAttribute), true))
        {
            property.Ignored = true;
        }
        else if (member.IsDefined(typeof(JsonMaskAttribute), true))
        {
            // The mask is a string whatever the member's type, so the property is written as one.
            property.PropertyType = typeof(string);
            property.ValueProvider = new MaskValueProvider();
        }

        return property;
    }

    private class MaskValueProvider : IValueProvider
    {
        public object? GetValue(object target) => MASK;

        public void SetValue(object target, object? value)
        {
        }
    }
}
