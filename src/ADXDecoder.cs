/*
 * Decodes a stream of 18-byte ADPCM frames into 16-bit samples. InitADX parses the header at
 * StartOffset and fills in the channel count, rate, sample total, loop points, data offset and
 * output size, so it must run before FillBufferADX. Each FillBufferADX call restarts the channel
 * output buffers and reads frames through the left channel's reader and offset. It hands each
 * frame to ADXdecodebuffer, alternating left and right frames in stereo. Prediction history lives
 * in each ADPCMChannel, so it carries over between calls and across loop jumps.
 */
namespace TestPlayer {
	internal class ADXDecoder {
		/// <summary>
		/// Equals 2^14, so after the &gt;&gt; 14 in ADXdecodebuffer the scale term reduces to the
		/// nibble times the raw header scale.
		/// </summary>
		private long BASE_VOL = 0x00004000;

		/// <summary>
		/// Decodes one 18-byte frame: a big-endian 16-bit scale, then 16 bytes of two signed
		/// nibbles each, high nibble first, giving 32 samples appended at OutputBufferWriteOffset.
		/// Always returns 32. On exit PreviousSampleShort holds the newest sample and
		/// CurrentSampleShort the one before it, which is the order they are read back on entry.
		/// </summary>
		private uint ADXdecodebuffer(byte[] ADPCMBuffer, ADPCMChannel CurrentChannel)
		{
			int CurSample;

			// Get sample scale value
			int scale = (int)((ADPCMBuffer[0] << 8 | ADPCMBuffer[1]) * BASE_VOL);

			// ADX correct factor for compressed data
			int coef1 = 29336;
			// Both are fixed-point fractions of 16384, weighting the last and second-to-last
			// outputs before the shared >> 14.
			int coef2 = 13136;

			// Start sample data decode
			{
				int Sample;
				int sample_offset = 2;
				int LastSample, SampleBeforeLast;
				LastSample = CurrentChannel.PreviousSampleShort;
				SampleBeforeLast = CurrentChannel.CurrentSampleShort;
				for (var SampleLoop = 0; SampleLoop < 16; SampleLoop++)
				{
					Sample = ADPCMBuffer[SampleLoop + sample_offset] >> 4;
					// Sign-extends the 4-bit value: 0xF becomes -1 and 0x8 becomes -8.
					if ((Sample & 0x8) == 0x8)
						Sample -= 0x10;
					// The shift binds looser than + and -, so the whole sum is shifted; with
					// header scale 1, nibble 3 and zero history this gives 3*16384 >> 14 = 3.
					CurSample = Sample * scale + coef1 * LastSample - coef2 * SampleBeforeLast >> 14;

					// Clamped before it becomes history, so the next prediction uses the clipped
					// value.
					if (CurSample > 32767)
					{
						CurSample = 32767;
					}
					else if (CurSample < -32768)
					{
						CurSample = -32768;
					}
					CurrentChannel.ChannelBuffer[CurrentChannel.OutputBufferWriteOffset++] = (short)CurSample;

					SampleBeforeLast = LastSample;
					LastSample = CurSample;

					Sample = ADPCMBuffer[SampleLoop + sample_offset] & 15;
					if ((Sample & 0x8) == 0x8)
						Sample -= 0x10;
					CurSample = Sample * scale + coef1 * LastSample - coef2 * SampleBeforeLast >> 14;

					if (CurSample > 32767)
					{
						CurSample = 32767;
					}
					else if (CurSample < -32768)
					{
						CurSample = -32768;
					}

					CurrentChannel.ChannelBuffer[CurrentChannel.OutputBufferWriteOffset++] = (short)CurSample;

					SampleBeforeLast = LastSample;
					LastSample = CurSample;
				}
				CurrentChannel.PreviousSampleShort = LastSample;
				CurrentChannel.CurrentSampleShort = SampleBeforeLast;

			}
			return 32;
		}

		/// <summary>
		/// Decodes frames until about BufferLength bytes of PCM are ready and returns that byte
		/// count minus one, or 0 once a non-looping stream is past its end. With BufferLength
		/// 0x8000 in stereo, the loop stops when the left buffer reaches 4096 samples and returns
		/// 4096*2*2-1 = 16383; in mono it stops at 16352 samples and returns 32703.
		/// </summary>
		public int FillBufferADX(ADPCMFile ADPCMFile)
		{
			byte[] Buffer = new byte[18];

			// Clean previous frame samples
			ADPCMFile.ChannelLeft.OutputBufferWriteOffset = 0;
			ADPCMFile.ChannelRight.OutputBufferWriteOffset = 0;

			// Start decoding ADX file
			if (ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position >= ADPCMFile.FileLength - ADPCMFile.ChannelLeft.StartOffset && ADPCMFile.CanLoop == false)
			{
				return 0;
			}

			do
			{
				// Check for loop
				if (ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position >= ADPCMFile.LoopEnd + ADPCMFile.StartOffset && ADPCMFile.CanLoop == true)
				{
					// Each jump back uses up one of NumOfLoops; at zero looping is switched off so
					// the stream then runs to its end, and below zero the samples buffered so far
					// are returned without rewinding.
					if (--ADPCMFile.NumOfLoops >= 0)
					{
						if (ADPCMFile.NumOfLoops == 0)       // Stop looping so next time if loping we know when to stop
							ADPCMFile.CanLoop = false;
						// LoopStart is a byte offset, so it is turned back into a sample count at
						// 32 samples per 18-byte frame.
						ADPCMFile.NbSamplesPlayed = (ADPCMFile.LoopStart / 18) * 32;
						ADPCMFile.ChannelLeft.InputFileReadOffset = ADPCMFile.LoopStart + ADPCMFile.ChannelLeft.StartOffset;
					}
					else
					{
						return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * 2 * ADPCMFile.NbOfChannels - 1);
					}
				}

				// Read Buffer 18 bytes from audio file
				ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = (long)ADPCMFile.ChannelLeft.InputFileReadOffset;
				if (ADPCMFile.ChannelLeft.FileBinaryReader.Read(Buffer, 0, 18) < 18)
				{
					return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2 * ADPCMFile.NbOfChannels)) - 1;
				}

				if (Buffer[0] == 128 && Buffer[1] == 1)		// Remaining data is silence, just calculate when to eof
				{
					return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2 * ADPCMFile.NbOfChannels)) - 1;
				}

				ADPCMFile.ChannelLeft.InputFileReadOffset += 18;

				// Start the ADX decoder
				ADPCMFile.NbSamplesPlayed += ADXdecodebuffer(Buffer, ADPCMFile.ChannelLeft);

				// Stereo frames alternate left then right in the file, and both are read with the
				// left channel's reader and offset.
				if (ADPCMFile.NbOfChannels == 2)
				{
					// Read Buffer 18 bytes from audio file
					ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = (long)ADPCMFile.ChannelLeft.InputFileReadOffset;
					if (ADPCMFile.ChannelLeft.FileBinaryReader.Read(Buffer, 0, 18) < 18)
					{
						return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2 * ADPCMFile.NbOfChannels)) - 1;
					}

					ADPCMFile.ChannelLeft.InputFileReadOffset += 18;			// frame size

					// Start the ADX decoder
					ADPCMFile.NbSamplesPlayed += ADXdecodebuffer(Buffer, ADPCMFile.ChannelRight);
				}
			}
			while (ADPCMFile.ChannelLeft.OutputBufferWriteOffset * ADPCMFile.NbOfChannels < ADPCMFile.BufferLength / (2 * ADPCMFile.NbOfChannels) - 56);

			// Return number bytes of Pulse Code Modulated
			return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * 2 * ADPCMFile.NbOfChannels - 1);
		}

		/// <summary>
		/// Returns -1 when the size or marker checks fail, 1 when the 32-bit field at 0x10 matches
		/// neither known value, and 0 on success. Only success sets BufferLength. Channel count,
		/// rate and data offset are written before the version check, so a return of 1 still leaves
		/// them changed.
		/// </summary>
		public int InitADX(ref ADPCMFile ADPCMFile)
		{
			int BufferLength = 0x1200;
			if (ADPCMFile.FileLength < 0x1200)
				BufferLength = (int)ADPCMFile.FileLength;

			byte[] Buffer = new byte[BufferLength];
			int HeaderSize = 0;

			// Go back to beginning of file
			ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = ADPCMFile.StartOffset;
			ADPCMFile.ChannelLeft.FileBinaryReader.Read(Buffer, 0, BufferLength);

			// Needs 0x14 bytes so every fixed read up to 0x13 stays inside the buffer.
			if (BufferLength < 0x14)
				return -1;

			HeaderSize = ReadIntBE(ref Buffer, 0x02);
			// Bounds HeaderSize so the marker at HeaderSize-2 and the data start at HeaderSize+4
			// both lie within the bytes read.
			if (HeaderSize < 2 || HeaderSize + 4 > BufferLength)
				return -1;
			if (Buffer[HeaderSize - 2] != 40)
				return -1;
			if (Buffer[7] == 0)
				return -1;

			// Check for ADX file
			ADPCMFile.ADPCMType = ADPCMFile.ADPCM_TYPE.ADX;
			ADPCMFile.ChannelLeft.InputFileReadOffset = (uint)HeaderSize + 0x04;
			ADPCMFile.Interleave = 18;
			ADPCMFile.NbOfChannels = Buffer[7];
			ADPCMFile.SampleRate = (int)ReadLongBE(ref Buffer, 0x08);
			// The header count is per channel; the stored total covers all channels.
			ADPCMFile.TotalSamples = ReadLongBE(ref Buffer, 0x0C) * ADPCMFile.NbOfChannels;

			if (ReadLongBE(ref Buffer, 0x10) == 0x01F40300)
			{
				// Loop fields here end at 0x2C, so a header shorter than 44 bytes carries none and
				// looping stays off.
				if (HeaderSize < 44)
				{
					ADPCMFile.CanLoop = false;
				}
				else
				{
					ADPCMFile.CanLoop = ReadLongBE(ref Buffer, 0x18) != 0x00000000;
					// Turns a sample index into a byte offset at 18 bytes per 32 samples per
					// channel: sample 3200 in stereo gives 3200*2*18/32 = 3600.
					ADPCMFile.LoopStart = ReadLongBE(ref Buffer, 0x1C) * ADPCMFile.NbOfChannels * 18 / 32;
					ADPCMFile.LoopEnd = ReadLongBE(ref Buffer, 0x28);
				}
			}
			else if (ReadLongBE(ref Buffer, 0x10) == 0x01F40400)
			{
				// The loop fields in this layout end at 0x38, hence the 56-byte minimum.
				if (HeaderSize < 56)
				{
					ADPCMFile.CanLoop = false;
				}
				else
				{
					ADPCMFile.CanLoop = ReadLongBE(ref Buffer, 0x24) != 0x00000000;
					ADPCMFile.LoopStart = ReadLongBE(ref Buffer, 0x28) * ADPCMFile.NbOfChannels * 18 / 32;
					ADPCMFile.LoopEnd = ReadLongBE(ref Buffer, 0x34);
				}
			}
			else
			{
				return 1;
			}

			ADPCMFile.BufferLength = 0x8000;

			return 0;
		}

		/// <summary>
		/// 16-bit big-endian read: bytes 0x01 0x20 give 0x0120.
		/// </summary>
		private int ReadIntBE(ref byte[] buffer, uint Offset)
		{
			return buffer[Offset] << 8 | buffer[Offset + 1];
		}

		private uint ReadLongBE(ref byte[] buffer, uint Offset)
		{
			return (uint)buffer[Offset] << 24 | (uint)buffer[Offset + 1] << 16 | (uint)buffer[Offset + 2] << 8 | buffer[Offset + 3];
		}
	}
}
