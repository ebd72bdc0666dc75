/*
 * Scans the given assemblies for concrete classes that carry attribute T. It registers each one
 * with its own lifetime, under the attribute's ServiceType or, when that is null, under the class
 * itself, and returns the same collection.
 */
using System.Reflection;

namespace BusXplorer.Core.Ioc
{
    using Microsoft.Extensions.DependencyInjection;
    public static class AnnotatedRegistrationExtensions
    {
        public static IServiceCollection AddAnnotatedServices<T>(this IServiceCollection services, params Assembly[] assemblies) where T : Attribute, IIocAttribute
        {
            foreach (var assembly in assemblies)
            {
                foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
                {
                    T? attr = type.GetCustomAttribute<T>();
                    if (attr == null)
                    {
                        continue;
                    }

                    Type serviceType = attr.ServiceType ?? type;

                    // Add appends without replacing, so a type registered twice gets two
                    // descriptors.
                    services.Add(new ServiceDescriptor(serviceType, type, attr.Lifetime));
                }
            }
            return services;
        }
    }
}
