/*
 * Wraps a tracing payload for the JSON logger; Category is "tracing" unless an object initializer
 * sets another value.
 */
using Newtonsoft.Json;

namespace Melnoren.Apis.Logs.Middlewares.Models
{
    #region Models

    internal class TracingComponent
    {
        public string Category { get; init; } = "tracing";

        public TracingComponent(object tracing)
        {
            Tracing = tracing;
        }

        public object Tracing { get; set; }
    }

    #endregion Models
}
