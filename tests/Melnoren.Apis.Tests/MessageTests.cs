/*
 * Checks the example's product messages across Kafka, RabbitMQ and Redis through the consumer
 * lines the shared process logs, and checks Kafka's committed offsets directly. A product write is
 * made through the example's HTTP endpoints, and the test then waits for each consumer's handled
 * line. The failure test sends a refused delete and raw malformed items straight to Kafka and
 * Redis, then checks that later messages are still handled. The last two tests use local hosts to
 * check the shared Redis connection, the error from a failed send, and which distributed cache
 * gets registered.
 */
using Confluent.Kafka;
using Melnoren.Apis.Messages.Redis.Handlers.Abstractions;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using StackExchange.Redis;

namespace Melnoren.Apis.Tests;

/// <summary>
/// The example's producer sends each product write to Kafka, RabbitMQ and Redis, where its
/// consumers take it; and the distributed cache.
/// </summary>
[Collection("example")]
public class MessageTests(ExampleFixture example)
{
    /// <summary>
    /// Defaults to the same local broker addresses as the example process when the environment
    /// gives none.
    /// </summary>
    private static readonly string Kafka = Environment.GetEnvironmentVariable("kafka__url") ?? "127.0.0.1:9092";
    private static readonly string Redis = Environment.GetEnvironmentVariable("redis__Url") ?? "127.0.0.1:6390";

    /// <summary>
    /// Structured lines carry an object under `message`, so only lines where it is plain text are
    /// returned, and the rest give null.
    /// </summary>
    private static string? Message(JObject line) => line["message"]?.Type == JTokenType.String ? line["message"]!.ToString() : null;

    /// <summary>
    /// Creates a fresh category and then a product in it as the given user, and returns the
    /// product's code for the log searches.
    /// </summary>
    private async Task<string> CreateProductAsync(string user)
    {
        var token = await example.GetTokenAsync(user);
        var category = await example.PostJsonAsync("categories/create", new { name = "Tin nhắn" });
        var product = await example.PostJsonAsync("products/create", new { name = "Gửi đi", categoryCode = category["code"] }, token);
        return product["code"]!.ToString();
    }

    /// <summary>
    /// Adds up the committed offsets of the `example` group over partitions 0 to 3 of
    /// `product-events`. `Math.Max(0, …)` counts a partition with no commit, which reports a
    /// negative special offset, as 0.
    /// </summary>
    private static long Committed()
    {
        using var consumer = new ConsumerBuilder<Null, string>(new ConsumerConfig { BootstrapServers = Kafka, GroupId = "example" }).Build();
        var partitions = Enumerable.Range(0, 4).Select(p => new TopicPartition("product-events", p));
        return consumer.Committed(partitions, TimeSpan.FromSeconds(10)).Sum(x => Math.Max(0, x.Offset.Value));
    }

    [Fact]
    public async Task A_product_write_reaches_each_consumer_once_on_every_broker()
    {
        // The starting sum lets the end of the test check that the offset moved forward, whatever
        // earlier runs committed.
        var committed = Committed();
        var code = await CreateProductAsync("gina");

        // The first messages wait for the Kafka consumer to join its group.
        var handled = await example.WaitForLogsAsync(x => Message(x)?.EndsWith($"handled create of {code} by gina") == true, 3, 90);
        await Task.Delay(1000);
        // Reading again after a second would also pick up a late duplicate, so the three-name
        // check that follows proves each source handled the message once.
        handled = example.Logs().Where(x => Message(x)?.EndsWith($"handled create of {code} by gina") == true).ToList();
        Assert.Equal(["product-events", "product-list", "product-queue"], handled.Select(x => Message(x)!.Split(' ')[0]).Order());

        // The string consumer of the Redis queue gets the JSON text as it was sent.
        var text = (await example.WaitForLogsAsync(x => Message(x)?.StartsWith("product-list text ") == true && Message(x)!.Contains(code))).Single();
        // Cuts off the `product-list text ` prefix and parses the rest. What is left is the JSON
        // exactly as it was sent.
        Assert.Equal(code, JObject.Parse(Message(text)!["product-list text ".Length..])["code"]?.ToString());

        Assert.Single(example.Logs(), x => x.SelectToken("message.queue")?.ToString() == "producer-message" && x.SelectToken("content.message")?.ToString().Contains(code) == true);
        // The one send is received four times, which is more than the three sources, because
        // `product-list` also feeds the string consumer.
        Assert.Equal(4, example.Logs().Count(x => x.SelectToken("message.queue")?.ToString() == "consumer-message" && x.SelectToken("content.message")?.ToString().Contains(code) == true));

        // Kafka commits the offset once the consumers are done.
        for (var i = 0; i < 50 && Committed() <= committed; i++) await Task.Delay(200);
        Assert.True(Committed() > committed);
    }

    [Fact]
    public async Task Refused_and_malformed_messages_are_not_handled_and_later_ones_still_arrive()
    {
        var code = await CreateProductAsync("hana");
        var token = await example.GetTokenAsync("hana");
        await example.PostJsonAsync($"products/delete/{code}", null, token);

        // Delete messages carry no name, so Validate refuses them: received and logged, not handled.
        var received = await example.WaitForLogsAsync(x => x.SelectToken("message.queue")?.ToString() == "consumer-message"
            && x.SelectToken("content.message")?.ToString().Contains($"\"command\":\"delete\",\"code\":\"{code}\"") == true, 4);
        Assert.Equal(4, received.Count);
        Assert.DoesNotContain(example.Logs(), x => Message(x)?.Contains($"handled delete of {code}") == true);

        // Raw text that is not JSON goes straight to the Kafka topic, so the consumer has to
        // survive a parse failure.
        using (var producer = new ProducerBuilder<Null, string>(new ProducerConfig { BootstrapServers = Kafka }).Build())
            await producer.ProduceAsync("product-events", new Message<Null, string> { Value = "not json" });
        // Redis items pushed with no signal, as while no consumer listens, are taken with the next one.
        var missed = $"MISSED-{Guid.NewGuid():N}";
        // Pushing onto the list without the signal a consumer listens for leaves these items
        // waiting until the next real message arrives.
        await using (var redis = await ConnectionMultiplexer.ConnectAsync(Redis))
            await redis.GetDatabase().ListRightPushAsync("product-list", ["not json", $$"""{"command":"create","code":"{{missed}}","name":"x","by":"hana"}"""]);
        var next = await CreateProductAsync("hana");

        // A consumer exception is logged for the bad Kafka message, and the later product is still
        // handled after it.
        Assert.NotEmpty(await example.WaitForLogsAsync(x => Message(x)?.StartsWith("KafkaConsumerHandler consumer exception for product-events") == true));
        Assert.NotEmpty(await example.WaitForLogsAsync(x => Message(x) == $"product-events handled create of {next} by hana", 1, 90));
        Assert.NotEmpty(await example.WaitForLogsAsync(x => Message(x)?.StartsWith("RedisConsumerHandler consumer exception for product-list") == true));
        // Both the waiting valid item and the new message are handled once the next signal
        // arrives, even though a bad item came before them.
        Assert.NotEmpty(await example.WaitForLogsAsync(x => Message(x) == $"product-list handled create of {missed} by hana"));
        Assert.NotEmpty(await example.WaitForLogsAsync(x => Message(x) == $"product-list handled create of {next} by hana"));
    }

    [Fact]
    public async Task Redis_handlers_share_one_connection_and_a_failed_send_throws()
    {
        await using (var app = await TestHost.StartAsync(new() { ["redis:Url"] = Redis }))
        {
            // Awaiting the lazy value twice returns the same multiplexer, so all Redis handlers
            // share one connection.
            var connection = await app.Services.GetRequiredService<AsyncLazy<IConnectionMultiplexer>>();
            Assert.Same(connection, await app.Services.GetRequiredService<AsyncLazy<IConnectionMultiplexer>>());
        }

        // Port 1 with a 500 ms connect timeout gives a Redis address that cannot connect, so the
        // send throws instead of dropping the message.
        await using (var app = await TestHost.StartAsync(new() { ["redis:Url"] = "127.0.0.1:1,connectTimeout=500" }))
        {
            var producer = app.Services.GetRequiredService<IRedisProducerHandler>();
            await Assert.ThrowsAsync<RedisConnectionException>(() => producer.SendAsync("product-list", "lost"));
        }
    }

    [Fact]
    public async Task The_cache_is_kept_in_redis_when_configured_and_in_memory_otherwise()
    {
        var key = Guid.NewGuid().ToString("N");
        // The host is disposed before reading, so the value must already be in Redis rather than
        // held only in the host.
        await using (var app = await TestHost.StartAsync(new() { ["redis:Url"] = Redis }))
            await app.Services.GetRequiredService<IDistributedCache>().SetStringAsync(key, "giá trị");

        await using var connection = await ConnectionMultiplexer.ConnectAsync(Redis);
        // The Redis distributed cache stores the value as the `data` field of a hash under the
        // key.
        Assert.Equal("giá trị", (string?)await connection.GetDatabase().HashGetAsync(key, "data"));

        // With no `redis:Url` set, the in-memory distributed cache is registered instead.
        await using var memory = await TestHost.StartAsync(new());
        Assert.IsType<MemoryDistributedCache>(memory.Services.GetRequiredService<IDistributedCache>());
    }
}
