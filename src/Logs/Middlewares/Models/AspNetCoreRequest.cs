/*
 * Request part of a trace: the raw query string and the body as a JSON token.
 */
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Logs.Middlewares.Models
{
    #region Models

    internal class AspNetCoreRequest
    {
        public string Param { get; set; }
        public JToken Payload { get; set; }
    }

    #endregion Models
}
