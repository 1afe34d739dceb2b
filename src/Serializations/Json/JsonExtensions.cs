/*
 * Configures Newtonsoft.Json for MVC and for the process-wide JsonConvert defaults. A shared
 * private step adds converters for byte arrays, dates, times, BSON documents and object ids. It
 * also keeps default values, omits nulls and sets a camel-case resolver. The MVC overloads
 * additionally attach DateOnly and TimeOnly type converters through TypeDescriptor, which affects
 * every caller in the process.
 */
using Melnoren.Apis.Serializations.Json.Converters;
using Melnoren.Apis.Serializations.Json.Resolvers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.ComponentModel;

namespace Melnoren.Apis.Serializations.Json
{
    public static class JsonExtensions
    {
        /// <summary>
        /// Separate settings with the Melnoren resolver and XML/form-file converters; the shared
        /// setup below does not add these.
        /// </summary>
        internal static JsonSerializerSettings GetMelnorenSerializerSettings()
        {
            // Each call builds a fresh instance, so callers can change it without affecting one
            // another.
            return new JsonSerializerSettings
            {
                ContractResolver = new MelnorenContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                },
                Converters =
                {
                    new JsonXmlDocumentConverter(),
                    new JsonFormFileConverter()
                }
            };
        }

        public static void UseMelnorenJson(this MvcNewtonsoftJsonOptions options)
        {
            options.SerializerSettings.UseMelnorenJson();
            // The attribute is attached at type level, so TypeDescriptor-based conversion of these
            // types anywhere in the process uses these converters, not only in JSON.
            TypeDescriptor.AddAttributes(typeof(DateOnly), new TypeConverterAttribute(typeof(TypeDateOnlyConverter)));
            TypeDescriptor.AddAttributes(typeof(TimeOnly), new TypeConverterAttribute(typeof(TypeTimeOnlyConverter)));
        }

        public static MvcOptions UseMelnorenJson(this MvcOptions options)
        {
            // Unlike the Newtonsoft overload, this leaves serializer settings untouched and only
            // registers the type converters.
            TypeDescriptor.AddAttributes(typeof(DateOnly), new TypeConverterAttribute(typeof(TypeDateOnlyConverter)));
            TypeDescriptor.AddAttributes(typeof(TimeOnly), new TypeConverterAttribute(typeof(TypeTimeOnlyConverter)));

            return options;
        }

        public static void UseMelnorenJson(this IServiceCollection services)
        {
            // The factory runs each time JsonConvert serializes without explicit settings, giving
            // each call its own new settings object.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings().UseMelnorenJson();
        }

        /// <summary>
        /// Changes the given instance in place and returns it, so it can be chained in the factory
        /// above.
        /// </summary>
        private static JsonSerializerSettings UseMelnorenJson(this JsonSerializerSettings settings)
        {
            settings.Converters.Add(new JsonByteArrayConverter());

            settings.Converters.Add(new JsonDateTimeConverter());
            settings.Converters.Add(new JsonDateOnlyConverter());
            settings.Converters.Add(new JsonTimeOnlyConverter());
            settings.Converters.Add(new JsonBsonDocumentConverter());
            settings.Converters.Add(new JsonObjectIdConverter());

            // Include writes zero, false and other default values, while null-valued properties
            // are dropped entirely.
            settings.DefaultValueHandling = DefaultValueHandling.Include;
            settings.NullValueHandling = NullValueHandling.Ignore;
            // Replaces any resolver already set, so the plain camel-case resolver wins here, not
            // the Melnoren one.
            settings.ContractResolver = GetContractResolver();

            return settings;
        }

        private static IContractResolver GetContractResolver() => new DefaultContractResolver
        {
            NamingStrategy = new CamelCaseNamingStrategy()
        };
    }
}
