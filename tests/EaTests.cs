using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TestPlayer.Tests
{
	public class EaTests
	{
		/// <summary>An EA-XA stream (header format 0, little-endian sizes): a SCHl header, SCCl,
		/// two SCDl blocks of four frames a channel, and SCEl. Each frame uses filter 0 and shift 0,
		/// so its 28 samples are nibble × 4096, high nibble first.</summary>
		internal static Data Stream(Data data, byte[] nibbles, uint scdlSize = 0, string header = "PT\0\0", uint frames = 4)
		{
			uint channels = (uint)nibbles.Length;
			data.Text("SCHl").LE(28).Text(header).Add(0x82, 1, (byte)channels, 0x84, 2, 0x56, 0x22, 0x85, 4).BE(2 * 28 * frames).Add(0xFF).Zeros(2);
			data.Text("SCCl").LE(12).LE(2);
			for (int block = 0; block < 2; block++)
			{
				data.Text("SCDl").LE(scdlSize != 0 ? scdlSize : 12 + 4 * channels + 15 * frames * channels).LE(28 * frames).LE(0);
				if (channels == 2)
					data.LE(15 * frames);
				foreach (byte channel in nibbles)
					data.Repeat((int)frames, f => f.Add(0x00).Add(Data.Fill(14, channel)));
			}
			return data.Text("SCEl").LE(8);
		}

		static short[] Samples(short value, int count) => Enumerable.Repeat(value, count).ToArray();

		[Fact]
		public void PlaysEachEaStreamFoundInAFile()
		{
			Data data = Stream(new Data().To(0x1000), new byte[] { 0x11 });
			string path = Stream(data.To(0x3000), new byte[] { 0x22, 0x33 }).To(0x10000).Save("ea.bin");
			Entry[] streams = VagTests.Open(path).ToArray();

			Assert.Equal(2, streams.Length);
			Assert.Equal(new[] { 1u, 2u }, streams.Select(s => s.ADPCMFile.NbOfChannels));
			Assert.Equal(Samples(4096, 2 * 4 * 28), Player.Decode(streams[0]));
			Assert.Equal(Enumerable.Range(0, 2 * 4 * 28).SelectMany(i => new short[] { 8192, 12288 }), Player.Decode(streams[1]));
		}

		[Fact]
		public void ListsAStreamWhoseEndTagLiesInTheLast128BytesOfA32KbWindow()
		{
			// 28 + 12 + 2 × (16 + 15 × 1086): the SCEl is 32652 bytes past the SCHl.
			Data data = Stream(new Data(), new byte[] { 0x11 }, frames: 1086);
			Assert.Single(VagTests.Open(data.To(0x10000).Save("edge.bin")));
		}

		[Fact]
		public async Task PlaysOnFromWhereAFullBufferStopped()
		{
			// A GSTR header gives no format, so the blocks' sample counts are read as 0 and each fill
			// runs until the buffer is full: 600 frames a block fill it in the second block. A fill
			// that starts again from the first block never ends.
			Entry stream = Assert.Single(VagTests.Open(Stream(new Data(), new byte[] { 0x11 }, header: "GSTR", frames: 600).To(0x10000).Save("gstr.bin")));
			Task<short[]> decode = Task.Run(() => Player.Decode(stream));

			Assert.Same(decode, await Task.WhenAny(decode, Task.Delay(TimeSpan.FromSeconds(10))));
			Assert.Equal(Samples(4096, 2 * 600 * 28), await decode);
		}

		[Fact]
		public void PlaysTheSectionsOfAnMpfSongInOrderEachTime()
		{
			Data mpf = new Data().Text("xDFP").Add(5).To(18).LE16(10).LE(280).To(52).LE(300)
				// Map records: the song's start (sound index 0), sections 1 and 2 (ASF 0 and 1), the end;
				// then a second song that plays section 1 and a third that plays section 2. The ends
				// have no records.
				.To(80).LE16(0).To(91).Add(1).To(94).LE16(1)
				.To(100).LE16(1).To(111).Add(1).To(114).LE16(2)
				.To(120).LE16(2).To(131).Add(1).To(134).LE16(3)
				.To(140).LE16(0xFFFF)
				.To(160).LE16(0).To(171).Add(1).To(174).LE16(5)
				.To(180).LE16(1).To(191).Add(1).To(194).LE16(6)
				.To(200).LE16(0xFFFF)
				.To(220).LE16(0).To(231).Add(1).To(234).LE16(8)
				.To(240).LE16(2).To(251).Add(1).To(254).LE16(9)
				.To(260).LE16(0xFFFF)
				.To(280).LE16(20).LE16(25).LE16(30).LE16(35).LE16(40).LE16(45).LE16(50).LE16(55).LE16(60).LE16(65)
				.To(300).LE(0).LE(0).LE(0x100 / 128).LE(0);
			string path = mpf.Save("song.MPF");
			File.WriteAllBytes(Path.ChangeExtension(path, ".MUS"), Stream(Stream(new Data(), new byte[] { 0x11 }).To(0x100), new byte[] { 0x22 }).Bytes.ToArray());

			Entry song = Assert.Single(VagTests.Open(path));
			Assert.Equal(ADPCMFile.ADPCM_TYPE.EAXA, song.ADPCMFile.ADPCMType);
			Assert.Equal("song", song.ADPCMFile.FileName);
			short[] expected = Samples(4096, 2 * 4 * 28).Concat(Samples(8192, 2 * 4 * 28)).Concat(Samples(4096, 2 * 4 * 28)).Concat(Samples(8192, 2 * 4 * 28)).ToArray();
			Assert.Equal(expected, Player.Decode(song));
			Assert.Equal(expected, Player.Decode(song));
		}

		[Fact]
		public void RefusesChunkSizesThatDontFit()
		{
			string header = new Data().Text("SCHl").LE(4).Save("header.bin");
			Assert.Throws<InvalidDataException>(() => Player.Decode(new Entry { ADPCMFile = new ADPCMFile { ADPCMType = ADPCMFile.ADPCM_TYPE.EAXA, SourcePath = header } }));

			Entry block = Assert.Single(VagTests.Open(Stream(new Data(), new byte[] { 0x11 }, 8).To(0x10000).Save("block.bin")));
			Assert.Throws<InvalidDataException>(() => Player.Decode(block));
		}
	}
}
