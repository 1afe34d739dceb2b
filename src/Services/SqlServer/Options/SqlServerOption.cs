using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Services.SqlServer.Options
{
    public class SqlServerOption
    {
        /// <summary>
        /// Reads PoolSize and ConnectionString from the given section, but reads credentials from
        /// the root configuration, falling back to fixed defaults when those keys are absent.
        /// </summary>
        public SqlServerOption(IConfigurationSection configurationSection, IConfiguration configuration)
        {
            // Lấy thông tin từ IConfiguration
            this.PoolSize = configurationSection.GetValue<int>("PoolSize");
            // Thêm username và password vào chuỗi kết nối
            var defaultUser = configuration["database:dbfarmuser"] ?? "db_user";
            var defaultPassword = configuration["database:dbfarmpassword"] ?? "<db-password>";
            // Credentials are appended straight after the configured string, so the string must
            // end with ';'. For example, "Server=s;Database=d;" becomes "Server=s;Database=d;User
            // Id=u;Password=p". Without a ConnectionString, Url stays empty.
            this.Url = configurationSection.GetValue<string>("ConnectionString") is { } connectionString ? $"{connectionString}User Id={defaultUser};Password={defaultPassword}" : string.Empty;
            Console.WriteLine("URL SQL: " + configurationSection.GetValue<string>("ConnectionString"));
        }
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Set to 0 when the PoolSize key is missing.
        /// </summary>
        public int PoolSize { get; set; }
        public bool IsConfigured => !string.IsNullOrEmpty(Url);
    }
}
