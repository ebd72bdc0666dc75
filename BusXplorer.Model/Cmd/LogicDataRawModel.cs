/*
 * Pairs a channel with its samples; both properties start non-null.
 */
namespace BusXplorer.Model.Cmd;

/// <summary>
/// 一次上报的逻辑数据
/// </summary>
public class LogicDataRawModel
{
    public LogicDataParam Param { get; set; } = new();

    public List<LogicDataModel> DataModels { get; set; } = [];
}
