/*
 * Checks that streams of the VAG family decode to the right samples through Player.Open and
 * Player.Decode. Open is shared with the other test classes. Frames expands each per-frame value
 * into 28 identical samples, and Stereo interleaves a left and a right sequence. The cases cover
 * block-interleaved Svag, a stream cut short by the end of the file, a stream limited by its
 * header size, replaying a loop, frame-interleaved VAGm and an interleave found without any
 * header.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TestPlayer.Tests
{
	public class VagTests
	{
		/// <summary>
		/// Used by ScanTests, XaTests and XboxAdxTests too; the progress callback is ignored.
		/// </summary>
		internal static List<Entry> Open(string path, Ripper ripper = null)
		{
			List<Entry> found = new List<Entry>();
			Player.Open(path, ripper ?? new Ripper(), found.Add, (value, max) => { });
			return found;
		}

		/// <summary>
		/// Frames(4096, 8192) gives 28 samples of 4096 followed by 28 of 8192.
		/// </summary>
		static short[] Frames(params short[] values) =>
			values.SelectMany(value => Enumerable.Repeat(value, 28)).ToArray();

		/// <summary>
		/// Alternates left and right samples; Zip stops at the shorter input.
		/// </summary>
		static short[] Stereo(short[] left, short[] right) =>
			left.Zip(right, (l, r) => new[] { l, r }).SelectMany(pair => pair).ToArray();

		[Fact]
		public void PlaysTheChannelsOfAnInterleavedStreamFoundByTheScan()
		{
			// Svag: two channels in blocks of 0x20 bytes (two frames) from 0x800.
			Data data = new Data().Text("Svag").LE(0x80).LE(22050).LE(2).LE(0x20).To(0x800)
				.Vag(0x11).Vag(0x11).Vag(0x22).Vag(0x22).Vag(0x33).Vag(0x33).Vag(0x44).Vag(0x44);
			string path = data.To(0x10000).Save("tone.svag");

			Entry svag = Assert.Single(Open(path));
			Assert.Equal(ADPCMFile.ADPCM_TYPE.SVAG, svag.ADPCMFile.ADPCMType);
			short[] samples = Player.Decode(svag);

			// Blocks of 0x20 bytes alternate channels: the 0x11 and 0x33 pairs go left (4096,
			// 12288), the 0x22 and 0x44 pairs go right (8192, 16384).
			short[] expected = Stereo(Frames(4096, 4096, 12288, 12288), Frames(8192, 8192, 16384, 16384));
			Assert.Equal(expected, samples.Take(expected.Length));
			// The size of 0x80 covers only these eight frames, and every sample after them must be
			// zero.
			Assert.All(samples.Skip(expected.Length), sample => Assert.Equal(0, sample));
			Assert.Equal((int)svag.ADPCMFile.TotalSamples, samples.Length);
			// Decoding the same entry twice must give identical samples.
			Assert.Equal(samples, Player.Decode(svag));
		}

		/// <summary>
		/// Writes a header with no name, padded to 0x30 bytes.
		/// </summary>
		static Data VagHeader(uint size) => new Data().Text("VAGp").BE(0x20).BE(0).BE(size).BE(22050).To(0x30);

		[Fact]
		public void EndsWhereTheFileEndsWhenTheHeaderSaysMore()
		{
			// The header claims 0x10000 bytes, but only 0x100 frames follow before the file ends.
			Data data = new Data().To(0x7000).Add(VagHeader(0x10000).Bytes.ToArray());
			string path = data.Repeat(0x100, d => d.Vag(0x11)).Save("short.bin");

			// The expected output is the 0x100 frames that exist, or 7168 samples.
			Assert.Equal(Frames(Enumerable.Repeat((short)4096, 0x100).ToArray()), Player.Decode(Assert.Single(Open(path))));
		}

		[Fact]
		public void EndsAtTheHeadersSampleCount()
		{
			// A size of 0x20 × 16 covers only the 0x11 frames, so the 0x800 frames of 0x22 after
			// them must not be decoded.
			Data data = VagHeader(0x20 * 16).Repeat(0x20, d => d.Vag(0x11)).Repeat(0x800, d => d.Vag(0x22));
			Entry vag = Assert.Single(Open(data.Save("long.bin")));

			Assert.Equal(Frames(Enumerable.Repeat((short)4096, 0x20).ToArray()), Player.Decode(vag));
		}

		[Fact]
		public void PlaysTheLoopOnceMoreAndEnds()
		{
			string path = new Data().Vag(0x11).Vag(0x22).Vag(0x33).Vag(0x44).Save("loop.mib");
			// LoopStart 56 is the start of the third frame, and TotalSamples 10000 is far more
			// than the four frames hold.
			ADPCMFile mib = new ADPCMFile { ADPCMType = ADPCMFile.ADPCM_TYPE.MIB, SourcePath = path, NbOfChannels = 1, SampleRate = 44100, TotalSamples = 10000, CanLoop = true, LoopStart = 2 * 28 };

			// All four frames play, frames three and four play once more, then decoding stops.
			Assert.Equal(Frames(4096, 8192, 12288, 16384, 12288, 16384), Player.Decode(new Entry { ADPCMFile = mib }));
		}

		[Fact]
		public void PlaysBothChannelsOfAFrameInterleavedStream()
		{
			// VAGm header with rate 22050 and the value 4 at 0x10; from 0x20 the frames alternate
			// between channels.
			Data data = new Data().Text("VAGm").LE(0xFFFFFFFF).LE(22050).Zeros(4).LE(4).To(0x20).Repeat(4, d => d.Vag(0x11).Vag(0x22));
			Entry vagm = Assert.Single(Open(data.To(0x10000).Save("vagm.bin")));

			Assert.Equal(ADPCMFile.ADPCM_TYPE.STERO_VAG, vagm.ADPCMFile.ADPCMType);
			Assert.Equal(Stereo(Frames(4096, 4096, 4096, 4096), Frames(8192, 8192, 8192, 8192)), Player.Decode(vagm).Take(8 * 28));
		}

		[Fact]
		public void PlaysAnInterleavedStreamFoundWithoutHeader()
		{
			// The first frame of each channel's first block is silent; blocks of 0x800 bytes. Before
			// it, an ADX-like header without the copyright that the scan checks for.
			Data data = new Data().To(0x100).Add(0x80, 0, 0, 0x20).To(0x107).Add(2).BE(44100).BE(0x10000).Add(0x01, 0xF4).To(0x1000).Repeat(16, d => d
				.Zeros(d.Bytes.Count < 0x2000 ? 16 : 0).Repeat(d.Bytes.Count < 0x1800 ? 0x7F : 0x80, e => e.Vag(0x11, shift: 1))
				.Zeros(d.Bytes.Count < 0x2000 ? 16 : 0).Repeat(d.Bytes.Count < 0x2000 ? 0x7F : 0x80, e => e.Vag(0x22, shift: 1)));
			// CheckForInterleave must be set for the scan to find this stream without a header.
			Entry mib = Assert.Single(Open(data.To(0x20000).Save("mib.bin"), new Ripper { CheckForInterleave = true }));

			Assert.Equal(ADPCMFile.ADPCM_TYPE.MIB, mib.ADPCMFile.ADPCMType);
			short[] samples = Player.Decode(mib);
			// Skips the first block of each channel: 2 × 0x800 / 16 × 28 = 7168 samples. With
			// shift 1, frames of 0x11 give 2048 and frames of 0x22 give 4096.
			Assert.Equal(Stereo(Frames(2048, 2048), Frames(4096, 4096)), samples.Skip(2 * 0x800 / 16 * 28).Take(4 * 28));
		}
	}
}
