/*
 * Sampling modes, sent as their Value text; the private constructor limits them to Continuous and
 * Single.
 */
namespace BusXplorer.Constant;

/// <summary>
/// 采样模式
/// </summary>
public sealed class CmdModelEnum : StringEnum
{
    public static readonly CmdModelEnum Continuous = new("continuous");
    public static readonly CmdModelEnum Single = new("single");

    private CmdModelEnum(string value) : base(value)
    {
    }
}
