/*
 * Holds RabbitMQ connection settings read from configuration. It builds a new connection factory
 * from them on every GetConnectionFactory call.
 */
using Melnoren.Commons;
using Microsoft.Extensions.Configuration;
using RabbitMQ.Client;

namespace Melnoren.Apis.Messages.Rabbit.Options;

internal class RabbitOptions
{
    public RabbitOptions(IConfigurationSection section)
    {
        Url = section.GetValue<string>("url");
        // Port falls back to 5672 when the key is absent.
        Port = section.GetValue<int>("port", 5672);
        Username = section.GetValue<string>("username");
        Password = section.GetValue<string>("password");
    }

    public string? Url { get; set; }
    public int Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    
    /// <summary>
    /// Only Url decides this; a missing username or password passes through as null.
    /// </summary>
    public bool IsConfigured => Url!.IsStringNotEmpty();
    
    public IConnectionFactory GetConnectionFactory() => new ConnectionFactory
    {
        HostName = Url,
        Port = Port,
        UserName = Username,
        Password = Password,
        DispatchConsumersAsync = true // <-- this is necessary for the consumers to dispatch the messages async
    };
}
