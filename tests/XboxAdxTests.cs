/*
 * Checks Xbox ADPCM waves (RIFF format 0x69) and CRI ADX streams placed inside larger files.
 * XboxWave builds the wave with blocks of 36 bytes per channel, and Ramp gives the samples one
 * block of codes should decode to. Adx builds a mono version-3 stream with an optional loop, and
 * AdxEntry embeds it at 0x1000 and checks that the scan finds it there. An ADX whose header bytes
 * are altered must be listed as encrypted and must refuse to decode.
 */
using System;
using System.Linq;
using Xunit;

namespace TestPlayer.Tests
{
	public class XboxAdxTests
	{
		/// <summary>
		/// Each block has a 4-byte header per channel and 32 bytes of codes, giving 65 samples per
		/// channel: the header's predictor plus 64 decoded codes.
		/// </summary>
		static Data XboxWave(int channels, int blocks, byte[] codes) =>
			new Data().Text("RIFF").LE((uint)(40 + blocks * 36 * channels)).Text("WAVEfmt ").LE(20)
				.LE16(0x69).LE16(channels).LE(44100).LE((uint)(44100 * 36 * channels / 64)).LE16(36 * channels).LE16(4).LE16(2).LE16(64)
				.Text("data").LE((uint)(blocks * 36 * channels))
				// Each block: per channel a predictor of 0 and step index 0, then 8 words a channel.
				.Repeat(blocks, d => d.Zeros(4 * channels).Repeat(8, w => w.Repeat(channels, c => c.Add(Data.Fill(4, codes[c.Bytes.Count / 4 % channels])))));

		// With step 7 and index 0, code 1 adds 1 and code 9 takes 1 away; the index stays at 0.
		static short[] Ramp(int sign) => Enumerable.Range(0, 65).Select(i => (short)(sign * i)).ToArray();

		[Fact]
		public void PlaysBothChannelsOfAnXboxWave()
		{
			string path = new Data().To(0x1000).Add(XboxWave(2, 2, new byte[] { 0x11, 0x99 }).Bytes.ToArray()).To(0x10000).Save("xbox.bin");
			Entry wave = Assert.Single(VagTests.Open(path));
			Assert.Equal(ADPCMFile.ADPCM_TYPE.XBOXWAVE, wave.ADPCMFile.ADPCMType);

			// Left ramps from 0 up to 64 and right from 0 down to -64, interleaved; two identical
			// blocks follow each other.
			short[] block = Ramp(1).Zip(Ramp(-1), (l, r) => new[] { l, r }).SelectMany(pair => pair).ToArray();
			Assert.Equal(block.Concat(block), Player.Decode(wave));
		}

		[Fact]
		public void ListsAMonoXboxWaveWithOneChannel()
		{
			string path = XboxWave(1, 1, new byte[] { 0x11 }).To(0x10000).Save("mono.bin");
			Entry wave = Assert.Single(VagTests.Open(path));

			Assert.Equal(1u, wave.ADPCMFile.NbOfChannels);
			Assert.Equal(Ramp(1), Player.Decode(wave));
		}

		/// <summary>
		/// At 32 samples a frame, 4600 frames decode to 147200 samples.
		/// </summary>
		const int AdxFrames = 4600;

		/// <summary>A mono ADX (version 3) whose data starts 0x40 bytes in: frame k has scale k + 1
		/// and a first nibble of 1, the rest 0; an end frame follows.</summary>
		static Data Adx(uint loopStartSample, uint loopEndByte) =>
			new Data().Add(0x80, 0x00).BE16(0x3C).Add(3, 18, 4, 1).BE(22050).BE(AdxFrames * 32).Add(0x01, 0xF4, 0x03, 0x00)
				.Zeros(4).BE(loopStartSample == 0 ? 0u : 1u).BE(loopStartSample).Zeros(8).BE(loopEndByte).To(0x3A).Text("(c)CRI")
				.Repeat(AdxFrames, d => d.BE16(d.Bytes.Count / 18 - 2).Add(0x10).Zeros(15)).Add(0x80, 0x01).Zeros(16);

		static Entry AdxEntry(Data adx)
		{
			// Zeros follow the stream so the file extends well past it.
			Entry entry = Assert.Single(VagTests.Open(new Data().To(0x1000).Add(adx.Bytes.ToArray()).Zeros(0x10000).Save("adx.bin")));
			Assert.Equal(0x1000, entry.ADPCMFile.StartOffset);
			return entry;
		}

		[Fact]
		public void PlaysTheFramesOfAnAdxStreamInsideALargerFile()
		{
			short[] samples = Player.Decode(AdxEntry(Adx(0, 0)));

			Assert.Equal(AdxFrames * 32, samples.Length);
			// Frame 0 has scale 1 and first nibble 1, so its first sample is 1.
			Assert.Equal(1, samples[0]);
		}

		[Fact]
		public void PlaysTheAdxLoopOnceMoreAndEnds()
		{
			// The loop runs from sample 32000 (frame 1000) to the end of frame 3000 after the
			// 0x40-byte header. Playing 3000 frames, then frames 1000 to the end once more, gives
			// 6600 frames, or 211200 samples.
			short[] samples = Player.Decode(AdxEntry(Adx(1000 * 32, 0x40 + 3000 * 18)));

			Assert.Equal((3000 + AdxFrames - 1000) * 32, samples.Length);
		}

		[Fact]
		public void SaysThatAnEncryptedAdxCantBePlayed()
		{
			Data adx = Adx(0, 0);
			// Changes the header bytes at 0x12 and 0x13 from 3 and 0 to 4 and 8, which the test
			// expects to be reported as ADX_ENC.
			adx.Bytes[0x12] = 4;
			adx.Bytes[0x13] = 8;
			Entry encrypted = AdxEntry(adx);

			Assert.Equal(ADPCMFile.ADPCM_TYPE.ADX_ENC, encrypted.ADPCMFile.ADPCMType);
			Assert.Contains("encrypted", Assert.Throws<NotSupportedException>(() => Player.Decode(encrypted)).Message);
		}
	}
}
