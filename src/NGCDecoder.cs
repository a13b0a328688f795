/*
 * Decodes two compressed audio formats into 16-bit samples. InitDSP picks a header layout from the
 * file extension and byte patterns in the header. It fills in channel count, rate, interleave,
 * start offsets and each channel's coefficient table. FillDSPBuffer then reads 8-byte frames per
 * channel along the interleave, and DSPdecodebuffer turns each frame into 14 samples. InitADP sets
 * fixed stereo values, and FillADPBuffer reads a run of 32-byte blocks that ADPdecodebuffer splits
 * into left and right samples through ADPDecodeSample. History kept in each ADPCMChannel survives
 * between fill calls, so the matching Init method must run first.
 */
namespace TestPlayer {
	internal class NGCDecoder {
		public delegate void FileFound(ADPCMFile ADPCMFile);
		public delegate void UpdateProgress(long value, long max);

		/// <summary>
		/// A 32-byte block holds 4 header bytes and 28 data bytes, and each data byte gives one
		/// left and one right sample.
		/// </summary>
		private const int ONE_BLOCK_SIZE = 32;
		private const int SAMPLES_PER_BLOCK = 28;

		/// <summary>
		/// Decodes one 4-bit value for one channel. The high nibble of q picks the predictor and
		/// the low nibble the right shift. History is kept at 64 times output scale, so
		/// CurrentSampleShort receives the unclipped value from before the final &gt;&gt; 6.
		/// </summary>
		private short ADPDecodeSample(int bits, int q, ref ADPCMChannel CurrentChannel)
		{
			// Get Coef Index
			short CoeffIndex = (short)(q >> 4);
			// Start sample data decode
			int tOut;

			switch (CoeffIndex)
			{
				case 0x0:
					tOut = 0;
					break;

				case 0x1:
					tOut = CurrentChannel.CurrentSampleShort * 60;
					break;

				case 0x2:
					tOut = (CurrentChannel.CurrentSampleShort * 115) - (CurrentChannel.PreviousSampleShort * 52);
					break;

				case 0x3:
					tOut = (CurrentChannel.CurrentSampleShort * 98) - (CurrentChannel.PreviousSampleShort * 55);
					break;

				default:
					// Indices 4 to 15 land here, scaling the sum of both history values by the
					// index itself.
					tOut = (CoeffIndex * CurrentChannel.CurrentSampleShort) + (CoeffIndex * CurrentChannel.PreviousSampleShort);
					break;
			}

			//Correctly scale sample for output
			tOut += 32;
			tOut >>= 6;

			//Check for clamping
			if (tOut > 2097151)
				tOut = 2097151;
			if (tOut < -2097152)
				tOut = -2097152;

			// Convert sample to 16 bit
			int Sample = ((short)(bits << 12) >> (q & 0xF) << 6) + tOut;

			CurrentChannel.PreviousSampleShort = CurrentChannel.CurrentSampleShort;
			CurrentChannel.CurrentSampleShort = Sample;
			Sample >>= 6;       // For safety, range clipping is nicer

			if (Sample < -32768)
			{
				return -32768;
			}
			else if (Sample > 32767)
			{
				return 32767;
			}

			return (short)Sample;
		}

		/// <summary>
		/// Decodes the block at ChannelLeft.InputBufferReadOffset: byte 0 is the left header and
		/// byte 1 the right header, and bytes 4 to 31 each carry a left sample in the low nibble
		/// and a right sample in the high nibble. Bytes 2 and 3 are not read. Only ChannelLeft's
		/// read offset advances, and it serves both channels.
		/// </summary>
		private void ADPdecodebuffer(byte[] buffer, ref ADPCMFile ADPCMFile)
		{
			uint SampleOffset = ADPCMFile.ChannelLeft.InputBufferReadOffset;		// sample header is on the first byte of each block

			for (int SampleLoop = 0; SampleLoop < SAMPLES_PER_BLOCK; SampleLoop++)
			{
				// Left Channel
				ADPCMFile.ChannelLeft.ChannelBuffer[ADPCMFile.ChannelLeft.OutputBufferWriteOffset++] =
					ADPDecodeSample(buffer[4 + SampleLoop + SampleOffset] & 0x0f, buffer[SampleOffset], ref ADPCMFile.ChannelLeft);

				// Right Channel
				ADPCMFile.ChannelRight.ChannelBuffer[ADPCMFile.ChannelRight.OutputBufferWriteOffset++] =
					ADPDecodeSample(buffer[4 + SampleLoop + SampleOffset] >> 4, buffer[SampleOffset + 1], ref ADPCMFile.ChannelRight);
			}
			ADPCMFile.ChannelLeft.InputBufferReadOffset += ONE_BLOCK_SIZE;
		}

		/// <summary>
		/// Decodes one 8-byte frame into 14 samples. The first byte's low nibble is a power-of-two
		/// scale and its high nibble picks a coefficient pair, and the next 7 bytes hold 14 signed
		/// nibbles, high nibble first. Always returns 14.
		/// </summary>
		private uint DSPdecodebuffer(byte[] buffer, ref ADPCMChannel CurrentChannel)
		{
			int outsampl;
			short[] sampleGroup = new short[14];
			int CoefTableIndex;
			short power;

			power = (short)(1 << (buffer[0] & 0xF));
			CoefTableIndex = buffer[0] >> 4;

			for (int SampleLoop = 0; SampleLoop < 14; SampleLoop += 2)
			{
				sampleGroup[SampleLoop] = (short)(buffer[SampleLoop / 2 + 1] >> 4);
				sampleGroup[SampleLoop + 1] = (short)(buffer[SampleLoop / 2 + 1] & 0x0F);
			}
			for (int SampleLoop = 0; SampleLoop < 14; SampleLoop++)
			{
				// Sign-extends the nibble: 9 becomes -7.
				if (sampleGroup[SampleLoop] >= 8)
				{
					sampleGroup[SampleLoop] -= 16;
				}
			}

			for (int SampleLoop = 0; SampleLoop < 14; SampleLoop++)
			{
				// Coefficients have 11 fractional bits, so the scaled nibble is shifted to match
				// and 0x400 rounds before the >> 11. With nibble -1, scale 4 and zero history,
				// (-8192 + 1024) >> 11 = -4, because the shift floors.
				outsampl = power * sampleGroup[SampleLoop];
				outsampl <<= 11;

				outsampl += CurrentChannel.Coefficients[CoefTableIndex * 2 + 0] * CurrentChannel.PreviousSampleShort;
				outsampl += CurrentChannel.Coefficients[CoefTableIndex * 2 + 1] * CurrentChannel.CurrentSampleShort;
				outsampl += 0x400;

				outsampl >>= 11;

				if (outsampl > 32767)
				{
					outsampl = 32767;
				}
				else if (outsampl < -32768)
				{
					outsampl = -32768;
				}

				CurrentChannel.ChannelBuffer[CurrentChannel.OutputBufferWriteOffset++] = (short)outsampl;
				// PreviousSampleShort becomes the newest output and CurrentSampleShort the older
				// one, so the even coefficient of each pair weights the newest sample.
				CurrentChannel.CurrentSampleShort = CurrentChannel.PreviousSampleShort;
				CurrentChannel.PreviousSampleShort = (short)outsampl;
			}
			CurrentChannel.InputBufferReadOffset += 8;
			return 14;
		}

		/// <summary>
		/// Fills the channel buffers with about BufferLength bytes of PCM and returns the byte
		/// count, or 0 once the left read offset plus StartOffset reaches FileLength. For
		/// BufferLength 0x55C0 in stereo the loop runs 392 times, giving 5488 samples per channel,
		/// and returns 21952, exactly BufferLength, since 0x55C0 is a multiple of 56.
		/// </summary>
		public int FillDSPBuffer(ADPCMFile ADPCMFile)
		{
			byte[] buffer = new byte[8];

			if (ADPCMFile.ChannelLeft.InputFileReadOffset + ADPCMFile.StartOffset >= ADPCMFile.FileLength)
			{
				return 0;
			}

			// Clean previous frame samples
			ADPCMFile.ChannelLeft.OutputBufferWriteOffset = 0;
			ADPCMFile.ChannelLeft.InputBufferReadOffset = 0;
			ADPCMFile.ChannelRight.OutputBufferWriteOffset = 0;
			ADPCMFile.ChannelRight.InputBufferReadOffset = 0;

			// Start decoding DSP data
			do
			{
				// Go to next interleave offset (if needed)
				if (ADPCMFile.ChannelLeft.InputDoneOffset % ADPCMFile.Interleave == 0 && ADPCMFile.ChannelLeft.InputDoneOffset != 0)
				{
					if (ADPCMFile.Interleave != 8 || ADPCMFile.PlayContinuous)
					{
						ADPCMFile.ChannelLeft.InputFileReadOffset += ADPCMFile.Interleave;
						ADPCMFile.ChannelLeft.InputDoneOffset = 0;
					}
				}

				// Read CH0 Buffer 8 bytes from audio file
				ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = ADPCMFile.ChannelLeft.InputFileReadOffset;
				ADPCMFile.ChannelLeft.FileBinaryReader.Read(buffer, 0, 8);

				ADPCMFile.NbSamplesPlayed += DSPdecodebuffer(buffer, ref ADPCMFile.ChannelLeft);

				ADPCMFile.ChannelLeft.InputDoneOffset += 8;
				ADPCMFile.ChannelLeft.InputFileReadOffset += 8;

				if (ADPCMFile.NbOfChannels == 2)
				{
					// Go to next interleave offset (if needed)
					if (ADPCMFile.ChannelRight.InputDoneOffset % ADPCMFile.Interleave == 0 && ADPCMFile.ChannelRight.InputDoneOffset != 0)
					{
						if (ADPCMFile.Interleave != 8 || ADPCMFile.PlayContinuous)
						{
							ADPCMFile.ChannelRight.InputFileReadOffset += ADPCMFile.Interleave;
							ADPCMFile.ChannelRight.InputDoneOffset = 0;
						}
					}

					// Read CH1 Buffer 8 bytes from audio file
					ADPCMFile.ChannelRight.FileBinaryReader.BaseStream.Position = ADPCMFile.ChannelRight.InputFileReadOffset;
					ADPCMFile.ChannelRight.FileBinaryReader.Read(buffer, 0, 8);

					ADPCMFile.NbSamplesPlayed += DSPdecodebuffer(buffer, ref ADPCMFile.ChannelRight);

					ADPCMFile.ChannelRight.InputDoneOffset += 8;
					ADPCMFile.ChannelRight.InputFileReadOffset += 8;
				}
			}
			while (ADPCMFile.ChannelLeft.OutputBufferWriteOffset < ADPCMFile.BufferLength / (2 * ADPCMFile.NbOfChannels) && ADPCMFile.ChannelLeft.InputFileReadOffset + ADPCMFile.StartOffset < ADPCMFile.FileLength);

			// Return number bytes of Pulse Code Modulated
			return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * 2 * ADPCMFile.NbOfChannels);
		}

		/// <summary>
		/// Reads one run of blocks at the left channel's file offset and decodes all of it,
		/// returning PCM bytes, or 0 once that offset plus StartOffset reaches FileLength.
		/// </summary>
		public int FillADPBuffer(ADPCMFile ADPCMFile)
		{
			if (ADPCMFile.ChannelLeft.InputFileReadOffset + ADPCMFile.StartOffset >= ADPCMFile.FileLength)
			{
				return 0;
			}

			// Sizes the read so the decoded output fits in BufferLength. With 0x8000,
			// 32768/32*28/4 = 7168 bytes, or 224 blocks, which gives 224*28 samples per channel
			// and 25088 bytes returned. The subtraction below rounds down to whole 32-byte blocks.
			int BlockTotalSize = (int)((ADPCMFile.BufferLength / ONE_BLOCK_SIZE) * SAMPLES_PER_BLOCK);
			BlockTotalSize = BlockTotalSize / 4;	// Make reading less
			BlockTotalSize -= (BlockTotalSize % ONE_BLOCK_SIZE);
			byte[] buffer = new byte[BlockTotalSize];

			// Clean previous frame samples
			ADPCMFile.ChannelLeft.OutputBufferWriteOffset = 0;
			ADPCMFile.ChannelRight.OutputBufferWriteOffset = 0;
			ADPCMFile.ChannelLeft.InputBufferReadOffset = 0;
			ADPCMFile.ChannelRight.InputBufferReadOffset = 0;

			// Start decoding Yamaha data
			// Read Yamaha Buffer
			ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = ADPCMFile.ChannelLeft.InputFileReadOffset;
			// Near the end the read shrinks to the bytes left in the file, which need not be a
			// whole block.
			if (BlockTotalSize > ADPCMFile.FileLength - ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position)
				BlockTotalSize = (int)(ADPCMFile.FileLength - ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position);
			ADPCMFile.ChannelLeft.FileBinaryReader.Read(buffer, 0, BlockTotalSize);
			ADPCMFile.ChannelLeft.InputFileReadOffset += (uint)BlockTotalSize;

			// Decodes at least one block and counts a partial last block as a whole one, whose
			// unread tail in the freshly allocated buffer is zero. Each block adds 56 samples, 28
			// per channel.
			do
			{
				ADPdecodebuffer(buffer, ref ADPCMFile);
				ADPCMFile.NbSamplesPlayed += 56;
				BlockTotalSize -= ONE_BLOCK_SIZE;
			}
			while (BlockTotalSize > 0);

			// Return number bytes of Pulse Code Modulated
			return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * 2 * ADPCMFile.NbOfChannels);
		}

		/// <summary>
		/// Fills ADPCMFile from the header and returns true when the result is mono or stereo with
		/// a nonzero Interleave, calling filefound first if one is given. Fields stay written even
		/// when it returns false. Within each extension group the layout checks run in order and
		/// the first match wins.
		/// </summary>
		public bool InitDSP(ref ADPCMFile ADPCMFile, FileFound filefound)
		{
			byte[] buffer = new byte[272];
			var mem = new MemoryReader();

			ADPCMFile.ADPCMType = ADPCMFile.ADPCM_TYPE.NGC_DSP;
			ADPCMFile.Interleave = 0x00000008;
			// With an 8-byte interleave and no PlayContinuous, each channel reads its data
			// straight through unless a layout below changes this.
			ADPCMFile.PlayContinuous = false;

			// Go back to beginning of file
			ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = 0;
			// The extension test ignores case because the extension is upper-cased before
			// comparing.
			if (System.IO.Path.GetExtension(ADPCMFile.SourcePath).ToUpper().CompareTo(".ADP") == 0 ||
				System.IO.Path.GetExtension(ADPCMFile.SourcePath).ToUpper().CompareTo(".MSS") == 0)
			{
				// Read DSP header from audio file
				ADPCMFile.ChannelLeft.FileBinaryReader.Read(buffer, 0, 0x00E0);

				// verify for a ADP - MSS structure
				ADPCMFile.NbOfChannels = 1;
				// Each 8-byte frame after the 0x60-byte header yields 14 samples: 800 data bytes
				// give 100 frames and 1400 samples.
				ADPCMFile.TotalSamples = (uint)(((ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - 0x60) / 8) * 14);
				ADPCMFile.SampleRate = (int)mem.ReadLongBE(ref buffer, 0x8);
				ADPCMFile.CanLoop = mem.ReadIntBE(ref buffer, 0xC) != 0;
				ADPCMFile.LoopStart = mem.ReadLongBE(ref buffer, 0x10);
				ADPCMFile.LoopEnd = mem.ReadLongBE(ref buffer, 0x14);
				for (int i = 0; i < 16; i++)
				{
					ADPCMFile.ChannelLeft.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x1C + (uint)i * 2);
				}
				ADPCMFile.ChannelLeft.InputFileReadOffset = 0x60;
				// These mono values stand unless a check below overrides them.
				ADPCMFile.BufferLength = 0x00002000;

				// Header-declared layout: channel count, interleave, rate and left start offset
				// all come from the file. The right channel starts one interleave past 0xF0, and
				// the output size is eight interleaves.
				if (mem.ReadLongBE(ref buffer, 0x00000000) == 0x69616470)
				{
					ADPCMFile.NbOfChannels = mem.ReadLongBE(ref buffer, 0x4);
					ADPCMFile.Interleave = mem.ReadLongBE(ref buffer, 0x8);
					ADPCMFile.TotalSamples = (uint)(((ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - 0x60) / 8) * 14);
					ADPCMFile.SampleRate = (int)mem.ReadLongBE(ref buffer, 0xC);
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelLeft.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x3C + (uint)i * 2);
					}
					ADPCMFile.ChannelLeft.InputFileReadOffset = mem.ReadLongBE(ref buffer, 0x1c);
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelRight.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x9C + (uint)i * 2);
					}
					ADPCMFile.ChannelRight.InputFileReadOffset = 0xF0 + ADPCMFile.Interleave;
					ADPCMFile.BufferLength = ADPCMFile.Interleave * 8;
				}
				else if (buffer[4] == buffer[20] && buffer[5] == buffer[21] && buffer[6] == buffer[22] && buffer[7] == buffer[23] && mem.ReadIntBE(ref buffer, 0x7c) != 0)
				{
					// Matching bytes at 4..7 and 20..23 with a nonzero value at 0x7C select stereo
					// data from 0xC0 in 0x1000-byte chunks, left first.
					ADPCMFile.NbOfChannels = 2;
					ADPCMFile.TotalSamples = (uint)(((ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - 0x60) / 8) * 14);
					ADPCMFile.SampleRate = (int)mem.ReadLongBE(ref buffer, 0x8);
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelLeft.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x1C + (uint)i * 2);
					}
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelRight.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x7C + (uint)i * 2);
					}
					ADPCMFile.Interleave = 0x00001000;
					ADPCMFile.ChannelLeft.InputFileReadOffset = 0xC0;
					ADPCMFile.BufferLength = 0x000055C0;
					ADPCMFile.ChannelRight.InputFileReadOffset = 0xC0 + ADPCMFile.Interleave;
				}
				// verify for a SWITCH-ON / 1080° structure
				else if (mem.ReadLong(ref buffer, 0x04) == mem.ReadLong(ref buffer, 0x64))
				{
					// Only the right coefficients are read here; the left keeps those loaded from
					// 0x1C above, and BufferLength stays 0x2000.
					ADPCMFile.NbOfChannels = 2;
					ADPCMFile.ChannelLeft.InputFileReadOffset = 0xC0;
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelRight.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x7C + (uint)i * 2);
					}
					ADPCMFile.Interleave = 0x00001000;
					ADPCMFile.ChannelRight.InputFileReadOffset = 0xC0 + ADPCMFile.Interleave;
				}
			}
			else
			{
				// Read DSP header from audio file
				ADPCMFile.ChannelLeft.FileBinaryReader.Read(buffer, 0, 0x0100);

				//verify for a ADAM-V3 structure
				if (mem.ReadLong(ref buffer, 0x00000000) == 0x72747343)
				{
					ADPCMFile.NbOfChannels = 1;
					if (mem.ReadLong(ref buffer, 0x24) == mem.ReadLong(ref buffer, 0x84))
					{
						// Stereo when the values at 0x24 and 0x84 match. The right channel then
						// starts one 0x800 chunk after the left, at 0x8E0, and the sample total
						// leaves that chunk out.
						ADPCMFile.NbOfChannels = 2;
					}

					ADPCMFile.TotalSamples = (uint)(((ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - 0xE0) / 8) * 14);
					ADPCMFile.SampleRate = (int)mem.ReadLongBE(ref buffer, 0x28);
					ADPCMFile.CanLoop = mem.ReadIntBE(ref buffer, 0xC) != 0;
					ADPCMFile.LoopStart = mem.ReadLongBE(ref buffer, 0x10);
					ADPCMFile.LoopEnd = mem.ReadLongBE(ref buffer, 0x14);

					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelLeft.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x3C + (uint)i * 2);
					}

					ADPCMFile.ChannelLeft.InputFileReadOffset = 0xE0;
					if (ADPCMFile.NbOfChannels == 2)
					{
						for (int i = 0; i < 16; i++)
						{
							ADPCMFile.ChannelRight.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x9C + (uint)i * 2);
						}
						ADPCMFile.Interleave = 0x00000800;
						ADPCMFile.ChannelRight.InputFileReadOffset = 0x8E0;
						ADPCMFile.TotalSamples = (uint)(((ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - 0xE0 - 0x800) / 8) * 14);
					}
					ADPCMFile.BufferLength = 0x000055C0;
				}
				// verify for a DISNEYGAME structure
				else if (buffer[0x84] == buffer[0xc4] && buffer[0x85] == buffer[0xc5] && buffer[0x86] == buffer[0xc6] && buffer[0x87] == buffer[0xc7] && mem.ReadLong(ref buffer, 0x84) != 0)
				{
					// Matching bytes at 0x84..0x87 and 0xC4..0xC7 mark stereo data from 0x800 in
					// 0x100-byte chunks, left then right, with the rate at 0x4.
					ADPCMFile.NbOfChannels = 2;
					ADPCMFile.TotalSamples = (uint)(((ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - 0x60) / 8) * 14);
					ADPCMFile.SampleRate = (int)mem.ReadLongBE(ref buffer, 0x4);
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelLeft.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x90 + (uint)i * 2);
					}
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelRight.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0xD0 + (uint)i * 2);
					}
					ADPCMFile.Interleave = 0x00000100;
					ADPCMFile.ChannelLeft.InputFileReadOffset = 0x00000800;
					ADPCMFile.BufferLength = 0x000055C0;
					ADPCMFile.ChannelRight.InputFileReadOffset = 0x00000800 + 0x00000100;
				}
				// verify for a DISNEYGAME STEREO structure	
				else if (buffer[0x04] == buffer[0x64] && buffer[0x05] == buffer[0x65] && buffer[0x06] == buffer[0x66] && buffer[0x07] == buffer[0x67] && mem.ReadIntBE(ref buffer, 0x77) != 0 && mem.ReadLong(ref buffer, 0x45) != 0)
				{
					ADPCMFile.NbOfChannels = 2;
					ADPCMFile.TotalSamples = (uint)(((ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - 0x60) / 8) * 14);
					ADPCMFile.SampleRate = (int)mem.ReadLongBE(ref buffer, 0x8);
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelLeft.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x1C + (uint)i * 2);
					}
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelRight.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x7C + (uint)i * 2);
					}
					// PlayContinuous with the default 8-byte interleave makes left and right
					// frames alternate, so the right channel starts at 0xC8.
					ADPCMFile.PlayContinuous = true;
					ADPCMFile.ChannelLeft.InputFileReadOffset = 0xC0;
					ADPCMFile.BufferLength = 0x000055C0;
					ADPCMFile.ChannelRight.InputFileReadOffset = 0xC0 + ADPCMFile.Interleave;
				}
				// verify for a CIRCUS CHARLIE MEMORIES structure	
				else if (buffer[0x04] == buffer[0x64] && buffer[0x05] == buffer[0x65] && buffer[0x06] == buffer[0x66] && buffer[0x07] == buffer[0x67] && mem.ReadIntBE(ref buffer, 0x77) != 0 && mem.ReadLong(ref buffer, 0x45) == 0)
				{
					ADPCMFile.NbOfChannels = 2;
					ADPCMFile.TotalSamples = (uint)(((ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - 0x60) / 8) * 14);
					ADPCMFile.SampleRate = (int)mem.ReadLongBE(ref buffer, 0x8);
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelLeft.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x1C + (uint)i * 2);
					}
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelRight.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x7C + (uint)i * 2);
					}
					// Byte 0x4A chooses between frame-by-frame alternation and 0x8000-byte chunks.
					if (buffer[0x4A] == 0xFF)
					{
						ADPCMFile.PlayContinuous = true;
						ADPCMFile.Interleave = 0x00000008;
					}
					else
					{
						ADPCMFile.Interleave = 0x00008000;
					}
					ADPCMFile.ChannelLeft.InputFileReadOffset = 0x000000C0;
					ADPCMFile.BufferLength = 0x000055C0;
					ADPCMFile.ChannelRight.InputFileReadOffset = 0x00000C0 + ADPCMFile.Interleave;
				}
				else
				{
					// One channel, two when the right one is the R file of an L/R pair.
					ADPCMFile.NbOfChannels = ADPCMFile.ChannelLeft.FileBinaryReader != ADPCMFile.ChannelRight.FileBinaryReader ? 2u : 1u;
					ADPCMFile.TotalSamples = (uint)(((ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - 0x60) / 8) * 14);
					ADPCMFile.SampleRate = (int)mem.ReadLongBE(ref buffer, 0x8);
					ADPCMFile.CanLoop = mem.ReadIntBE(ref buffer, 0xC) != 0;
					ADPCMFile.LoopStart = mem.ReadLongBE(ref buffer, 0x10);
					ADPCMFile.LoopEnd = mem.ReadLongBE(ref buffer, 0x14);
					for (int i = 0; i < 16; i++)
					{
						ADPCMFile.ChannelLeft.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x1C + (uint)i * 2);
					}
					ADPCMFile.ChannelLeft.InputFileReadOffset = 0x60;
					if (ADPCMFile.ChannelRight.FileBinaryReader != null)
					{
						if (ADPCMFile.ChannelLeft.FileBinaryReader != ADPCMFile.ChannelRight.FileBinaryReader)
						{
							// A separate right file supplies its own coefficients, and its data
							// also starts at 0x60; reading 0x3C bytes reaches exactly the end of
							// its coefficient table.
							ADPCMFile.ChannelRight.FileBinaryReader.BaseStream.Position = 0;
							ADPCMFile.ChannelRight.FileBinaryReader.Read(buffer, 0x00, 0x3C);
							for (int i = 0; i < 16; i++)
							{
								ADPCMFile.ChannelRight.Coefficients[i] = (short)mem.ReadIntBE(ref buffer, 0x1C + (uint)i * 2);
							}
							ADPCMFile.ChannelRight.InputFileReadOffset = 0x60;
						}
						// Set whenever a right reader exists, including when it is the same reader
						// as the left.
						ADPCMFile.BufferLength = 0x000055C0;
					}
				}
			}

			// Only mono and stereo streams with a non-zero interleave can be decoded
			if (ADPCMFile.NbOfChannels == 0 || ADPCMFile.NbOfChannels > 2 || ADPCMFile.Interleave == 0)
			{
				return false;
			}

			if (filefound != null)
			{
				filefound(ADPCMFile);
			}
			return true;
		}

		/// <summary>
		/// Sets fixed values for the block format, which has no header to read, so it always
		/// returns true. TotalSamples counts 56 samples per 32-byte block across both channels:
		/// 3200 bytes give 5600. BufferLength, which FillADPBuffer sizes its reads from, is left as
		/// it was.
		/// </summary>
		public bool InitADP(ref ADPCMFile ADPCMFile, FileFound filefound)
		{
			ADPCMFile.ADPCMType = ADPCMFile.ADPCM_TYPE.NGC_ADP;
			ADPCMFile.NbOfChannels = 2;
			ADPCMFile.SampleRate = 48000;										// No way to get that from Yamaha file
			ADPCMFile.TotalSamples = (ADPCMFile.FileLength / ONE_BLOCK_SIZE) * 56;
			ADPCMFile.ChannelLeft.InputFileReadOffset = 0;
			ADPCMFile.Interleave = 16;
			ADPCMFile.CanLoop = false;

			if (filefound != null)
			{
				filefound(ADPCMFile);
			}
			return true;
		}
	}
}
