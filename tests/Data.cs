/*
 * Builds test files in a byte list through chained calls, each of which returns the same Data.
 * Save then writes the bytes to a fresh folder under the temp directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TestPlayer.Tests
{
	/// <summary>
	/// Builds the files the tests open: byte by byte, as the formats lay them out.
	/// </summary>
	class Data
	{
		public readonly List<byte> Bytes = new List<byte>();

		public Data Add(params byte[] bytes) { Bytes.AddRange(bytes); return this; }
		public Data Text(string text) => Add(Encoding.ASCII.GetBytes(text));
		/// <summary>
		/// LE and LE16 write the low byte first, and BE and BE16 write the high byte first:
		/// LE(0x12345678) adds 78 56 34 12.
		/// </summary>
		public Data LE(uint value) => Add((byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24));
		public Data LE16(int value) => Add((byte)value, (byte)(value >> 8));
		public Data BE(uint value) => Add((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
		public Data BE16(int value) => Add((byte)(value >> 8), (byte)value);
		public Data Zeros(int count) => Add(new byte[count]);
		/// <summary>
		/// Pads with zeros up to an absolute offset: after 10 bytes, To(16) adds 6.
		/// </summary>
		public Data To(int offset) => Zeros(offset - Bytes.Count);
		public Data Repeat(int count, Func<Data, Data> part) { for (int i = 0; i < count; i++) part(this); return this; }

		/// <summary>A PS-ADPCM frame with filter 0: its 28 samples are nibble × 4096 >> shift, low
		/// nibble first.</summary>
		public Data Vag(byte nibbles, byte flag = 0, byte shift = 0) => Add(shift, flag).Add(Fill(14, nibbles));

		public static byte[] Fill(int count, byte value) { byte[] bytes = new byte[count]; for (int i = 0; i < count; i++) bytes[i] = value; return bytes; }

		public string Save(string name)
		{
			// A new folder for each saved file lets a test put a companion file, such as an R or
			// .MUS file, beside it by name.
			string folder = Path.Combine(Path.GetTempPath(), "TestPlayer.Tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string path = Path.Combine(folder, name);
			File.WriteAllBytes(path, Bytes.ToArray());
			return path;
		}
	}
}
