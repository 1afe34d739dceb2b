using Microsoft.Extensions.Configuration;

namespace Melnoren.Commons;

/// <summary>
/// Process-wide access to the configuration that UseMelnoren was given, for code that has no
/// service provider at hand, such as log records.
/// </summary>
public class AppSettings
{
    public static AppSettings Instance { get; } = new();

    private IConfiguration? _configuration;

    internal void Use(IConfigurationBuilder builder)
    {
        // The web host hands over a ConfigurationManager, which is both the builder and the live
        // configuration; any other builder is read as it stands now.
        _configuration = builder as IConfiguration ?? builder.Build();
    }

    /// <summary>
    /// Gives the default of T when the key is missing or nothing has been configured yet.
    /// </summary>
    public T? Get<T>(string key) => _configuration is null ? default : _configuration.GetValue<T>(key);
}

public static class AppSettingsExtensions
{
    public static IConfigurationBuilder UseMelnoren(this IConfigurationBuilder builder)
    {
        AppSettings.Instance.Use(builder);
        return builder;
    }
}
