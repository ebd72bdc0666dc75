/*
 * Result of a setting command as the device reports it; the private constructor allows only
 * Success and Failure.
 */
namespace BusXplorer.Constant;

/// <summary>
/// 指令结果
/// </summary>
public sealed class CmdResultEnum : StringEnum
{
    public static readonly CmdResultEnum Success = new("success");
    public static readonly CmdResultEnum Failure = new("failure");

    private CmdResultEnum(string value) : base(value)
    {
    }
}
