/*
 * Holds a file in memory. Length is set separately, and nothing ties it to Buffers.Length.
 */
namespace Melnoren.Apis.Models;

public class MelnorenFile
{
    public long Length { get; set; }

    public string Name { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public byte[] Buffers { get; set; } = Array.Empty<byte>();
}
