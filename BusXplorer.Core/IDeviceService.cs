/*
 * Contract for the device link. Handshake and heartbeat are default methods built on the protected
 * SendCommandAsync.
 */
using BusXplorer.Constant;
using BusXplorer.Model;
using BusXplorer.Model.Cmd;
using OneOf;
using System.Threading.Tasks;

namespace BusXplorer.Core;

public interface IDeviceService
{
	Task InitAsync(IDeviceConfigModel configModel);
	Task RefreshAsync();
	Task DisconnectAsync();
	DeviceInfoModel DeviceInfo { get; }
	DeviceStatus Status { get; }
	bool IsRunning { get; }

	Task UpdateParamCmdAsync(IParamModel param);
	/// <summary>
	/// Sends "?" as the parameter and expects the reply as a DeviceInfoModel.
	/// </summary>
	Task<DeviceInfoModel> HandshakeCmdAsync() => SendCommandAsync<DeviceInfoModel>(CmdEnum.Handshake, "?");
	Task<CmdResultEnum> StartCmdAsync();
	Task<CmdResultEnum> StopCmdAsync();
	Task<string> HeartbeatCmdAsync() => SendCommandAsync<string>(CmdEnum.Heartbeat, "?");

	/// <summary>
	/// Protected, so only implementers and the default members call it; parameters are a typed
	/// command object or raw text.
	/// </summary>
	protected Task<T> SendCommandAsync<T>(CmdEnum command, OneOf<ICmdParam, string> parameters);
	protected Task SendCommandWithoutResultAsync(CmdEnum command, OneOf<ICmdParam, string> parameters);
}
