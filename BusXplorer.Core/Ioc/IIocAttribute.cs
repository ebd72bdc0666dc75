using Microsoft.Extensions.DependencyInjection;

namespace BusXplorer.Core.Ioc
{
    /// <summary>
    /// IOC特征接口
    /// </summary>
    public interface IIocAttribute
    {
        /// <summary>
        /// 生命周期
        /// </summary>
        ServiceLifetime Lifetime { get; }

        /// <summary>
        /// 服务类型
        /// </summary>
        Type ServiceType { get; }
    }
}
