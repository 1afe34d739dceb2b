using System.ComponentModel;
using System.Globalization;

namespace Melnoren.Apis.Serializations.Json.Converters;

/// <summary>
/// Lets MVC bind DateOnly from route and query text in "yyyy-MM-dd".
/// </summary>
public class TypeDateOnlyConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value is string text ? DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture) : base.ConvertFrom(context, culture, value);
}
