/*
 * Decodes CD-XA ADPCM sectors into the left and right ChannelBuffer of an ADPCMFile. Init reads
 * the first sector's subheader to set sample rate, bits per sample and channel count and to choose
 * the channel to follow. FillXABuffer then reads sectors, keeps the audio sectors of that channel
 * and passes them to XA_Decode_Data. XA_Decode_Data splits each 128-byte sound group into
 * 28-sample blocks for ADPCM_DecodeBlock16, whose predictor history lives in each channel's y0 and
 * y1, so a channel's blocks must be decoded in stream order.
 */
using System;

namespace TestPlayer
{
	class Decoder_XA
	{
		/// <summary>
		/// Decoded values carry SH extra bits, so they are 16 times the output scale; SHC matches
		/// the 1024 fixed-point scale of IK0 and IK1; BLKSIZ is the sample count of one block.
		/// </summary>
		const byte SH = 4;
		const byte SHC = 10;
		const byte BLKSIZ = 28;

		const byte SUB_SUB_EOF = 0x80;   // End of File
		const byte SUB_SUB_RT = 0x40;   // Real Time Sector
		const byte SUB_SUB_FORM = 0x20;   // Form 2
		const byte SUB_SUB_TRIGGER = 0x10;
		const byte SUB_SUB_DATA = 0x08;   // Contains data
		const byte SUB_SUB_AUDIO = 0x04;   // Contains Audio
		const byte SUB_SUB_VIDEO = 0x02;   // Contains Video
		const byte SUB_SUB_EOR = 0x01;   // End of Recording

		const byte SUB_UNKNOWN = 0;
		const byte SUB_VIDEO = 1;
		const byte SUB_AUDIO = 2;
		
		public byte m_CurrentChannel = 0;
		SubHeader m_SubHeader;
		private double[] K0 = new double[] { 0.0, 0.9375, 1.796875, 1.53125 };
		private double[] K1 = new double[] { 0.0, 0.0, -0.8125, -0.859375 };
		
		struct SubHeader
		{
			public byte FileNumber;   //number of the file (see ISO9660 Reference)
			public byte Channel;      //number of the channel: please stick to 0
			public byte SubMode;      //as the file contains both audiotheque
			public byte Coding;       //and video you have to decide that it's an audiofile (0x64)
			public byte FileNumber2;  //this is only a copy of before
			public byte Channel2;     //it's done because of the weak
			public byte SubMode2;     //error code of the CDROM-drives
			public byte Coding2;      //normally we have to add eventually more error code bytes
		}

		int IK0(int fid)
		{
			return (int)(-K0[fid]*1024);
		}

		int IK1(int fid)
		{
			return (int)(-K1[fid]*1024);
		}

		int CLAMP( int value, int Minim, int Maxim)
		{
			if( value < Minim ) 
				value = Minim;
			if( value > Maxim )
				value = Maxim;
			return value;
		}

		/// <summary>
		/// Decodes seven words of SoundData, four codes per word, so 7 × 4 = 28 samples are
		/// appended at OutputBufferWriteOffset. FilterRange holds the filter index in its high
		/// nibble and the shift in its low nibble; y0 and y1 are read first and written back last,
		/// so the channel's next block continues the prediction.
		/// </summary>
		private void ADPCM_DecodeBlock16(ADPCMChannel _AdpcmChannel, byte FilterRange, ref short[] SoundData)
		{
			int i, filter, shift;
			int sdindex = 0;
			int type;
			
			filter = FilterRange >> 4 & 0x0F;
			shift = FilterRange   & 0x0F;
			
			int s0 = _AdpcmChannel.y0;
			int s1 = _AdpcmChannel.y1;

			for ( i=7; i>0; i--)
			{
				int ss = SoundData[sdindex++];
				int d, c, b, a;

				// The nibble is placed in the top four bits of a short so that casting to short
				// sign-extends it before the right shift.
				type = (short)(ss & 0xF000)>>shift; type<<=(SH); a = type;
				// The lowest nibble goes to d, which is decoded and written first. With shift 12
				// and zero history, nibble 0xF gives (short)0xF000 = -4096, >>12 = -1, <<4 = -16,
				// and the output is -16>>4 = -1.
				type = (short)((ss<<4) & 0xF000)>>shift; type<<=(SH); b = type;
				type = (short)((ss<<8) & 0xF000)>>shift; type<<=(SH); c = type;
				type = (short)((ss<<12) & 0xF000)>>shift; type<<=(SH); d = type;
				
				// IK0 and IK1 are the negated weights times 1024, so each line adds K0·s0 + K1·s1
				// and then shifts the history, which keeps the unclamped value. For filter 1, s0 =
				// 1600 and code 0: IK0 = -960, so d = 0 - ((-960*1600)>>10) = 1500.
				d = d - ((IK0(filter)*s0 + IK1(filter)*s1)>>(SHC));   s1 = s0; s0 = d;
				c = c - ((IK0(filter)*s0 + IK1(filter)*s1)>>(SHC));   s1 = s0; s0 = c;
				b = b - ((IK0(filter)*s0 + IK1(filter)*s1)>>(SHC));   s1 = s0; s0 = b;
				a = a - ((IK0(filter)*s0 + IK1(filter)*s1)>>(SHC));   s1 = s0; s0 = a;

				// The bounds are -32768 × 16 and 32767 × 16, so shifting right by SH yields a
				// value that fits a short.
				d = CLAMP( d, -524288, 524272);
				_AdpcmChannel.ChannelBuffer[_AdpcmChannel.OutputBufferWriteOffset++] = (short)(d>>SH);
				c = CLAMP( c, -524288, 524272);
				_AdpcmChannel.ChannelBuffer[_AdpcmChannel.OutputBufferWriteOffset++] = (short)(c>>SH);
				b = CLAMP( b, -524288, 524272);
				_AdpcmChannel.ChannelBuffer[_AdpcmChannel.OutputBufferWriteOffset++] = (short)(b>>SH);
				a = CLAMP( a, -524288, 524272);
				_AdpcmChannel.ChannelBuffer[_AdpcmChannel.OutputBufferWriteOffset++] = (short)(a>>SH);
			}

			_AdpcmChannel.y0=s0;
			_AdpcmChannel.y1=s1;
		}

		/// <summary>
		/// Treats buffer as consecutive 128-byte sound groups of 16 parameter bytes followed by 112
		/// code bytes. It stops after DataCount groups, or before a group that would run past
		/// buffer, so 2304 or 2352 bytes give at most 18 groups. Block pair j uses pS[ofs[j]] for
		/// its low-nibble block and pS[ofs[j]+1] for its high-nibble block, and NbSamplesPlayed
		/// grows by 28 per block.
		/// </summary>
		private void XA_Decode_Data( ADPCMFile _AdpcmFile, ref byte[] buffer)
		{
			byte[] pS = new byte[16];
			short[] BuffData = new short[128*2*9];
			int[] ofs= new int[] { 0, 2, 8, 10 } ;
			
			ushort j;
			ushort i=0;
			ushort l=0;
			ushort l1;
			// nbBlockPairs is the number of block pairs per group: 4 for 4-bit data and 2 otherwise.
			ushort nbBlockPairs=2;
			
			if(_AdpcmFile.XABits == 4)
			{
				nbBlockPairs=4;	
			}

			if(_AdpcmFile.NbOfChannels==2)
			{
				if(_AdpcmFile.XABits == 8 && _AdpcmFile.SampleRate == 37800)
				{
					// 8-bit data at 37800 Hz in stereo gives two pairs per group, so each channel
					// gets 56 samples per group.
					for( l = (ushort)0; l < _AdpcmFile.DataCount && (l+1)*128 <= buffer.Length; l++)
					{
						Array.Copy( buffer,l*128,pS,0,16);
						
						for( j = (ushort)0; j<nbBlockPairs; j++)
						{
							i=0; l1=0;
							for( i=0; i<7; i++)
							{
								// The low nibble of byte 16+i*8+j goes to bits 0-3 and that of the
								// byte four further on to bits 8-11; the codes in bits 4-7 and
								// 12-15 stay zero.
								BuffData[l1] = (short)((buffer[l*128+16+i*8+j]&0x000F) | ((buffer[l*128+16+i*8+j+4]&0x000F)<<8));
								l1++;
							}
							ADPCM_DecodeBlock16( _AdpcmFile.ChannelLeft, pS[ofs[j]], ref BuffData);
							_AdpcmFile.NbSamplesPlayed += BLKSIZ;
							i=0; l1=0;
							for( i=0; i<7; i++)
							{
								BuffData[l1] = (short)((buffer[l*128+16+i*8+j]>>4) | ((buffer[l*128+16+i*8+j+4]>>4)<<8));
								l1++;
							}
							ADPCM_DecodeBlock16( _AdpcmFile.ChannelRight, pS[ofs[j]+1], ref BuffData);
							_AdpcmFile.NbSamplesPlayed += BLKSIZ;
						}
					}
					return;
				}

				for( l = (ushort)0; l < _AdpcmFile.DataCount && (l+1)*128 <= buffer.Length; l++)
				{
					Array.Copy( buffer,l*128,pS,0,16);
						
					for( j = (ushort)0; j<nbBlockPairs; j++)
					{
						i=0; l1=0;
						for( i=0; i<7; i++)
						{
							// Packs the low nibbles of bytes 16+i*16+j, +4, +8 and +12 into bits
							// 0-3, 4-7, 8-11 and 12-15. With 4-bit data this gives 4 × 28 = 112
							// samples per channel per group, or 2016 for 18 groups.
							BuffData[l1] = (short)((buffer[l*128+16+i*16+j]&0x000F)
								| ((buffer[l*128+16+i*16+j+4]&0x000F)<<4)
								| ((buffer[l*128+16+i*16+j+8]&0x000F)<<8)
								| ((buffer[l*128+16+i*16+j+12]&0x000F)<<12));
							l1++;
						}
						ADPCM_DecodeBlock16( _AdpcmFile.ChannelLeft, pS[ofs[j]], ref BuffData);
						_AdpcmFile.NbSamplesPlayed += BLKSIZ;
						i=0; l1=0;
						for( i=0; i<7; i++)
						{
							BuffData[l1] = (short)((buffer[l*128+16+i*16+j]>>4)
								| ((buffer[l*128+16+i*16+j+4]>>4)<<4)
								| ((buffer[l*128+16+i*16+j+8]>>4)<<8)
								| ((buffer[l*128+16+i*16+j+12]>>4)<<12));
							l1++;
						}
						ADPCM_DecodeBlock16( _AdpcmFile.ChannelRight, pS[ofs[j]+1], ref BuffData);
						_AdpcmFile.NbSamplesPlayed += BLKSIZ;
					}
				}
				return;
			}
			else
			{
				if(_AdpcmFile.XABits == 8 && _AdpcmFile.SampleRate == 37800)
				{
					for( l = (ushort)0; l < _AdpcmFile.DataCount && (l+1)*128 <= buffer.Length; l++)
					{
						Array.Copy( buffer,l*128,pS,0,16);
						
						for( j = (ushort)0; j<nbBlockPairs; j++)
						{
							i=0; l1=0;
							for( i=0; i<7; i++)
							{
								BuffData[l1] = (short)((buffer[l*128+16+i*8+j]&0x000F) | ((buffer[l*128+16+i*8+j+4]&0x000F)<<8));
								l1++;
							}
							ADPCM_DecodeBlock16( _AdpcmFile.ChannelLeft, pS[ofs[j]], ref BuffData);
							_AdpcmFile.NbSamplesPlayed += BLKSIZ;
						}
					}
					return;
				}
				// Mono decodes both nibble blocks of each pair into ChannelLeft one after the
				// other: 224 samples per group with 4-bit data, or 4032 for 18 groups.
				for( l = (ushort)0; l < _AdpcmFile.DataCount && (l+1)*128 <= buffer.Length; l++)
				{
					Array.Copy( buffer,l*128,pS,0,16);
						
					for( j = (ushort)0; j<nbBlockPairs; j++)
					{
						i=0; l1=0;
						for( i=0; i<7; i++)
						{
							BuffData[l1] = (short)((buffer[l*128+16+i*16+j]&0x000F)
								| ((buffer[l*128+16+i*16+j+4]&0x000F)<<4)
								| ((buffer[l*128+16+i*16+j+8]&0x000F)<<8)
								| ((buffer[l*128+16+i*16+j+12]&0x000F)<<12));
							l1++;
						}
						ADPCM_DecodeBlock16( _AdpcmFile.ChannelLeft, pS[ofs[j]], ref BuffData);
						_AdpcmFile.NbSamplesPlayed += BLKSIZ;
						i=0; l1=0;
						for( i=0; i<7; i++)
						{
							BuffData[l1] = (short)((buffer[l*128+16+i*16+j]>>4)
								| ((buffer[l*128+16+i*16+j+4]>>4)<<4)
								| ((buffer[l*128+16+i*16+j+8]>>4)<<8)
								| ((buffer[l*128+16+i*16+j+12]>>4)<<12));
							l1++;
						}
						ADPCM_DecodeBlock16( _AdpcmFile.ChannelLeft, pS[ofs[j]+1], ref BuffData);
						_AdpcmFile.NbSamplesPlayed += BLKSIZ;
					}
				}
			}
		}
		public byte AUDIO_CODING_GET_STEREO( byte value)
		{
			return (byte) ((value) & 3);
		}
		//
		// Calculer le point d'echantillonage 
		//
		public  byte AUDIO_CODING_GET_FREQ( byte value)
		{
			return (byte)(((value) >> 2) & 3);
		}
		//
		// Calculer le nombre de bits par echantillons
		//
		public  byte AUDIO_CODING_GET_BPS( byte value)
		{
			return (byte)(((value) >> 4) & 3);
		}
		//
		// Calculer le Type d'emphase
		//
		public  byte AUDIO_CODING_GET_EMPHASIS( byte value)
		{
			return (byte)(((value) >> 6) & 1);
		}

		/// <summary>
		/// Decodes only when the subheader is on ChannelNumber with SubMode 100, which is 0x64 = RT
		/// | FORM | AUDIO; returns 0 after decoding and -1 otherwise.
		/// </summary>
		int Parse_XA_Audio_Sector( ADPCMFile _ADPCMFile , ref byte[] buffer, byte ChannelNumber ) 
		{
			if ((m_SubHeader.Channel == ChannelNumber) && (m_SubHeader.SubMode == 100))
			{
				XA_Decode_Data( _ADPCMFile, ref buffer);
				return 0;
			}
			return -1;
		}
		bool IsFirstSector = true;
		#region Experimental
		/// <summary>
		/// Reads one 2352-byte sector at StartOffset and sets the format from its subheader's
		/// Coding byte; if the read returns nothing, the file's format fields are left untouched.
		/// </summary>
		public void Init( ADPCMFile _ADPCMFile)
		{
			byte[] buffer = new byte[2352];
			m_SubHeader = new SubHeader();
			
			_ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = _ADPCMFile.StartOffset;
			
			_ADPCMFile.XAPlayed = 0;
			if( _ADPCMFile.ChannelLeft.FileBinaryReader.Read(buffer, 0, 2352) > 0)
			{
				m_SubHeader.FileNumber = buffer[0];
				m_SubHeader.Channel = buffer[1];
				m_SubHeader.SubMode = buffer[2];
				m_SubHeader.Coding = buffer[3];
				
				m_CurrentChannel = m_SubHeader.Channel;
				_ADPCMFile.ADPCMType = ADPCMFile.ADPCM_TYPE.CDXA;
				
				byte freq = AUDIO_CODING_GET_FREQ( m_SubHeader.Coding );
				switch( freq )
				{
					case 0:
						_ADPCMFile.SampleRate = 37800;
						break;
					case 1:
						_ADPCMFile.SampleRate = 18900;
						break;
					default:
						_ADPCMFile.SampleRate = 0;
						break;
				}
				
				byte size = AUDIO_CODING_GET_BPS( m_SubHeader.Coding );
				switch( size )
				{
					case 0:
						_ADPCMFile.XABits = 4;
						break;
					case 1:
						_ADPCMFile.XABits = 8;
						break;
					default:
						_ADPCMFile.XABits = 0;
						break;
				}
				
				switch( AUDIO_CODING_GET_STEREO( m_SubHeader.Coding) )
				{
					case 0:
						_ADPCMFile.NbOfChannels = 1;
						break;
					case 1:
						_ADPCMFile.NbOfChannels = 2;
						break;
					default:
						_ADPCMFile.NbOfChannels = 0;
						break;
				}

				// Sets TotalSamples to 8064 per 2304 bytes, divided by the channel count; the
				// first division truncates, so a 23040-byte stereo file gives 10 × 8064 / 2 =
				// 40320.
				if (_ADPCMFile.NbOfChannels != 0)
					_ADPCMFile.TotalSamples = _ADPCMFile.FileLength / 2304 * 8064 / _ADPCMFile.NbOfChannels;
				
				_ADPCMFile.ChannelLeft.y0=0;
				_ADPCMFile.ChannelLeft.y1=0;
				
				_ADPCMFile.ChannelRight.y0=0;
				_ADPCMFile.ChannelRight.y1=0;

				_ADPCMFile.BufferLength = 0x10000; // Arbitrary default value
				
			}
		}
		
		/// <summary>
		/// Returns the bytes decoded as 16-bit samples, OutputBufferWriteOffset × 2 × NbOfChannels.
		/// Write offsets restart at 0 on each call, so every call overwrites ChannelBuffer, while
		/// InputFileReadOffset and XAPlayed carry the input position between calls.
		/// </summary>
		public int FillXABuffer( ADPCMFile _AdpcmFile)
		{
			byte[] buffer = new byte[2352];
			int bytesread=0;
			
			m_SubHeader = new SubHeader();
			
			_AdpcmFile.ChannelLeft.OutputBufferWriteOffset = 0;
			_AdpcmFile.ChannelRight.OutputBufferWriteOffset = 0;

			if (_AdpcmFile.HasHeader && _AdpcmFile.NbOfChannels == 0)
			{
				return 0;
			}
			
			// Runs until ChannelLeft holds BufferLength/(4*NbOfChannels) samples. With 0x10000 in
			// 4-bit stereo that limit is 8192, passed after five audio sectors of 2016 samples,
			// returning 10080 × 4 = 40320 bytes.
			do
			{
				if (_AdpcmFile.HasHeader)
				{
					// Reads the 8-byte subheader, keeping four bytes, then 2344 bytes over buffer
					// from index 0, so decoding sees the data without the subheader; the offset
					// advances a full 2352 bytes even for skipped sectors.
					_AdpcmFile.ChannelLeft.FileBinaryReader.BaseStream.Position = (long)_AdpcmFile.ChannelLeft.InputFileReadOffset;
					bytesread= _AdpcmFile.ChannelLeft.FileBinaryReader.Read(buffer, 0, 8);
					if (bytesread>0)
					{
						m_SubHeader.FileNumber = buffer[0];
						m_SubHeader.Channel = buffer[1];
						m_SubHeader.SubMode = buffer[2];
						m_SubHeader.Coding = buffer[3];
						
						bytesread= _AdpcmFile.ChannelLeft.FileBinaryReader.Read(buffer, 0, 2344);
						if (bytesread>0)
						{
							_AdpcmFile.ChannelLeft.InputFileReadOffset += 2352;

							// SubMode 0xE4 (EOF | RT | FORM | AUDIO) on the current channel, or
							// XAPlayed reaching FileLength, ends the fill without decoding this
							// sector.
							if (((m_SubHeader.SubMode  == (SUB_SUB_EOF | SUB_SUB_RT | SUB_SUB_FORM | SUB_SUB_AUDIO)) && (m_SubHeader.Channel==m_CurrentChannel)) || (_AdpcmFile.XAPlayed >= (long)(_AdpcmFile.FileLength)))
							{
								return ((int)_AdpcmFile.ChannelLeft.OutputBufferWriteOffset * (2*(int)_AdpcmFile.NbOfChannels));
							}
							if ((m_SubHeader.SubMode == (SUB_SUB_RT | SUB_SUB_FORM | SUB_SUB_AUDIO)) && (m_SubHeader.Channel == m_CurrentChannel)) 
							{
								_AdpcmFile.XAPlayed += 2304;
								XA_Decode_Data( _AdpcmFile, ref buffer);
							}
						}
					}
				}
				else
				{
					// Without a header the format is fixed, and the subheader is set so that
					// Parse_XA_Audio_Sector always accepts the 2304-byte sector.
					_AdpcmFile.NbOfChannels = 2;
					_AdpcmFile.SampleRate = 37800;
					_AdpcmFile.XABits = 4;
					_AdpcmFile.DataCount = 18;
					
					m_SubHeader.SubMode = SUB_SUB_RT | SUB_SUB_FORM | SUB_SUB_AUDIO;
					m_SubHeader.Channel = m_CurrentChannel;
					IsFirstSector = false;
					
					bytesread= _AdpcmFile.ChannelLeft.FileBinaryReader.Read(buffer, 0, 2304);
					if (bytesread>0)
					{				
						Parse_XA_Audio_Sector (_AdpcmFile, ref buffer, m_CurrentChannel);
						// Skips the next seven 2304-byte sectors, so one in every eight is decoded.
						_AdpcmFile.ChannelLeft.FileBinaryReader.BaseStream.Position = 7*2304 + _AdpcmFile.ChannelLeft.FileBinaryReader.BaseStream.Position;
					}
				}
				if (bytesread ==0)
				{
					return ((int)_AdpcmFile.ChannelLeft.OutputBufferWriteOffset * (2*(int)_AdpcmFile.NbOfChannels));
				}
			}			
			while ( _AdpcmFile.ChannelLeft.OutputBufferWriteOffset < _AdpcmFile.BufferLength/(4*_AdpcmFile.NbOfChannels) );
			return ((int)_AdpcmFile.ChannelLeft.OutputBufferWriteOffset * (2*(int)_AdpcmFile.NbOfChannels));
		}
		#endregion
	}
}
