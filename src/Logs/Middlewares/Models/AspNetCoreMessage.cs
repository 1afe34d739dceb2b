/*
 * Request metadata for the message part of a request trace; every property defaults to an empty
 * string, so unset values serialize as "" rather than null.
 */
namespace Melnoren.Apis.Logs.Middlewares.Models
{
    #region Models

    internal class AspNetCoreMessage
    {
        public string Method { get; set; } = string.Empty;
        public string Ip { get; set; } = string.Empty;
        public string Correlation { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
        public string RequestTime { get; set; } = string.Empty;
        public string Uri { get; set; } = string.Empty;
    }

    #endregion Models
}
