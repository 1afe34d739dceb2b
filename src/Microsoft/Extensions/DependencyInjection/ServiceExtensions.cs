/*
 * Scans the entry assembly for concrete classes and interfaces that IsBasedOn reports as
 * IBaseService<> types. Each class is registered as a singleton under itself, under each matching
 * interface, and under those interfaces' own IBaseService-based parent interfaces. Every one of
 * these registrations forwards to the single instance of that class. Nothing is registered when
 * GetEntryAssembly returns null.
 */
#pragma warning disable CS1591
// ReSharper disable CheckNamespace
using Melnoren.Apis;
using Melnoren.Apis.Services.Abstractions;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Extensions.DependencyInjection;

internal static class ServiceExtensions
{
    public static void AddMelnorenServices(this IServiceCollection services)
    {
        var assembly = Assembly.GetEntryAssembly();

        if (assembly != null)
        {
            var implementations = assembly.DefinedTypes
                .Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsClass && !x.IsAbstract);

            var abstractions = assembly.DefinedTypes
                .Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsInterface);

            foreach (var implementation in implementations)
            {
                RegisterServices(services, implementation,
                    abstractions.Where(x => implementation.IsBasedOn(x)));
            }
        }
    }

    private static void RegisterServices(IServiceCollection services, TypeInfo implementation, IEnumerable<TypeInfo> abstractions)
    {
        // One instance of the implementation answers every interface it is registered under.
        services.AddSingleton(implementation, provider =>
            ActivatorUtilities.CreateInstance(provider, implementation));

        foreach (var abstraction in abstractions)
        {
            services.AddSingleton(abstraction, provider =>
                provider.GetRequiredService(implementation));

            // When two classes share an interface, each adds a registration for it, and the
            // container returns the last one added for a single-service request.
            foreach (var baseInterface in abstraction.ImplementedInterfaces.Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsInterface))
            {
                services.AddSingleton(baseInterface, provider =>
                    provider.GetRequiredService(implementation));
            }
        }
    }
}
