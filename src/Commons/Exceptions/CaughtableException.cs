namespace Melnoren.Commons.Exceptions;

/// <summary>
/// An expected failure whose code and message are safe to show to the caller; the exception
/// filter and the logging middleware answer with both.
/// </summary>
public class CaughtableException : Exception
{
    public CaughtableException(string message) : base(message)
    {
    }

    public string Code { get; } = "400";
}
