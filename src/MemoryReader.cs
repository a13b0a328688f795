/*
 * Reads unsigned 16- and 32-bit values from a byte array, least significant byte first in ReadInt
 * and ReadLong and most significant first in the BE variants, and splits a byte into its high and
 * low 4-bit halves.
 */
namespace TestPlayer {
	internal class MemoryReader {
		/// <summary>
		/// Bytes 0x34 0x12 read as 0x1234 here and as 0x3412 with ReadIntBE.
		/// </summary>
		public uint ReadInt(ref byte[] buffer, uint Offset)
		{
			return (uint)((buffer[Offset + 1] << 8) | buffer[Offset]);
		}

		public uint ReadLong(ref byte[] buffer, uint Offset)
		{
			return (uint)((buffer[Offset + 3] << 24) | (buffer[Offset + 2] << 16) | (buffer[Offset + 1] << 8) | buffer[Offset]);
		}

		public uint ReadIntBE(ref byte[] buffer, uint Offset)
		{
			return (uint)((buffer[Offset] << 8) | buffer[Offset + 1]);
		}

		public uint ReadLongBE(ref byte[] buffer, uint Offset)
		{
			return (uint)((buffer[Offset] << 24) | (buffer[Offset + 1] << 16) | (buffer[Offset + 2] << 8) | buffer[Offset + 3]);
		}

		public byte HINIBBLE(byte bByte)
		{
			return (byte)((bByte >> 4) & 0x0F);
		}

		public byte LONIBBLE(byte bByte)
		{
			return (byte)(bByte & 0x0F);
		}
	}
}
