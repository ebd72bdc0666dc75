namespace BusXplorer.Constant;

/// <summary>
/// 协议类型
/// </summary>
public enum CmdProtocolEnum
{
    CAN
}
