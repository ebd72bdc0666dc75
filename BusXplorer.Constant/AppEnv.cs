/*
 * Gives paths and runtime facts about the running app. AppDataDir calls Directory.CreateDirectory
 * on every read, which does nothing when the folder already exists, so paths built on it point
 * into an existing folder.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace BusXplorer.Constant;

/// <summary>
/// 应用环境
/// </summary>
public static class AppEnv
{
    /// <summary>
    /// LocalApplicationData/BusXplorer (on Linux under XDG_DATA_HOME), created when read.
    /// </summary>
    public static string AppDataDir => Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BusXplorer")).FullName;

    /// <summary>
    /// Only the parent folder is created here; Logs itself is not.
    /// </summary>
    public static string AppLogsDir => Path.Combine(AppDataDir, "Logs");

    public static bool IsAdministrator => Environment.IsPrivilegedProcess;

    public static string Env => RuntimeInformation.FrameworkDescription;

    /// <summary>
    /// Both versions come from the entry assembly and fall back to "-" when the assembly or the
    /// attribute is missing.
    /// </summary>
    public static string AppVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "-";

    public static string ProdVersion => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "-";
}
