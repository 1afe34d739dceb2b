/*
 * Timestamp format, with milliseconds and offset, and the schema version shared by log entries.
 */
namespace Melnoren.Apis.Logs.Constants;

internal class LogConstants
{
    public const string DATETIME_LOG_DEFAULT_FORMAT = "yyyy-MM-ddTHH:mm:ss.fffK";
    public const string LOG_VERSION = "1";
}
