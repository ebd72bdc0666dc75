/*
 * Data types for sampling; FromValue maps "logic" or "waveform" to these two instances and any
 * other text to null.
 */
namespace BusXplorer.Constant;

/// <summary>
/// 数据类型
/// </summary>
public sealed class CmdTypeEnum : StringEnum
{
    public static readonly CmdTypeEnum Logic = new("logic");
    public static readonly CmdTypeEnum WaveForm = new("waveform");

    private CmdTypeEnum(string value) : base(value)
    {
    }
}
