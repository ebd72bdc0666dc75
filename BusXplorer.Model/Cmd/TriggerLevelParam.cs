/*
 * Low and high trigger levels as unit texts, both empty by default.
 */
namespace BusXplorer.Model.Cmd;

/// <summary>
/// 触发电平
/// </summary>
public class TriggerLevelParam : ICmdParam
{
    public string Low { get; set; } = string.Empty;

    public string High { get; set; } = string.Empty;
}
