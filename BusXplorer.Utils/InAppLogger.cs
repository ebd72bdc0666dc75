/*
 * Feeds formatted log lines to subscribers of the static WriteLogEvent. Write returns at once when
 * nobody subscribes. Otherwise it logs through a private Serilog logger at Verbose level, whose
 * only sink is a new InAppLogger. Emit renders each event as time, level, thread id and message,
 * and raises the event with that text.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace BusXplorer.Utils;

internal static class InAppExtensions
{
    public static LoggerConfiguration InAppLogger(
        this LoggerSinkConfiguration loggerConfiguration)
    {
        return loggerConfiguration.Sink(new InAppLogger(), LogEventLevel.Verbose);
    }
}

public class InAppLogger : ILogEventSink
{
    internal static readonly Serilog.Core.Logger inAppLogger = new LoggerConfiguration()
        .WriteTo.InAppLogger()
        .MinimumLevel.Verbose()
        .CreateLogger();

    public void Emit(LogEvent logEvent)
    {
        if (WriteLogEvent == null)
            return;

        var logTime = System.DateTime.Now.ToString("HH:mm:ss");
        // Keeps the first three letters of the level name, e.g. Information gives "INF" and
        // Warning gives "WAR".
        var logLevel = logEvent.Level.ToString().ToUpper().Substring(0, 3);
        var logThread = Environment.CurrentManagedThreadId.ToString().PadRight(2);
        var logMessage = logEvent.RenderMessage(null);

        var logText = $"{logTime} [{logLevel}] [{logThread}] {logMessage}";
        // The event fires on the thread that logged, with a null sender; a handler removed
        // meanwhile by another thread leaves nothing to call.
        WriteLogEvent?.Invoke(null, new LoggerEvent(logText));
    }

    /// <summary>
    /// 日志回调
    /// </summary>
    public static event EventHandler<LoggerEvent>? WriteLogEvent;

    internal static void Write(LogEventLevel level, string log, params object[]? args)
    {
        if (WriteLogEvent == null)
            return;
        inAppLogger.Write(level, log, args);
    }
}
