using BusXplorer.Constant;

namespace BusXplorer.Model.Cmd;

/// <summary>
/// 解析后的指令
/// </summary>
public interface ICmdResult<T>
{
    CmdEnum Command { get; }

    T Parameters { get; }

    /// <summary>
    /// Reads the "data" member; default when the command carries none.
    /// </summary>
    TData? GetData<TData>();
}
