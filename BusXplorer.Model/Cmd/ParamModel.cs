/*
 * Default sampling settings are 1MHz for 1s, with triggers at 0.8V and 2V and CAN logic data in
 * continuous mode. The console param command sets every field except Protocol.
 */
using BusXplorer.Constant;

namespace BusXplorer.Model.Cmd;

public class ParamModel : IParamModel
{
    public string Frequency { get; set; } = "1MHz";

    public string PickTime { get; set; } = "1s";

    public TriggerLevelParam TriggerLevel { get; set; } = new() { Low = "0.8V", High = "2V" };

    public CmdProtocolEnum Protocol { get; set; } = CmdProtocolEnum.CAN;

    public CmdTypeEnum DataType { get; set; } = CmdTypeEnum.Logic;

    public CmdModelEnum Model { get; set; } = CmdModelEnum.Continuous;
}
