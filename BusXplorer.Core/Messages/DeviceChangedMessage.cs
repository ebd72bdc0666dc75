/*
 * Carries a device status as Value plus a running flag and device info. DeviceService sends it
 * with its current state on each change.
 */
using BusXplorer.Constant;
using BusXplorer.Model.Cmd;

using CommunityToolkit.Mvvm.Messaging.Messages;

namespace BusXplorer.Core.Messages
{
    public sealed class DeviceChangedMessage : ValueChangedMessage<DeviceStatus>
    {
        public bool IsRunning { get; }
        public DeviceInfoModel? DeviceInfo { get; }

        public DeviceChangedMessage(DeviceStatus status, bool isRunning, DeviceInfoModel? deviceInfo) : base(status)
        {
            IsRunning = isRunning;
            this.DeviceInfo = deviceInfo;
        }
    }
}
