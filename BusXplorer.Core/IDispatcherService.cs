namespace BusXplorer.Core
{
    /// <summary>
    /// 调度控制器
    /// </summary>
    public interface IDispatcherService
    {
        /// <summary>
        /// 切换UI线程执行
        /// </summary>
        void RunUiThread(Action action);
    }
}
