using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TestPlayer.Tests
{
	public class XaTests
	{
		/// <summary>A raw sector from its sub-header on: 18 sound groups (parameters 0: filter 0,
		/// shift 0, so each sample is nibble × 4096), then the rest of the 2352 bytes. With
		/// emptyEnd the last group is the empty-buffer pattern.</summary>
		static Data Sector(Data data, byte channel, byte submode, byte coding, byte nibbles, bool emptyEnd = false)
		{
			data.Add(1, channel, submode, coding, 1, channel, submode, coding)
				.Repeat(17, d => d.Zeros(16).Add(Data.Fill(112, nibbles)));
			data = emptyEnd ? data.Add(Data.Fill(16, 0x0C)).Zeros(112) : data.Zeros(16).Add(Data.Fill(112, nibbles));
			return data.Zeros(2352 - 8 - 2304);
		}

		static Data Image() => new Data().Text("RIFF").LE(0).Text("CDXA").To(60);

		// Channel 0: mono, 37800 Hz; channel 1: stereo, 18900 Hz. Two audio sectors each, then
		// each channel's last sector (submode 0xE4). Saved under the .XA name, as copied from a CD.
		static string TwoChannels()
		{
			Data image = Image();
			for (int i = 0; i < 3; i++)
			{
				Sector(image, 0, i < 2 ? (byte)0x64 : (byte)0xE4, 0x00, 0x11);
				Sector(image, 1, i < 2 ? (byte)0x64 : (byte)0xE4, 0x05, 0x43);
			}
			return image.Save("two.xa");
		}

		static List<ADPCMFile> Rip(string path, bool emptyBuffer = false) =>
			VagTests.Open(path, new Ripper { XASearchEmptyBuffer = emptyBuffer }).Select(entry => entry.ADPCMFile).ToList();

		[Fact]
		public void ListsEachChannelOfAnImage()
		{
			List<ADPCMFile> found = Rip(TwoChannels());

			Assert.Equal(new[] { 60L, 60 + 2352 }, found.Select(f => f.StartOffset));
			Assert.Equal(new[] { 37800, 18900 }, found.Select(f => f.SampleRate));
			Assert.Equal(new[] { 1u, 2u }, found.Select(f => f.NbOfChannels));
			Assert.All(found, f => Assert.Equal(2 * 2304u, f.FileLength));
			Assert.All(found, f => Assert.Equal(ADPCMFile.ADPCM_TYPE.CDXA, f.ADPCMType));
		}

		[Fact]
		public void PlaysEachChannelOfAnImageAndARawFile()
		{
			Entry[] found = VagTests.Open(TwoChannels()).ToArray();
			Assert.Equal(Enumerable.Repeat((short)4096, 2 * 18 * 8 * 28), Player.Decode(found[0]));
			Assert.Equal(Enumerable.Range(0, 2 * 18 * 4 * 28).SelectMany(i => new short[] { 12288, 16384 }), Player.Decode(found[1]));

			// Raw XA: 4-bit stereo, one 2304-byte sector in eight.
			Data raw = new Data();
			for (int sector = 0; sector < 10; sector++)
				raw.Repeat(18, d => d.Zeros(16).Add(Data.Fill(112, sector % 8 == 0 ? (byte)0x21 : (byte)0x77)));
			Entry xa = Assert.Single(VagTests.Open(raw.Save("raw.XA")));
			Assert.Equal(Enumerable.Range(0, 2 * 18 * 4 * 28).SelectMany(i => new short[] { 4096, 8192 }), Player.Decode(xa));
		}

		[Fact]
		public void EndsAStreamAtAnEmptyBufferOnlyWhenAsked()
		{
			Data image = Image();
			for (int i = 0; i < 4; i++)
				Sector(image, 0, 0x64, 0x00, 0x11, emptyEnd: i == 1);
			string path = image.Save("empty.xa.bin");

			Assert.Equal(new[] { 4 * 2304u }, Rip(path).Select(f => f.FileLength));
			Assert.Equal(new[] { 2 * 2304u, 2 * 2304u }, Rip(path, emptyBuffer: true).Select(f => f.FileLength));
		}
	}
}
