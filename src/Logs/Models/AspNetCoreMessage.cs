/*
 * Request metadata for tracing logs; each field starts as an empty string rather than null, so a
 * field never set serializes as "".
 */
namespace Melnoren.Apis.Logs.Models
{
    internal class AspNetCoreMessage
    {
        public string Method { get; set; } = string.Empty;
        public string Ip { get; set; } = string.Empty;
        public string Correlation { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
        public string RequestTime { get; set; } = string.Empty;
        public string Uri { get; set; } = string.Empty;
    }
}
