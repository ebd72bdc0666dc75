/*
 * Fields that every decoded frame shares. ProtoDecode.DecodeCAN sets only DataLength and Data of
 * these, and the others keep their defaults there.
 */
namespace BusXplorer.Model.Protocol;

/// <summary>
/// 协议帧公共字段
/// </summary>
public abstract class BaseProto
{
    public long Timestamp { get; set; }

    public long Sequence { get; set; }

    public string ChannelNumber { get; set; } = string.Empty;

    public bool IsTransmit { get; set; }

    public byte DataLength { get; set; }

    public byte[] Data { get; set; } = [];
}
