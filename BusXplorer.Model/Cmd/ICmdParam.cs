namespace BusXplorer.Model.Cmd;

/// <summary>
/// 指令参数: sent as a JSON object in the "param" member.
/// </summary>
public interface ICmdParam
{
}
