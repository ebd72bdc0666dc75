/*
 * Decoded CAN fields. Id has 11 bits, or 29 when IsExtendedFrame is set, and ACK is the raw slot
 * bit, which is 0 when the frame was acknowledged.
 */
namespace BusXplorer.Model.Protocol;

/// <summary>
/// CAN 帧
/// </summary>
public class CANProto : BaseProto
{
    public uint Id { get; set; }

    public bool IsRemoteFrame { get; set; }

    public bool IsExtendedFrame { get; set; }

    public ushort CRC { get; set; }

    public byte ACK { get; set; }
}
