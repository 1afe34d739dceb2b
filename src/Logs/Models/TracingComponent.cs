/*
 * Wraps any tracing object under a Category that defaults to "tracing" and can be set only at
 * initialization.
 */
namespace Melnoren.Apis.Logs.Models
{
    internal class TracingComponent
    {
        public TracingComponent(object tracing)
        {
            Tracing = tracing;
        }
        
        public string Category { get; init; } = "tracing";
        
        public object Tracing { get; set; }
    }
}
