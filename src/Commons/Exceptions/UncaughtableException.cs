namespace Melnoren.Commons.Exceptions;

/// <summary>
/// A failure of the service itself, such as a missing registration; it is answered with its own
/// code and message like <see cref="CaughtableException"/>.
/// </summary>
public class UncaughtableException : Exception
{
    public UncaughtableException(string message) : base(message)
    {
    }

    public string Code { get; } = "500";
}
