namespace TestPlayer
{
	/// <summary>
	/// One audio stream found in a file: where it lies, how it is coded, and the play state that
	/// the decoders keep in it between two fill calls.
	/// </summary>
	class ADPCMFile
	{
		public enum ADPCM_TYPE
		{
			ADX, ADX_ENC, CDXA, EAXA, FAG, GCUB, ILD, KECS, MCSS, MIB, MONO_VAG, MUSC, NGC_ADP,
			NGC_DSP, NGC_HALPST, NPSF, PS2WAVE, PS2_FSB, PS2_INTERLEAVE, PS2_WITHHEADER, PSPWAVE,
			RAW, RAWWAVE, RAWX, RSD6VAG, RSTM, RWS, SS2, STERO_VAG, STR2, SVAG,
			VAG_STEREO_INTERLEAVE, VPK, VS, XBOXWAVE, XBOX_FSB, XMU
		}

		public ADPCM_TYPE ADPCMType;
		public string SourcePath;
		public string FileName;

		public long StartOffset;
		public long ContainerFileLength;
		public long XAPlayed;

		public uint FileLength;
		public uint NbOfChannels;
		public uint TotalSamples;
		public uint NbSamplesPlayed;
		public uint Interleave;
		// The decoders fill a channel up to BufferLength bytes of output; this keeps the write
		// offset within ADPCMChannel.ChannelBuffer.
		public uint BufferLength = 0x10000;
		public uint LoopStart;
		public uint LoopEnd;
		public uint LoopLength;
		public uint LoopStartSample;
		public uint BitsPerSamples;

		public int SampleRate;
		// A looped stream plays its loop this many more times.
		public int NumOfLoops = 1;
		public int XABits;
		// Sound groups per CD-XA sector.
		public int DataCount = 18;
		public int EAXACompression;
		public int EAXASplit;
		public int EAXASplitCompression;

		public bool CanLoop;
		public bool LoopSet;
		public bool PlayContinuous;
		// False only for 16-bit PCM in PS-ADPCM blocks.
		public bool Compressed = true;
		// CD-XA sectors carry sub-headers.
		public bool HasHeader = true;

		public ADPCMChannel ChannelLeft = new ADPCMChannel();
		public ADPCMChannel ChannelRight = new ADPCMChannel();
	}
}
