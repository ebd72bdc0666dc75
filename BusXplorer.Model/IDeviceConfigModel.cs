/*
 * Host and port of the device link; implementers must also provide ICloneable<DeviceConfigModel>.
 */
using BusXplorer.Utils;

namespace BusXplorer.Model;

/// <summary>
/// 设备连接配置
/// </summary>
public interface IDeviceConfigModel : ICloneable<DeviceConfigModel>
{
    string Host { get; set; }

    int Port { get; set; }
}
