namespace BusXplorer.Model.Cmd;

/// <summary>
/// One sample: Value holds one character a bus bit ('0' dominant, '1' recessive).
/// </summary>
public class LogicDataModel
{
    public long Time { get; set; }

    public string Value { get; set; } = string.Empty;
}
