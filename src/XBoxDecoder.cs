/*
 * Decodes IMA ADPCM in 36-byte blocks per channel into each channel's ChannelBuffer.
 * TXboxAdpcmDecoder_Decode reads blocks from InputFileReadOffset. TXboxAdpcmDecoder_Decode_Memory
 * seeds Predictor, Index and StepSize from each block header and expands the codes through
 * TXboxAdpcmDecoder_DecodeSample, which updates that state after every sample.
 */
using System;

namespace TestPlayer
{
	class XBoxDecoder
	{
		const int XBOX_ADPCM_SRCSIZE =36;
		const int XBOX_ADPCM_DSTSIZE =130;
		/// <summary>
		/// The 89 IMA step sizes, indexed 0 to 88 by Index.
		/// </summary>
		short[] StepTable =	{    7, 8, 9, 10, 11, 12, 13, 14,
								16, 17, 19, 21, 23, 25, 28, 31,
								34, 37, 41, 45, 50, 55, 60, 66,
								73, 80, 88, 97, 107, 118, 130, 143,
								157, 173, 190, 209, 230, 253, 279, 307,
								337, 371, 408, 449, 494, 544, 598, 658,
								724, 796, 876, 963, 1060, 1166, 1282, 1411,
								1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024,
								3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484,
								7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
								15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794,
								32767 };
		/// <summary>
		/// Index change per code; bit 3 is ignored, so codes with bit 2 set add 2 to 8 and the rest
		/// subtract 1.
		/// </summary>
		sbyte[]	IndexTable	=	{   -1, -1, -1, -1, 2, 4, 6, 8,
									-1, -1, -1, -1, 2, 4, 6, 8 };
		/// <summary>
		/// The difference is StepSize/8, plus StepSize, StepSize/2 and StepSize/4 for bits 2, 1 and
		/// 0, negated by bit 3, then added to Predictor and clamped to 16 bits. With StepSize 7,
		/// Index 0, Predictor 0 and code 5: 0 + 7 + 1 = 8, and Index becomes 4 with StepSize 11.
		/// </summary>
		int TXboxAdpcmDecoder_DecodeSample(int Code, ADPCMChannel CurrentChannel) 
		{
			int Diffq=0;
			int Min;
			
			Diffq = CurrentChannel.StepSize >> 3;
			if ((Code & 0x04)== 0x04)
				Diffq += CurrentChannel.StepSize;
			if ((Code & 0x02)== 0x02)
				Diffq += CurrentChannel.StepSize >> 1;
			if ((Code & 0x01)== 0x01)
				Diffq += CurrentChannel.StepSize >> 2;
			if ((Code & 0x08)== 0x08)
				Diffq = -Diffq;
			
			Min=CurrentChannel.Predictor + Diffq;
			
			if (Min>=32767)
				Min=32767;
			else if (Min<=-32768)
				Min=-32768;
			
			
			CurrentChannel.Index += IndexTable[Code];
			if( CurrentChannel.Index > 88 ) CurrentChannel.Index = 88;
			else if( CurrentChannel.Index < 0 ) CurrentChannel.Index = 0;
			CurrentChannel.StepSize = StepTable[CurrentChannel.Index];

			CurrentChannel.Predictor=Min;
			return Min;
		}

		/// <summary>
		/// Each channel's 4-byte header gives a little-endian Predictor, also written as the first
		/// sample, and an Index clamped to 0-88. Eight rounds then read a 32-bit word of eight
		/// codes for the left channel and, in stereo, the next word for the right, so each channel
		/// gets 65 samples. Always returns 120.
		/// </summary>
		uint TXboxAdpcmDecoder_Decode_Memory(byte[] buffer, ADPCMFile ADPCMFile)
		{
			int Code=0;
			int i=0;
			uint length=0;
			
			ADPCMFile.ChannelLeft.Predictor = (short)(buffer[i+0] + ((buffer[i+1])<<8)); 
			ADPCMFile.ChannelLeft.Index = (short)(buffer[i+2] + ((buffer[i+3])<<8)); 
			ADPCMFile.ChannelLeft.ChannelBuffer[ADPCMFile.ChannelLeft.OutputBufferWriteOffset++] = ((short)ADPCMFile.ChannelLeft.Predictor);
			
			if( ADPCMFile.ChannelLeft.Index > 88 )
				ADPCMFile.ChannelLeft.Index = 88;
			else if( ADPCMFile.ChannelLeft.Index < 0 )
				ADPCMFile.ChannelLeft.Index = 0;

			ADPCMFile.ChannelLeft.StepSize=StepTable[ADPCMFile.ChannelLeft.Index];
			i+=4;

			if(ADPCMFile.NbOfChannels==2)
			{
				ADPCMFile.ChannelRight.Predictor = (short)((buffer)[i+0] + (((buffer)[i+1])<<8));
				ADPCMFile.ChannelRight.Index = (short)((buffer)[i+2] + (((buffer)[i+3])<<8));
				ADPCMFile.ChannelRight.ChannelBuffer[ADPCMFile.ChannelRight.OutputBufferWriteOffset++] = ((short)ADPCMFile.ChannelRight.Predictor); 
				
				if( ADPCMFile.ChannelRight.Index > 88 ) 
					ADPCMFile.ChannelRight.Index = 88;
				else if( ADPCMFile.ChannelRight.Index < 0 ) 
					ADPCMFile.ChannelRight.Index = 0;
				
				ADPCMFile.ChannelRight.StepSize=StepTable[ADPCMFile.ChannelRight.Index];
				i+=4;
			}
			for( int l=0; l<8; l++)
			{
				Code= buffer[i] + (buffer[i+1]<<8) + (buffer[i+2]<<16) + (buffer[i+3]<<24);
				// Codes are taken lowest nibble first; the mask makes the sign of Code after
				// shifting irrelevant.
				for( int k=0; k<8; k++)
				{
					ADPCMFile.ChannelLeft.ChannelBuffer[ADPCMFile.ChannelLeft.OutputBufferWriteOffset] = ((short)TXboxAdpcmDecoder_DecodeSample(Code&0x0f,ADPCMFile.ChannelLeft));
					ADPCMFile.ChannelLeft.OutputBufferWriteOffset++;
					Code>>=4;
				}
				length += 120;
				if(ADPCMFile.NbOfChannels==2)
				{
					i+=4;
					Code= buffer[i] + (buffer[i+1]<<8) + (buffer[i+2]<<16) + (buffer[i+3]<<24);
					for( int k=0; k<8; k++)
					{
						ADPCMFile.ChannelRight.ChannelBuffer[ADPCMFile.ChannelRight.OutputBufferWriteOffset] = (TXboxAdpcmDecoder_DecodeSample(Code&0x0f, ADPCMFile.ChannelRight));
						ADPCMFile.ChannelRight.OutputBufferWriteOffset++;
						Code>>=4;
					}
				}
				i+=4;
				length = 120;
			}			
			return length;
		}


		/// <summary>
		/// Returns the bytes decoded as 16-bit samples, or 0 when there are no channels or the
		/// position is past StartOffset + FileLength; write offsets restart at 0 on each call.
		/// </summary>
		public int TXboxAdpcmDecoder_Decode(ADPCMFile ADPCMFile)
		{
			if (ADPCMFile.NbOfChannels == 0)
				return 0;

			byte[] buffer = new byte[(int)(800 * ADPCMFile.NbOfChannels)];
			uint length=0;

			ADPCMFile.ChannelLeft.OutputBufferWriteOffset=0;
			ADPCMFile.ChannelRight.OutputBufferWriteOffset=0;

			ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position = ADPCMFile.ChannelLeft.InputFileReadOffset;
			
			if( (ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position - ADPCMFile.StartOffset) > ADPCMFile.FileLength)
				return 0;
		
			// Stops once ChannelLeft holds BufferLength/(2*NbOfChannels) - 120*NbOfChannels
			// samples. At 65536 in stereo that limit is 16144, passed after 249 blocks, returning
			// 16185 × 4 = 64740 bytes.
			do
			{
				if( (ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position - ADPCMFile.StartOffset) == ADPCMFile.FileLength)
					return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2*ADPCMFile.NbOfChannels));

				ADPCMFile.ChannelLeft.FileBinaryReader.Read(buffer, 0, XBOX_ADPCM_SRCSIZE * (int)ADPCMFile.NbOfChannels);
				ADPCMFile.ChannelLeft.InputFileReadOffset += XBOX_ADPCM_SRCSIZE * ADPCMFile.NbOfChannels;

				length = TXboxAdpcmDecoder_Decode_Memory (buffer, ADPCMFile);

				// Adds 60 per block in mono and 120 in stereo.
				if (ADPCMFile.NbOfChannels == 1)
					ADPCMFile.NbSamplesPlayed += (length/2);
				else
					ADPCMFile.NbSamplesPlayed += length;
			} while (ADPCMFile.ChannelLeft.OutputBufferWriteOffset < ADPCMFile.BufferLength/(2*ADPCMFile.NbOfChannels) - 120*ADPCMFile.NbOfChannels);

			return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2*ADPCMFile.NbOfChannels));
		}
	}
}
