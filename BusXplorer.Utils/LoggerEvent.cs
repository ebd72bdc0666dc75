/*
 * Carries one formatted log line from InAppLogger to WriteLogEvent handlers.
 */
namespace BusXplorer.Utils;

public class LoggerEvent(string message)
{
    public string Message { get; private set; } = message;
}
