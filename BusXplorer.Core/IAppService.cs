using BusXplorer.Model;
using BusXplorer.Model.Cmd;

namespace BusXplorer.Core
{
    /// <summary>
    /// 应用服务组件
    /// </summary>
    public interface IAppService
    {
        /// <summary>
        /// 设备参数
        /// </summary>
        IParamModel DeviceParam { get; set; }

        /// <summary>
        /// 设备配置
        /// </summary>
        IDeviceConfigModel DeviceConfig { get; set; }

        /// <summary>
        /// 启动
        /// </summary>
        /// <returns>Task</returns>
        Task Startup();

        /// <summary>
        /// 关闭
        /// </summary>
        /// <returns>Task</returns>
        Task Shutdown();

        /// <summary>
        /// 包装任务
        /// </summary>
        Task<bool> WrapCommand(Task task, Action? success = null);

        /// <summary>
        /// 包装任务
        /// </summary>
        Task<bool> WrapCommand(Func<Task> fn, Action? success = null);

        /// <summary>
        /// 包装任务
        /// </summary>
        Task<bool> WrapCommand<T>(Task<T> task, Action<T>? success = null);

        /// <summary>
        /// 包装任务
        /// </summary>
        Task<bool> WrapCommand<T>(Func<Task<T>> fn, Action? success = null);
    }
}
