/*
 * Checks that conversions between uploaded form files, streams, byte arrays, text and HTTP content
 * give back the same UTF-8 bytes, and that the content helpers set the expected media types.
 */
using System.Text;
using Melnoren.Apis.Streams;
using Microsoft.AspNetCore.Http;

namespace Melnoren.Apis.Tests;

/// <summary>
/// The file, stream and content conversions give back what went in.
/// </summary>
public class ConvertsTests
{
    [Fact]
    public async Task Files_streams_bytes_and_text_convert_both_ways()
    {
        var bytes = Encoding.UTF8.GetBytes("Xin chào");
        var file = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "upload", "chao.txt");
        // The sync and async file conversions both run on one FormFile, and each result must keep
        // the form field name, file name, length and every byte.
        foreach (var converted in new[] { file.ToMelnorenFile(), await file.ToMelnorenFileAsync() })
        {
            Assert.Equal(("upload", "chao.txt", bytes.Length), (converted.Name, converted.FileName, (int)converted.Length));
            Assert.Equal(bytes, converted.Buffers);
        }

        // "Xin chào" holds a non-ASCII character, so these round trips hold only if each helper
        // encodes text as UTF-8.
        Assert.Equal("Xin chào", "Xin chào".GetBuffers().GetString());
        Assert.Equal(bytes, "Xin chào".GetStream().GetBuffers());
        Assert.Equal(bytes, await bytes.GetStream().GetBuffersAsync());
        Assert.Equal(bytes, await bytes.ToHttpContent().ReadAsByteArrayAsync());
        Assert.Equal(bytes, await new MemoryStream(bytes).ToHttpContent().ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Http_contents_carry_their_text_and_media_type()
    {
        var text = "a,b".ToStringHttpContent("text/csv");
        Assert.Equal(("a,b", "text/csv"), (await text.ReadAsStringAsync(), text.Headers.ContentType?.MediaType));
        // With no argument, the string content's media type falls back to text/plain.
        Assert.Equal("text/plain", "a".ToStringHttpContent().Headers.ContentType?.MediaType);

        var json = """{"a":1}""".ToJsonHttpContent();
        Assert.Equal(("""{"a":1}""", "application/json"), (await json.ReadAsStringAsync(), json.Headers.ContentType?.MediaType));
        Assert.Equal("""{"name":"x"}""", await new { name = "x" }.ToJsonHttpContent().ReadAsStringAsync());
    }
}
