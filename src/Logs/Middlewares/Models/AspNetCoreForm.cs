/*
 * Form summary for logging: field values keyed by name, and file metadata keyed by field name.
 */
namespace Melnoren.Apis.Logs.Middlewares.Models
{
    #region Models

    internal class AspNetCoreForm
    {
        public Dictionary<string, string> Infos { get; set; } = new();
        public Dictionary<string, AspNetCoreFile> Files { get; set; } = new();
    }

    #endregion Models
}
