/*
 * Marks a class for AddAnnotatedServices with a lifetime, Singleton unless given, and an optional
 * service interface. The second constructor takes only interfaces, so ServiceType is either null
 * or an interface.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BusXplorer.Core.Ioc
{
    /// <summary>
    /// Inherited is false, so a subclass is registered only if it carries its own attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class ServiceAttribute : Attribute, IIocAttribute
    {
        /// <summary>
        /// 泛型类型注册
        /// </summary>
        /// <param name="lifetime">暂定为单例模式</param>
        public ServiceAttribute(ServiceLifetime lifetime = ServiceLifetime.Singleton)
        {
            Lifetime = lifetime;
        }

        public ServiceAttribute(Type serviceInterface, ServiceLifetime lifetime = ServiceLifetime.Singleton)
        {
            if (!serviceInterface.IsInterface)
            {
                throw new ArgumentException("服务类型必需为接口", nameof(serviceInterface));
            }

            ServiceType = serviceInterface;
            Lifetime = lifetime;
        }

        public ServiceLifetime Lifetime { get; }

        public Type? ServiceType { get; }
    }
}
