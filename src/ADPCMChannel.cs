/*
 * Per-channel decoder state: file and output offsets, a 65536-entry sample buffer, XA predictor
 * history and IMA step state.
 */
using System;
using System.IO;

namespace TestPlayer
{
	class ADPCMChannel
	{
		const int MAX_BLOCK = 65536;
		public uint InputFileReadOffset;
		public uint InputDoneOffset;
		public uint InputDoneOffsetSaveForLoop;
		public uint InputBufferReadOffset;
		public int[] ChannelBuffer;
		public ulong OutputBufferWriteOffset;
		public short[] Coefficients;
		public uint StartOffset;
		public double PreviousSample = 0.0;
		public double CurrentSample = 0.0;
		public int PreviousSampleShort = 0;
		public int CurrentSampleShort = 0;
		public BinaryReader FileBinaryReader;
		public short Index;
		public short StepSize;
		public int Predictor;
		/// <summary>
		/// XA history: y0 holds the last decoded sample and y1 the one before, both scaled by 16.
		/// </summary>
		public int y0;
		public int y1;

		public ADPCMChannel()
		{
			Coefficients = new short[16];		
			ChannelBuffer = new int[MAX_BLOCK];		
		}
	}
}
