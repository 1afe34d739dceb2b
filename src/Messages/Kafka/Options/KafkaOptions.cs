/*
 * Reads Kafka settings from a configuration section and turns them into Confluent producer and
 * consumer configs. Both configs share the broker list, the SASL credentials, the security
 * protocol and the mechanism.
 */
using Melnoren.Commons;
using Confluent.Kafka;
using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Messages.Kafka.Options;

internal class KafkaOptions
{
    public KafkaOptions(IConfigurationSection section)
    {
        Url = section.GetValue<string>("url");
        Username = section.GetValue<string>("username");
        Password = section.GetValue<string>("password");
        // When these keys are absent, protocol and mechanism default to SaslPlaintext and Plain.
        Protocol = section.GetValue("protocol", "SaslPlaintext");
        Mechanism = section.GetValue("mechanism", "Plain");
    }

    public string Url { get; set; }

    public string Username { get; set; }
    
    public string Password { get; set; }
    
    public string Protocol { get; set; }
    
    public string Mechanism { get; set; }
    
    public bool IsConfigured => Url.IsStringNotEmpty();

    public SecurityProtocol GetSecurityProtocol()
    {
        // Parsing is case-sensitive: "Ssl" gives SecurityProtocol.Ssl, but "ssl" or unknown text
        // falls back to SaslPlaintext. GetSaslMechanism falls back to Plain in the same way.
        return Enum.TryParse(Protocol, out SecurityProtocol protocol) ? protocol : SecurityProtocol.SaslPlaintext;
    }

    public SaslMechanism GetSaslMechanism()
    {
        return Enum.TryParse(Mechanism, out SaslMechanism mechanism) ? mechanism : SaslMechanism.Plain;
    }

    public ProducerConfig GetProducerConfig()
    {
        return new ProducerConfig()
        {
            BootstrapServers = Url,
            SaslUsername = Username,
            SaslPassword = Password,
            SecurityProtocol = GetSecurityProtocol(),
            SaslMechanism = GetSaslMechanism()
        };
    }
    
    public ConsumerConfig GetConsumerConfig(string group)
    {
        // With Earliest, a group that has no committed offset starts at the beginning of the
        // topic. Auto commit is off because KafkaConsumerHandler commits each message itself once
        // its consumers finish.
        return new ConsumerConfig()
        {
            BootstrapServers = Url,
            SaslUsername = Username,
            SaslPassword = Password,
            SecurityProtocol = GetSecurityProtocol(),
            SaslMechanism = GetSaslMechanism(),
            GroupId = group,
            AutoOffsetReset = AutoOffsetReset.Earliest,
            EnableAutoCommit = false
        };
    }
}
