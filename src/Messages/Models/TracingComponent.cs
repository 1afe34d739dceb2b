/*
 * Wraps a payload under the category "tracing"; LogFormatProvider looks for that category and
 * lifts the payload out into the written log line.
 */
namespace Melnoren.Apis.Messages.Models;

internal class TracingComponent
{
    public string Category { get; init; } = "tracing";

    public TracingComponent(object tracing)
    {
        Tracing = tracing;
    }

    public object Tracing { get; set; }
}
