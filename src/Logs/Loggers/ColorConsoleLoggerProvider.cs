/*
 * Logger provider under the alias "ColorConsole" that caches one ColorConsoleLogger per category
 * name, matched case-insensitively. All cached loggers share the injected format provider, and
 * disposing only empties the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Melnoren.Apis.Logs.Providers.Abstractions;
using Microsoft.Extensions.Logging;

namespace Melnoren.Apis.Logs.Loggers;

[UnsupportedOSPlatform("browser")]
[ProviderAlias("ColorConsole")]
internal sealed class ColorConsoleLoggerProvider : ILoggerProvider
{
    private readonly ILogFormatProvider _provider;
    private readonly ConcurrentDictionary<string, ColorConsoleLogger> _loggers = new(StringComparer.OrdinalIgnoreCase);

    public ColorConsoleLoggerProvider(ILogFormatProvider provider) => _provider = provider;
    public ILogger CreateLogger(string categoryName) => _loggers.GetOrAdd(categoryName, name => new ColorConsoleLogger(_provider, name));
    public void Dispose() => _loggers.Clear();
}
