/*
 * Reads the typesense section once into plain properties, so an existing instance does not see
 * later configuration changes.
 */
using Melnoren.Commons;
using Microsoft.Extensions.Configuration;

namespace Melnoren.Apis.Persistences.Typesense.Options;

internal class TypesenseOptions
{
    #region Constants

    internal const string NAME = "typesense";

    #endregion

    #region Constructor

    public TypesenseOptions(IConfigurationSection section)
    {
        Host = section.GetValue<string>(nameof(Host));
        // Port and Protocol fall back to 8108 and http when their keys are absent. Host and Secret
        // have no default and stay null.
        Port = section.GetValue<string>(nameof(Port), "8108");
        Protocol = section.GetValue<string>(nameof(Protocol), "http");
        Secret = section.GetValue<string>(nameof(Secret));
    }

    #endregion

    #region Property 

    public string? Host { get; set; }

    public string? Port { get; set; }

    public string? Protocol { get; set; }

    public string? Secret { get; set; }

    /// <summary>
    /// Host and Secret must both pass IsStringNotEmpty. Port and Protocol are not checked here.
    /// </summary>
    public bool IsConfigured => Host.IsStringNotEmpty() &&
                                Secret.IsStringNotEmpty();

    #endregion
}
