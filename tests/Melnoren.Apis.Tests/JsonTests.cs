/*
 * Checks how values are written to and read from JSON and XML. The first test takes the MVC
 * Newtonsoft serializer settings from a local host, writes a sample through them and inspects each
 * field. It then round-trips the same sample with JsonConvert's defaults. The second test uses the
 * running example to bind a date from the route and to return a list as XML when the Accept header
 * asks for it.
 */
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnoren.Apis.Tests;

/// <summary>
/// The JSON settings UseMelnoren gives MVC and JsonConvert, DateOnly from the route, and XML.
/// </summary>
[Collection("example")]
public class JsonTests(ExampleFixture example)
{
    /// <summary>
    /// Each property exercises a single converter or setting, so a failed assertion points to that
    /// converter.
    /// </summary>
    private class Sample
    {
        /// <summary>
        /// This property is left null to show that null values are left out of the output.
        /// </summary>
        public string? Missing { get; set; }
        public LogLevel Level { get; set; }
        public DateOnly Day { get; set; }
        public TimeOnly Time { get; set; }
        public DateTime Moment { get; set; }
        public byte[] Bytes { get; set; } = [];
        public ObjectId Id { get; set; }
        public BsonDocument Document { get; set; } = new();
    }

    [Fact]
    public async Task Values_are_written_and_read_back_by_the_converters()
    {
        await using var app = await TestHost.StartAsync(new());
        // These are the settings the host registered for MVC, so the assertions describe what
        // controllers actually write.
        var settings = app.Services.GetRequiredService<IOptions<MvcNewtonsoftJsonOptions>>().Value.SerializerSettings;
        var sample = new Sample
        {
            Level = LogLevel.Warning,
            Day = new DateOnly(2026, 12, 18),
            Time = new TimeOnly(9, 5, 7),
            Moment = new DateTime(2026, 12, 18, 9, 5, 7, 123, DateTimeKind.Local),
            Bytes = [1, 2, 255],
            Id = ObjectId.Parse("6b25093d1b5b6aac9783b388"),
            Document = new BsonDocument { ["a"] = 1, ["b"] = new BsonArray { "x" } }
        };

        var json = JObject.Parse(JsonConvert.SerializeObject(sample, settings));
        // The keys are camelCase, and the null `Missing` property writes no key at all.
        Assert.Null(json["missing"]);
        Assert.Equal("Warning", json["level"]?.ToString());
        Assert.Equal("2026-12-18", json["day"]?.ToString());
        Assert.Equal("09:05:07", json["time"]?.ToString());
        // The bytes are written as base64: 01 02 FF packs into the four characters `AQL/`.
        Assert.Equal("AQL/", json["bytes"]?.ToString());
        // An ObjectId is written as its 24-character hex string, not as an object.
        Assert.Equal("6b25093d1b5b6aac9783b388", json["id"]?.ToString());
        // A BsonDocument is written as a plain JSON object, so `document.a` reads back as the
        // number 1.
        Assert.Equal(1, json.SelectToken("document.a")?.Value<int>());

        // JsonConvert's defaults, which the typed HTTP clients and producers use, read them back.
        var back = JsonConvert.DeserializeObject<Sample>(JsonConvert.SerializeObject(sample))!;
        // The tuple checks the date, time, local timestamp with milliseconds, and id in one
        // assertion. All four must survive a default write and read.
        Assert.Equal((sample.Day, sample.Time, sample.Moment, sample.Id), (back.Day, back.Time, back.Moment, back.Id));
        Assert.Equal(sample.Bytes, back.Bytes);
        Assert.Equal(sample.Document, back.Document);
    }

    [Fact]
    public async Task Dates_bind_from_the_route_and_xml_is_answered_when_asked()
    {
        var token = await example.GetTokenAsync("fay");
        var category = await example.PostJsonAsync("categories/create", new { name = "Lịch" });
        // `releaseDate` is sent as a `yyyy-MM-dd` string. The route read below uses the same text
        // to find this product.
        var product = await example.PostJsonAsync("products/create", new { name = "Lịch 2031", categoryCode = category["code"], releaseDate = "2031-01-02" }, token);

        // The date segment of the route has to bind to a date, or the new product would not be
        // listed.
        var released = JArray.Parse(await example.Client.GetStringAsync("products/released/2031-01-02"));
        Assert.Contains(released, x => x["code"]?.ToString() == product["code"]?.ToString());

        // `Accept: application/xml` switches this list endpoint's answer from JSON to XML.
        var request = new HttpRequestMessage(HttpMethod.Post, "categories");
        request.Headers.Add("Accept", "application/xml");
        var xml = XDocument.Parse(await (await example.Client.SendAsync(request)).Content.ReadAsStringAsync());
        // `ArrayOfCategory` is the root name that .NET XML serialization gives a list of
        // `Category`.
        Assert.Equal("ArrayOfCategory", xml.Root!.Name.LocalName);
        Assert.Contains(xml.Root.Elements(), x => x.Elements().Any(e => e.Name.LocalName == "Code" && e.Value == category["code"]!.ToString()));
    }
}
