using Newtonsoft.Json.Converters;

namespace Melnoren.Apis.Logs.Providers.Converters;

internal class DateTimeConverter : IsoDateTimeConverter
{
    public DateTimeConverter()
    {
        // Same pattern as DATETIME_LOG_DEFAULT_FORMAT. Change both together to keep timestamps
        // consistent.
        DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffK";
    }
}
