/*
 * Builds synthetic files with the Data builder, saves them, and checks what the scan reports for
 * each stream. The local Rip helper calls Ripper.RipFile directly and collects the raw ADPCMFile
 * results. VagTests.Open goes through Player.Open instead, and returns Entry objects that
 * Player.Decode can turn into samples. The cases cover a lone SCHl tag that must not count as a
 * stream, a VAG header with an out-of-range rate, several streams in one file, a stream at the
 * very end of a file, MIB files with and without an MIH, RAWX and RSD6.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TestPlayer.Tests
{
	public class ScanTests
	{
		/// <summary>
		/// The progress callback is ignored, and a null ripper falls back to a default Ripper.
		/// </summary>
		static List<ADPCMFile> Rip(string path, Ripper ripper = null)
		{
			List<ADPCMFile> found = new List<ADPCMFile>();
			(ripper ?? new Ripper()).RipFile(path, found.Add, (value, max) => { });
			return found;
		}

		/// <summary>
		/// Writes a 48-byte big-endian VAG header: the magic, version 0x20, a zero word, the data
		/// size, the rate, 12 zero bytes, then the name padded to 16 bytes.
		/// </summary>
		static Data VagHeader(Data data, uint size, uint rate, string name) =>
			data.Text("VAGp").BE(0x20).BE(0).BE(size).BE(rate).Zeros(12).Text(name).Zeros(16 - name.Length);

		[Fact]
		public void FindsAVagStreamAfterAFalseEaTagAndSkipsAHeaderWithARateOutOfRange()
		{
			// Before them, an SCHl tag with no SCDl after it: no EA stream.
			Data data = new Data().To(0x800).Text("SCHl").To(0x1000);
			// 0x80 frames of 16 bytes make exactly the 0x800 bytes the size field announces.
			VagHeader(data, 0x800, 22050, "tone").Repeat(0x80, d => d.Vag(0x21));
			// Same layout at 0x3000, but the rate of 200000 must make the scan skip it, so only
			// one stream is expected.
			VagHeader(data.To(0x3000), 0x800, 200000, "bad").Repeat(0x80, d => d.Vag(0x21));
			string path = data.To(0x10000).Save("two.bin");

			ADPCMFile vag = Assert.Single(Rip(path));
			Assert.Equal(ADPCMFile.ADPCM_TYPE.MONO_VAG, vag.ADPCMType);
			Assert.Equal(0x1000, vag.StartOffset);
			Assert.Equal(22050, vag.SampleRate);
			Assert.Equal(1u, vag.NbOfChannels);
			// The expected length is the size field plus 32, here 0x820.
			Assert.Equal(0x800u + 32, vag.FileLength);
			// Each 16-byte frame yields 28 samples: 0x800 / 16 = 128 frames, or 3584 samples.
			Assert.Equal(0x800u / 16 * 28, vag.TotalSamples);
			Assert.Equal("tone", vag.FileName);
			Assert.Equal(path, vag.SourcePath);
		}

		[Fact]
		public void OpenListsEveryStreamOfAFileWithItsOwnValues()
		{
			Data data = new Data().To(0x1000);
			VagHeader(data, 0x800, 22050, "tone").Repeat(0x80, d => d.Vag(0x21));
			// Svag little-endian fields: data size 0x800, rate 44100, two channels, and a 0x400
			// block size, with data starting at 0x3800.
			data.To(0x3000).Text("Svag").LE(0x800).LE(44100).LE(2).LE(0x400).To(0x3800).Repeat(0x80, d => d.Vag(0x12));
			// MCSS: version 0x100, data from 0x800 to 0xC00, the channel count at 0x16.
			data.To(0x5000).Text("MCSS").LE(0x100).LE(0x800).LE(0xC00).LE(48000).LE16(0).LE16(2).LE(0x200).To(0x5800).Repeat(0x40, d => d.Vag(0x12));
			List<Entry> found = new List<Entry>();
			// Entries are expected in file order, so the type, offset, rate and channel arrays
			// below line up by position.
			Player.Open(data.To(0x10000).Save("three.bin"), new Ripper(), found.Add, (value, max) => { });

			Assert.Equal(new[] { ADPCMFile.ADPCM_TYPE.MONO_VAG, ADPCMFile.ADPCM_TYPE.SVAG, ADPCMFile.ADPCM_TYPE.MCSS }, found.Select(e => e.ADPCMFile.ADPCMType).ToArray());
			// The 0x1000L literal makes the array long[] to match StartOffset.
			Assert.Equal(new[] { 0x1000L, 0x3000, 0x5000 }, found.Select(e => e.ADPCMFile.StartOffset));
			Assert.Equal(new[] { 22050, 44100, 48000 }, found.Select(e => e.ADPCMFile.SampleRate));
			Assert.Equal(new[] { 1u, 2u, 2u }, found.Select(e => e.ADPCMFile.NbOfChannels));
		}

		[Fact]
		public void SearchesTheLastChunkOfAFile()
		{
			Data small = VagHeader(new Data(), 0x200, 22050, "small").Repeat(0x20, d => d.Vag(0x11));
			Entry vag = Assert.Single(VagTests.Open(small.Save("small.vag")));
			Assert.Equal(0, vag.ADPCMFile.StartOffset);
			// Each Vag(0x11) frame decodes to 28 samples of 4096: 0x20 frames give 896 samples.
			Assert.Equal(Enumerable.Repeat((short)4096, 0x20 * 28), Player.Decode(vag));

			// The file ends right after this stream at 0x9000, so the scan has to cover the final
			// part of a file.
			Data tail = VagHeader(new Data().To(0x9000), 0x200, 22050, "tail").Repeat(0x20, d => d.Vag(0x11));
			Assert.Equal(0x9000, Assert.Single(Rip(tail.Save("tail.bin"))).StartOffset);
		}

		[Fact]
		public void ReadsTheMihBesideItsMib()
		{
			string path = new Data().Repeat(8, d => d.Vag(0x11).Vag(0x22)).Save("TONE.MIB");
			// Writes the companion header next to the MIB: 8 zero bytes, then the words 2, 48000,
			// 0x10 and 0; the test expects the entry to take the rate 48000 from it.
			File.WriteAllBytes(Path.ChangeExtension(path, ".MIH"), new Data().Zeros(8).LE(2).LE(48000).LE(0x10).LE(0).Bytes.ToArray());
			Entry mib = Assert.Single(VagTests.Open(path));

			Assert.Equal(48000, mib.ADPCMFile.SampleRate);
			Assert.Equal(NgcTests.Samples(8 * 28, 4096, 8192), Player.Decode(mib));
		}

		[Fact]
		public void ListsAMibWithoutMihWhoseFramesNeverRepeatTheFirst()
		{
			// The first word comes back in every other frame, but never with zeros after it.
			ADPCMFile mib = Assert.Single(Rip(new Data().Repeat(8, d => d.Vag(0x11).Vag(0x22)).Save("NOHDR.MIB")));
			// The 16 frames written (8 pairs) give 16 × 28 = 448 samples.
			Assert.Equal(16u * 28, mib.TotalSamples);
		}

		[Fact]
		public void ListsARawxFile()
		{
			// RAWX header: the magic, 0x10, the rate 32000, then raw 16-bit values from 0x10 that
			// decode unchanged.
			Data data = new Data().Text("RAWX").LE(0x10).LE(32000).To(0x10).Repeat(4, d => d.LE16(1000).LE16(-2000));
			Entry rawx = Assert.Single(VagTests.Open(data.Save("tone.RWX")));

			Assert.Equal(32000, rawx.ADPCMFile.SampleRate);
			Assert.Equal(NgcTests.Samples(4, 1000, -2000), Player.Decode(rawx));
		}

		[Fact]
		public void ListsAMonoRsd6StreamAndAStereoOneThatRunsToTheEndOfTheFile()
		{
			// The mono stream ends with an end frame (flag 7), then zeros; 28 samples a frame.
			Data data = new Data().Text("RSD6VAG ").LE(1).LE(16).LE(32000).To(0x800).Repeat(16, d => d.Vag(0x11)).Vag(0, 7);
			// The stereo stream at 0x1000 has no end frame, so it is expected to run until the
			// file ends.
			data.To(0x1000).Text("RSD6VAG ").LE(2).LE(16).LE(44100).To(0x1800).Repeat(16, d => d.Vag(0x11).Vag(0x22));
			List<Entry> rsd = VagTests.Open(data.Save("tone.rsd"));

			Assert.All(rsd, entry => Assert.Equal(ADPCMFile.ADPCM_TYPE.RSD6VAG, entry.ADPCMFile.ADPCMType));
			// The end frame and the zeros after it are not part of the decoded output.
			Assert.Equal(NgcTests.Samples(16 * 28, 4096), Player.Decode(rsd[0]));
			Assert.Equal(NgcTests.Samples(16 * 28, 4096, 8192), Player.Decode(rsd[1]));
		}
	}
}
