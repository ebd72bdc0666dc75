/*
 * Device name and version from the handshake reply; both start empty.
 */
namespace BusXplorer.Model.Cmd;

/// <summary>
/// 握手时下位机返回的设备信息
/// </summary>
public class DeviceInfoModel
{
    public string Name { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;
}
