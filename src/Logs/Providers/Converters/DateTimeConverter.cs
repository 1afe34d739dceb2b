/*
 * Newtonsoft ISO date converter pinned to the shared log format, so timestamps carry milliseconds
 * and offset.
 */
using Melnoren.Apis.Logs.Constants;
using Newtonsoft.Json.Converters;

namespace Melnoren.Apis.Logs.Providers.Converters;

internal class DateTimeConverter : IsoDateTimeConverter
{
    public DateTimeConverter()
    {
        DateTimeFormat = LogConstants.DATETIME_LOG_DEFAULT_FORMAT;
    }
}
