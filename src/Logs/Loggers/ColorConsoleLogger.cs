/*
 * Console logger that colors output by level. It swaps the console foreground color, hands the
 * entry to the shared ILogFormatProvider to write, then restores the previous color. Every level
 * is reported as enabled, and scopes do nothing.
 */
using System;
using System.Collections.Generic;
using Melnoren.Apis.Logs.Providers.Abstractions;
using Microsoft.Extensions.Logging;

namespace Melnoren.Apis.Logs.Loggers;

internal sealed class ColorConsoleLogger(ILogFormatProvider provider, string name) : ILogger
{
    /// <summary>
    /// Maps each level to a color; the indexer in Log throws KeyNotFoundException for a level not
    /// listed here, such as LogLevel.None.
    /// </summary>
    private static readonly Dictionary<LogLevel, ConsoleColor> _colors = new()
    {
        {LogLevel.Trace, ConsoleColor.White},
        {LogLevel.Debug, ConsoleColor.Blue},
        {LogLevel.Information, ConsoleColor.Green},
        {LogLevel.Warning, ConsoleColor.Yellow},
        {LogLevel.Critical, ConsoleColor.Red},
        {LogLevel.Error, ConsoleColor.DarkRed}
    };
    
    private readonly ILogFormatProvider _provider = provider;
    private readonly string _name = name;


    public IDisposable BeginScope<TState>(TState state) where TState : notnull => new NoopDisposable(state as object ?? new object());

    public bool IsEnabled(LogLevel logLevel) => true;
    public async void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var originalColor = Console.ForegroundColor;
        Console.ForegroundColor = _colors[logLevel];
        await _provider.WriteAsync(_name, logLevel, state, exception, formatter);
        // The color is restored only after the provider's write completes, so the chosen color
        // covers the whole entry.
        Console.ForegroundColor = originalColor;
    }
    
    private sealed class NoopDisposable(object state) : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
