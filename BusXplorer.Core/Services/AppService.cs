/*
 * Singleton that keeps device parameters and device config persisted through the config service
 * and remembers the last archive path. It answers parameter requests over the messenger. Startup
 * reopens the last archive, falling back to the unsaved file, then tries to connect the device.
 * Shutdown stops the device, disconnects it and closes the archive, in that order. The WrapCommand
 * overloads run a task and turn any exception into an error dialog plus a false result.
 */
using BusXplorer.Archive.Entities;
using BusXplorer.Constant;
using BusXplorer.Core.Ioc;
using BusXplorer.Core.Messages;
using BusXplorer.Model;
using BusXplorer.Model.Cmd;
using BusXplorer.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Threading.Tasks;


namespace BusXplorer.Core.Services;


[Service(typeof(IAppService), ServiceLifetime.Singleton)]
public class AppService : IAppService, IRecipient<ParamRequestMessage>, IRecipient<ArchiveChangedMessage>
{
	/// <summary>
	/// Keys under which the three values are stored in the config service.
	/// </summary>
	private const string DeviceParamKey = "param.value";
	private const string DeviceConfigKey = "device.value";
	private const string ArchiveFileKey = "open.filePath";
	private readonly IMsgService msgService;
	private readonly IConfigService configService;
	private readonly IDeviceService deviceService;
	private readonly IArchiveService archiveService;

	public AppService(IConfigService configService,
		IMsgService msgService,
		IDeviceService deviceService,
		IArchiveService archiveService)
	{
		this.msgService = msgService;
		this.configService = configService;
		this.deviceService = deviceService;
		this.archiveService = archiveService;

		// Restores saved values, or fresh default objects when nothing is stored.
		_deviceParam = configService.Get<ParamModel>(DeviceParamKey, () => new ParamModel());
		_deviceConfig = configService.Get<DeviceConfigModel>(DeviceConfigKey, () => new DeviceConfigModel());

		// Subscribes to both message types. The messenger holds only a weak reference, so this
		// instance must stay alive elsewhere.
		WeakReferenceMessenger.Default.RegisterAll(this);
	}

	public ParamModel _deviceParam;
	public IParamModel DeviceParam
	{
		get => _deviceParam;
		set
		{
			// Stores a clone rather than the given object and persists it at once, so later edits
			// to the caller's object do not change what is held.
			_deviceParam = value.Clone();
			configService.Set<ParamModel>(DeviceParamKey, _deviceParam);
		}
	}

	public void Receive(ParamRequestMessage message)
	{
		// Replies with the current parameters.
		message.Reply(DeviceParam);
	}

	public void Receive(ArchiveChangedMessage message)
	{
		// A null value, such as after the archive is closed, leaves the stored path unchanged, so
		// the next startup reopens that file.
		if (message.Value != null)
		{
			configService.Set<string>(ArchiveFileKey, message.Value.FileName);
		}
	}

	public DeviceConfigModel _deviceConfig;
	public IDeviceConfigModel DeviceConfig
	{
		get => _deviceConfig;
		set
		{
			_deviceConfig = value.Clone();
			configService.Set<DeviceConfigModel>(DeviceConfigKey, _deviceConfig);
		}
	}

	/// <summary>
	/// The success callback runs inside the try, so an exception from it is also shown and logged,
	/// and the method returns false.
	/// </summary>
	public async Task<bool> WrapCommand(Task task, Action? success = null)
	{
		try
		{
			await task;
			success?.Invoke();
			return true;
		}
		catch (Exception ex)
		{
			await msgService.Error(ex.Message, "错误");
			Logger.Error("WrapCommand Error {@error}", ex);
			return false;
		}
	}

	/// <summary>
	/// fn is invoked right away; an exception thrown before it returns a Task escapes to the caller
	/// instead of being caught.
	/// </summary>
	public Task<bool> WrapCommand(Func<Task> fn, Action? success = null) => WrapCommand(fn(), success);

	public async Task<bool> WrapCommand<T>(Task<T> task, Action<T>? success = null)
	{
		try
		{
			var result = await task;
			success?.Invoke(result);
			return true;
		}
		catch (Exception ex)
		{
			await msgService.Error(ex.Message, "错误");
			Logger.Error("WrapCommand Error {@error}", ex);
			return false;
		}
	}

	/// <summary>
	/// success is an Action, which does not convert to Action&lt;T&gt;, so this binds to the
	/// non-generic Task overload; the result is discarded and success gets no argument.
	/// </summary>
	public Task<bool> WrapCommand<T>(Func<Task<T>> fn, Action? success = null) => WrapCommand(fn(), success);
	public async Task Startup()
	{
		Logger.Info("Application::Startup> Start...");
		// With no stored key, the default is the unsaved file; isUnsaved is an exact string
		// comparison.
		var lastFile = configService.Get<string>(ArchiveFileKey, archiveService.UnsavedFileName);
		var isUnsaved = lastFile.Equals(archiveService.UnsavedFileName);
		Logger.Info("Startup> 恢复上次使用的文件: {file}", lastFile);
		try
		{
			// A chosen file that no longer exists shows an error and falls back to the unsaved
			// file.
			if (!isUnsaved && !File.Exists(lastFile))
			{
				await msgService.Error($"文件: {lastFile} 不存在。", "错误");
				isUnsaved = true;
				lastFile = archiveService.UnsavedFileName;
				Logger.Warn("上次使用的文件不存在，已恢复为默认文件。");
			}
			await archiveService.Open(lastFile);
		}
		catch (Exception ex)
		{
			Logger.Error("Startup> 恢复上次使用的文件失败 {@error}", ex);
			await msgService.Error("打开文件: " + lastFile + " 失败，Error = " + ex.Message, "错误");
			// A failed user file is retried with the unsaved file, and an error from that retry
			// propagates. If the unsaved file itself fails, startup aborts with
			// InvalidProgramException.
			if (!isUnsaved)
			{
				await archiveService.Open(archiveService.UnsavedFileName);
			}
			else
			{
				Logger.Error("致命错误: 移除此文件后重试: {fn}", archiveService.UnsavedFileName);
				throw new InvalidProgramException();
			}

		}
		Logger.Info("Startup> 尝试连接预设的下位机: {host}:{port}", DeviceConfig.Host, DeviceConfig.Port);
		try
		{
			// Connection failure is only logged; startup still finishes.
			await deviceService.InitAsync(DeviceConfig);
			Logger.Info("Startup> 下位机连接成功 √");
		}
		catch (Exception ex)
		{
			Logger.Error("Startup> 下位机连接失败 Error = {@error}", ex);
		}
		Logger.Info("Application::Startup> Finished √");
	}

	public async Task Shutdown()
	{
		Logger.Info("Application::Shutdown> Start...");
		Logger.Info("退出前释放使用的资源");
		// StopRunning and Disconnection each swallow their own errors, so later steps still run;
		// an error from archive Close propagates and skips the log flush.
		await StopRunning();
		await Disconnection();
		await archiveService.Close();
		Logger.Info("Application::Shutdown> Finished √");
		Logger.Info("==== Application Exit ====\n");
		Logger.CloseAndFlush();
	}

	private async Task StopRunning()
	{
		// The stop command is sent only while running; its CmdResultEnum result is ignored.
		if (!deviceService.IsRunning)
		{
			Logger.Info($"Shutdown> 停止设备运行，当前未在运行状态 √");
		}
		else
		{
			try
			{
				await deviceService.StopCmdAsync();
				Logger.Info("Shutdown> 停止设备运行成功 √");
			}
			catch (Exception ex)
			{
				Logger.Error("Shutdown> 停止设备运行失败 Error = {@ex}", ex);
			}
		}
	}

	private async Task Disconnection()
	{
		try
		{
			await deviceService.DisconnectAsync();
			Logger.Info("Shutdown> 成功断开与下位机连接 √");
		}
		catch (Exception ex)
		{
			Logger.Error("Shutdown> 断开连接失败 Error = {@ex}", ex);
		}
	}
}
