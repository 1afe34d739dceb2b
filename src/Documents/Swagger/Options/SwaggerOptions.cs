/*
 * Reads Swagger settings from a configuration section, using defaults for missing keys.
 */
namespace Melnoren.Apis.Documents.Swagger.Options
{
    internal class SwaggerOptions(IConfigurationSection section)
    {
        /// <summary>
        /// Defaults to true, so Swagger stays on unless the key is set to false.
        /// </summary>
        public bool Enabled { get; set; } = section.GetValue<bool>("enabled", true);
        public bool Authorization { get; set; } = section.GetValue<bool>("authorization");
        public string Prefix { get; set; } = section.GetValue("prefix", string.Empty);
    }
}
