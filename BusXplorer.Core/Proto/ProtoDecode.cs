using BusXplorer.Model.Protocol;

namespace BusXplorer.Core.Proto
{
    /// <summary>
    /// Decodes a logic value ('0' dominant, '1' recessive, one character a bus bit) into a frame.
    /// </summary>
    public static class ProtoDecode
    {
        private const int CrcPolynomial = 0x4599;

        /// <summary>
        /// One CAN frame: leading '1's are idle, the first '0' is SOF. Stuff bits are removed from
        /// SOF to the end of the CRC; the CRC-15 is checked over SOF to the last data bit.
        /// </summary>
        public static CANProto DecodeCAN(string value)
        {
            if (value.Any(c => c != '0' && c != '1'))
            {
                throw new FormatException("逻辑数据含有无效字符: " + value);
            }
            int sof = value.IndexOf('0');
            if (sof < 0)
            {
                throw new FormatException("未找到帧起始位(SOF)");
            }

            var reader = new CanBitReader(value, sof);
            reader.Read(1);
            uint id = reader.Read(11);
            bool remote = reader.Read(1) == 1;
            bool extended = reader.Read(1) == 1;
            if (extended)
            {
                // The bit read as RTR above was SRR; the real RTR follows the 18-bit ID-B.
                id = id << 18 | reader.Read(18);
                remote = reader.Read(1) == 1;
                reader.Read(1);
            }
            reader.Read(1);
            byte dlc = (byte)reader.Read(4);
            byte[] data = new byte[remote ? 0 : Math.Min(dlc, (byte)8)];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)reader.Read(8);
            }

            ushort crc = Crc15(reader.Bits);
            ushort received = (ushort)reader.Read(15);
            if (crc != received)
            {
                throw new FormatException($"CRC 校验失败: 计算值 {crc:X4} 接收值 {received:X4}");
            }
            reader.EndStuffing();
            if (reader.Read(1) != 1)
            {
                throw new FormatException("CRC 界定符错误");
            }
            byte ack = (byte)reader.Read(1);
            if (reader.Read(1) != 1)
            {
                throw new FormatException("ACK 界定符错误");
            }

            return new CANProto
            {
                Id = id,
                IsExtendedFrame = extended,
                IsRemoteFrame = remote,
                DataLength = dlc,
                Data = data,
                CRC = received,
                ACK = ack
            };
        }

        private static ushort Crc15(IEnumerable<int> bits)
        {
            int crc = 0;
            foreach (int bit in bits)
            {
                bool next = (bit ^ (crc >> 14)) == 1;
                crc = (crc << 1) & 0x7FFF;
                if (next)
                {
                    crc ^= CrcPolynomial;
                }
            }
            return (ushort)crc;
        }

        /// <summary>
        /// Reads destuffed bits; Bits holds those read so far (SOF onwards).
        /// </summary>
        private sealed class CanBitReader(string value, int position)
        {
            private int run;
            private int last = -1;
            private bool stuffing = true;

            public List<int> Bits { get; } = new List<int>();

            public uint Read(int count)
            {
                uint result = 0;
                for (int i = 0; i < count; i++)
                {
                    result = result << 1 | (uint)Next();
                }
                return result;
            }

            /// <summary>
            /// After the last CRC bit: a stuff bit that follows five equal CRC bits is still dropped.
            /// </summary>
            public void EndStuffing()
            {
                if (run == 5)
                {
                    Destuff(Raw());
                }
                stuffing = false;
            }

            private int Next()
            {
                int bit = Raw();
                if (!stuffing)
                {
                    return bit;
                }
                if (run == 5)
                {
                    Destuff(bit);
                    bit = Raw();
                }
                run = bit == last ? run + 1 : 1;
                last = bit;
                Bits.Add(bit);
                return bit;
            }

            /// <summary>
            /// After five equal bits the next must be the opposite one; it is dropped and starts the
            /// next run.
            /// </summary>
            private void Destuff(int bit)
            {
                if (bit == last)
                {
                    throw new FormatException("位填充错误: 连续六个相同的位");
                }
                run = 1;
                last = bit;
            }

            private int Raw()
            {
                if (position >= value.Length)
                {
                    throw new FormatException("逻辑数据过短，帧不完整");
                }
                return value[position++] - '0';
            }
        }
    }
}
