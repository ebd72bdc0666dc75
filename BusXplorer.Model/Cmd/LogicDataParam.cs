/*
 * Channel of a logic data packet, taken from its "param" by CmdCodec.
 */
namespace BusXplorer.Model.Cmd;

/// <summary>
/// 逻辑数据的通道
/// </summary>
public class LogicDataParam : ICmdParam
{
    public string ChannelNumber { get; set; } = string.Empty;
}
