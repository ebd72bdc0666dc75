/*
 * Implements the message service on a text reader and writer. Success, Info, Warn and Error all
 * print one "[title] message" line. Confirm reads a line and treats only "y", in any case and with
 * spaces trimmed, as yes. The two archive prompts read a path and throw OperationCanceledException
 * on an empty answer.
 */
using BusXplorer.Core;

namespace BusXplorer.Cli;

/// <summary>
/// 控制台消息服务: prints "[title] message" and asks on the console; an empty path cancels.
/// </summary>
public class ConsoleMsgService(TextReader input, TextWriter output) : IMsgService
{
    public Task Success(string message, string title = "成功") => Print(message, title);

    public Task Info(string message, string title = "提示") => Print(message, title);

    public Task Warn(string message, string title = "警告") => Print(message, title);

    public Task Error(string message, string title = "错误") => Print(message, title);

    public async Task<bool> Confirm(string message, string title = "提示")
    {
        return (await Ask($"[{title}] {message} (y/n): ")).Trim().Equals("y", StringComparison.OrdinalIgnoreCase);
    }

    public Task<string?> OpenArchive() => AskPath("打开文件路径: ");

    public Task<string?> SaveAsArchive() => AskPath("另存为文件路径: ");

    private Task Print(string message, string title)
    {
        output.WriteLine($"[{title}] {message}");
        return Task.CompletedTask;
    }

    private async Task<string?> AskPath(string prompt)
    {
        string path = (await Ask(prompt)).Trim();
        return path.Length > 0 ? path : throw new OperationCanceledException();
    }

    private Task<string> Ask(string prompt)
    {
        output.Write(prompt);
        // At end of input ReadLine gives null, which becomes an empty answer, so Confirm says no
        // and a path prompt cancels.
        return Task.FromResult(input.ReadLine() ?? string.Empty);
    }
}
