using BusXplorer.Constant;
using BusXplorer.Utils;

namespace BusXplorer.Model.Cmd;

/// <summary>
/// 采样参数: Frequency, PickTime and the trigger levels are texts with a unit, as UnitUtil reads them.
/// </summary>
public interface IParamModel : ICloneable<ParamModel>
{
    string Frequency { get; set; }

    string PickTime { get; set; }

    TriggerLevelParam TriggerLevel { get; set; }

    CmdProtocolEnum Protocol { get; set; }

    CmdTypeEnum DataType { get; set; }

    CmdModelEnum Model { get; set; }
}
