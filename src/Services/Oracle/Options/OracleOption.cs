using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Services.Oracle.Options
{
    /// <summary>
    /// Builds the Oracle connection string from a configuration section plus credentials read from
    /// the root configuration.
    /// </summary>
    public class OracleOption
    {
        public OracleOption(IConfigurationSection configurationSection, IConfiguration configuration)
        {
            // A missing PoolSize reads as 0, which selects the non-pooled registration.
            PoolSize = configurationSection.GetValue<int>("PoolSize");

            // The "database:" keys win over the connection info section, and the section is read
            // from the root by its fixed name.
            var user = configuration["database:dborclw4user"] ?? configuration.GetValue<string>("OrclDbW4ConnectionInfo:UserID");
            var pass = configuration["database:dborclw4password"] ?? configuration.GetValue<string>("OrclDbW4ConnectionInfo:Password");
            // The credentials are appended straight after the section's ConnectionString, so that
            // string has to end with a separator. Without a ConnectionString, Url stays empty and
            // IsConfigured is false.
            Url = configurationSection.GetValue<string>("ConnectionString") is { } connectionString ? $"{connectionString}User Id={user};Password={pass}" : string.Empty;
            System.Console.WriteLine("URL ORACLE: " + configurationSection.GetValue<string>("ConnectionString"));
        }

        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int PoolSize { get; set; }
        public bool IsConfigured { get => !string.IsNullOrEmpty(Url); }
    }
}
