/*
 * Contract for asynchronously writing one log entry, rendered by the supplied formatter from state
 * and exception.
 */
using Microsoft.Extensions.Logging;

namespace Melnoren.Apis.Logs.Providers.Abstractions;

public interface ILogFormatProvider
{
    public Task WriteAsync<TState>(string name, LogLevel level, TState state, Exception? exception, Func<TState, Exception?, string> formatter);
}
