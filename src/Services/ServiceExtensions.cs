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
                // Only concrete classes in the entry assembly are scanned; referenced assemblies
                // are ignored.
                var implementations = assembly
                    .DefinedTypes.Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsClass && !x.IsAbstract);

                var abstractions = assembly
                    .DefinedTypes.Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsInterface);

                foreach (var implementation in implementations)
                {
                    // Each class is paired with every scanned interface it implements.
                    RegisterServices(services, implementation, abstractions.Where(x => implementation.IsBasedOn(x)));
                }
            }
        }

        private static void RegisterServices(IServiceCollection services, TypeInfo implementation, IEnumerable<TypeInfo> abstractions)
        {
            foreach (var info in abstractions)
            {
                // Each registration builds its own instance, so one class exposed through several
                // interfaces yields separate singletons, and a shared interface may be registered
                // repeatedly with the last one winning.
                services.AddSingleton(info, provider => ActivatorUtilities.CreateInstance(provider, implementation));

                foreach (var inter in info.ImplementedInterfaces.Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsInterface))
                {
                    services.AddSingleton(inter, provider => ActivatorUtilities.CreateInstance(provider, implementation));
                }
            }
        }
    }
}
