namespace BusXplorer.Model;

public class DeviceConfigModel : IDeviceConfigModel
{
    /// <summary>
    /// By default this points at a device on this machine, on port 9000.
    /// </summary>
    public string Host { get; set; } = "127.0.0.1";

    public int Port { get; set; } = 9000;
}
