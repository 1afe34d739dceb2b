namespace Melnoren.Apis.Https.Models;

/// <summary>
/// A logged body: parsed JSON, text, form fields, nested parts, or "&lt;binary&gt;".
/// </summary>
public class HttpTracingContent
{
    public object? Content { get; set; }
}
