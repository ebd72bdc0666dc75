using System.Buffers.Binary;

namespace BusXplorer.Core.Codec
{
    /// <summary>
    /// Splits the TCP byte stream into packets: a command line ended by '\n', or a waveform packet
    /// (0xAA 0x55, payload length as 4-byte little-endian, payload).
    /// </summary>
    public static class Decode
    {
        private const int WaveHeadLength = 6;

        /// <summary>
        /// Appends data at offset and returns every complete packet; a trailing partial packet is
        /// moved to the front and offset set to its length. Data that does not fit throws
        /// ArgumentOutOfRangeException and leaves the buffer as it was.
        /// </summary>
        public static List<byte[]> MatchPackages(byte[] buffer, ref int offset, byte[] data)
        {
            ArgumentOutOfRangeException.ThrowIfGreaterThan(data.Length, buffer.Length - offset, nameof(data));
            Array.Copy(data, 0, buffer, offset, data.Length);
            int end = offset + data.Length;

            List<byte[]> packages = new List<byte[]>();
            int start = 0;
            while (start < end)
            {
                int length = PackageLength(buffer, start, end - start);
                if (length == 0)
                {
                    break;
                }
                packages.Add(buffer[start..(start + length)]);
                start += length;
            }

            offset = end - start;
            Array.Copy(buffer, start, buffer, 0, offset);
            return packages;
        }

        /// <summary>
        /// Length of the complete packet at start, or 0 while it is incomplete.
        /// </summary>
        private static int PackageLength(byte[] bytes, int start, int count)
        {
            if (bytes[start] == 0xAA && (count < 2 || bytes[start + 1] == 0x55))
            {
                if (count < WaveHeadLength)
                {
                    return 0;
                }
                long length = WavePacketLength(bytes, start);
                return length <= count ? (int)length : 0;
            }

            int newLine = Array.IndexOf(bytes, (byte)'\n', start, count);
            return newLine < 0 ? 0 : newLine - start + 1;
        }

        public static bool IsWaveFormData(byte[] bytes, int start, int length)
        {
            return length >= WaveHeadLength && bytes[start] == 0xAA && bytes[start + 1] == 0x55
                && WavePacketLength(bytes, start) == length;
        }

        /// <summary>
        /// Header plus the payload length that the header gives.
        /// </summary>
        private static long WavePacketLength(byte[] bytes, int start) =>
            WaveHeadLength + (long)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(start + 2, 4));

        public static byte[] GetWaveFormRawData(byte[] bytes, int start, int length)
        {
            return bytes[(start + WaveHeadLength)..(start + length)];
        }
    }
}
