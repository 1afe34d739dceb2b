namespace Melnoren.Example.Messages;

/// <summary>
/// What the products controller tells the brokers after each write.
/// </summary>
public class ProductMessage
{
    public string Command { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? By { get; set; }
}
