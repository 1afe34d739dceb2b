/*
 * Configures Newtonsoft.Json for the app. A private helper adds the custom converters, writes
 * default values, drops nulls and sets a camel-case resolver. The public extensions apply that
 * helper either to MVC's serializer settings or to JsonConvert's global defaults. The MVC-facing
 * overloads also attach DateOnly and TimeOnly type converters through TypeDescriptor, which
 * affects the process as a whole, not only JSON. GetMelnorenSerializerSettings builds a separate
 * settings object with its own resolver and two other converters.
 */
using System.ComponentModel;
using Melnoren.Apis.Serializations.Json.Converters;
using Melnoren.Apis.Serializations.Json.Resolvers;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NamingStrategy = Newtonsoft.Json.Serialization.NamingStrategy;

// ReSharper disable CheckNamespace

namespace Microsoft.Extensions.DependencyInjection;

public static class JsonExtensions
{
    /// <summary>
    /// Returns a new settings object on each call. It does not go through the private
    /// UseMelnorenJson, so none of the converters added there are included.
    /// </summary>
    internal static JsonSerializerSettings GetMelnorenSerializerSettings()
    {
        return new JsonSerializerSettings()
        {    
             ContractResolver = new MelnorenContractResolver()
             {
                NamingStrategy = new CamelCaseNamingStrategy()
             },           
            Converters = { new JsonXmlDocumentConverter(), new JsonFormFileConverter() }
        };
    }
    
    public static void UseMelnorenJson(this MvcNewtonsoftJsonOptions options)
    {
        // Changes the settings MVC already owns, appending converters to the existing list rather
        // than replacing it.
        options.SerializerSettings.UseMelnorenJson();
        // After this, TypeDescriptor.GetConverter(typeof(DateOnly)) returns the custom converter
        // for any caller in the process.
        TypeDescriptor.AddAttributes(typeof(DateOnly), new TypeConverterAttribute(typeof(TypeDateOnlyConverter)));
        TypeDescriptor.AddAttributes(typeof(TimeOnly), new TypeConverterAttribute(typeof(TypeTimeOnlyConverter)));
    }

    /// <summary>
    /// Leaves the JSON settings alone, making only the TypeDescriptor registrations, and returns
    /// the same options for chaining.
    /// </summary>
    public static MvcOptions UseMelnorenJson(this MvcOptions options)
    {
        TypeDescriptor.AddAttributes(typeof(DateOnly), new TypeConverterAttribute(typeof(TypeDateOnlyConverter)));
        TypeDescriptor.AddAttributes(typeof(TimeOnly), new TypeConverterAttribute(typeof(TypeTimeOnlyConverter)));

        return options;
    }

    public static void UseMelnorenJson(this IServiceCollection c)
    {
        // Stores a factory, so each JsonConvert call made without explicit settings gets a fresh
        // settings object with the same converters.
        JsonConvert.DefaultSettings = () => new JsonSerializerSettings().UseMelnorenJson();
    }

    private static JsonSerializerSettings UseMelnorenJson(this JsonSerializerSettings settings)
    {
        settings.Converters.Add(new JsonByteArrayConverter());
        settings.Converters.Add(new JsonDateTimeConverter());
        settings.Converters.Add(new JsonDateOnlyConverter());
        settings.Converters.Add(new JsonTimeOnlyConverter());
        settings.Converters.Add(new JsonBsonDocumentConverter());
        settings.Converters.Add(new JsonObjectIdConverter());

        settings.DefaultValueHandling = DefaultValueHandling.Include;
        // Null properties are omitted while defaults are still written: an int 0 appears as
        // "count":0, but a null string property is absent.
        settings.NullValueHandling = NullValueHandling.Ignore;
        // Plain assignment overwrites any resolver already on the settings, including one MVC set.
        settings.ContractResolver = GetContractResolver();

        return settings;
    }

    private static IContractResolver GetContractResolver()
    {
        // Camel casing turns a property named UserName into "userName".
        return new DefaultContractResolver()
        {
            NamingStrategy = new CamelCaseNamingStrategy()
        };
    }
}
