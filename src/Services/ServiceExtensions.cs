/*
 * Registers each concrete class in the entry assembly for which IsBasedOn holds against
 * IBaseService<> as a singleton. Each interface in that assembly which the class is also based on
 * is registered too, resolving to the same instance. When there is no entry assembly, nothing is
 * registered.
 */
using Melnoren.Apis.Services.Abstractions;
using System.Reflection;

namespace Melnoren.Apis.Services
{
    internal static class ServiceExtensions
    {
        public static void AddMelnorenServices(this IServiceCollection services)
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                var implementations = assembly
                    .DefinedTypes.Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsClass && !x.IsAbstract);

                var abstractions = assembly
                    .DefinedTypes.Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsInterface);

                foreach (var implementation in implementations)
                {
                    // The interfaces are filtered per class, so each class is exposed only through
                    // the interfaces that IsBasedOn links it to.
                    RegisterServices(services, implementation, abstractions.Where(x => implementation.IsBasedOn(x)));
                }
            }
        }

        private static void RegisterServices(IServiceCollection services, TypeInfo implementation, IEnumerable<TypeInfo> abstractions)
        {
            // One singleton of the class answers every interface it is exposed through; a shared
            // interface may be registered repeatedly with the last one winning.
            services.AddSingleton(implementation, provider => ActivatorUtilities.CreateInstance(provider, implementation));

            foreach (var abstraction in abstractions)
            {
                // Resolving through the class registration means the interface returns the class
                // singleton instead of building a second instance.
                services.AddSingleton(abstraction, provider => provider.GetRequiredService(implementation));

                // Interfaces inherited by the abstraction are covered as well. These include the
                // closed IBaseService<T> forms, which are not defined in the entry assembly.
                foreach (var baseInterface in abstraction.ImplementedInterfaces.Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsInterface))
                {
                    services.AddSingleton(baseInterface, provider => provider.GetRequiredService(implementation));
                }
            }
        }
    }
}
