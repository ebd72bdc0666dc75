namespace BusXplorer.Constant;

/// <summary>
/// 设备连接状态
/// </summary>
public enum DeviceStatus
{
    Disconnected,
    Connecting,
    Connected
}
