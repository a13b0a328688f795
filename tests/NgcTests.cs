using System.IO;
using System.Linq;
using Xunit;

namespace TestPlayer.Tests
{
	public class NgcTests
	{
		/// <summary>A DSP frame: coefficient pair 0 (zero) and scale 2^12, so each of its 14 samples
		/// is nibble × 4096.</summary>
		static Data Dsp(Data data, int frames, byte nibbles) => data.Repeat(frames, d => d.Add(0x0C).Add(Data.Fill(7, nibbles)));

		/// <summary>21 frames after a 0x60-byte header whose nibbles change from one frame to the
		/// next, as real data does: frame i is 0x11 × (i % 7 + 1).</summary>
		static Data Varying(Data data) => data.Repeat(21, d => Dsp(d, 1, (byte)(0x11 * ((d.Bytes.Count - 0x60) / 8 % 7 + 1))));

		internal static short[] Samples(int count, params short[] channels) =>
			Enumerable.Range(0, count).SelectMany(i => channels).ToArray();

		[Fact]
		public void PlaysBothFilesOfAnLRPairOfDspFiles()
		{
			// Standard 0x60-byte headers; the R file beside the L file gives the second channel.
			Data left = new Data().BE(21 * 14).BE(21 * 16).BE(32000).To(0x18).BE(2).To(0x60);
			string path = Varying(left).Save("toneL.dsp");
			File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path), "toneR.dsp"), Dsp(new Data().BE(21 * 14).BE(21 * 16).BE(32000).To(0x60), 21, 0x22).Bytes.ToArray());

			Entry dsp = Assert.Single(VagTests.Open(path));
			Assert.Equal(ADPCMFile.ADPCM_TYPE.NGC_DSP, dsp.ADPCMFile.ADPCMType);
			Assert.Equal(32000, dsp.ADPCMFile.SampleRate);
			short[] expected = Enumerable.Range(0, 21).SelectMany(frame => Samples(14, (short)(4096 * (frame % 7 + 1)), 8192)).ToArray();
			Assert.Equal(expected, Player.Decode(dsp));
		}

		[Fact]
		public void PlaysAStandardMonoDspAsOneChannel()
		{
			// The word at 0x18 is the initial nibble address, not a channel count.
			Data data = new Data().BE(21 * 14).BE(21 * 16).BE(32000).To(0x18).BE(2).To(0x60);
			Entry dsp = Assert.Single(VagTests.Open(Varying(data).Save("mono.dsp")));

			Assert.Equal(1u, dsp.ADPCMFile.NbOfChannels);
			Assert.Equal(Enumerable.Range(0, 21).SelectMany(frame => Samples(14, (short)(4096 * (frame % 7 + 1)))), Player.Decode(dsp));
		}

		[Fact]
		public void PlaysAHeaderlessAdpAndOpensAnIadpOneAsDsp()
		{
			// 32-byte frames: each channel's filter and shift (0), two spare bytes, then 28 bytes
			// holding a left (low) and a right (high) nibble.
			Entry adp = Assert.Single(VagTests.Open(new Data().Repeat(10, d => d.Zeros(4).Add(Data.Fill(28, 0x21))).Save("tone.adp")));
			Assert.Equal(ADPCMFile.ADPCM_TYPE.NGC_ADP, adp.ADPCMFile.ADPCMType);
			Assert.Equal(Samples(10 * 28, 4096, 8192), Player.Decode(adp));

			Entry iadp = Assert.Single(VagTests.Open(new Data().Text("iadp").BE(2).BE(0x100).BE(32000).To(0x1C).BE(0xF0).To(0x2F0).Save("tone.ADP")));
			Assert.Equal(ADPCMFile.ADPCM_TYPE.NGC_DSP, iadp.ADPCMFile.ADPCMType);
		}

		[Fact]
		public void PlaysAGcubStreamInsideALargerFileWithItsCoefficients()
		{
			// Frames use coefficient pair 1 and scale 1: the left pair (2048, 0) adds each nibble to
			// the sample before, the right pair (0, 0) leaves it alone.
			Data data = new Data().To(0x1000).Text("GCub").BE(2).BE(32000).BE(0x10000).BE16(0).BE16(0).BE16(2048).To(0x1060)
				.Repeat(0x1000, d => d.Add(0x10).Add(Data.Fill(7, 0x11))).Repeat(0x1000, d => d.Add(0x10).Add(Data.Fill(7, 0x22)));
			Entry gcub = Assert.Single(VagTests.Open(data.Zeros(0x1000).Save("gcub.bin")));

			short[] expected = Enumerable.Range(1, 1000).SelectMany(i => new short[] { (short)i, 2 }).ToArray();
			Assert.Equal(expected, Player.Decode(gcub).Take(2000));
		}

		[Fact]
		public void PlaysTheBlocksOfAHalpstStreamInTheirOrder()
		{
			// Two blocks of 0x40 bytes a channel; the second links back to the first (its loop).
			Data data = new Data().Text(" HALPST").Add(0).BE(22050).BE(2).To(0x18).BE(0x100).To(0x80)
				.BE(0x80).Zeros(4).BE(0x120).To(0xA0);
			Dsp(Dsp(data, 8, 0x11), 8, 0x22).BE(0x80).Zeros(4).BE(0x80).To(0x140);
			string path = Dsp(Dsp(data, 8, 0x33), 8, 0x44).To(0x10000).Save("hal.bin");

			Entry halpst = Assert.Single(VagTests.Open(path));
			Assert.Equal(ADPCMFile.ADPCM_TYPE.NGC_HALPST, halpst.ADPCMFile.ADPCMType);
			Assert.Equal(Samples(8 * 14, 4096, 8192).Concat(Samples(8 * 14, 12288, 16384)), Player.Decode(halpst));
		}
	}
}
