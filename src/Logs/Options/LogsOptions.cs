/*
 * Reads logging options from a configuration section; Controller comes from the "controller" key
 * and is false when that key is absent.
 */
using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Logs.Options
{
    internal class LogsOptions
    {
        public LogsOptions(IConfigurationSection section)
        {
            Controller = section.GetValue<bool>("controller");
        }

        public bool Controller { get; set; }
    }
}
