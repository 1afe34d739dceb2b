/*
 * Request input for tracing: a parameter string and a JSON payload, both null until set.
 */
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Logs.Models
{
    internal class AspNetCoreRequest
    {
        public string Param { get; set; }
        public JToken Payload { get; set; }
    }
}
