/*
 * Pairs request metadata with request input as one tracing record.
 */
namespace Melnoren.Apis.Logs.Models
{
    internal class AspNetCoreTracing
    {
        public AspNetCoreMessage Message { get; set; }
        public AspNetCoreRequest Request { get; set; }
    }
}
