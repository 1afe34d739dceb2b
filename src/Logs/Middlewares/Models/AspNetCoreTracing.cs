/*
 * Pairs request metadata with request content; CreateAspNetCoreTracing serializes it into a
 * JObject.
 */
using Newtonsoft.Json;

namespace Melnoren.Apis.Logs.Middlewares.Models
{
    #region Models

    internal class AspNetCoreTracing
    {
        public AspNetCoreMessage Message { get; set; }
        public AspNetCoreRequest Request { get; set; }
    }

    #endregion Models
}
