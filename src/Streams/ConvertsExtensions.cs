using Melnoren.Apis.Models;

using Microsoft.AspNetCore.Http;

using Newtonsoft.Json;

using System.Net.Http.Headers;
using System.Text;

namespace Melnoren.Apis.Streams;

public static class ConvertsExtensions
{
    public static MelnorenFile ToMelnorenFile(this IFormFile file)
    {
        // The whole upload is read into memory, so file size bounds memory use; the stream opened
        // here is never disposed.
        var buffers = file.OpenReadStream().GetBuffers();
        return new MelnorenFile
        {
            Name = file.Name,
            FileName = file.FileName,
            Buffers = buffers,
            Length = file.Length
        };
    }

    /// <summary>
    /// Lấy HttpContent từ Byte[] buffers 
    /// </summary>
    public static HttpContent ToHttpContent(this byte[] buffers)
    {
        return new ByteArrayContent(buffers);
    }

    /// <summary>
    /// Lấy HttpContent từ chuỗi Stream
    /// </summary>
    /// <param name="stream">Chuỗi Stream</param>
    /// <returns>HttpContent</returns>
    public static HttpContent ToHttpContent(this Stream stream)
    {
        return new ByteArrayContent(stream.GetBuffers());
    }

    /// <summary>
    /// A null media leaves StringContent's default media type in place.
    /// </summary>
    public static HttpContent ToStringHttpContent(
        this string value,
        string media = null)
    {
        return new StringContent(value, Encoding.UTF8, media);
    }

    public static HttpContent ToJsonHttpContent(this string value)
        => new StringContent(value, Encoding.UTF8, "application/json");

    public static HttpContent ToJsonHttpContent(this object value)
        => new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

    public static async Task<MelnorenFile> ToMelnorenFileAsync(this IFormFile file)
    {
        var buffers = await file.OpenReadStream().GetBuffersAsync();
        return new MelnorenFile
        {
            Name = file.Name,
            FileName = file.FileName,
            Buffers = buffers,
            Length = file.Length
        };
    }

    /// <summary>
    /// Lấy mảng Byte từ giá trị String
    /// </summary>
    /// <param name="value">Giá trị String</param>
    /// <returns>Byte []</returns>
    public static byte[] GetBuffers(this string value)
    {
        return Encoding.UTF8.GetBytes(value);
    }

    /// <summary>
    /// Lấy giá trị String từ mảng Byte[]
    /// </summary>
    /// <param name="buffers">Mảng Byte[]</param>
    /// <returns>Giá trị String</returns>
    public static string GetString(this byte[] buffers)
    {
        return Encoding.UTF8.GetString(buffers);
    }

    /// <summary>
    /// Lấy mảng Byte từ Stream
    /// </summary>
    /// <param name="stream">Stream</param>
    /// <returns>Byte[]</returns>
    public static byte[] GetBuffers(this Stream stream)
    {
        using var ms = new MemoryStream();
        // Copying starts at the stream's current position, so a stream already read to the end
        // gives an empty array.
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Lấy mảng Byte từ Stream không đồng bộ
    /// </summary>
    /// <param name="stream">Stream</param>
    /// <returns>Byte[]</returns>
    public static async Task<byte[]> GetBuffersAsync(this Stream stream)
    {
        using var ms = new MemoryStream();
        // The caller keeps ownership of the source stream; only the temporary MemoryStream is
        // disposed.
        await stream.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Lấy chuỗi Stream từ giá trị String
    /// </summary>
    /// <param name="value">Giá trị String</param>
    /// <returns>Stream</returns>
    public static MemoryStream GetStream(this string value)
    {
        // The string is encoded as UTF-8 with no byte-order mark, so GetString on the result gives
        // back the same text.
        return new MemoryStream(value.GetBuffers());
    }

    /// <summary>
    /// Lấy chuỗi Stream từ một mảng Byte[]
    /// </summary>
    /// <param name="buffers">Mảng Byte[]</param>
    /// <returns>Stream</returns>
    public static MemoryStream GetStream(this byte[] buffers)
    {
        // The stream wraps the caller's array directly, so writes through it change that array and
        // it cannot grow.
        return new MemoryStream(buffers);
    }
}
