/*
 * Logs a one-time report of system and runtime details, and tracks the application's ready and
 * exited state for the view. Boot sets IsReady and raises OnReady. Exit clears IsReady, raises
 * OnReady again, waits, runs TakeRest, flushes the log and closes the process. Boot and Exit take
 * the same one-slot semaphore, so one cannot run while the other does. A second Exit call skips
 * the cleanup and forces termination.
 */
using BusXplorer.Constant;
using BusXplorer.Model.Cmd;
using BusXplorer.Utils;
using Hardware.Info;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BusXplorer.Core;

/// <summary>
/// 应用程序启动入口
/// </summary>
/// <remarks>
/// e.g: 在前端（view）中使用以下代码等待启动完成:<br/>
/// <c>await Bootstrap.Boot();</c><br/>
/// 退出程序<br/>
/// <c>await Bootstrap.Exit();</c>
/// </remarks>
public static class Bootstrap
{
    /// <summary>
    /// Count 1 with a maximum of 1, so at most one of Boot or Exit holds it at a time.
    /// </summary>
    private static readonly SemaphoreSlim bootSemaphore = new SemaphoreSlim(1, 1);
    public static string UserName { get; set; } = string.Empty;
    public static bool IsLogin { get; set; } = false;
    /// <summary>
    /// OnReady fires both when this turns true and when it turns false, so handlers must read
    /// IsReady to tell boot from exit.
    /// </summary>
    public static bool IsReady { get; private set; } = false;
    public static DeviceInfoModel DeviceInfo { get; private set; } = null;
    /// <summary>
    /// Set only after Exit has flushed the log; a later Exit call sees it and goes straight to a
    /// forced Terminate.
    /// </summary>
    public static bool HasExited { get; private set; } = false;

    public static Task BootInfo()
    {
        // Runs the collection on a thread-pool thread, so the caller is not held up by the
        // hardware queries.
        return Task.Run(DoBootInfo);
    }

    private static void DoBootInfo()
    {
        Logger.Info("==== Application Start ====");
        Logger.Info("Start collecting system information...");
        HardwareInfo hw = new();
        // Query failures are swallowed; the report still prints, and the null-conditional and
        // count checks below cover whatever stayed unfilled.
        try
        {
            hw.RefreshCPUList(true, 500);
            hw.RefreshMemoryStatus();
            hw.RefreshOperatingSystem();
        }
        catch { }
        var roleName = Constant.AppEnv.IsAdministrator ? "Admin" : "User";
        StringBuilder sbInfo = new();
        sbInfo.AppendLine("System Information");
        sbInfo.AppendLine("========================");
        sbInfo.AppendLine($"Versions         : {Constant.AppEnv.Env}");
        sbInfo.AppendLine($" App             : {Constant.AppEnv.AppVersion}");
        sbInfo.AppendLine($" Product         : {Constant.AppEnv.ProdVersion}");
        sbInfo.AppendLine($" OS              : {hw.OperatingSystem?.Version} ({hw.OperatingSystem?.Name})");

        // With an empty CPU list the name shows as "-".
        var cpuName = hw.CpuList.Count > 0 ? hw.CpuList[0].Name : "-";
        // Integer division truncates: 17,179,869,184 bytes total shows as 16 GB, and available
        // memory is divided only twice, so it shows in MB.
        sbInfo.AppendLine($"Memory           : {(hw.MemoryStatus?.TotalPhysical ?? 0) / 1024 / 1024 / 1024} GB ({(hw.MemoryStatus?.AvailablePhysical ?? 0) / 1024 / 1024} MB Available)");
        sbInfo.AppendLine($"CPU              : {cpuName}");
        sbInfo.AppendLine($" Architecture    : {RuntimeInformation.OSArchitecture}");
        sbInfo.AppendLine($" Count           : {hw.CpuList.Count}");
        // One core count per CPU entry, comma-joined, e.g. "8,8" for two CPUs.
        sbInfo.AppendLine($" Cores           : {string.Join(',', hw.CpuList.Select(x => x.NumberOfCores))}");
        sbInfo.AppendLine($"Host Name        : {Environment.MachineName}");
        sbInfo.AppendLine($"User Role        : {roleName}");
        sbInfo.AppendLine($"Arguments        : {string.Join(' ', Environment.GetCommandLineArgs())}");
        sbInfo.Append("========================");

        Logger.Info(sbInfo.ToString());
    }

    public static async Task Boot()
    {
        // Checked before taking the semaphore as a fast path: once Boot has completed, a second
        // call returns at once.
        if (IsReady) return;

        await bootSemaphore.WaitAsync();
        try
        {
            Logger.Info("==== Start Bootstrap ====");
            // Set before handlers run so they see true; if a handler throws, the error is logged
            // and rethrown but IsReady stays true.
            IsReady = true;
            OnReady?.Invoke(null, EventArgs.Empty);
            return;
        }
        catch (Exception ex)
        {
            Logger.Error("==== Bootstrap Failed: With Exception ====");
            Logger.Error("{ex}", ex);
            throw;
        }
        finally
        {
            // Released in finally, so a failed Boot does not block a later Exit.
            bootSemaphore.Release();
        }
    }

    /// <summary>
    /// Raised with a null sender and empty args on both boot and exit.
    /// </summary>
    public static event EventHandler OnReady;

    public static async Task Exit()
    {
        if (HasExited)
        {
            Terminate(true);
            return;
        }
        Logger.Info(":::: 准备退出程序，清理使用资源及泵归位...");
        await bootSemaphore.WaitAsync();
        try
        {
            IsReady = false;
            OnReady?.Invoke(null, EventArgs.Empty);

            await Task.Delay(400);

            await TakeRest();

            Logger.Info(":::: 已完成退出程序清理工作 √");
        }
        catch (Exception ex)
        {
            // Cleanup errors are logged and not rethrown, so the log flush and termination still
            // happen.
            Logger.Error(":::: 退出程序清理任务执行失败: {ex}", ex);
        }
        finally
        {
            bootSemaphore.Release();
        }
        Logger.Info("==== Application Exit ====\n");
        Logger.CloseAndFlush();
        HasExited = true;
        Terminate();
    }

    /// <summary>
    /// async void: callers cannot await it or observe its exceptions. CloseMainWindow only asks the
    /// main window to close; with force, the process is killed 200 ms later.
    /// </summary>
    public static async void Terminate(bool force = false)
    {
        var current = Process.GetCurrentProcess();
        current.CloseMainWindow();
        if (force)
        {
            await Task.Delay(200);
            current.Kill();
        }
    }

    /// <summary>
    /// Completes at once; Exit awaits it inside the semaphore.
    /// </summary>
    private static async Task TakeRest()
    {
        await Task.CompletedTask;
    }
}
