using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Services.Mongo.Options
{
    /// <summary>
    /// Read once from the "mongo" section; Apm turns on the Elastic APM command subscriber.
    /// </summary>
    internal class MongoOptions
    {
        public MongoOptions(IConfigurationSection section)
        {
            ConnectionString = section.GetValue<string>(nameof(ConnectionString));
            Database = section.GetValue<string>(nameof(Database));
            Apm = section.GetValue<bool>(nameof(Apm));
        }

        public string ConnectionString { get; set; }
        public string Database { get; set; }
        public bool Apm { get; set; }
    }
}
