/*
 * A simple reply of a code and a text. Both fields are optional and default to null.
 */
namespace Melnoren.Apis.Models;

public class MessageResponse
{
    public string? Code { get; set; }

    public string? Message { get; set; }
}
