/*
 * Converts CAN frames to and from stored message rows. Each row built here is tagged with the CAN
 * protocol name, and ArchiveService's query filters on that name.
 */
using BusXplorer.Archive.Entities;
using BusXplorer.Constant;
using BusXplorer.Model.Protocol;

namespace BusXplorer.Core.Utils;

public static class ProtoEntityMapper
{
	public static MessageEntity ToMessageEntity(CANProto can)
	{
		return new MessageEntity
		{
			Timestamp = can.Timestamp,
			Channel = can.ChannelNumber,
			Sequence = can.Sequence,
			IsTransmit = can.IsTransmit,
			DataLength = can.DataLength,
			RawData = can.Data,
			Protocol = CmdProtocolEnum.CAN.ToString(),
			CanId = can.Id,
			CanIsRemote = can.IsRemoteFrame,
			CanIsExtended = can.IsExtendedFrame,
			CanCrc = can.CRC,
			CanAck = can.ACK
		};
	}
	/// <summary>
	/// Nullable CAN columns fall back to 0 or false, missing raw data becomes an empty array, and
	/// the data length is narrowed to byte.
	/// </summary>
	public static CANProto ToCANProto(MessageEntity entity)
	{
		return new CANProto
		{
			Timestamp = entity.Timestamp,
			ChannelNumber = entity.Channel,
			Sequence = entity.Sequence,
			IsTransmit = entity.IsTransmit,
			DataLength = (byte)entity.DataLength,
			Data = entity.RawData ?? [],
			Id = entity.CanId ?? 0,
			IsRemoteFrame = entity.CanIsRemote ?? false,
			IsExtendedFrame = entity.CanIsExtended ?? false,
			CRC = entity.CanCrc ?? 0,
			ACK = entity.CanAck ?? 0
		};
	}
}
