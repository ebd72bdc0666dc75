/*
 * Drives the device over IIOService: it connects and handshakes, sends text commands, matches
 * their replies and archives incoming logic data. Incoming packages come through DataReceived.
 * Waveform packages are acknowledged. Text packages are decoded: reply commands complete the
 * awaiter, while logic data is decoded into CAN frames, archived and then acknowledged.
 * SendCommandAsync lets only one command wait for a reply at a time. Each change of Status,
 * IsRunning or DeviceInfo is broadcast as a DeviceChangedMessage, and InitAsync must set the
 * config before any connection.
 */
using BusXplorer.Archive;
using BusXplorer.Constant;
using BusXplorer.Core.Codec;
using BusXplorer.Core.Internal;
using BusXplorer.Core.Ioc;
using BusXplorer.Core.Messages;
using BusXplorer.Core.Proto;
using BusXplorer.Model;
using BusXplorer.Model.Cmd;
using BusXplorer.Model.Protocol;
using BusXplorer.Utils;

using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.DependencyInjection;

using OneOf;

namespace BusXplorer.Core.Services
{
    [Service(typeof(IDeviceService), ServiceLifetime.Singleton)]
    public class DeviceService : IDeviceService
    {
        private IDeviceConfigModel? configModel = null;
        private IParamModel? paramModel;
        /// <summary>
        /// Pairs each command sent by SendCommandAsync with the reply that IOService_DataReceived
        /// hands to SetResult under the same command.
        /// </summary>
        private readonly ResponseAwaiter awaiter = new ResponseAwaiter();

        /// <summary>
        /// Numbers archived frames from 1 upward across packages and connections; nothing here
        /// resets it.
        /// </summary>
        private int Sequence = 1;
        /// <summary>
        /// One permit, so request and reply pairs never overlap.
        /// </summary>
        private readonly SemaphoreSlim executeSemaphore = new SemaphoreSlim(1, 1);

        public bool IsRunning { get; private set; }

        public DeviceInfoModel? DeviceInfo { get; private set; }

        public DeviceStatus Status { get; private set; } = DeviceStatus.Disconnected;

        private readonly IIOService ioService;

        private readonly IArchiveService archiveService;

        private IDeviceService IThis => this;

        public DeviceService(IIOService ioService, IArchiveService archiveService)
        {
            this.ioService = ioService;
            this.archiveService = archiveService;
            this.ioService.DataReceived += IOService_DataReceived;
            this.ioService.ConnectionChanged += IOService_ConnectionChanged;
        }

        private void IOService_ConnectionChanged(object? sender, bool connected)
        {
            Logger.Debug("网络状态变化: {value}", connected);
            // Only a drop while Connected changes Status here; a failure during Connecting is
            // handled by ConnectionAsync.
            if (!connected && Status == DeviceStatus.Connected)
            {
                Status = DeviceStatus.Disconnected;
                NotifyStatus();
            }
        }

        private static bool ProcessWaveData(byte[] data)
        {
            return true;
        }

        /// <summary>
        /// Counts discarded values between warnings. It is static, so all instances share it.
        /// </summary>
        private static int InvalidCount = 0;
        private const int InvalidLogLimit = 2000;

        /// <summary>
        /// The return value decides whether the package is acknowledged. It is false when no valid
        /// values remain, no parameters are set, the protocol is not CAN, or any frame failed to
        /// decode. A frame that fails is logged and the remaining frames are still archived.
        /// </summary>
        private bool ProcessLogicData(ICmdResult<object> data)
        {
            LogicDataRawModel rawModel = new LogicDataRawModel
            {
                Param = (LogicDataParam)data.Parameters,
                DataModels = data.GetData<List<LogicDataModel>>() ?? throw new InvalidOperationException("无效的逻辑数据，内容为空或无法解析。")
            };

            if (!IsValid(rawModel))
            {
                return false;
            }

            IParamModel? param = paramModel;
            if (param == null)
            {
                Logger.Warn("未配置有效参数，无法解析。");
                return false;
            }

            bool step_failed = false;
            Logger.Verbose("Logic Param > {@param}", rawModel.Param);
            foreach (var item in rawModel.DataModels)
            {
                Logger.Verbose("Logic Data > {time}: {value} ", item.Time, item.Value);
                try
                {
                    if (param.Protocol == CmdProtocolEnum.CAN)
                    {
                        var proto = ProtoDecode.DecodeCAN(item.Value);
                        proto.Timestamp = item.Time;
                        // The post-increment gives the first frame 1.
                        proto.Sequence = Sequence++;
                        proto.ChannelNumber = rawModel.Param.ChannelNumber;

                        archiveService.Add(proto);
                    }
                    else
                    {
                        Logger.Warn("暂不支持此协议: {proto}", param.Protocol);
                        // Returning here stops at the first frame, so no frame of this package is
                        // archived.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("数据帧解析失败: {@error}", ex);
                    step_failed = true;
                }
            }

            return !step_failed;
        }

        /// <summary>
        /// Removes invalid values in place and adds their count to InvalidCount. For example, 5
        /// values with 3 invalid leave 2, so ret is true and the warning reports x3 and resets the
        /// count. If every value is invalid, the count is only reported once it reaches 2000.
        /// </summary>
        private static bool IsValid(LogicDataRawModel rawModel)
        {
            InvalidCount += rawModel.DataModels.RemoveAll(r => IsValueInvalid(r.Value));
            bool ret = rawModel.DataModels.Count > 0;
            if (InvalidCount >= InvalidLogLimit || (ret && InvalidCount > 0))
            {
                Logger.Warn("收到无效的逻辑数据 x{count}", InvalidCount);
                InvalidCount = 0;
            }

            return ret;
        }

        /// <summary>
        /// A value is invalid when IsAllSameValue holds for '1', '2' or '0'.
        /// </summary>
        private static bool IsValueInvalid(string value)
        {
            return value.IsAllSameValue('1') ||
                   value.IsAllSameValue('2') ||
                   value.IsAllSameValue('0');
        }


        /// <summary>
        /// An async void handler, so each branch catches its own exceptions; none escapes to the
        /// IOService event.
        /// </summary>
        private async void IOService_DataReceived(object? sender, byte[] bytes)
        {
            if (Decode.IsWaveFormData(bytes, 0, bytes.Length))
            {
                byte[] data = Decode.GetWaveFormRawData(bytes, 0, bytes.Length);

                Logger.Verbose("已收到波形数据: {@value}", data);

                if (ProcessWaveData(data))
                {
                    try
                    {
                        await SendCommandWithoutResultAsync(CmdEnum.WaveFormData, CmdResultEnum.Success.Value);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("数据处理失败！ Error: {@error}", ex);
                    }
                }
            }
            else
            {
                try
                {
                    // Blank packages are ignored after ASCII decoding and trimming.
                    string command = System.Text.Encoding.ASCII.GetString(bytes).Trim();
                    if (string.IsNullOrEmpty(command))
                    {
                        return;
                    }
                    ICmdResult<object> result = CmdCodec.Decode<object>(command);

                    if (CmdEnum.UpCmds.Contains(result.Command))
                    {
                        Logger.Info("CMD ⬆️> {cmd} -> {param}", result.Command.Value, command);
                        // Replies are not processed here; they complete the pending
                        // SendCommandAsync.
                        awaiter.SetResult(result.Command, result.Parameters);
                    }
                    else if (result.Command == CmdEnum.LogicData)
                    {
                        // The acknowledgement echoes the same command and is sent only when
                        // processing succeeded; a false result sends nothing.
                        if (ProcessLogicData(result))
                        {
                            await SendCommandWithoutResultAsync(result.Command, CmdResultEnum.Success.Value);
                        }
                    }
                    else if (result.Command.IsHeadCmd || result.Command.IsEndCmd)
                    {
                        Logger.Info("CMD ⬆️> {cmd} -> {@data}", result.Command, result.Parameters);
                    }
                    else
                    {
                        Logger.Warn($"暂未处理此上报指令: {result.Command}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("数据处理失败！ Error: {@error}", ex);
                }
            }
        }

        /// <summary>
        /// Stores the config first, since ConnectionAsync reads it, then closes any link that is
        /// not Disconnected and reconnects; connection errors reach the caller.
        /// </summary>
        public async Task InitAsync(IDeviceConfigModel configModel)
        {
            this.configModel = configModel;

            if (Status != DeviceStatus.Disconnected)
            {
                await DisconnectAsync();
            }

            await ConnectionAsync();
        }

        /// <summary>
        /// Reuses the stored config; without an earlier InitAsync, ConnectionAsync throws
        /// ArgumentNullException.
        /// </summary>
        public async Task RefreshAsync()
        {
            await DisconnectAsync();
            await ConnectionAsync();
        }

        private async Task ConnectionAsync()
        {
            if (configModel == null)
            {
                throw new ArgumentNullException(nameof(configModel));
            }

            try
            {
                Status = DeviceStatus.Connecting;
                NotifyStatus();
                // Clearing the parameters makes StartCmdAsync send them again after every
                // reconnect.
                paramModel = null;

                // 建立连接
                await ioService.Open(configModel.Host, configModel.Port);

                // 建立设备连接
                DeviceInfo = await IThis.HandshakeCmdAsync();

                Status = DeviceStatus.Connected;
                NotifyStatus();
                Logger.Info("下位机连接成功: {host}:{port} {@device}", configModel.Host, configModel.Port, DeviceInfo);
            }
            catch (Exception ex)
            {
                Logger.Error("连接失败: {@error}", ex);

                // Errors from closing are swallowed, so the original exception is the one
                // rethrown.
                try { await ioService.Close(); } catch { }

                Status = DeviceStatus.Disconnected;
                DeviceInfo = null;
                NotifyStatus();
                throw;
            }
        }

        public async Task DisconnectAsync()
        {
            // A capture does not outlive its link, so no status message reports one as running.
            IsRunning = false;
            await ioService.Close();

            Status = DeviceStatus.Disconnected;
            NotifyStatus();
        }

        /// <summary>
        /// The semaphore is held from sending until the reply arrives, and the 2 s limit is given
        /// to the awaiter. The reply is cast to T. The 80 ms delay sits in finally, so even after a
        /// failure the next command waits at least that long.
        /// </summary>
        public async Task<T?> SendCommandAsync<T>(CmdEnum command, OneOf<ICmdParam, string> parameters)
        {
            await executeSemaphore.WaitAsync();
            try
            {
                await SendCommandWithoutResultAsync(command, parameters);
                // 通过awaiter等待返回值
                object result = await awaiter.WaitAsync(command, TimeSpan.FromSeconds(2));

                return (T?)result;
            }
            finally
            {
                await Task.Delay(80);
                executeSemaphore.Release();
            }
        }

        public async Task SendCommandWithoutResultAsync(CmdEnum command, OneOf<ICmdParam, string> parameters)
        {
            // Write throws IOException when not connected, and that reaches the caller.
            string content = CmdCodec.Encode(command, parameters);
            Logger.Info("CMD ⬇️> {cmd} -> {param} ({raw})", command.Value, parameters.Value, content);
            this.ioService.Write(content);
            await Task.CompletedTask;
        }

        public async Task UpdateParamCmdAsync(IParamModel param)
        {
            // The six settings are sent in this order, and each must be confirmed by the device.
            // paramModel is replaced only after all six succeed; otherwise it keeps its earlier
            // value.
            await TaskChain.Build()
                .Task(() => this.UpdateFrequencyCmdAsync(param.Frequency))
                .Task(() => this.UpdatePickTimeCmdAsync(param.PickTime))
                .Task(() => this.UpdateTriggerLevelCmdAsync(param.TriggerLevel))
                .Task(() => this.UpdateProtoCmdAsync(param.Protocol))
                .Task(() => this.SwitchTypeCmdAsync(param.DataType))
                .Task(() => this.SwitchModelCmdAsync(param.Model))
                .Run();
            paramModel = param;
        }

        /// <summary>
        /// DataType Logic selects the Logic command; any other type, or no parameters, selects
        /// WaveForm.
        /// </summary>
        private CmdEnum OperationCommand => paramModel?.DataType == CmdTypeEnum.Logic ? CmdEnum.Logic : CmdEnum.WaveForm;

        public async Task<CmdResultEnum> StartCmdAsync()
        {
            if (this.paramModel == null)
            {
                // With no parameters set, a registered recipient must answer ParamRequestMessage;
                // with no answer, starting fails before anything is sent.
                IParamModel paramModel = WeakReferenceMessenger.Default.Send<ParamRequestMessage>().Response ??
                                        throw new ArgumentNullException("param");
                Logger.Info("启动程序时未设置配置参数，将使用默认参数进行设置：{@param}", paramModel);
                await this.UpdateParamCmdAsync(paramModel);
            }

            // No reply is awaited, so Success is returned once the command is written.
            await SendCommandWithoutResultAsync(OperationCommand, "start");
            IsRunning = true;
            NotifyStatus();

            return CmdResultEnum.Success;
        }

        public async Task<CmdResultEnum> StopCmdAsync()
        {
            // Like StartCmdAsync, sends "end" without awaiting a reply and always returns Success.
            await SendCommandWithoutResultAsync(OperationCommand, "end");
            IsRunning = false;
            NotifyStatus();

            return CmdResultEnum.Success;
        }

        private Task<CmdResultEnum> SwitchModelCmdAsync(CmdModelEnum model)
            => SendCommandSuccessfulCheckAsync(CmdEnum.Model, model.Value);

        private Task<CmdResultEnum> SwitchTypeCmdAsync(CmdTypeEnum type)
            => SendCommandSuccessfulCheckAsync(CmdEnum.Type, type.Value);

        /// <summary>
        /// Both voltages are converted to protocol units before sending.
        /// </summary>
        private Task<CmdResultEnum> UpdateTriggerLevelCmdAsync(TriggerLevelParam param)
            => SendCommandSuccessfulCheckAsync(CmdEnum.TriggerLevel, new TriggerLevelParam
            {
                Low = UnitUtil.ToProtocolVoltage(param.Low),
                High = UnitUtil.ToProtocolVoltage(param.High)
            });

        private Task<CmdResultEnum> UpdatePickTimeCmdAsync(string pickTime)
            => SendCommandSuccessfulCheckAsync(CmdEnum.PickTime, UnitUtil.ToProtocolTimeUnit(pickTime));

        private Task<CmdResultEnum> UpdateFrequencyCmdAsync(string frequency)
            => SendCommandSuccessfulCheckAsync(CmdEnum.Frequency, UnitUtil.ToProtocolFrequency(frequency));

        private Task<CmdResultEnum> UpdateProtoCmdAsync(CmdProtocolEnum protocol)
            => SendCommandSuccessfulCheckAsync(CmdEnum.ProtocolType, protocol.ToString());

        private async Task<CmdResultEnum> SendCommandSuccessfulCheckAsync(CmdEnum command, OneOf<ICmdParam, string> parameters)
        {
            // 此处不捕获异常. 发生异常理应立马显示
            CmdResultEnum result = await SendCommandAsync<CmdResultEnum>(command, parameters);
            // Any reply other than Success becomes an InvalidOperationException, which ends
            // UpdateParamCmdAsync.
            if (result != CmdResultEnum.Success)
            {
                Logger.Error("{cmd} 指令设置失败，下位机返回错误状态: {result}", command.Value, result.Value);
                throw new InvalidOperationException($"设置“{command.Description}”失败，下位机返回错误状态: {result.Value} 。");
            }

            return result;
        }

        /// <summary>
        /// Sent on WeakReferenceMessenger.Default, so only recipients registered there receive it.
        /// </summary>
        private void NotifyStatus()
        {
            // 发送设备连接状态
            WeakReferenceMessenger.Default.Send(new DeviceChangedMessage(Status, IsRunning, DeviceInfo));
        }
    }
}
