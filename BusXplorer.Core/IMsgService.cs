namespace BusXplorer.Core
{
    /// <summary>
    /// 消息服务
    /// </summary>
    public interface IMsgService
    {
        /// <summary>
        /// 成功消息
        /// </summary>
        Task Success(string message, string title = "成功");

        /// <summary>
        /// 信息消息
        /// </summary>
        Task Info(string message, string title = "提示");

        /// <summary>
        /// 警告消息
        /// </summary>
        Task Warn(string message, string title = "警告");

        /// <summary>
        /// 错误消息
        /// </summary>
        Task Error(string message, string title = "错误");

        /// <summary>
        /// 确认框
        /// </summary>
        Task<bool> Confirm(string message, string title = "提示");

        /// <summary>
        /// 打开文件
        /// </summary>
        Task<string?> OpenArchive();

        /// <summary>
        /// 另存为文件
        /// </summary>
        Task<string?> SaveAsArchive();
    }
}
