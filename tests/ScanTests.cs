using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TestPlayer.Tests
{
	public class ScanTests
	{
		static List<ADPCMFile> Rip(string path, Ripper ripper = null)
		{
			List<ADPCMFile> found = new List<ADPCMFile>();
			(ripper ?? new Ripper()).RipFile(path, found.Add, (value, max) => { });
			return found;
		}

		static Data VagHeader(Data data, uint size, uint rate, string name) =>
			data.Text("VAGp").BE(0x20).BE(0).BE(size).BE(rate).Zeros(12).Text(name).Zeros(16 - name.Length);

		[Fact]
		public void FindsAVagStreamAndSkipsAHeaderWithARateOutOfRange()
		{
			Data data = new Data().To(0x1000);
			VagHeader(data, 0x800, 22050, "tone").Repeat(0x80, d => d.Vag(0x21));
			VagHeader(data.To(0x3000), 0x800, 200000, "bad").Repeat(0x80, d => d.Vag(0x21));
			string path = data.To(0x10000).Save("two.bin");

			ADPCMFile vag = Assert.Single(Rip(path));
			Assert.Equal(ADPCMFile.ADPCM_TYPE.MONO_VAG, vag.ADPCMType);
			Assert.Equal(0x1000, vag.StartOffset);
			Assert.Equal(22050, vag.SampleRate);
			Assert.Equal(1u, vag.NbOfChannels);
			Assert.Equal(0x800u + 32, vag.FileLength);
			Assert.Equal(0x800u / 16 * 28, vag.TotalSamples);
			Assert.Equal("tone", vag.FileName);
			Assert.Equal(path, vag.SourcePath);
		}
	}
}
