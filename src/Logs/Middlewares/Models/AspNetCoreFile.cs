/*
 * Metadata of one uploaded form file, logged in place of its content; the string properties
 * default to empty.
 */
namespace Melnoren.Apis.Logs.Middlewares.Models
{
    #region Models
    internal class AspNetCoreFile
    {
        public long Length { get; set; }
        public string ContentType { get; set; } = string.Empty;
        public string ContentDisposition { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
    }
    #endregion
}
