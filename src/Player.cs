using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace TestPlayer
{
	/// <summary>
	/// One line of the stream list: the stream's values as they were when it was reported and,
	/// for .MPF music, the decoder that read the song tables and the song's number.
	/// </summary>
	class Entry
	{
		public ADPCMFile ADPCMFile;
		public EAXADecoder Music;
		public int Song;
	}

	/// <summary>
	/// Hands an opened file to the code that finds its streams, and decodes a found stream to
	/// 16-bit PCM through the decoder of its type.
	/// </summary>
	static class Player
	{
		public static void Open(string path, Ripper ripper, Action<Entry> found, Ripper.UpdateProgress progress)
		{
			string extension = Path.GetExtension(path).ToUpper();
			Action<ADPCMFile> list = f => found(new Entry { ADPCMFile = Copy(f) });
			if (extension == ".MPF")
			{
				EAXADecoder music = new EAXADecoder();
				string musPath = Path.ChangeExtension(path, Path.GetExtension(path) == ".MPF" ? ".MUS" : ".mus");
				int song = 0;
				using (BinaryReader mus = new BinaryReader(File.OpenRead(musPath)))
					music.ReadMPF(path, musPath, mus, f => found(new Entry { ADPCMFile = Copy(f), Music = music, Song = song++ }), (value, max) => progress(value, max));
			}
			else if (extension == ".DSP" || extension == ".MSS" || extension == ".ADP")
			{
				ADPCMFile file = new ADPCMFile();
				file.SourcePath = path;
				file.FileName = Path.GetFileName(path);
				file.ChannelLeft.FileBinaryReader = file.ChannelRight.FileBinaryReader = new BinaryReader(File.OpenRead(path));
				file.FileLength = (uint)file.ChannelLeft.FileBinaryReader.BaseStream.Length;
				// The right channel of an L/R pair lies in the file of the same name ending in R.
				string name = Path.GetFileNameWithoutExtension(path);
				string rightPath = Path.Combine(Path.GetDirectoryName(path), name.Substring(0, Math.Max(name.Length - 1, 0)) + "R" + Path.GetExtension(path));
				if (name.EndsWith("L") && File.Exists(rightPath))
					file.ChannelRight.FileBinaryReader = new BinaryReader(File.OpenRead(rightPath));

				NGCDecoder ngc = new NGCDecoder();
				if (extension != ".ADP" || Encoding.ASCII.GetString(file.ChannelLeft.FileBinaryReader.ReadBytes(4)) == "iadp")
					ngc.InitDSP(ref file, list.Invoke);
				else
					ngc.InitADP(ref file, list.Invoke);
			}
			else if (extension == ".XA" && !CdxaImage(path))
			{
				ADPCMFile file = new ADPCMFile();
				file.ADPCMType = ADPCMFile.ADPCM_TYPE.CDXA;
				file.HasHeader = false;
				file.SourcePath = path;
				file.FileName = Path.GetFileName(path);
				file.FileLength = (uint)new FileInfo(path).Length;
				// FillXABuffer reads raw XA as 4-bit stereo at 37800 Hz, one 2304-byte sector in eight.
				file.NbOfChannels = 2;
				file.SampleRate = 37800;
				file.XABits = 4;
				file.TotalSamples = (file.FileLength / 2304 + 7) / 8 * 4032;
				found(new Entry { ADPCMFile = file });
			}
			else
			{
				ripper.RipFile(path, list.Invoke, progress);
			}
		}

		/// <summary>
		/// Decodes an entry as Play plays it, on a copy so that the entry keeps its values. Returns
		/// the 16-bit samples, channels interleaved.
		/// </summary>
		public static short[] Decode(Entry entry)
		{
			ADPCMFile file = Copy(entry.ADPCMFile);
			string rightPath = (file.ChannelRight.FileBinaryReader?.BaseStream as FileStream)?.Name ?? file.SourcePath;
			List<short> samples = new List<short>();
			using (BinaryReader left = new BinaryReader(File.OpenRead(file.SourcePath)))
			using (BinaryReader right = new BinaryReader(File.OpenRead(rightPath)))
			{
				file.ChannelLeft.FileBinaryReader = left;
				file.ChannelRight.FileBinaryReader = right;
				Func<ADPCMFile, int> fill = Prepare(entry, file);
				while (fill(file) > 0)
				{
					for (ulong i = 0; i < file.ChannelLeft.OutputBufferWriteOffset; i++)
					{
						samples.Add((short)file.ChannelLeft.ChannelBuffer[i]);
						if (file.NbOfChannels == 2)
							samples.Add((short)file.ChannelRight.ChannelBuffer[i]);
					}
				}
			}
			return samples.ToArray();
		}

		/// <summary>
		/// Sets the offsets, interleave and state that the decoder of the entry's type expects,
		/// and returns its fill method.
		/// </summary>
		static Func<ADPCMFile, int> Prepare(Entry entry, ADPCMFile file)
		{
			BinaryReader reader = file.ChannelLeft.FileBinaryReader;
			long start = file.StartOffset;
			uint length;
			switch (file.ADPCMType)
			{
				case ADPCMFile.ADPCM_TYPE.MONO_VAG:
					return VAG(file, 0x30, 16);
				case ADPCMFile.ADPCM_TYPE.VAG_STEREO_INTERLEAVE:
					return VAG(file, 0x800, Word(reader, start + 0x08));
				case ADPCMFile.ADPCM_TYPE.STERO_VAG:
					if (Tag(reader, start + 0x24) == "VAGx")
						return VAG(file, 0x30, EndFlagDistance(reader, start + 0x30));
					if (Tag(reader, start) == "VAGm")
						return VAG(file, 0x20, 0x10);
					// "Stereo": each channel's first block holds its own 0x30-byte header.
					Func<ADPCMFile, int> stereo = VAG(file, 0x30, Tag(reader, start + 0x1000) == "pGAV" ? 0x1000u : 0x2000u);
					file.ChannelLeft.InputDoneOffset = file.ChannelRight.InputDoneOffset = 0x30;
					return stereo;
				case ADPCMFile.ADPCM_TYPE.NPSF:
					return VAG(file, file.ChannelLeft.InputFileReadOffset, file.Interleave);
				case ADPCMFile.ADPCM_TYPE.VPK:
					return VAG(file, file.ChannelLeft.InputFileReadOffset, file.Interleave / file.NbOfChannels);
				case ADPCMFile.ADPCM_TYPE.SS2:
					return VAG(file, 0x28, file.Interleave);
				case ADPCMFile.ADPCM_TYPE.MUSC:
					return VAG(file, Word(reader, start + 0x10), file.Interleave / 2);
				case ADPCMFile.ADPCM_TYPE.STR2:
					// No layout is known: the header size is taken from big-endian 0x04, and two
					// channels from 0x800-byte blocks.
					return VAG(file, BigWord(reader, start + 0x04), 0x800);
				case ADPCMFile.ADPCM_TYPE.MCSS:
					return VAG(file, Word(reader, start + 0x08), Word(reader, start + 0x18));
				case ADPCMFile.ADPCM_TYPE.SVAG:
					return VAG(file, 0x800, Word(reader, start + 0x10));
				case ADPCMFile.ADPCM_TYPE.RSTM:
				case ADPCMFile.ADPCM_TYPE.RWS:
					return VAG(file, 0x800, 0x10);
				case ADPCMFile.ADPCM_TYPE.ILD:
					return VAG(file, Word(reader, start + 0x08), Word(reader, start + 0x20));
				case ADPCMFile.ADPCM_TYPE.RSD6VAG:
					return VAG(file, 0x800, file.Interleave);
				case ADPCMFile.ADPCM_TYPE.KECS:
					return VAG(file, Word(reader, start + 0x08), Word(reader, start + 0x24));
				case ADPCMFile.ADPCM_TYPE.PS2_WITHHEADER:
					return VAG(file, 0, 0x800);
				case ADPCMFile.ADPCM_TYPE.PS2_INTERLEAVE:
				case ADPCMFile.ADPCM_TYPE.MIB:
					return VAG(file, 0, file.Interleave);
				case ADPCMFile.ADPCM_TYPE.PS2WAVE:
					return VAG(file, DataChunk(reader, start, out length), length / file.NbOfChannels);
				case ADPCMFile.ADPCM_TYPE.PS2_FSB:
					return VAG(file, 0x18 + Word(reader, start + 0x08), 0x10);
				case ADPCMFile.ADPCM_TYPE.FAG:
					return VAG(file, Word(reader, start + 0x04), 0x8000);
				case ADPCMFile.ADPCM_TYPE.VS:
					file.ChannelLeft.InputFileReadOffset = (uint)start + 0x08;
					return new PS2Decoder().fillbufferVS;

				case ADPCMFile.ADPCM_TYPE.RAW:
					return Pcm(file, 0, file.FileLength);
				case ADPCMFile.ADPCM_TYPE.RAWWAVE:
					return Pcm(file, DataChunk(reader, start, out length), length);
				case ADPCMFile.ADPCM_TYPE.RAWX:
					return Pcm(file, Word(reader, start + 0x04), reader.BaseStream.Length);

				case ADPCMFile.ADPCM_TYPE.XBOXWAVE:
					if (Tag(reader, start) != "RIFF")
						return Xbox(file, 0, reader.BaseStream.Length);
					return Xbox(file, DataChunk(reader, start, out length), length);
				case ADPCMFile.ADPCM_TYPE.XBOX_FSB:
					return Xbox(file, 0x18 + Word(reader, start + 0x08), Word(reader, start + 0x0C));
				case ADPCMFile.ADPCM_TYPE.XMU:
					return Xbox(file, 0x10, reader.BaseStream.Length);

				case ADPCMFile.ADPCM_TYPE.ADX:
				case ADPCMFile.ADPCM_TYPE.ADX_ENC:
					ADXDecoder adx = new ADXDecoder();
					bool encrypted = file.ADPCMType == ADPCMFile.ADPCM_TYPE.ADX_ENC;
					if (adx.InitADX(ref file) != 0)
						throw new NotSupportedException(encrypted ? "This ADX stream is encrypted: it can't be played." : "This ADX stream can't be played.");
					// InitADX leaves the data offset relative to the stream; FillBufferADX seeks
					// absolute, loops back to LoopStart + ChannelLeft.StartOffset, and stops at
					// FileLength - ChannelLeft.StartOffset.
					file.ChannelLeft.StartOffset = file.ChannelLeft.InputFileReadOffset += (uint)start;
					file.FileLength += (uint)start + file.ChannelLeft.StartOffset;
					return adx.FillBufferADX;

				case ADPCMFile.ADPCM_TYPE.EAXA:
					EAXADecoder eaxa = entry.Music ?? new EAXADecoder();
					eaxa.SongID = entry.Song;
					// Playback runs on through the songs after this one: each starts from its beginning.
					for (int song = 0; song < eaxa.SongCount; song++)
						eaxa.ResetSongCounter(song);
					eaxa.InitEAXA(ref file);
					// InitEAXA leaves the first block's offset relative to the stream.
					file.ChannelLeft.InputFileReadOffset += (uint)start;
					file.ContainerFileLength = reader.BaseStream.Length;
					return eaxa.fillBufferEAXA;

				case ADPCMFile.ADPCM_TYPE.NGC_DSP:
					return new NGCDecoder().FillDSPBuffer;
				case ADPCMFile.ADPCM_TYPE.NGC_ADP:
					return new NGCDecoder().FillADPBuffer;
				case ADPCMFile.ADPCM_TYPE.GCUB:
					Coefficients(file, 0x10, 0x30);
					long data = start + (Tag(reader, start + 0x60) == "GCxx" ? 0x88 : 0x60);
					file.Interleave = 0x8000;
					file.ChannelLeft.InputFileReadOffset = (uint)data;
					file.ChannelRight.InputFileReadOffset = (uint)data + file.Interleave;
					// FillDSPBuffer stops once the left channel's read offset plus StartOffset reaches
					// FileLength: here, where the left channel's last block ends.
					file.FileLength = (uint)data + file.FileLength - (file.NbOfChannels - 1) * file.Interleave;
					file.StartOffset = 0;
					return new NGCDecoder().FillDSPBuffer;
				case ADPCMFile.ADPCM_TYPE.NGC_HALPST:
					return Halpst(file);

				case ADPCMFile.ADPCM_TYPE.CDXA:
					Decoder_XA xa = new Decoder_XA();
					if (file.HasHeader)
					{
						xa.Init(file);
						file.ChannelLeft.InputFileReadOffset = (uint)start;
					}
					return xa.FillXABuffer;

				default:
					throw new NotSupportedException(file.ADPCMType + " streams (ATRAC3) have no decoder here: they can't be played.");
			}
		}

		/// <summary>
		/// PS-ADPCM (or SS2's 16-bit PCM) in blocks of Interleave bytes per channel, from
		/// dataStart bytes past the stream's start. One channel reads frame after frame.
		/// </summary>
		static Func<ADPCMFile, int> VAG(ADPCMFile file, long dataStart, uint interleave)
		{
			file.ChannelLeft.StartOffset = file.ChannelLeft.InputFileReadOffset = (uint)(file.StartOffset + dataStart);
			file.Interleave = file.NbOfChannels == 1 ? 16 : interleave;
			file.ChannelRight.InputFileReadOffset = file.ChannelLeft.InputFileReadOffset + file.Interleave;
			return new PS2Decoder().fillbufferVAG;
		}

		/// <summary>
		/// Xbox ADPCM: StartOffset and FileLength frame exactly the whole 36-byte blocks of the data
		/// that the file holds.
		/// </summary>
		static Func<ADPCMFile, int> Xbox(ADPCMFile file, long dataStart, long size)
		{
			file.StartOffset += dataStart;
			file.ChannelLeft.InputFileReadOffset = (uint)file.StartOffset;
			size = Math.Min(size, file.ChannelLeft.FileBinaryReader.BaseStream.Length - file.StartOffset);
			file.FileLength = (uint)(size - size % (36 * file.NbOfChannels));
			return new XBoxDecoder().TXboxAdpcmDecoder_Decode;
		}

		/// <summary>
		/// 16-bit PCM, channels interleaved sample by sample: copied into the channel buffers.
		/// </summary>
		static Func<ADPCMFile, int> Pcm(ADPCMFile file, long dataStart, long size)
		{
			Stream stream = file.ChannelLeft.FileBinaryReader.BaseStream;
			stream.Position = file.StartOffset + dataStart;
			long end = Math.Min(stream.Position + size, stream.Length);
			return f =>
			{
				f.ChannelLeft.OutputBufferWriteOffset = f.ChannelRight.OutputBufferWriteOffset = 0;
				while (stream.Position + 2 * f.NbOfChannels <= end && f.ChannelLeft.OutputBufferWriteOffset < (ulong)f.ChannelLeft.ChannelBuffer.Length)
				{
					f.ChannelLeft.ChannelBuffer[f.ChannelLeft.OutputBufferWriteOffset++] = f.ChannelLeft.FileBinaryReader.ReadInt16();
					if (f.NbOfChannels == 2)
						f.ChannelRight.ChannelBuffer[f.ChannelRight.OutputBufferWriteOffset++] = f.ChannelLeft.FileBinaryReader.ReadInt16();
				}
				return (int)f.ChannelLeft.OutputBufferWriteOffset * 2 * (int)f.NbOfChannels;
			};
		}

		/// <summary>
		/// HALPST: blocks of a 0x20-byte header (+0 data bytes of all channels, +8 offset of the
		/// next block) and each channel's part of the data, read in the order they link, one
		/// FillDSPBuffer call a block. A link back to an earlier block (the loop) ends the stream.
		/// </summary>
		static Func<ADPCMFile, int> Halpst(ADPCMFile file)
		{
			Coefficients(file, 0x20, 0x58);
			NGCDecoder ngc = new NGCDecoder();
			BinaryReader reader = file.ChannelLeft.FileBinaryReader;
			long start = file.StartOffset, block = start + 0x80;
			file.StartOffset = 0;
			file.FileLength = uint.MaxValue;
			return f =>
			{
				if (block + 0x20 > reader.BaseStream.Length)
					return 0;
				uint size = BigWord(reader, block) / f.NbOfChannels;
				long next = start + BigWord(reader, block + 8);
				f.Interleave = size;
				f.BufferLength = size / 8 * 14 * 2 * f.NbOfChannels;
				f.ChannelLeft.InputFileReadOffset = (uint)block + 0x20;
				f.ChannelRight.InputFileReadOffset = f.ChannelLeft.InputFileReadOffset + size;
				f.ChannelLeft.InputDoneOffset = f.ChannelRight.InputDoneOffset = 0;
				block = next > block ? next : reader.BaseStream.Length;
				return ngc.FillDSPBuffer(f);
			};
		}

		/// <summary>
		/// Reads each channel's 16 big-endian DSP coefficients from the stream's header.
		/// </summary>
		static void Coefficients(ADPCMFile file, uint left, uint right)
		{
			BinaryReader reader = file.ChannelLeft.FileBinaryReader;
			reader.BaseStream.Position = file.StartOffset;
			byte[] header = reader.ReadBytes(0x80);
			MemoryReader memory = new MemoryReader();
			for (uint i = 0; i < 16; i++)
			{
				file.ChannelLeft.Coefficients[i] = (short)memory.ReadIntBE(ref header, left + i * 2);
				file.ChannelRight.Coefficients[i] = (short)memory.ReadIntBE(ref header, right + i * 2);
			}
		}

		/// <summary>
		/// Finds the "data" chunk of a RIFF stream: returns its body's offset from the stream's
		/// start, and its size.
		/// </summary>
		static long DataChunk(BinaryReader reader, long start, out uint size)
		{
			reader.BaseStream.Position = start + 12;
			while (Tag(reader, reader.BaseStream.Position) != "data")
			{
				size = reader.ReadUInt32();
				reader.BaseStream.Position += size + (size & 1);
			}
			size = reader.ReadUInt32();
			return reader.BaseStream.Position - start;
		}

		/// <summary>
		/// VAGx stores no interleave: it is the distance between the channels' end-flag frames.
		/// </summary>
		static uint EndFlagDistance(BinaryReader reader, long dataStart)
		{
			long first = -1;
			for (long frame = dataStart; frame + 16 <= reader.BaseStream.Length; frame += 16)
			{
				reader.BaseStream.Position = frame + 1;
				if (reader.ReadByte() != 0x01)
					continue;
				if (first >= 0)
					return (uint)(frame - first);
				first = frame;
			}
			throw new InvalidDataException("The interleave of this VAGx stream can't be found.");
		}

		/// <summary>
		/// Whether a file begins with the RIFF/CDXA header of a raw-sector image, which the
		/// Ripper reads sector by sector.
		/// </summary>
		static bool CdxaImage(string path)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
				return Tag(reader, 0) == "RIFF" && Tag(reader, 8) == "CDXA";
		}

		static uint Word(BinaryReader reader, long position)
		{
			reader.BaseStream.Position = position;
			return reader.ReadUInt32();
		}

		static uint BigWord(BinaryReader reader, long position)
		{
			reader.BaseStream.Position = position;
			byte[] bytes = reader.ReadBytes(4);
			return new MemoryReader().ReadLongBE(ref bytes, 0);
		}

		static string Tag(BinaryReader reader, long position)
		{
			reader.BaseStream.Position = position;
			return Encoding.ASCII.GetString(reader.ReadBytes(4));
		}

		/// <summary>
		/// A 16-bit PCM WAV in memory, as System.Media.SoundPlayer plays it.
		/// </summary>
		public static MemoryStream Wave(short[] samples, int channels, int sampleRate)
		{
			MemoryStream wave = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(wave);
			writer.Write(Encoding.ASCII.GetBytes("RIFF"));
			writer.Write(36 + samples.Length * 2);
			writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			writer.Write(16);
			writer.Write((short)1);
			writer.Write((short)channels);
			writer.Write(sampleRate);
			writer.Write(sampleRate * channels * 2);
			writer.Write((short)(channels * 2));
			writer.Write((short)16);
			writer.Write(Encoding.ASCII.GetBytes("data"));
			writer.Write(samples.Length * 2);
			foreach (short sample in samples)
				writer.Write(sample);
			wave.Position = 0;
			return wave;
		}

		/// <summary>
		/// A copy of a stream's values, with channels of its own, so that what a decoder changes
		/// stays in the copy.
		/// </summary>
		internal static ADPCMFile Copy(ADPCMFile file)
		{
			ADPCMFile copy = CopyFields(file);
			copy.ChannelLeft = CopyFields(file.ChannelLeft);
			copy.ChannelRight = CopyFields(file.ChannelRight);
			return copy;
		}

		static T CopyFields<T>(T from) where T : new()
		{
			T to = new T();
			foreach (FieldInfo field in typeof(T).GetFields())
			{
				object value = field.GetValue(from);
				field.SetValue(to, value is Array array ? array.Clone() : value);
			}
			return to;
		}
	}
}
