/*
 * Sets up the process-wide Serilog logger, and Log sends every message both to it and to
 * InAppLogger. InitLogger configures console output and rolling files under AppEnv.AppLogsDir.
 * ThreadEnricher supplies the ThreadId and ProcessId that both output templates print. Until
 * InitLogger runs, Serilog's default logger drops messages, so only in-app subscribers see them.
 * CloseAndFlush flushes and closes the Serilog sinks.
 */
using BusXplorer.Constant;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BusXplorer.Utils;

internal class ThreadEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ThreadId", Environment.CurrentManagedThreadId.ToString().PadRight(2)));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ProcessId", Environment.ProcessId));
    }
}

public static class Logger
{
    public static void InitLogger(IConfiguration configuration)
    {
        // Only the first call configures anything. Once Log.Logger is no longer the silent
        // default, later calls return with no change.
        if (Serilog.Log.Logger != Serilog.Core.Logger.None)
            return;
        // Files roll daily and also when one reaches 1 << 30 bytes (1 GiB), and only the newest 31
        // files are kept.
        Serilog.Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .ReadFrom.Configuration(configuration)
            .Enrich.With(new ThreadEnricher())
            .WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] [{ProcessId}:{ThreadId}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(AppEnv.AppLogsDir, "BusXplorer-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{ProcessId}:{ThreadId}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes:1 << 30,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31)
            .CreateLogger();
    }

    public static void CloseAndFlush()
    {
        Serilog.Log.CloseAndFlush();
    }

    /// <summary>
    /// Each message goes to both destinations. InAppLogger.Write has its own Verbose floor, so
    /// in-app subscribers can see Verbose and Debug lines that the main logger's Information
    /// minimum drops.
    /// </summary>
    public static void Log(LogEventLevel level, string log, params object[] args)
    {
        Serilog.Log.Logger.Write(level, log, args);
        InAppLogger.Write(level, log, args);
    }

    public static void Verbose(string msg) { Log(LogEventLevel.Verbose, msg); }

    public static void Verbose(string msg, params object[] value) { Log(LogEventLevel.Verbose, msg, value); }

    public static void Debug(string msg) { Log(LogEventLevel.Debug, msg); }

    public static void Debug(string msg, params object[] value) { Log(LogEventLevel.Debug, msg, value); }

    public static void Info(string msg) { Log(LogEventLevel.Information, msg); }

    public static void Info(string msg, params object[] value) { Log(LogEventLevel.Information, msg, value); }

    public static void Warn(string msg) { Log(LogEventLevel.Warning, msg); }

    public static void Warn(string msg, params object[] value) { Log(LogEventLevel.Warning, msg, value); }

    public static void Error(string msg) { Log(LogEventLevel.Error, msg); }

    public static void Error(string msg, params object[] value) { Log(LogEventLevel.Error, msg, value); }
}
