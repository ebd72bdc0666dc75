/*
 * Lists the command names of the device protocol as StringEnum instances, each with a Chinese
 * display text. Value is the "cmd" string on the wire, and the StringEnum registry maps that
 * string back to the same instance.
 */
namespace BusXplorer.Constant;

/// <summary>
/// 指令
/// </summary>
public sealed class CmdEnum : StringEnum
{
    /// <summary>
    /// Values are matched case-sensitively, so texts such as "pickTime" and "waveformData" must
    /// appear in exactly this form on the wire.
    /// </summary>
    public static readonly CmdEnum Handshake = new("handshake", "握手");
    public static readonly CmdEnum Heartbeat = new("heartbeat", "心跳");
    public static readonly CmdEnum Frequency = new("frequency", "采样频率");
    public static readonly CmdEnum PickTime = new("pickTime", "采样时长");
    public static readonly CmdEnum TriggerLevel = new("triggerLevel", "触发电平");
    public static readonly CmdEnum ProtocolType = new("protocolType", "协议类型");
    public static readonly CmdEnum Type = new("type", "数据类型");
    public static readonly CmdEnum Model = new("model", "采样模式");
    public static readonly CmdEnum Logic = new("logic", "逻辑采集");
    public static readonly CmdEnum WaveForm = new("waveform", "波形采集");
    /// <summary>
    /// DataHead is the only head command and DataEnd the only end command; every other instance
    /// leaves both flags false.
    /// </summary>
    public static readonly CmdEnum DataHead = new("dataHead", "数据开始", isHeadCmd: true);
    public static readonly CmdEnum DataEnd = new("dataEnd", "数据结束", isEndCmd: true);
    public static readonly CmdEnum LogicData = new("logicData", "逻辑数据");
    public static readonly CmdEnum WaveFormData = new("waveformData", "波形数据");

    /// <summary>
    /// 上报指令: their answers complete a waiting request.
    /// </summary>
    public static readonly IReadOnlyList<CmdEnum> UpCmds = [Handshake, Heartbeat, Frequency, PickTime, TriggerLevel, ProtocolType, Type, Model];

    /// <summary>
    /// The constructor is private, so the static fields are the only instances. Each one registers
    /// itself in the base constructor before its own properties are set.
    /// </summary>
    private CmdEnum(string value, string description, bool isHeadCmd = false, bool isEndCmd = false) : base(value)
    {
        Description = description;
        IsHeadCmd = isHeadCmd;
        IsEndCmd = isEndCmd;
    }

    public string Description { get; }

    public bool IsHeadCmd { get; }

    public bool IsEndCmd { get; }
}
