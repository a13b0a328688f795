/*
 * Decodes EA-XA ADPCM audio held in tagged chunks into 16-bit per-channel sample buffers, and
 * reads MPF map files that chain sections of a companion MUS stream into songs. InitEAXA reads a
 * section's header chunk through ParseTPHeader, which fills the ADPCMFile fields and the shared
 * Format and SampleRate state. fillBufferEAXA then walks SCDl chunks and hands each channel's
 * bytes to Decode_EAXA_Block, which decodes 15-byte ADPCM blocks or raw 0xEE blocks. Because later
 * byte-order choices read Format, SampleRate and bTakeRefFromHeader, InitEAXA has to run before
 * fillBufferEAXA. ReadMPF fills MapDef, ASFOffset, Songs and ASFSampleLength and sets GotMPF,
 * after which fillBufferEAXA jumps between sections at each SCEl chunk.
 */
using System;
using System.Windows.Forms;
using System.IO;


namespace TestPlayer
{
	/// <summary>
	/// Keeps decoding state across calls, so a single instance serves one stream or MPF at a time.
	/// </summary>
	class EAXADecoder
	{
		/// <summary>
		/// Called by ReadMPF for each playable entry it builds.
		/// </summary>
		public delegate void FileFound(ADPCMFile ADPCMFile);
		/// <summary>
		/// Called by ReadMPF once per section as it is sized, with the section index and the
		/// section count.
		/// </summary>
		public delegate void UpdateProgress(long value, long max);

		/// <summary>
		/// When true, Decode_EAXA_Block reads the two seed samples from the first four bytes of
		/// each channel buffer. Only Decode_EAXA_Block sets it, and nothing in this class clears
		/// it.
		/// </summary>
		private bool bTakeRefFromHeader;
		/// <summary>
		/// Copied from tag 0x84 by ParseTPHeader, and 44100 selects little-endian seeds. The 24000
		/// default and the Format 9 override in InitEAXA change only ADPCMFile.SampleRate, not this
		/// field.
		/// </summary>
		private int SampleRate;

		/// <summary>
		/// Set by ReadMPF once its tables are built. While it is set, fillBufferEAXA follows Songs
		/// at every SCEl chunk.
		/// </summary>
		private bool GotMPF;
		private string m_MUSFullPath;
		/// <summary>
		/// One entry per map record, in 4-byte units: ReadMPF shifts each value left by 2 to get
		/// the record's byte position in the MPF data.
		/// </summary>
		private uint[] MapOffset;
		/// <summary>
		/// Byte position of each section in the MUS stream, already scaled by the per-version
		/// factor. Sound index n maps to entry n-1.
		/// </summary>
		private uint[] ASFOffset;
		/// <summary>
		/// TotalSamples read by InitEAXA for each section, or 0 where that read failed.
		/// GotTimeFromSong sums these.
		/// </summary>
		private uint[] ASFSampleLength;

		private uint numNoIMapRecords;
		private uint numIMapRecords;
		private MapTable[] MapDef;
		private SongInfo[] Songs;
		/// <summary>
		/// Index into Songs that is playing. fillBufferEAXA moves it forward when a song's offset
		/// list hits its 0xFFFF end flag.
		/// </summary>
		private int m_SongID;
		public string MusPath
		{
			get
			{
				return m_MUSFullPath;
			}
			set
			{
				m_MUSFullPath = value;
			}
		}
		public int SongID
		{
			get
			{
				return m_SongID;
			}
			set
			{
				m_SongID = value;
			}
		}

		public int SongCount
		{
			get
			{
				// Is 0 until ReadMPF has built Songs.
				return Songs == null ? 0 : Songs.Length;
			}
		}

		public bool MPF
		{
			get
			{
				return GotMPF;
			}
			set
			{
				GotMPF = value;
			}
		}
		/// <summary>
		/// MapSoundIndex 0 starts a song, 0xFFFD is skipped and 0xFFFF ends a song. MapRecords
		/// holds the indices of records to jump to, and MapCurrentRecord is the walk cursor into
		/// it, reset to 0 after each walk.
		/// </summary>
		private struct MapTable
		{
			public uint	MapSoundIndex;
			public ushort	MapNumberOfRecords;
			public ushort	MapCurrentRecord;
			public uint[]	MapRecords;
		};

		/// <summary>
		/// SongOffset lists section indices (sound index minus one) and ends in 0xFFFF.
		/// CurrentIndex is the playback cursor, and SongLength is the position of the end flag,
		/// which GotTimeFromSong sets.
		/// </summary>
		private struct SongInfo
		{
			public int SongID;
			public uint BeginIndex;
			public uint CurrentIndex;
			public uint SongLength;
			public uint[] SongOffset;
		};

		/// <summary>
		/// Builds a big-endian unsigned value from bCount bytes and advances BufferOffset past
		/// them. For example, bytes 00 AC 44 with a count of 3 give 0xAC44 = 44100. A count of 0
		/// returns 0, and above 4 bytes the earliest bytes shift out.
		/// </summary>
		private uint ReadBytes(byte[] InputBuffer, ref Int32 BufferOffset, Int32 bCount)
		{
			uint Value = 0;

			for (int i = 0; i < bCount; i++)
			{
				Value = Value << 8;
				Value += InputBuffer[BufferOffset++];
			}
			return Value;

		}
		/// <summary>
		/// Little-endian signed 16-bit read that advances Offset by 2. Bytes 34 12 give 0x1234.
		/// </summary>
		private Int16 get16bit (byte[] InputBuffer, ref uint Offset)
		{
			Int16 Value;

			Value = (Int16)(InputBuffer[1 + Offset] << 8 | InputBuffer[0 + Offset]);
			Offset += 2;

			return Value;
		}

		/// <summary>
		/// Big-endian signed 16-bit read, sign-extended into Int32. Bytes 12 34 give 0x1234, and a
		/// value with the top bit set comes back negative.
		/// </summary>
		private Int32 get16bitBE (byte[] InputBuffer, ref uint Offset)
		{
			Int16 Value;

			Value = (Int16)(InputBuffer[0 + Offset] << 8 | InputBuffer[1 + Offset]);
			Offset += 2;

			return Value;
		}
		/// <summary>
		/// Decodes one 15-byte ADPCM block. The header byte's high nibble picks a coefficient pair
		/// at EA_XA_TABLE[nibble*2] and [nibble*2+1], and its low nibble plus 8 gives the shift.
		/// Each of the 14 data bytes then yields two samples, high nibble first. Results are
		/// appended to ChannelBuffer at OutputBufferWriteOffset, and the last two become the seeds
		/// for the next block.
		/// </summary>
		private void Decode_EAXA_ADPCM (byte[] pBuffer, ADPCMChannel CurrentChannel)
		{
			Int32 OldSample1;
			Int32 OldSample2;
			Int32 CurrentSample1;
			Int32 CurrentSample2;


			byte byInputSample;
			int Count;
			Int32 Shift;

			byInputSample = pBuffer[CurrentChannel.InputBufferReadOffset++];
			// OldSample1 multiplies the newest sample (CurrentSampleShort) and OldSample2 the one
			// before it. The final >> 8 makes the coefficients act as multiples of 1/256.
			OldSample1 = EA_XA_TABLE[((byInputSample >> 4) & 0x0f) << 1];
			OldSample2 = EA_XA_TABLE[(((byInputSample >> 4) & 0x0f) << 1) + 1];
			Shift = (byInputSample & 0x0f) + 8;

			for (Count = 0; Count < 14; Count++) // 28 samples per block
			{
				byInputSample = pBuffer[CurrentChannel.InputBufferReadOffset++];

				// Shifting the nibble left by 28 puts it at the top of the Int32, so the
				// arithmetic >> Shift sign-extends it. For example, nibble 8 with header low
				// nibble 4 (Shift 12) gives int.MinValue >> 12 = -524288, which the >> 8 turns
				// into -2048 before the prediction term is added.
				CurrentSample1 = (OldSample1 * CurrentChannel.CurrentSampleShort +
					OldSample2 * CurrentChannel.PreviousSampleShort +
					(((byInputSample >> 4) & 0x0f) << 28 >> Shift)) >> 8;
				// Clamp to the 16-bit range before the cast, so that an overflowing prediction
				// saturates instead of wrapping.
				if (CurrentSample1 < -32768)
				{
					CurrentSample1 = -32768;
				}
				if (CurrentSample1 > 32767)
				{
					CurrentSample1 = 32767;
				}
				CurrentChannel.ChannelBuffer[CurrentChannel.OutputBufferWriteOffset++] = (Int16)(CurrentSample1);

				// The second sample is predicted from the first sample just produced, not from the
				// stored seeds.
				CurrentSample2 = (OldSample1 * CurrentSample1 +
					OldSample2 * CurrentChannel.CurrentSampleShort +
					((byInputSample & 0x0f) << 28 >> Shift)) >> 8;
				if (CurrentSample2 < -32768)
				{
					CurrentSample2 = -32768;
				}
				if (CurrentSample2 > 32767)
				{
					CurrentSample2 = 32767;
				}
				CurrentChannel.ChannelBuffer[CurrentChannel.OutputBufferWriteOffset++] = (Int16)(CurrentSample2);

				// Keep the seeds in decode order, so the next byte predicts from these two
				// samples.
				CurrentChannel.PreviousSampleShort = CurrentSample1;
				CurrentChannel.CurrentSampleShort = CurrentSample2;
			}
		}
		/// <summary>
		/// Decodes a single channel's byte run from offset 0 until InputBufferReadOffset reaches
		/// dwBytesToRead. It returns the number of samples written, which is 28 for each block,
		/// whether ADPCM or raw.
		/// </summary>
		uint Decode_EAXA_Block (byte[] pBuffer, ref ADPCMChannel CurrentChannel, Int32 dwBytesToRead)
		{

			uint Samples = 0;
			byte CurrentByte;
			int count;

			// read the first 2 16bits Little Endian samples
			// Theses samples are the former ones used to seed the current decoding cycle

			CurrentChannel.InputBufferReadOffset = 0;
			// Seed samples stored in the first four bytes are little-endian when SampleRate is
			// 44100 or Format is 0, 5 or 7, and big-endian otherwise.
			if (bTakeRefFromHeader)
			{
				if (SampleRate == 44100 || Format == 0 || Format == 5 || Format == 7)
				{
					CurrentChannel.CurrentSampleShort = get16bit(pBuffer, ref CurrentChannel.InputBufferReadOffset);
					CurrentChannel.PreviousSampleShort = get16bit(pBuffer, ref CurrentChannel.InputBufferReadOffset);
				}
				else
				{
					CurrentChannel.CurrentSampleShort = get16bitBE(pBuffer, ref CurrentChannel.InputBufferReadOffset);
					CurrentChannel.PreviousSampleShort = get16bitBE(pBuffer, ref CurrentChannel.InputBufferReadOffset);
				}
			}

			// Inside this do-while, continue jumps to the length test, so each branch that
			// continues has to move the offset forward itself.
			do
			{
				CurrentByte = pBuffer[CurrentChannel.InputBufferReadOffset];

				// A 0xEE marker starts an uncompressed block: 1 marker byte, then two big-endian
				// seeds, then 28 big-endian samples, 61 bytes in all.
				if (CurrentByte == 0xEE)
				{
					CurrentChannel.InputBufferReadOffset++;

					CurrentChannel.CurrentSampleShort = get16bitBE(pBuffer, ref CurrentChannel.InputBufferReadOffset);
					CurrentChannel.PreviousSampleShort = get16bitBE(pBuffer, ref CurrentChannel.InputBufferReadOffset);

					for (count = 0; count < 28; count++)
					{
						CurrentChannel.ChannelBuffer[CurrentChannel.OutputBufferWriteOffset++] = get16bitBE(pBuffer, ref CurrentChannel.InputBufferReadOffset);
					}
					Samples += 28;
				}
				else
				{
					// A zero byte with fewer than 4 bytes left is skipped as padding.
					if (pBuffer[CurrentChannel.InputBufferReadOffset] == 0)
					{
						if (dwBytesToRead - CurrentChannel.InputBufferReadOffset < 4)
						{
							CurrentChannel.InputBufferReadOffset++;
							continue;
						}
						// that's a hack for Burnout Revenge and other games...
						if (pBuffer[CurrentChannel.InputBufferReadOffset + 1] == 0 && pBuffer[CurrentChannel.InputBufferReadOffset + 2] == 0 && pBuffer[CurrentChannel.InputBufferReadOffset + 3] == 0 && CurrentChannel.InputBufferReadOffset == 0)
						{
							if (bTakeRefFromHeader)
							{
								continue;
							}
							// Once the flag is set it stays set, so every later buffer has its
							// first four bytes read as seeds instead of being decoded.
							bTakeRefFromHeader = true;

							CurrentChannel.PreviousSampleShort = 0;
							CurrentChannel.CurrentSampleShort = 0;

							CurrentChannel.InputBufferReadOffset += 4;
							continue;
						}

					}
					// Any other byte, including a lone zero, is the header of an ADPCM block. A
					// zero header selects coefficients 0 and 0.
					Decode_EAXA_ADPCM(pBuffer, CurrentChannel); // Decode the new sample
					Samples += 28;
				}
			} while (CurrentChannel.InputBufferReadOffset < dwBytesToRead);
			return Samples;
		}
		/// <summary>
		/// Reverses the byte order: 0x11223344 becomes 0x44332211.
		/// </summary>
		private uint SwapUnsignedInt(uint x)
		{
			return (x << 24) | ((x & 0x00ff0000) >> 8) | ((x & 0x0000ff00) << 8) | (x >> 24);
		}
		/// <summary>
		/// Walks the header as tag bytes. For the tags with a payload handler, the next byte is a
		/// length n followed by n big-endian bytes read through ReadBytes. length counts the bytes
		/// consumed, and the loop runs while it stays at or above zero. The buffer starts at the
		/// "PT" or "GSTR" bytes, so those bytes are also walked as tags; they match no case.
		/// </summary>
		private void ParseTPHeader (byte[] pBuffer, ADPCMFile ADPCMFile, int length)
		{

			byte CurrentByte;
			Int32 i = 0;

			do
			{

				CurrentByte = pBuffer[i++];
				length--;

				switch (CurrentByte)
				{
						/********************* General infos *********************/
					case 0x82: // Channels 
						CurrentByte = pBuffer[i++];
						length -= CurrentByte + 1;
						ADPCMFile.NbOfChannels = ReadBytes(pBuffer, ref i, CurrentByte);
						break;
					case 0x83: // EA-XA compression level 
						CurrentByte = pBuffer[i++];
						length -= CurrentByte + 1;
						ADPCMFile.EAXACompression = (int)ReadBytes(pBuffer, ref i, CurrentByte);
						break;
					case 0x84:
						CurrentByte = pBuffer[i++];
						length -= CurrentByte + 1;
						ADPCMFile.SampleRate = (int)ReadBytes(pBuffer, ref i, CurrentByte);
						SampleRate = ADPCMFile.SampleRate;
						break;
					case 0x85:// Total Samples
						CurrentByte = pBuffer[i++];
						length -= CurrentByte + 1;
						// Stored at twice the header value.
						ADPCMFile.TotalSamples = ReadBytes(pBuffer, ref i, CurrentByte) * 2;

						break;
					case 0x86:// Loop start
						CurrentByte = pBuffer[i++];

						length -= CurrentByte + 1;
						ADPCMFile.LoopStart = ReadBytes(pBuffer, ref i, CurrentByte);
						break;
					case 0x87://Loop End
						CurrentByte = pBuffer[i++];

						length -= CurrentByte + 1;
						ADPCMFile.LoopLength = ReadBytes(pBuffer, ref i, CurrentByte);

						break;
					case 0x88://Interleave Length
						CurrentByte = pBuffer[i++];

						length -= CurrentByte + 1;
						ADPCMFile.Interleave = ReadBytes(pBuffer, ref i, CurrentByte);
						break;
					case 0x8c: // unknown code, Crackdown has this tag
						CurrentByte = pBuffer[i++];

						length -= CurrentByte + 1;
						ReadBytes(pBuffer, ref i, CurrentByte);
						break;
					case 0x92:// Bits/Samples
						CurrentByte = pBuffer[i++];

						length -= CurrentByte + 1;
						ADPCMFile.BitsPerSamples = ReadBytes(pBuffer, ref i, CurrentByte);
						break;
					case 0x80:
						CurrentByte = pBuffer[i++];
						length -= CurrentByte + 1;
						ADPCMFile.EAXASplit = (int)ReadBytes(pBuffer, ref i, CurrentByte);
						break;
					case 0xA0:
						CurrentByte = pBuffer[i++];
						length -= CurrentByte + 1;
						ADPCMFile.EAXASplitCompression = (int)ReadBytes(pBuffer, ref i, CurrentByte);
						break;
					// These tags, and any byte with no case, consume only the tag byte, so the
					// byte that follows is read as the next tag.
					case 0x81:
						break;
					case 0x89:
						break;
					case 0x8A:
						break;
					case 0x8B:
						break;
					case 0x8D:
						break;
					case 0x8E:
						break;
					case 0x8F:
						break;
					case 0x90:
						break;
					case 0x91:
						break;
					/********************* Control codes *********************/
					case 0xFC:
					case 0xFD:
					case 0xFE:
					case 0xFF:
						// Counts one extra byte against length without moving the read position.
						length--;
						break;
				}
			} while (length >= 0);
		}
		/// <summary>
		/// The byte after "PT" in the header, or -1 for a "GSTR" header or before InitEAXA. Values
		/// 0, 5 and 7 select little-endian size fields, and 9 forces a 44100 rate.
		/// </summary>
		private int Format = -1;
		/// <summary>
		/// Decodes chunks from ChannelLeft.InputFileReadOffset until the left channel holds
		/// BufferLength/2/NbOfChannels samples. It returns the bytes produced as
		/// samples*2*channels. For example, with BufferLength 8192 in stereo the limit is 2048
		/// samples per channel and a full call returns 8192. Before returning it saves the next
		/// read position.
		/// </summary>
		public int fillBufferEAXA (ADPCMFile ADPCMFile)
		{
			Int32 SCDlsize = 0;
			uint LeftSCHlsize = 0, RightSCHlsize = 0;
			byte[] pBuffer;
			byte[] lebuff = new byte[4];
			uint off = 2;
			char[] Tag;
			uint ChunkStart;

			// With an MPF loaded, a song index past the last song means playback has finished.
			if (GotMPF && m_SongID >= Songs.Length) // zero padded !
				return 0;
			ADPCMFile.ChannelLeft.OutputBufferWriteOffset = 0;
			ADPCMFile.ChannelRight.OutputBufferWriteOffset = 0;
			// Seek to input stream offset (clear one...)
			ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = ADPCMFile.ChannelLeft.InputFileReadOffset;
			do
			{
				// Remembered so that a chunk that does not fit can be re-read whole on the next
				// call.
				ChunkStart = (uint)ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position;
				Tag = ADPCMFile.ChannelLeft.FileBinaryReader.ReadChars(4);
				if (Tag.Length < 4)
					return 0;
				// A tag that is neither SCDl nor SCEl is passed over 4 bytes at a time, because
				// only the tag itself was read.
				if (Tag[0] == 'S' && Tag[1] == 'C' && Tag[2] == 'D' && Tag[3] == 'l')
				{

					ADPCMFile.ChannelLeft.InputBufferReadOffset = 0;
					ADPCMFile.ChannelRight.InputBufferReadOffset = 0;

					// The chunk size includes its own 8-byte tag and size. Mono data follows two
					// further 4-byte fields (16 bytes of overhead), and stereo data follows three
					// (20 bytes).
					SCDlsize = ADPCMFile.ChannelLeft.FileBinaryReader.ReadInt32();

					if (Format == 0 || Format == 5 || Format == 7)
					{
						LeftSCHlsize = ADPCMFile.ChannelLeft.FileBinaryReader.ReadUInt32();
					}
					else
					{
						// Only bytes 2 and 3 of the 4-byte field are decoded, as a big-endian
						// 16-bit value.
						ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(lebuff, 0, 4);
						off = 2;
						LeftSCHlsize = (uint)get16bitBE(lebuff, ref off);
					}
					// If the chunk's samples would overflow this call's buffer, rewind to the
					// chunk start and return what has been decoded so far.
					if (LeftSCHlsize * 2 + ADPCMFile.ChannelLeft.OutputBufferWriteOffset > ADPCMFile.BufferLength / 2 / ADPCMFile.NbOfChannels)
					{
						ADPCMFile.ChannelLeft.InputFileReadOffset = ChunkStart;
						return (int)ADPCMFile.ChannelLeft.OutputBufferWriteOffset * 2 * (int)ADPCMFile.NbOfChannels;
					}

					if (ADPCMFile.NbOfChannels == 1)
					{
						if (Format == 0 || Format == 5 || Format == 7)
						{
							RightSCHlsize = ADPCMFile.ChannelLeft.FileBinaryReader.ReadUInt32();
						}
						else
						{
							off = 2;
							ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(lebuff, 0, 4);
							RightSCHlsize = (uint)get16bitBE(lebuff, ref off);
						}
					}
					else
					{
						// Stereo reads two further fields. The second of them is the byte length
						// of the left channel's data, and the right channel gets whatever remains.
						off = 2;
						ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(lebuff, 0, 4);
						RightSCHlsize = (uint)get16bitBE(lebuff, ref off);
						off = 2;
						ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(lebuff, 0, 4);
						LeftSCHlsize = (uint)get16bitBE(lebuff, ref off);


						// A left length that is zero, larger than the chunk, or read while Format
						// is 0 is taken as little-endian. Formats 0, 5 and 7 step back 8 bytes and
						// re-read both fields as UInt32; other formats byte-swap the values
						// already read.
						if (LeftSCHlsize > SCDlsize || LeftSCHlsize == 0 || Format == 0) // In some games LE coded, unknown versions
						{
							if (Format == 0 || Format == 5 || Format == 7)
							{
								ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position - 8;
								RightSCHlsize = ADPCMFile.ChannelLeft.FileBinaryReader.ReadUInt32();
								LeftSCHlsize = ADPCMFile.ChannelLeft.FileBinaryReader.ReadUInt32();
							}
							else
							{
								RightSCHlsize = SwapUnsignedInt(RightSCHlsize);
								LeftSCHlsize = SwapUnsignedInt(LeftSCHlsize);
							}
						}
					}
					if (ADPCMFile.NbOfChannels == 1)
					{
						// The chunk must cover its own header and fit in the rest of the stream,
						// or InvalidDataException is thrown before any allocation.
						if (SCDlsize < 16 || SCDlsize - 16 > ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position)
							throw new InvalidDataException("Invalid SCDl chunk size.");
						pBuffer = new byte[SCDlsize - 16];
						ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(pBuffer, 0, (SCDlsize - 16));
						// NbSamplesPlayed adds each channel's count, so a stereo chunk adds both
						// channels' samples.
						ADPCMFile.NbSamplesPlayed += Decode_EAXA_Block(pBuffer, ref ADPCMFile.ChannelLeft, SCDlsize - 16);
					}
					else
					{
						if (SCDlsize < 20 || LeftSCHlsize > SCDlsize - 20 || SCDlsize - 20 > ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position)
							throw new InvalidDataException("Invalid SCDl chunk size.");
						// Example: SCDlsize 1000 and LeftSCHlsize 480 give 480 bytes for the left
						// channel and 1000-480-20 = 500 bytes for the right.
						pBuffer = new byte[LeftSCHlsize];
						ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(pBuffer, 0, (int)LeftSCHlsize);
						ADPCMFile.NbSamplesPlayed += Decode_EAXA_Block(pBuffer, ref ADPCMFile.ChannelLeft, (int)LeftSCHlsize);
						pBuffer = new byte[SCDlsize - LeftSCHlsize - 20];
						ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(pBuffer, 0, (SCDlsize - (int)LeftSCHlsize - 20));
						ADPCMFile.NbSamplesPlayed += Decode_EAXA_Block(pBuffer, ref ADPCMFile.ChannelRight, (SCDlsize - (int)LeftSCHlsize - 20));
					}

				}
				else if (Tag[0] == 'S' && Tag[1] == 'C' && Tag[2] == 'E' && Tag[3] == 'l')
				{
					// SCEl ends a section. Without continuous play the offset is left on the SCEl
					// chunk, so every later call resets the write offset, reads SCEl again and
					// returns 0.
					if (!ADPCMFile.PlayContinuous)
					{
						ADPCMFile.ChannelLeft.InputFileReadOffset = ChunkStart;
						return (int)ADPCMFile.ChannelLeft.OutputBufferWriteOffset * 2 * (int)ADPCMFile.NbOfChannels;
					}

					if (GotMPF)
					{

						// The cursor can only advance while it is below SongLength, which
						// GotTimeFromSong sets. ReadMPF calls it for the songs it reports; a song
						// that was never measured has SongLength 0 and returns 0 here.
						if (Songs[m_SongID].CurrentIndex < Songs[m_SongID].SongLength)
						{
							Songs[m_SongID].CurrentIndex++;
							// On the 0xFFFF end flag, the next song is picked and its own
							// CurrentIndex chooses the section.
							if (Songs[m_SongID].SongOffset[Songs[m_SongID].CurrentIndex] == 0xFFFF)
								m_SongID++;
							if (m_SongID >= Songs.Length)
								return (int)ADPCMFile.ChannelLeft.OutputBufferWriteOffset * 2 * (int)ADPCMFile.NbOfChannels;

							// Jump to the start of the next section in the MUS stream.
							ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = ASFOffset[Songs[m_SongID].SongOffset[Songs[m_SongID].CurrentIndex]];
							ADPCMFile.ChannelLeft.InputFileReadOffset = (uint)ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position;
						}
						else
						{
							return 0;
						}
					}
					// seek it, then...
					if (ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position != ADPCMFile.ContainerFileLength)
					{
						byte[] Tmp = new byte[8192];
						bool bStopSearch = false;

						int read = ADPCMFile.ChannelLeft.FileBinaryReader.Read(Tmp, 0, 8192);
						for (int i = 0; i < 8188; i++)
						{
							if (Tmp[i] == 'S' && Tmp[i + 1] == 'C' && Tmp[i + 2] == 'D' && Tmp[i + 3] == 'l')
							{
								bStopSearch = true;
								ADPCMFile.ChannelLeft.InputFileReadOffset = (uint)(ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position - read + i);
								ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = ADPCMFile.ChannelLeft.InputFileReadOffset;
								break;
							}
						}
						// If no SCDl is found in the window, return what has been decoded.
						if (bStopSearch == false)
						{
							return (int)ADPCMFile.ChannelLeft.OutputBufferWriteOffset * 2 * (int)ADPCMFile.NbOfChannels;
						}

					}
					else
					{
						// At the end of the container, the samples from this call are discarded.
						// The next tag read finds no data and returns 0.
						ADPCMFile.ChannelLeft.OutputBufferWriteOffset = 0;
					}
				}
			} while (ADPCMFile.ChannelLeft.OutputBufferWriteOffset < (ADPCMFile.BufferLength / 2 / ADPCMFile.NbOfChannels));
			// Save the position so the next call resumes after the last chunk consumed.
			ADPCMFile.ChannelLeft.InputFileReadOffset = (uint)ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position;

			return (int)ADPCMFile.ChannelLeft.OutputBufferWriteOffset * 2 * (int)ADPCMFile.NbOfChannels;
		}
		/// <summary>
		/// Reads the header chunk at StartOffset, skipping a 4-byte tag and reading a size that
		/// counts its own 8 bytes. Only "PT" or "GSTR" headers are parsed; for any other header the
		/// ADPCMFile keeps SampleRate 0 and a single channel. Format is reset first, so a "GSTR"
		/// header leaves it at -1.
		/// </summary>
		public void InitEAXA (ref ADPCMFile ADPCMFile)
		{
			int Length = 0;
			byte[] buffer;
			byte[] cred = new byte[4];
			Format = -1;

			ADPCMFile.SampleRate = 0;

			ADPCMFile.NbOfChannels = 1;
			ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = ADPCMFile.StartOffset + 4;
			Length = ADPCMFile.ChannelLeft.FileBinaryReader.ReadInt32();
			// The header must be at least 8 bytes and fit in the rest of the stream.
			if (Length < 8 || Length - 8 > ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Length - ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position)
				throw new InvalidDataException("Invalid header size.");
			buffer = new byte[Length - 8];
			ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(buffer, 0, Length - 8);
			if ((buffer[0] == 'P' && buffer[1] == 'T') || (buffer[0] == 'G' && buffer[1] == 'S' && buffer[2] == 'T' && buffer[3] == 'R'))
			{
				if (buffer[0] == 'P' && buffer[1] == 'T')
					Format = buffer[2];
				ParseTPHeader(buffer, ADPCMFile, Length - 8);

				// Clearing the seeds means that a section with no stored seeds starts predicting
				// from silence.
				ADPCMFile.ChannelLeft.CurrentSampleShort = 0;
				ADPCMFile.ChannelLeft.PreviousSampleShort = 0;
				ADPCMFile.ChannelRight.CurrentSampleShort = 0;
				ADPCMFile.ChannelRight.PreviousSampleShort = 0;


				// A header without tag 0x84 defaults to 24000.
				if (ADPCMFile.SampleRate == 0)
				{
					ADPCMFile.SampleRate = 24000;
				}
				if (Format == 9)
				{
					ADPCMFile.SampleRate = 44100;
				}
				ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(cred, 0, 4);
				// An SCCl chunk is followed by two Int32 size fields. After they are read, the
				// current position minus StartOffset becomes the data start.
				if (cred[0] == 'S' && cred[1] == 'C' && cred[2] == 'C' && cred[3] == 'l')
				{
					ADPCMFile.ChannelLeft.FileBinaryReader.ReadInt32(); // Read SNR header size
					ADPCMFile.ChannelLeft.FileBinaryReader.ReadInt32(); // Read SAC header size
					ADPCMFile.ChannelLeft.InputFileReadOffset = (uint)(ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position - ADPCMFile.StartOffset);
				}
				else
				{
					ADPCMFile.ChannelLeft.InputFileReadOffset = (uint)(ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position + 8 - ADPCMFile.StartOffset);
				}
				ADPCMFile.ADPCMType = ADPCMFile.ADPCM_TYPE.EAXA;
			}
		}
		/// <summary>
		/// Coefficient pairs read at index (header high nibble)*2 and *2+1 by Decode_EAXA_ADPCM.
		/// </summary>
		int[] EA_XA_TABLE = new int[28] {
		 0,  0,
		 240 , 0,
		 460 , -208,
		 392 , -220,
		 0, 0,
		 240, 0,
		 460, 0,
		 392, 0,
		 0, 0,
		 0, 0,
		 -208, -1,
		 -220, -1,
		 0, 0,
		 0, 16240,
		 };

		/// <summary>
		/// Reads the whole MPF into memory and uses its 4-byte magic, matched in either byte order,
		/// to choose the endianness. It then builds the map records, section offsets and song
		/// chains, sizes each section from the MUS stream, and reports entries through filefound.
		/// Exceptions raised while parsing are shown in a message box, and the MPF streams are
		/// closed at the end. A file whose magic does not match is closed without changing any
		/// state.
		/// </summary>
		public void ReadMPF(string sFullPath, string musPath, BinaryReader musFile, FileFound filefound, UpdateProgress updateprogress)
		{

			MemoryReader mem = new MemoryReader();
			Stream fs = new FileStream(sFullPath, FileMode.Open, FileAccess.Read);
			BinaryReader MPF = new BinaryReader(fs);
			uint Ltemp = 0;
			uint LsectionCount = 0;
			uint LsongIndex = 0;
			uint LASFIndexOffset = 0;
			uint LmapIndexOffset = 0;
			uint LimapIndexOffset = 0;
			uint Lc = 0;
			uint SongOffsetCount = 0;
			int WVersion = 0;
			bool IsBigEndian = false;
			byte[] mpfData = new byte[fs.Length];
			MPF.Read(mpfData, 0, (int)fs.Length);
			if (mem.ReadLong(ref mpfData, 0) == 0x50464478)
				IsBigEndian = false;
			else if (mem.ReadLong(ref mpfData, 0) == 0x78444650)
				IsBigEndian = true;
			else
			{
				MPF.Close();
				fs.Close();
				return;
			}

			// The byte at offset 4 selects the layout. Versions 3, 4 and 5 are handled, and other
			// versions get no ASF index.
			WVersion = mpfData[4];
			if (IsBigEndian)
				numNoIMapRecords = mem.ReadIntBE(ref mpfData, 18);
			else
				numNoIMapRecords = mem.ReadInt(ref mpfData, 18);

			numIMapRecords = 0;
			if (WVersion == 5)
			{
				LsongIndex = mem.ReadLong(ref mpfData, 20);
				LmapIndexOffset = mem.ReadLong(ref mpfData, 24);
				LimapIndexOffset = mem.ReadLong(ref mpfData, 28);
				LASFIndexOffset = mem.ReadLong(ref mpfData, 52);
			}
			else if (WVersion == 3 || WVersion == 4)
			{
				// Versions 3 and 4 have no stored offsets, so the song index starts at 36 or 32
				// and the map index follows numNoIMapRecords 2-byte entries.
				if (WVersion == 3) // check me
					LsongIndex = 36;
				else // check me
					LsongIndex = 32;
				// Example for version 4 with 9 records: 9*2+32 = 50. The last map entry is read at
				// 48 before the offset is padded to 52.
				LmapIndexOffset = numNoIMapRecords * 2 + LsongIndex;
				if (IsBigEndian)
					LASFIndexOffset = mem.ReadIntBE(ref mpfData, LmapIndexOffset - 2) * 4 + 16;
				else
					LASFIndexOffset = mem.ReadInt(ref mpfData, LmapIndexOffset - 2) * 4 + 16;
				if (LmapIndexOffset % 4 != 0)
					LmapIndexOffset += 2;
				// Steps at least one 4-byte word forward, stopping at the first zero word.
				do
				{
					LASFIndexOffset += 4;
				} while (mem.ReadLong(ref mpfData, LASFIndexOffset) != 0); // 4 bytes alignment
			}
			//parse map indexes...

			MapOffset = new uint[numNoIMapRecords + numIMapRecords];

			for (Ltemp = 0; Ltemp < numNoIMapRecords; Ltemp++)
			{
				if (IsBigEndian)
					MapOffset[Ltemp] = mem.ReadIntBE(ref mpfData, LsongIndex + Ltemp * 2);
				else
					MapOffset[Ltemp] = mem.ReadInt(ref mpfData, LsongIndex + Ltemp * 2);
			}

			for (Ltemp = numNoIMapRecords, Lc = 0; Ltemp < numNoIMapRecords + numIMapRecords; Ltemp++, Lc++)
			{
				if (IsBigEndian)
					MapOffset[Ltemp] = mem.ReadIntBE(ref mpfData, LimapIndexOffset + Lc * 2);
				else
					MapOffset[Ltemp] = mem.ReadInt(ref mpfData, LimapIndexOffset + Lc * 2);
			}

			/*                     PARSE MAP RECORDS                            */

			MapDef = new MapTable[numNoIMapRecords + numIMapRecords];
			try
			{
				try
				{
					for (int i = 0; i < numNoIMapRecords; i++) // could be _without_ imap
					{
						// Map offsets are in 4-byte units, so an offset of 0x30 points to byte
						// 0xC0.
						Lc = MapOffset[i] << 2;

						// The high nibbles of bytes 5 and 6 select the record layout. One layout
						// has the record count at byte 11 (12 when big-endian) with jump targets
						// from byte 14; the other takes the count from a high nibble and starts
						// the targets at byte 18.
						if ((mem.HINIBBLE(mpfData[Lc + 5]) == 0) && (!(mem.HINIBBLE(mpfData[Lc + 6]) != 0 && IsBigEndian != false)))
						{
							if (IsBigEndian)
								MapDef[i].MapNumberOfRecords = mpfData[Lc + 12];
							else
								MapDef[i].MapNumberOfRecords = mpfData[Lc + 11];
							// At least one element is allocated, so MapRecords[0] always exists.
							if (MapDef[i].MapNumberOfRecords == 0)
								MapDef[i].MapRecords = new uint[1];
							else
								MapDef[i].MapRecords = new uint[MapDef[i].MapNumberOfRecords + 1];

							for (Ltemp = 0; Ltemp < MapDef[i].MapNumberOfRecords; Ltemp++)
							{
								if (IsBigEndian)
									MapDef[i].MapRecords[Ltemp] = mem.ReadIntBE(ref mpfData, Lc + 14 + Ltemp * 4);
								else
									MapDef[i].MapRecords[Ltemp] = mem.ReadInt(ref mpfData, Lc + 14 + Ltemp * 4);
							}

						}
						else
						{
							if (IsBigEndian)
								MapDef[i].MapNumberOfRecords = mem.HINIBBLE(mpfData[Lc + 7]);
							else
								MapDef[i].MapNumberOfRecords = mem.HINIBBLE(mpfData[Lc + 5]);
							if (MapDef[i].MapNumberOfRecords == 0)
								MapDef[i].MapRecords = new uint[1];
							else
								MapDef[i].MapRecords = new uint[MapDef[i].MapNumberOfRecords + 1];

							for (Ltemp = 0; Ltemp < MapDef[i].MapNumberOfRecords; Ltemp++)
							{
								if (IsBigEndian)
									MapDef[i].MapRecords[Ltemp] = mem.ReadIntBE(ref mpfData, Lc + 18 + Ltemp * 4);
								else
									MapDef[i].MapRecords[Ltemp] = mem.ReadInt(ref mpfData, Lc + 18 + Ltemp * 4);
							}
						}

						if (IsBigEndian)
							MapDef[i].MapSoundIndex = mem.ReadIntBE(ref mpfData, Lc);
						else
							MapDef[i].MapSoundIndex = mem.ReadInt(ref mpfData, Lc);
						MapDef[i].MapCurrentRecord = 0;
						// Sound indices of 0xF000 and above are markers. The largest index below
						// that sets the section count, so index n maps to ASFOffset[n-1].
						if (MapDef[i].MapSoundIndex < 0xF000 && MapDef[i].MapSoundIndex > LsectionCount)
							LsectionCount = MapDef[i].MapSoundIndex;
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
				/*                      PARSE ASF INDEX                             */
				ASFOffset = new uint[LsectionCount];
				// Entries are 8 bytes apart. They are scaled by 128 for versions 4 and 5 and by 4
				// for version 3, and version 4 keeps its index in the last LsectionCount*8 bytes
				// of the file.
				if (WVersion == 5)
				{
					for (int i = 0; i < LsectionCount; i++)
					{
						if (IsBigEndian)
							ASFOffset[i] = mem.ReadLongBE(ref mpfData, (uint)(LASFIndexOffset + i * 8)) * 128;
						else
							ASFOffset[i] = mem.ReadLong(ref mpfData, (uint)(LASFIndexOffset + i * 8)) * 128;
					}
				}
				else if (WVersion == 3)
				{
					for (int i = 0; i < LsectionCount; i++)
					{
						if (IsBigEndian)
							ASFOffset[i] = mem.ReadLongBE(ref mpfData, (uint)(LASFIndexOffset + i * 8)) * 4;
						else
							ASFOffset[i] = mem.ReadLong(ref mpfData, (uint)(LASFIndexOffset + i * 8)) * 4;

					}
				}
				else if (WVersion == 4)
				{
					LASFIndexOffset = (uint)(fs.Length - LsectionCount * 8);
					for (int i = 0; i < LsectionCount; i++)
					{
						if (IsBigEndian)
							ASFOffset[i] = mem.ReadLongBE(ref mpfData, (uint)(LASFIndexOffset + i * 8)) * 128;
						else
							ASFOffset[i] = mem.ReadLong(ref mpfData, (uint)(LASFIndexOffset + i * 8)) * 128;
					}
				}
				uint myloop = 0;
				uint myAssetCount = 0;
				// Each record with sound index 0 starts a song, so this count sets the size of
				// Songs.
				for (int i = 0; i < MapDef.Length; i++)
				{
					if (MapDef[i].MapSoundIndex == 0)
						myAssetCount++;
				}
				Songs = new SongInfo[myAssetCount];

				//compute some infos (song number, length, reordering, parsing...)
				uint tmploop = 0;
				myloop = 0;

				for (int ii = 0; ii < myAssetCount; ii++)
				{
					try
					{
						SongOffsetCount = 0;
						Songs[ii].SongID = ii;
						Songs[ii].BeginIndex = myloop;
						// The first pass counts the records that are not 0xFFFD. It follows jump
						// targets through MapCurrentRecord and stops at 0xFFFF or on returning to
						// the song's first record.
						do
						{
							if (MapDef[myloop].MapSoundIndex != 0xFFFD)
							{
								SongOffsetCount++;
								if (MapDef[myloop].MapNumberOfRecords != 0)
								{
									if (MapDef[myloop].MapCurrentRecord < MapDef[myloop].MapNumberOfRecords)
									{
										myloop = MapDef[myloop].MapRecords[MapDef[myloop].MapCurrentRecord++];
									}
									else
										myloop++;
								}
							}
							else
								myloop++;
						} while (MapDef[myloop].MapSoundIndex != 0xFFFF && myloop != Songs[ii].BeginIndex);
						tmploop = myloop; // Required to jump to the next Map table (if any...)

						// Clear the jump cursors so the second pass takes the same route.
						for (int i = 0; i < MapDef.Length; i++)
							MapDef[i].MapCurrentRecord = 0;
						//count finished
						myloop = Songs[ii].BeginIndex;
						Songs[ii].SongOffset = new uint[SongOffsetCount];
						Songs[ii].CurrentIndex = 0;
						SongOffsetCount = 0;
						// The second pass stores sound index minus one for each visited record,
						// passing over runs of 0xFFFD, and stops at 0xFFFF or at the next song
						// start.
						do
						{
							tmploop = myloop;
							if (MapDef[myloop].MapSoundIndex != 0xFFFD)
							{
								if (MapDef[myloop].MapNumberOfRecords != 0)
								{
									if (MapDef[myloop].MapCurrentRecord < MapDef[myloop].MapNumberOfRecords)
									{
										myloop = MapDef[myloop].MapRecords[MapDef[myloop].MapCurrentRecord++];
									}
									else
										myloop++;
								}
								do
								{
									if (MapDef[myloop].MapSoundIndex == 0xFFFD)
										myloop++;
								} while (MapDef[myloop].MapSoundIndex == 0xFFFD); // This is to fix Tiesto - Club Life 3 weird (old) MPF
								Songs[ii].SongOffset[SongOffsetCount++] = (MapDef[myloop].MapSoundIndex - 1);
							}
							else
								myloop++;
						} while (MapDef[myloop].MapSoundIndex != 0xFFFF && MapDef[myloop].MapSoundIndex != 0x0000);
						// The last stored slot is overwritten with the 0xFFFF end flag that
						// fillBufferEAXA and GotTimeFromSong look for.
						Songs[ii].SongOffset[SongOffsetCount - 1] = 0xFFFF;

						// Choose where the next song's walk begins. After 0xFFFF with no jumps,
						// scan forward to the next record with sound index 0; otherwise take its
						// first jump target. If that target loops back to this song's start, scan
						// forward from it.
						if (MapDef[myloop].MapSoundIndex == 0xFFFF)
						{


							if (MapDef[myloop].MapNumberOfRecords == 0)
							{
								do
								{
									if (tmploop >= MapDef.Length - 1)
										break;
									tmploop++;
								} while (MapDef[tmploop].MapSoundIndex != 0);
							}
							else
								tmploop = MapDef[myloop].MapRecords[0];

							if (tmploop == Songs[ii].BeginIndex)
								do
								{
									tmploop++;
									if (MapDef[tmploop].MapSoundIndex == 0)
										break;
								} while (tmploop < MapDef.Length - 1);
						}
						else
							tmploop++;
						// A 0xFFFD record directly at the next start is passed over.
						if (tmploop < MapDef.Length && MapDef[tmploop].MapSoundIndex == 0xFFFD)
							tmploop++;
						// reinit (new banks)
						for (int i = 0; i < MapDef.Length; i++)
							MapDef[i].MapCurrentRecord = 0;
						myloop = tmploop;
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}

				/*  Fill up ASF durations...*/
				ADPCMFile TmpADPCMFile = new ADPCMFile();
				// Each section is sized by running InitEAXA at its offset in the MUS reader. A
				// section that fails keeps a length of 0.
				ASFSampleLength = new uint[ASFOffset.Length];
				TmpADPCMFile.ChannelLeft.FileBinaryReader = musFile;
				for (int i = 0; i < ASFOffset.Length; i++)
				{
					try
					{
						updateprogress(i, ASFOffset.Length);
						TmpADPCMFile.StartOffset = ASFOffset[i];
						this.InitEAXA(ref TmpADPCMFile);
						ASFSampleLength[i] = TmpADPCMFile.TotalSamples;
					}
					catch
					{
					}
				}
				GotMPF = true;
				// A MUS stream under 90,000,000 bytes is reported as one entry named after the
				// MPF, starting at the first song's first section, with the summed length of all
				// songs. Larger streams are reported per song.
				if (musFile.BaseStream.Length < 90000000)
				{

					uint MPFDuration = 0;
					for (int i = 0; i < Songs.Length; i++)
					{
						TmpADPCMFile.ADPCMType = ADPCMFile.ADPCM_TYPE.EAXA;
						TmpADPCMFile.CanLoop = false;
						TmpADPCMFile.PlayContinuous = true;
						if (Songs[i].SongOffset[0] != 0xFFFF)
						{
							TmpADPCMFile.StartOffset = ASFOffset[Songs[i].SongOffset[0]];
							TmpADPCMFile.SourcePath = musPath;
							TmpADPCMFile.FileName = "Interactive" + string.Format("{0:x3}", i);

							MPFDuration += this.GotTimeFromSong(i);
						}
					}
					TmpADPCMFile.TotalSamples = MPFDuration;
					TmpADPCMFile.StartOffset = ASFOffset[Songs[0].SongOffset[0]];
					TmpADPCMFile.FileName = Path.GetFileNameWithoutExtension(sFullPath);
					filefound(TmpADPCMFile);
				}
				else
				{
					for (int i = 0; i < Songs.Length; i++)
					{
						TmpADPCMFile.ADPCMType = ADPCMFile.ADPCM_TYPE.EAXA;
						TmpADPCMFile.CanLoop = false;
						TmpADPCMFile.PlayContinuous = true;
						TmpADPCMFile.StartOffset = ASFOffset[Songs[i].SongOffset[0]];
						TmpADPCMFile.TotalSamples = 0;
						TmpADPCMFile.SourcePath = musPath;
						this.InitEAXA(ref TmpADPCMFile);

						// Names are "Interactive" plus the song index as three hex digits; song 26
						// gives "Interactive01a".
						TmpADPCMFile.FileName = "Interactive" + string.Format("{0:x3}", i);
						TmpADPCMFile.TotalSamples = this.GotTimeFromSong(i);
						filefound(TmpADPCMFile);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
			MPF.Close();
			fs.Close();
		}
		/// <summary>
		/// Sums ASFSampleLength over a song's section indices up to the 0xFFFF flag and records
		/// that position as SongLength. Example: {3, 5, 0xFFFF} gives SongLength 2 and the total
		/// ASFSampleLength[3] + ASFSampleLength[5]. Entries of 0 add nothing, and the result is 0
		/// before an MPF is loaded.
		/// </summary>
		public uint GotTimeFromSong (int SongID)
		{

			uint MPFDuration = 0;
			if (!GotMPF)
				return 0;
			for (int i = 0; i < Songs[SongID].SongOffset.Length; i++)
			{
				if (Songs[SongID].SongOffset[i] == 0xFFFF) // End Flag: from source, minus one...
				{
					Songs[SongID].SongLength = (uint)i;
					break;
				}
				if (Songs[SongID].SongOffset[i] != 0)
				{
					MPFDuration += ASFSampleLength[Songs[SongID].SongOffset[i]];
				}
			}
			return MPFDuration;
		}

		/// <summary>
		/// Rewinds a single song's playback cursor without changing SongID. It does nothing before
		/// ReadMPF.
		/// </summary>
		public void ResetSongCounter (int SongID)
		{
			if (Songs != null)
				Songs[SongID].CurrentIndex = 0;
		}

	}
}
