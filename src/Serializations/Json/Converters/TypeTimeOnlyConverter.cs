using System.ComponentModel;
using System.Globalization;

namespace Melnoren.Apis.Serializations.Json.Converters;

/// <summary>
/// Lets MVC bind TimeOnly from route and query text in "HH:mm:ss".
/// </summary>
public class TypeTimeOnlyConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value is string text ? TimeOnly.ParseExact(text, "HH:mm:ss", CultureInfo.InvariantCulture) : base.ConvertFrom(context, culture, value);
}
