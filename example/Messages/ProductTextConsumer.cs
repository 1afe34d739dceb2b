using Melnoren.Apis.Messages;
using Melnoren.Apis.Messages.Redis.Attributes;

namespace Melnoren.Example.Messages;

/// <summary>
/// Reads the same Redis queue as raw text, as an audit trail of what was sent.
/// </summary>
[RedisConsumer("product-list")]
public class ProductTextConsumer(IServiceProvider provider, ILogger<MelnorenConsumer<string>> logger)
    : MelnorenConsumer<string>(provider, logger)
{
    public override Task ExecuteAsync(string queue, string value, CancellationToken token)
    {
        logger.LogInformation("{Queue} text {Text}", queue, value);
        return Task.CompletedTask;
    }
}
