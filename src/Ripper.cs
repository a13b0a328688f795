/*
 * Finds ADPCM audio streams inside a file and reports each one by calling the FileFound callback
 * with a new ADPCMFile that gives its source path, start offset, byte length, channels, sample
 * rate and sample count. RipFile first peeks at 60 bytes: a RIFF/CDXA file goes to RipCDXA, which
 * walks fixed 2352-byte sectors and groups them into runs by a channel byte. Otherwise a known
 * extension selects a parser for a whole-file format. If none built a descriptor, the file is read
 * in 32 KB chunks, and every even buffer offset is tested against a series of header signatures;
 * when CheckForInterleave is set, a header-less search also walks 16-byte frames. The scan keeps
 * its place through the shared stream position, which each match moves and the bottom of the chunk
 * loop adjusts by 128 bytes. The three bool properties are the only instance state; RipFile clears
 * StopProcessNow on entry.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TestPlayer
{
    /// <summary>
    /// Holds nothing but the three option flags below; every buffer, reader, table and counter
    /// lives inside RipFile or RipCDXA, so no scan leaves state behind for the next call apart from
    /// those flags.
    /// </summary>
    class Ripper
    {
        /// <summary>
        /// Running totals for one run of CDXA sectors, kept in a table indexed by byte 1 of each
        /// sector buffer; a BeginSector of 0 marks an unused slot, which works because RipCDXA
        /// counts sectors from 1.
        /// </summary>
        private struct CDXA_File
        {
            /// <summary>
            /// Number, counted from 1, of the run's first sector; RipCDXA turns it into a byte
            /// offset as (BeginSector - 1) * 2352 + 60.
            /// </summary>
            public UInt32 BeginSector;
            /// <summary>
            /// Number of the latest sector added to the run, rewritten for each one.
            /// </summary>
            public UInt32 EndSector;
            public UInt32 Channel;
            /// <summary>
            /// Grows by 2304 per sector added, so a run of 10 sectors reports a FileLength of
            /// 23,040 bytes.
            /// </summary>
            public UInt32 FileSize;
            /// <summary>
            /// Grows by 8064 per sector and is divided by the channel count when the run is
            /// reported: 10 stereo sectors give 80,640 / 2 = 40,320.
            /// </summary>
            public UInt32 TotalSamples;
            /// <summary>
            /// Byte 3 of the run's first sector, kept so the rate, bit depth and channel count can
            /// be taken from it through Decoder_XA when the run is reported.
            /// </summary>
            public byte CodingInfo;
        }

        /// <summary>
        /// Called synchronously, once for each stream reported, with a new ADPCMFile; the scan
        /// carries on after it returns. Some descriptors hold RipFile's own reader, which RipFile
        /// closes before it returns.
        /// </summary>
        public delegate void FileFound(ADPCMFile ADPCMFile);

        /// <summary>
        /// Receives the current stream position and the total length, so value / max gives the
        /// fraction done; RipFile calls it once per 32 KB chunk before searching it, RipCDXA once
        /// per sector.
        /// </summary>
        public delegate void UpdateProgress(Int64 value, Int64 max);

        /// <summary>
        /// m_bolStop is polled inside the header search, m_CheckForInterleave gates the header-less
        /// frame search for each chunk, and m_XASearchEmptyBuffer gates the end-of-run pattern test
        /// in RipCDXA.
        /// </summary>
        private bool m_bolStop, m_CheckForInterleave, m_XASearchEmptyBuffer;

        /// <summary>
        /// Set to true from a callback to stop RipFile's chunk scan; RipFile resets it to false
        /// when it starts, so a value set before the call has no effect, and neither RipCDXA nor
        /// the extension parsers read it.
        /// </summary>
        public bool StopProcessNow
        {
            get { return m_bolStop; }
            set { m_bolStop = value; }
        }

        /// <summary>
        /// When true, each 32 KB chunk in which the header search left no descriptor is also
        /// searched for header-less interleaved streams by walking 16-byte frames; the field starts
        /// false.
        /// </summary>
        public bool CheckForInterleave
        {
            get { return m_CheckForInterleave; }
            set { m_CheckForInterleave = value; }
        }

        /// <summary>
        /// When true, RipCDXA also closes a run at a sector whose bytes 2184 to 2199 are all 0x0C
        /// and bytes 2200 to 2311 are all zero; when false that test is never made.
        /// </summary>
        public bool XASearchEmptyBuffer
        {
            get { return m_XASearchEmptyBuffer; }
            set { m_XASearchEmptyBuffer = value; }
        }

        /// <summary>
        /// Reports each stream it recognises through filefound. The FileStream and the 60-byte peek
        /// come before the try block, so a missing or locked file throws to the caller, as does
        /// anything thrown inside RipCDXA; exceptions inside the try are shown in a MessageBox,
        /// after which the file is closed and the method returns normally. updatep is used only by
        /// the chunk scan and by RipCDXA.
        /// </summary>
        public void RipFile(string sFullPath, FileFound filefound, UpdateProgress updatep)
        {
            // source buffer of 32KB
            byte[] ripbuffer = new byte[0x8000];
            int dwBytesRead = 0;
            // Chunk size for the scan; it has to match ripbuffer's length, since the SCHl
            // lookahead bounds its index by this value rather than by the bytes actually read.
            uint dwLoopSize = 0x8000;
            uint dwTempInt;

            ADPCMFile adpcmfile = null;

            Int64 i64TempLong = 0, i64Header = 0;
            bool bolData, bolAudio, bFirst = true, bolEOF = false;
            // Starts at 2 and is reused: as a pass flag by the MCSS check and as a 0, 1, 2
            // channel-state counter by the interleave search, which resets it per candidate.
            byte bChannelsNo = 2;
            uint dwTempDouble, dwTempDouble2, dwTestPointerDouble, dwMaxAdress, dwTestChannelNo;
            Int64 i64TestPointerLinkFlag, i64TestPointer, i64ChannelStart;

            // Cleared on entry so a stop request left from an earlier run does not end this one at
            // once.
            StopProcessNow = false;

            // Opened read-only; the BinaryReader below wraps it, and closing that reader also
            // closes this stream.
            Stream streamSourceFile = new FileStream(sFullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            Int64 i64SourceLength = streamSourceFile.Length;
            BinaryReader fileSourceBinary = new BinaryReader(streamSourceFile);
             
            // Reads up to 60 bytes; the RIFF test needs bytes 0 to 11, and a shorter file leaves
            // the rest of the new buffer at zero, so it simply fails the test.
            fileSourceBinary.Read(ripbuffer, 0, 60);
            // A RIFF file of form CDXA is a raw-sector image. It is handled by the sector parser
            // instead of the header scan, after this method closes its own reader.
            if ((ripbuffer[0] == 0x52) && //RIFF
                (ripbuffer[1] == 0x49) &&
                (ripbuffer[2] == 0x46) &&
                (ripbuffer[3] == 0x46) &&
                (ripbuffer[8] == 0x43) && //CDXA
                (ripbuffer[9] == 0x44) &&
                (ripbuffer[10] == 0x58) &&
                (ripbuffer[11] == 0x41)) 
            {
                fileSourceBinary.Close();
                // RipFile returns straight after this call, so neither the extension parsers nor
                // the chunk scan run for a CDXA file.
                RipCDXA(sFullPath, filefound, updatep);
                return;
            }

            // Rewinds after the peek so each extension parser reads its fields from offset 0.
            fileSourceBinary.BaseStream.Position = 0;

            try
            {
                // Upper-casing makes the match case-insensitive; a name with no extension gives an
                // empty string and, like any unknown extension, takes the default case.
                switch (Path.GetExtension(sFullPath).ToUpper())
                {
                    // This case always reports a descriptor: with a .MIH companion its fields come
                    // from that file, otherwise the interleave is guessed from repeating frames;
                    // 44100 Hz stereo stays unless the .MIH overrides it.
                    case ".MIB":
                        fileSourceBinary.BaseStream.Position = 0;

                        adpcmfile = new ADPCMFile();
                        adpcmfile.StartOffset = 0;
                        adpcmfile.SourcePath = sFullPath;
                        adpcmfile.SampleRate = 44100;
                        adpcmfile.NbOfChannels = 2;
                        adpcmfile.FileName = Path.GetFileName(sFullPath);

                        // The companion header is looked up by the file name, upper-cased, in the
                        // source file's folder.
                        string sMihPath = Path.Combine(Path.GetDirectoryName(sFullPath), Path.GetFileNameWithoutExtension(sFullPath).ToUpper() + ".MIH");
                        // The existence of that exact path decides between header values and the
                        // guessed layout below.
                        if (File.Exists(sMihPath))
                        {
                            Stream sMih = new FileStream(sMihPath, FileMode.Open, FileAccess.Read);
                            BinaryReader fMih = new BinaryReader(sMih);

                            adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.MIB;
                            // The first two 32-bit fields are skipped; channels, rate, interleave
                            // and loop start follow at offsets 8, 12, 16 and 20, all little-endian
                            // as BinaryReader reads them.
                            fMih.ReadInt32();
                            fMih.ReadInt32();
                            adpcmfile.NbOfChannels = fMih.ReadUInt32();
                            adpcmfile.SampleRate = fMih.ReadInt32();
                            adpcmfile.Interleave = fMih.ReadUInt32();
                            adpcmfile.LoopStart = fMih.ReadUInt32();
                            // A loop start of 0 is read as no loop, so CanLoop follows directly
                            // from that one field.
                            if (adpcmfile.LoopStart == 0) adpcmfile.CanLoop = false;
                            else adpcmfile.CanLoop = true;

                            adpcmfile.ChannelLeft.InputBufferReadOffset = 0;
                            // TotalSamples is the number of 16-byte frames of all channels times 28.
                            adpcmfile.TotalSamples = (uint)(i64SourceLength / 16 * 28);

                            // Closing this BinaryReader closes the .MIH stream too; only the .MIB
                            // path is kept in the descriptor.
                            fMih.Close();
                            fMih = null;

                            filefound(adpcmfile);
                        }
                        else
                        {
                            // Detecting stereo interleaved ADPCM without PS-ADPCM header
                            Int32 dwZeroValue = 0;
                            UInt32 dwXorDoubleResult;

                            // The first four bytes of frame 0 become the pattern sought: the
                            // search looks for a later 16-byte frame that starts with the same
                            // value and ends with a zero 32-bit word.
                            UInt32 dwFirstValue = fileSourceBinary.ReadUInt32();

                            adpcmfile.Interleave = 0;
                            // Skips the rest of frame 0, leaving the reader at offset 16, the
                            // start of frame 1.
                            fileSourceBinary.BaseStream.Position += 12;

                            // Each pass consumes one 16-byte frame and adds 16, so when frame k
                            // matches, Interleave is 16 * k, its distance from frame 0: a match at
                            // offset 0x4000 gives 0x4000. The loop also stops at end of file; a
                            // read past the end throws EndOfStreamException, which the outer catch
                            // shows.
                            do
                            {
                                dwXorDoubleResult = fileSourceBinary.ReadUInt32();

                                for (int ic = 0; ic < 3; ic++)
                                {
                                    // Only the last of the three words is kept, and it must be
                                    // zero for the frame to match.
                                    dwZeroValue = fileSourceBinary.ReadInt32();
                                }

                                adpcmfile.Interleave += 16;
                            }
                            while ((fileSourceBinary.BaseStream.Position < i64SourceLength) && ((dwXorDoubleResult != dwFirstValue) || (dwZeroValue != 0)));

                            // The guess is kept only when it is above 32, at most 131,072 and
                            // leaves at least 32 bytes after it; a file with no matching frame
                            // ends with Interleave near the file length and fails the first test.
                            if ((adpcmfile.Interleave <= (i64SourceLength - 32)) && (adpcmfile.Interleave > 32) && (adpcmfile.Interleave <= 131072))
                            {
                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.MIB;
                                adpcmfile.ChannelLeft.InputFileReadOffset = 0;
                            }
                            else
                            {
                                // On this path ADPCMType is not assigned, yet the descriptor is
                                // still reported below.
                                adpcmfile.ChannelLeft.InputFileReadOffset = 0;
                            }

                            adpcmfile.TotalSamples = (uint)(i64SourceLength / 16 * 28);
                            // The header-less layout carries no loop point, so looping is switched
                            // off.
                            adpcmfile.CanLoop = false;
                            filefound(adpcmfile);
                        }
                        break;
                    case ".SNG":// TimeSplitters1 SFX File
                        adpcmfile = new ADPCMFile();
                        EAXADecoder EAXDec = new EAXADecoder();

                        adpcmfile.SourcePath = sFullPath;
                        adpcmfile.StartOffset = 0;
                        // The descriptor keeps RipFile's reader; the ID read below moves it to
                        // offset 4 before InitEAXA sees it.
                        adpcmfile.ChannelLeft.FileBinaryReader = fileSourceBinary;
                        adpcmfile.FileLength = (UInt32)fileSourceBinary.BaseStream.Length;
                        adpcmfile.FileName = Path.GetFileName(sFullPath);

                        // The first 32-bit word, read little-endian, is compared with a fixed ID;
                        // since adpcmfile is already set, a file that does not match is neither
                        // reported nor passed to the chunk scan.
                        Int32 dwEaID = fileSourceBinary.ReadInt32();
                        // EA XA File
                        if (dwEaID == 0x6C484353)
                        {
                            // InitEAXA is handed the descriptor by reference with the shared
                            // reader just past the ID; only a matching ID leads to a report.
                            EAXDec.InitEAXA(ref adpcmfile);
                            filefound(adpcmfile);
                        }
                        EAXDec = null;
                        break;
                    case ".RWS":
                        adpcmfile = new ADPCMFile();
                        // A first word of 0x080D selects this format; the word after it plus 12
                        // becomes FileLength.
                        UInt32 dwCompress = fileSourceBinary.ReadUInt32();
                        // Compressed ADPCM
                        if (dwCompress == 0x080D)
                        {
                            adpcmfile.SourcePath = sFullPath;
                            adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.RWS;
                            adpcmfile.StartOffset = 0;
                            adpcmfile.ChannelLeft.FileBinaryReader = fileSourceBinary;
                            adpcmfile.FileLength = fileSourceBinary.ReadUInt32() + 12;
                            adpcmfile.FileName = Path.GetFileName(sFullPath);
                            adpcmfile.NbOfChannels = 2;
                            adpcmfile.SampleRate = 44100;
                            // The first 2048 bytes are left out of the count: a FileLength of
                            // 1,000,012 gives (997,964 / 16) * 28 = 62,372 * 28 = 1,746,416
                            // samples.
                            adpcmfile.TotalSamples = (adpcmfile.FileLength - 2048) / 16 * 28;
                            filefound(adpcmfile);
                        }
                        break;
                    case ".VS":
                        adpcmfile = new ADPCMFile();
                        // The first word at offset 0 must be 0xC8; the sample rate is the next
                        // word, at offset 4.
                        dwCompress = fileSourceBinary.ReadUInt32();

                        // Compressed ADPCM
                        if (dwCompress == 0xC8)
                        {
                            adpcmfile.SourcePath = sFullPath;
                            adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.VS;
                            adpcmfile.StartOffset = 0;
                            adpcmfile.ChannelLeft.FileBinaryReader = fileSourceBinary;
                            adpcmfile.FileLength = (uint)fileSourceBinary.BaseStream.Length;
                            adpcmfile.FileName = Path.GetFileName(sFullPath);
                            adpcmfile.NbOfChannels = 2;
                            adpcmfile.SampleRate = fileSourceBinary.ReadInt32();
                            // The whole file, header included, is counted as 16-byte frames of 28
                            // samples each.
                            adpcmfile.TotalSamples = adpcmfile.FileLength / 16 * 28;
                            filefound(adpcmfile);
                        }
                        break;
                    case ".FAG":
                        adpcmfile = new ADPCMFile();
                        // Only a first word of exactly 1 is accepted; the rate is fixed at 24000
                        // Hz and the first 2048 bytes are left out of the sample count, as for
                        // .RWS.
                        dwCompress = fileSourceBinary.ReadUInt32();

                        // Compressed ADPCM
                        if (dwCompress == 1)
                        {
                            adpcmfile.SourcePath = sFullPath;
                            adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.FAG;
                            adpcmfile.StartOffset = 0;
                            adpcmfile.ChannelLeft.FileBinaryReader = fileSourceBinary;
                            adpcmfile.FileLength = (uint)fileSourceBinary.BaseStream.Length;
                            adpcmfile.FileName = Path.GetFileName(sFullPath);
                            adpcmfile.NbOfChannels = 2;
                            adpcmfile.SampleRate = 24000;
                            adpcmfile.TotalSamples = (adpcmfile.FileLength - 2048) / 16 * 28;
                            filefound(adpcmfile);
                        }
                        break;
                    // Both extensions take this branch with no signature check, so any such file
                    // is reported as XBOXWAVE, stereo, at 44000 Hz.
                    case ".WAVM":
                    case ".XST":
                        adpcmfile = new ADPCMFile();

                        adpcmfile.SourcePath = sFullPath;
                        adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.XBOXWAVE;
                        adpcmfile.StartOffset = 0;
                        adpcmfile.ChannelLeft.FileBinaryReader = fileSourceBinary;
                        adpcmfile.FileName = Path.GetFileName(sFullPath);
                        adpcmfile.NbOfChannels = 2;
                        adpcmfile.SampleRate = 44000;
                        adpcmfile.FileLength = (uint)fileSourceBinary.BaseStream.Length;
                        // Samples are counted as 130 per 36 bytes per channel: 720,000 bytes make
                        // 720,000 / 72 = 10,000 blocks, or 1,300,000 samples.
                        adpcmfile.TotalSamples = adpcmfile.FileLength / (36 * adpcmfile.NbOfChannels) * 130;

                        filefound(adpcmfile);
                        break;
                    case ".XMU":
                        // Here the descriptor is created only after the ID matches, so a
                        // non-matching .XMU leaves adpcmfile null and goes on to the chunk scan.
                        dwCompress = fileSourceBinary.ReadUInt32();

                        // Quake3 Sound
                        if (dwCompress == 0x75616278)
                        {
                            adpcmfile = new ADPCMFile();

                            adpcmfile.SourcePath = sFullPath;
                            adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.XMU;
                            adpcmfile.StartOffset = 0;
                            adpcmfile.ChannelLeft.FileBinaryReader = fileSourceBinary;
                            adpcmfile.FileName = Path.GetFileName(sFullPath);

                            // Skips a 32-bit and a 16-bit field, leaving the reader at offset 10,
                            // where a 16-bit channel count is followed by a 32-bit rate at offset
                            // 12.
                            fileSourceBinary.ReadInt32();
                            fileSourceBinary.ReadInt16();

                            adpcmfile.NbOfChannels = (uint)fileSourceBinary.ReadInt16();
                            adpcmfile.SampleRate = fileSourceBinary.ReadInt32();
                            adpcmfile.FileLength = (uint)fileSourceBinary.BaseStream.Length;

                            // A mono file gets half of blocks times 130: 72,000 bytes give 2,000
                            // blocks of 36, so 260,000 / 2 = 130,000 samples; stereo divides by 72
                            // and does not halve.
                            if (adpcmfile.NbOfChannels == 1)
                            {
                                // Quake3 Sound played on NGC single channel
                                adpcmfile.TotalSamples = adpcmfile.FileLength / (36 * adpcmfile.NbOfChannels) * 130 / 2;
                            }
                            else
                            {
                                adpcmfile.TotalSamples = adpcmfile.FileLength / (36 * adpcmfile.NbOfChannels) * 130;
                            }

                            filefound(adpcmfile);
                        }

                        break;
                    case ".RWX":
                        // XBOX Free File contains a RAW DSP iirc
                        adpcmfile = new ADPCMFile();
                        // The first word must equal a fixed ID; the next word is skipped and the
                        // rate is read from offset 8.
                        dwCompress = fileSourceBinary.ReadUInt32();

                        if (dwCompress == 0x58574152)
                        {
                            fileSourceBinary.ReadUInt32();

                            adpcmfile.SourcePath = sFullPath;
                            adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.RAWX;
                            adpcmfile.StartOffset = 0;
                            adpcmfile.ChannelLeft.FileBinaryReader = fileSourceBinary;
                            adpcmfile.FileLength = (uint)fileSourceBinary.BaseStream.Length;
                            adpcmfile.FileName = Path.GetFileName(sFullPath);
                            adpcmfile.NbOfChannels = 2;
                            adpcmfile.SampleRate = fileSourceBinary.ReadInt32();
                            // The sample count is half the byte count, header included, as for
                            // .RAW.
                            adpcmfile.TotalSamples = adpcmfile.FileLength / 2;

                            filefound(adpcmfile);
                        }

                        break;
                    // No signature check: every .RAW is reported as 44100 Hz stereo with one
                    // sample per two bytes, so a 400,000-byte file gives 200,000.
                    case ".RAW":
                        adpcmfile = new ADPCMFile();

                        adpcmfile.SourcePath = sFullPath;
                        adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.RAW;
                        adpcmfile.StartOffset = 0;
                        adpcmfile.ChannelLeft.FileBinaryReader = fileSourceBinary;
                        adpcmfile.FileLength = (uint)fileSourceBinary.BaseStream.Length;
                        adpcmfile.FileName = Path.GetFileName(sFullPath);
                        adpcmfile.NbOfChannels = 2;
                        adpcmfile.SampleRate = 44100;
                        adpcmfile.TotalSamples = adpcmfile.FileLength / 2;

                        filefound(adpcmfile);
                        break;
                    // Unknown extensions build no descriptor and so fall through to the chunk
                    // scan.
                    default:
                        {
                            break;
                        }
                }

                // The chunk scan runs only when the switch left adpcmfile null: an unknown
                // extension or a .XMU without its ID. .SNG, .RWS, .VS, .FAG and .RWX create their
                // descriptor before testing the signature, so a non-matching file of those kinds
                // is not scanned at all.
                if (adpcmfile == null)
                {
                    do
                    {
                        // Reads up to 32 KB from the position the previous pass set; at end of
                        // file this returns 0 and ends the do loop.
                        dwBytesRead = fileSourceBinary.Read(ripbuffer, 0, (int)dwLoopSize);
                        // Progress is reported once per chunk, before it is searched, as bytes
                        // consumed so far out of the file length.
                        updatep((fileSourceBinary.BaseStream.Position), (i64SourceLength));

                        // Absolute offset just past the chunk in the buffer; subtracting
                        // dwBytesRead and adding a buffer index turns that index into a file
                        // offset, as each match below does.
                        i64TempLong = fileSourceBinary.BaseStream.Position;
                        // Reset per chunk, since the header loop breaks out after a report and the
                        // code after it picks the next position by whether adpcmfile is null.
                        // Offsets are tried from 0 in steps of 2 up to 128 bytes before
                        // dwBytesRead; the uint/int comparison is done in 64 bits, so a chunk of
                        // 128 bytes or less is not searched.
                        adpcmfile = null;

                        // loop for searching compressed signed streams
                        // if one is found then it will get saved into a new file
                        for (dwTempDouble = 0; dwTempDouble < dwBytesRead - 128; dwTempDouble += 2)
                        {
                            // StopProcessNow is polled once per candidate offset. Returning here
                            // closes the file first.
                            if (StopProcessNow == true)
                            {
                                fileSourceBinary.Close();
                                return;
                            }

                            // NPSF: six little-endian 32-bit fields follow the tag at offsets 4 to
                            // 24, read from the file rather than from the buffer.
                            if ((ripbuffer[dwTempDouble] == 'N') && (ripbuffer[dwTempDouble + 1] == 'P') && (ripbuffer[dwTempDouble + 2] == 'S') && (ripbuffer[dwTempDouble + 3] == 'F'))
                            {
                                adpcmfile = new ADPCMFile();

                                adpcmfile.SourcePath = sFullPath;
                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.NPSF;
                                // The end of the chunk just read, minus the bytes read, plus the
                                // match index is the file offset of the header.
                                adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                // Moving the reader to the header means the position no longer
                                // marks the chunk end; both outcomes below set it again before
                                // leaving the loop.
                                fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + 4;
                                // The stored value is halved, and the halved value serves as the
                                // per-channel block size in the length calculation below.
                                adpcmfile.Interleave = fileSourceBinary.ReadUInt32() / 2;
                                adpcmfile.TotalSamples = fileSourceBinary.ReadUInt32();
                                adpcmfile.NbOfChannels = fileSourceBinary.ReadUInt32();
                                adpcmfile.ChannelLeft.InputFileReadOffset = fileSourceBinary.ReadUInt32();
                                adpcmfile.LoopStart = fileSourceBinary.ReadUInt32();
                                adpcmfile.SampleRate = fileSourceBinary.ReadInt32();

                                // More than two channels or a rate above 96,000 is treated as a
                                // false match.
                                if ((adpcmfile.NbOfChannels <= 2) && (adpcmfile.SampleRate <= 96000))
                                {
                                    // Rounds the block count up: 100,000 samples with an
                                    // Interleave of 2048 give 48 blocks plus one for the
                                    // remainder, so 49 * 2048 * 2 channels + a 2048-byte data
                                    // offset = 202,752 bytes. An Interleave of 0 throws
                                    // DivideByZeroException, which ends the scan through the outer
                                    // catch.
                                    dwMaxAdress = Convert.ToUInt32((adpcmfile.TotalSamples / adpcmfile.Interleave));
                                    if (adpcmfile.TotalSamples % adpcmfile.Interleave != 0) dwMaxAdress++;
                                    adpcmfile.FileLength = dwMaxAdress * (adpcmfile.Interleave);
                                    adpcmfile.FileLength *= adpcmfile.NbOfChannels;
                                    adpcmfile.FileLength += adpcmfile.ChannelLeft.InputFileReadOffset;
                                    // The header count is scaled by 28/16 and then by channels:
                                    // 100,000 becomes 175,000, then 350,000 in stereo.
                                    adpcmfile.TotalSamples = adpcmfile.TotalSamples * 28 / 16;
                                    adpcmfile.TotalSamples *= adpcmfile.NbOfChannels;

                                    dwTempDouble2 = 0;
                                    do
                                    {
                                        // Characters are appended from header offset 52 up to the
                                        // first zero byte, one char per byte with no encoding; the
                                        // name is read from the buffer, so it has to end inside
                                        // it.
                                        adpcmfile.FileName += Convert.ToChar(ripbuffer[dwTempDouble + 52 + dwTempDouble2]);
                                        dwTempDouble2++;
                                    }
                                    while (ripbuffer[dwTempDouble + 52 + dwTempDouble2] != '\0');

                                    // Places the reader 128 bytes past the stream; the step back
                                    // of 128 at the bottom of the chunk loop then starts the next
                                    // chunk exactly at its end, e.g. a 202,752-byte stream at
                                    // 40,000 gives a next read at 242,752.
                                    fileSourceBinary.BaseStream.Position = adpcmfile.FileLength + adpcmfile.StartOffset + 128;
                                    filefound(adpcmfile);
                                    break;
                                }
                                else
                                {
                                    // Rejected header: after the bottom of the chunk loop steps
                                    // back 128, the next chunk begins 8 bytes past the tag, so the
                                    // same candidate is not matched again; adpcmfile stays set,
                                    // which also skips this chunk's interleave search.
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + 128 + 8;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                            }
                            else if ((ReadLong(ref ripbuffer, dwTempDouble) == 0x08640001) &&
                                (ReadLong(ref ripbuffer, dwTempDouble + 4) == 0x00000000) &&                               
                                (ReadLong(ref ripbuffer, dwTempDouble + 8) == 2048) &&  
                                (ReadLong(ref ripbuffer, dwTempDouble + 16) == 0x00000000) &&                               
                                (ReadLong(ref ripbuffer, dwTempDouble + 20) == 0x00000000) &&   
                                (ReadLong(ref ripbuffer, dwTempDouble + 24) == 44100))                               
                            {
                                // KECS is matched on fixed values at offsets 0, 4, 8, 16, 20 and
                                // 24 rather than on text, and all its fields come from the buffer.
                                adpcmfile = new ADPCMFile();
                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.KECS;
                                adpcmfile.SourcePath = sFullPath;
                                adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                // The field at +8, already required to be 2048, is added to the
                                // field at +12.
                                adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 12) + ReadLong(ref ripbuffer, dwTempDouble + 8);
                                adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 24);
                                adpcmfile.NbOfChannels = ReadLong(ref ripbuffer, dwTempDouble + 28);
                                // Leaves the 2048 header bytes out of the frame count.
                                adpcmfile.TotalSamples = (adpcmfile.FileLength - 2048) / 16 * 28;
                                filefound(adpcmfile);
                                fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                dwTempDouble = (uint)dwBytesRead;
                                break;
                            }
                            else if ((ripbuffer[dwTempDouble + 0] == ' ') && (ripbuffer[dwTempDouble + 1] == 'K') && (ripbuffer[dwTempDouble + 2] == 'P') && (ripbuffer[dwTempDouble + 3] == 'V'))
                            {
                                // VPK: five little-endian fields follow the tag: total samples,
                                // data offset, interleave, rate and channels.
                                adpcmfile = new ADPCMFile();

                                adpcmfile.SourcePath = sFullPath;
                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.VPK;
                                adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + 4;
                                adpcmfile.TotalSamples = fileSourceBinary.ReadUInt32();
                                adpcmfile.ChannelLeft.InputFileReadOffset = fileSourceBinary.ReadUInt32();
                                adpcmfile.Interleave = fileSourceBinary.ReadUInt32();
                                adpcmfile.SampleRate = fileSourceBinary.ReadInt32();
                                adpcmfile.NbOfChannels = fileSourceBinary.ReadUInt32();

                                if ((adpcmfile.NbOfChannels <= 2) && (adpcmfile.SampleRate <= 96000))
                                {
                                    // Each channel's block is Interleave / channels, and the block
                                    // count is rounded up as for NPSF: 50,000 samples, Interleave
                                    // 4096 and 2 channels give a 2048-byte block, 24 blocks plus
                                    // one, and 25 * 2048 * 2 bytes plus the data offset. Zero
                                    // channels, or an Interleave smaller than the channel count,
                                    // divides by zero and ends the scan through the catch.
                                    dwMaxAdress = Convert.ToUInt32((adpcmfile.TotalSamples / (adpcmfile.Interleave / adpcmfile.NbOfChannels)));
                                    if (adpcmfile.TotalSamples % ((adpcmfile.Interleave) / adpcmfile.NbOfChannels) != 0) dwMaxAdress++;

                                    adpcmfile.FileLength = dwMaxAdress * (adpcmfile.Interleave / adpcmfile.NbOfChannels);
                                    adpcmfile.FileLength *= adpcmfile.NbOfChannels;
                                    adpcmfile.FileLength += adpcmfile.ChannelLeft.InputFileReadOffset;

                                    adpcmfile.TotalSamples = adpcmfile.TotalSamples * 28 / 16;
                                    adpcmfile.TotalSamples *= adpcmfile.NbOfChannels;

                                    fileSourceBinary.BaseStream.Position = adpcmfile.FileLength + adpcmfile.StartOffset + 128;
                                    filefound(adpcmfile);
                                    break;
                                }
                                else
                                {
                                    // Same recovery as the NPSF rejection: the next chunk begins 8
                                    // bytes past the tag.
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + 128 + 8;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                            }
                            else if ((ripbuffer[dwTempDouble] == 'G') &&
                                     (ripbuffer[dwTempDouble + 1] == 'C') &&
                                     (ripbuffer[dwTempDouble + 2] == 'u') &&
                                     (ripbuffer[dwTempDouble + 3] == 'b') &&
                                     (ripbuffer[dwTempDouble + 4] == 0x00) &&
                                     (ripbuffer[dwTempDouble + 5] == 0x00) &&
                                     (ripbuffer[dwTempDouble + 6] == 0x00)
                                    )
                            {
                                // Byte 7 is the low byte of a big-endian channel count whose other
                                // three bytes were checked as zero, so only 1 or 2 channels pass;
                                // any other value leaves adpcmfile null and the search goes on.
                                if ((ripbuffer[dwTempDouble + 7] == 0x02) || (ripbuffer[dwTempDouble + 7] == 0x01))
                                {
                                    adpcmfile = new ADPCMFile();

                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.GCUB;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.NbOfChannels = ReadLongBE(ref ripbuffer, dwTempDouble + 4);
                                    adpcmfile.SampleRate = (int)ReadLongBE(ref ripbuffer, dwTempDouble + 8);
                                    adpcmfile.FileLength = ReadLongBE(ref ripbuffer, dwTempDouble + 12);
                                    // Counts 14 samples per 16 bytes per channel: a FileLength of
                                    // 160,000 gives 140,000, then 280,000 in stereo; FileLength is
                                    // the header value with no header size added.
                                    adpcmfile.TotalSamples = adpcmfile.FileLength * 14 / 16;
                                    adpcmfile.TotalSamples *= adpcmfile.NbOfChannels;

                                    fileSourceBinary.BaseStream.Position = adpcmfile.FileLength + adpcmfile.StartOffset + 128;
                                    filefound(adpcmfile);
                                    break;
                                }
                            }
                            else if ((ripbuffer[dwTempDouble] == 'S')
                                && (ripbuffer[dwTempDouble + 1] == 'S')
                                && (ripbuffer[dwTempDouble + 2] == 'h')
                                && (ripbuffer[dwTempDouble + 3] == 'd')
                                && (ripbuffer[dwTempDouble + 32] == 'S')
                                && (ripbuffer[dwTempDouble + 33] == 'S')
                                && (ripbuffer[dwTempDouble + 34] == 'b')
                                && (ripbuffer[dwTempDouble + 35] == 'd')
                                )
                            {
                                // SS2 needs both tags, 32 bytes apart; all its fields are
                                // little-endian values in the buffer.
                                adpcmfile = new ADPCMFile();

                                adpcmfile.SourcePath = sFullPath;
                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.SS2;
                                adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 12);

                                // Rate and channels are checked in turn, and a failure of either
                                // drops the candidate so the search continues at the next even
                                // offset.
                                if ((adpcmfile.SampleRate >= 11025) && (adpcmfile.SampleRate <= 96000))
                                {
                                    adpcmfile.NbOfChannels = ReadLong(ref ripbuffer, dwTempDouble + 16);

                                    if ((adpcmfile.NbOfChannels == 1) || (adpcmfile.NbOfChannels == 2))
                                    {
                                        // A value of exactly 0x10 at +8 marks the data as
                                        // compressed; any other value takes the uncompressed
                                        // sample count below.
                                        adpcmfile.Compressed = ReadLong(ref ripbuffer, dwTempDouble + 8) == 0x10;

                                        adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 36);
                                        adpcmfile.Interleave = ReadLong(ref ripbuffer, dwTempDouble + 20);

                                        if (adpcmfile.Compressed)
                                        {
                                            // Compressed: 28 samples per 16 bytes, so 16,000 bytes
                                            // give 28,000.
                                            adpcmfile.TotalSamples = adpcmfile.FileLength * 28 / 16;
                                        }
                                        else
                                        {
                                            // Uncompressed: bytes divided by channels, so 16,000
                                            // stereo bytes give 8,000.
                                            adpcmfile.TotalSamples = adpcmfile.FileLength / adpcmfile.NbOfChannels;
                                        }

                                        // The 28 is added after TotalSamples is computed, so it
                                        // changes only the reported length and the skip below.
                                        adpcmfile.FileLength += 28;

                                        filefound(adpcmfile);
                                        // Set after the callback returns, so a callback that moves
                                        // the shared reader does not change where the scan
                                        // resumes.
                                        fileSourceBinary.BaseStream.Position = adpcmfile.FileLength + adpcmfile.StartOffset + 128;
                                        break;
                                    }
                                    else adpcmfile = null;

                                }
                                else adpcmfile = null;
                            }
                            else if (
                                (ripbuffer[dwTempDouble] == 'M') &&
                                (ripbuffer[dwTempDouble + 1] == 'U') &&
                                (ripbuffer[dwTempDouble + 2] == 'S') &&
                                (ripbuffer[dwTempDouble + 3] == 'C')
                                )
                            {
                                // MUSC reads its rate from the unaligned offset 6; the channel
                                // count is fixed at 2 rather than read from the header.
                                adpcmfile = new ADPCMFile();

                                adpcmfile.SourcePath = sFullPath;
                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.MUSC;
                                adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 6);

                                if ((adpcmfile.SampleRate >= 11025) && (adpcmfile.SampleRate <= 96000))
                                {
                                    adpcmfile.NbOfChannels = 2;
                                    // FileLength adds 32 to the size at +20 and TotalSamples
                                    // removes them again: a field of 160,000 gives 160,032 bytes
                                    // and 280,000 samples.
                                    adpcmfile.FileLength = (ReadLong(ref ripbuffer, dwTempDouble + 20)) + 32;
                                    adpcmfile.Interleave = ReadLong(ref ripbuffer, dwTempDouble + 24);
                                    adpcmfile.TotalSamples = (adpcmfile.FileLength - 32) / 16 * 28;

                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.FileLength + adpcmfile.StartOffset + 128;
                                    break;
                                }
                                else adpcmfile = null;
                            }
                            else if ((ripbuffer[dwTempDouble] == 'S')
                                && (ripbuffer[dwTempDouble + 1] == 'C')
                                && (ripbuffer[dwTempDouble + 2] == 'H')
                                && (ripbuffer[dwTempDouble + 3] == 'l')
                                )
                            {
                                // SCHl starts a lookahead that rereads the file from the tag to
                                // find where the stream ends; it overwrites ripbuffer and
                                // dwBytesRead, so both exits below end the header loop for this
                                // chunk.
                                bool bolGotSCD = false;
                                bool bolGotSounds = false;
                                bool bolGotSCE = false;
                                bool bolDone = false;

                                // File offset of the SCHl tag, kept here because the refills below
                                // change both the position and dwBytesRead.
                                i64Header = i64TempLong - dwBytesRead + dwTempDouble;
                                fileSourceBinary.BaseStream.Position = i64Header;

                                do
                                {
                                    // Refills from the current position; a read of 0 bytes ends
                                    // the lookahead with nothing found.
                                    dwBytesRead = fileSourceBinary.Read(ripbuffer, 0, (int)dwLoopSize);
                                    if (dwBytesRead == 0) break;

                                    // Every byte offset is tested here, not only even ones, and
                                    // the flags set inside persist across refills.
                                    for (dwTempInt = 0; dwTempInt < dwLoopSize - 128; dwTempInt++)
                                    {
                                        if ((ripbuffer[dwTempInt] == 'S')
                                            && (ripbuffer[dwTempInt + 1] == 'C')
                                            && (ripbuffer[dwTempInt + 2] == 'D')
                                            && (ripbuffer[dwTempInt + 3] == 'l')
                                            )
                                        {
                                            bolGotSCD = true;
                                        }

                                        if (((ripbuffer[dwTempInt] == 'M')
                                              && (ripbuffer[dwTempInt + 1] == 'A')
                                              && (ripbuffer[dwTempInt + 2] == 'D'))
                                            || ((ripbuffer[dwTempInt] == 'M')
                                            && (ripbuffer[dwTempInt + 1] == 'P')
                                            && (ripbuffer[dwTempInt + 2] == 'C'))
                                            || ((ripbuffer[dwTempInt] == 'M')
                                            && (ripbuffer[dwTempInt + 1] == 'V')
                                            && (ripbuffer[dwTempInt + 2] == '0')
                                            && (ripbuffer[dwTempInt + 3] == 'K'))
                                            )
                                        {
                                            // A sound tag counts only when it lies within the
                                            // first 128 bytes of a read, which on the first read
                                            // means right after the SCHl tag.
                                            if (dwTempInt < 128) bolGotSounds = true;
                                        }

                                        // A sound tag with no SCDl seen yet ends the for loop, and
                                        // since bolGotSounds blocks the report below, nothing is
                                        // reported for this candidate.
                                        if ((bolGotSounds == true) && (bolGotSCD == false))
                                        {
                                            bolGotSCE = true;
                                            break;
                                        }
                                        else
                                        {
                                            if ((ripbuffer[dwTempInt] == 'S')
                                                && (ripbuffer[dwTempInt + 1] == 'C')
                                                && (ripbuffer[dwTempInt + 2] == 'E')
                                                && (ripbuffer[dwTempInt + 3] == 'l'))
                                            {
                                                bolGotSCE = true;
                                            }
                                        }

                                        // A stream is reported once an SCEl has been seen and no
                                        // sound tag has.
                                        if ((bolGotSCE == true) && (bolGotSounds == false))
                                        {
                                            adpcmfile = new ADPCMFile();
                                            EAXADecoder EAXDec = new EAXADecoder();

                                            adpcmfile.SourcePath = sFullPath;
                                            adpcmfile.StartOffset = i64Header;
                                            adpcmfile.ChannelLeft.FileBinaryReader = fileSourceBinary;
                                            // Length runs from the SCHl tag to 8 bytes past the
                                            // start of the SCEl tag: with the tag at 1000, a full
                                            // 32,768-byte read ending at 33,768 and SCEl at buffer
                                            // index 5000, 33,768 - 1000 - 32,768 + 5000 + 8 =
                                            // 5008.
                                            adpcmfile.FileLength = (uint)(fileSourceBinary.BaseStream.Position - i64Header - dwBytesRead + dwTempInt + 8);
                                            // InitEAXA gets the shared reader placed just past the
                                            // SCHl tag.
                                            fileSourceBinary.BaseStream.Position = i64Header + 4;

                                            EAXDec.InitEAXA(ref adpcmfile);
                                            filefound(adpcmfile);

                                            bolDone = true;
                                            EAXDec = null;
                                            // The usual resume rule: 128 bytes past the stream,
                                            // undone by the step back at the bottom of the chunk
                                            // loop.
                                            fileSourceBinary.BaseStream.Position = i64Header + adpcmfile.FileLength + 128;
                                            break;
                                        }
                                    }

                                    // With no SCDl in the bytes read, the lookahead stops here and
                                    // the reader is moved 132 bytes past the tag.
                                    if (bolGotSCD == false)
                                    {
                                        fileSourceBinary.BaseStream.Position = i64Header + 4 + 128;
                                        break;
                                    }
                                    // The next refill starts 128 bytes early, as the scan's chunks
                                    // do, so that an SCEl in the last 128 bytes of this one is seen.
                                    if ((bolDone == false) && (dwBytesRead == dwLoopSize)) fileSourceBinary.BaseStream.Position -= 128;
                                }
                                while (bolDone == false);

                                if (bolDone == true)
                                {
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                                else
                                {
                                    // The step back of 128 at the bottom of the loop starts the
                                    // next chunk just past the SCHl tag.
                                    dwTempDouble = (uint)dwBytesRead;
                                    i64TempLong = i64Header + 4 + 128;
                                    break;
                                }
                            }
                            else if ((ripbuffer[dwTempDouble] == 'V')
                                   && (ripbuffer[dwTempDouble + 1] == 'A')
                                   && (ripbuffer[dwTempDouble + 2] == 'G')
                                || ((ripbuffer[dwTempDouble] == 'p')
                                 && (ripbuffer[dwTempDouble + 1] == 'G')
                                 && (ripbuffer[dwTempDouble + 2] == 'A')
                                 && (ripbuffer[dwTempDouble + 3] == 'V')))
                            {
                                // The big-endian field at +4 must be 32 or less for the mono and
                                // interleaved branch; the VAGx, VAGm and Stereo tests after it
                                // still run when that branch reports nothing.
                                if (ReadLongBE(ref ripbuffer, dwTempDouble + 4) <= 32)
                                {
                                    // check for stero vag
                                    if (ripbuffer[dwTempDouble + 32] != 'S'
                                        || ripbuffer[dwTempDouble + 33] != 't'
                                        || ripbuffer[dwTempDouble + 34] != 'e'
                                        || ripbuffer[dwTempDouble + 35] != 'r'
                                        || ripbuffer[dwTempDouble + 36] != 'e'
                                        || ripbuffer[dwTempDouble + 37] != 'o')
                                    {
                                        // Mono by default: FileLength is the big-endian data size
                                        // at +12 plus a 32-byte header.
                                        adpcmfile = new ADPCMFile();
                                        adpcmfile.SourcePath = sFullPath;
                                        adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                        adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.MONO_VAG;
                                        adpcmfile.NbOfChannels = 1;
                                        adpcmfile.FileLength = (ReadLongBE(ref ripbuffer, dwTempDouble + 12) * adpcmfile.NbOfChannels) + 32;
                                        // check for vag stero interleave v0.21
                                        if (ripbuffer[dwTempDouble + 3] == 'i')
                                        {
                                            // A fourth tag byte of 'i' switches to two channels:
                                            // the size at +12 is doubled and 0x800 is added
                                            // instead of 32, and no name is read; 0x10000 gives
                                            // 0x20800.
                                            adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.VAG_STEREO_INTERLEAVE;
                                            adpcmfile.NbOfChannels = 2;
                                            adpcmfile.FileLength = (ReadLongBE(ref ripbuffer, dwTempDouble + 12) * adpcmfile.NbOfChannels) + 0x800;
                                        }
                                        else
                                        {
                                            dwTempDouble2 = 0;
                                            do
                                            {
                                                // The name runs from +32 to the first zero byte, one
                                                // char per byte.
                                                adpcmfile.FileName += Convert.ToChar(ripbuffer[dwTempDouble + 32 + dwTempDouble2]);
                                                dwTempDouble2++;
                                            }
                                            while (ripbuffer[dwTempDouble + 32 + dwTempDouble2] != '\0');
                                        }

                                        // A rate outside 11,025 to 96,000 drops the candidate and
                                        // sets adpcmfile back to null, so the tests below can
                                        // still match at this offset.
                                        adpcmfile.SampleRate = (int)ReadLongBE(ref ripbuffer, dwTempDouble + 16);

                                        if ((adpcmfile.SampleRate >= 11025) && (adpcmfile.SampleRate <= 96000))
                                        {
                                            // 32 header bytes are removed from the count in both
                                            // cases: a mono FileLength of 0x10020 gives 0x10000 /
                                            // 16 * 28 = 114,688 samples.
                                            adpcmfile.TotalSamples = (adpcmfile.FileLength - 32) / 16 * 28;
                                            filefound(adpcmfile);
                                            fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                            dwTempDouble = (uint)dwBytesRead;
                                            break;
                                        }
                                        else adpcmfile = null;
                                    }
                                }

                                // VAGx at +36 cannot match together with the Stereo test below,
                                // since byte +36 must be 'e' there.
                                if ((ripbuffer[dwTempDouble + 36] == 'V')
                                    && (ripbuffer[dwTempDouble + 37] == 'A')
                                    && (ripbuffer[dwTempDouble + 38] == 'G')
                                    && (ripbuffer[dwTempDouble + 39] == 'x'))
                                {
                                    adpcmfile = new ADPCMFile();

                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.STERO_VAG;
                                    adpcmfile.NbOfChannels = 2;
                                    // The big-endian size at +12 plus a 32-byte header; samples
                                    // are 28 per 16 data bytes with no division by channels.
                                    adpcmfile.FileLength = ReadLongBE(ref ripbuffer, dwTempDouble + 12) + 32;
                                    adpcmfile.SampleRate = (int)ReadLongBE(ref ripbuffer, dwTempDouble + 16);
                                    adpcmfile.TotalSamples = ((adpcmfile.FileLength - 32) * 28) / 16;
                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                                else if ((ripbuffer[dwTempDouble] == 'V')
                                    && (ripbuffer[dwTempDouble + 1] == 'A')
                                    && (ripbuffer[dwTempDouble + 2] == 'G')
                                    && (ripbuffer[dwTempDouble + 3] == 'm')
                                    )
                                {
                                    // VAGm uses little-endian fields: the rate is at +8 and the
                                    // field at +16 counts 32-byte units, so 2000 units make 64,032
                                    // bytes.
                                    adpcmfile = new ADPCMFile();

                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.STERO_VAG;
                                    adpcmfile.NbOfChannels = 2;
                                    adpcmfile.FileLength = (ReadLong(ref ripbuffer, dwTempDouble + 16) * 32) + 32;
                                    adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 8);
                                    adpcmfile.TotalSamples = ((adpcmfile.FileLength - 32) * 28) / 16;
                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                                else if ((ripbuffer[dwTempDouble + 32] == 'S')
                                   && (ripbuffer[dwTempDouble + 33] == 't')
                                   && (ripbuffer[dwTempDouble + 34] == 'e')
                                   && (ripbuffer[dwTempDouble + 35] == 'r')
                                   && (ripbuffer[dwTempDouble + 36] == 'e')
                                   && (ripbuffer[dwTempDouble + 37] == 'o'))
                                {
                                    // Stereo text at +32 comes with little-endian size and rate,
                                    // unlike the big-endian reads of the mono branch.
                                    adpcmfile = new ADPCMFile();

                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.STERO_VAG;
                                    adpcmfile.NbOfChannels = 2;
                                    adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 12) + 32;
                                    adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 16);
                                    adpcmfile.TotalSamples = ((adpcmfile.FileLength - 32) * 28) / 16;
                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                            }
                            else if ((ripbuffer[dwTempDouble + 0] == 'S')
                                && (ripbuffer[dwTempDouble + 1] == 'T')
                                && (ripbuffer[dwTempDouble + 2] == 'R')
                                && (ripbuffer[dwTempDouble + 3] == '2')
                                && (ripbuffer[dwTempDouble + 20] == ' ')
                                && (ripbuffer[dwTempDouble + 21] == 'a')
                                && (ripbuffer[dwTempDouble + 22] == 'u')
                                && (ripbuffer[dwTempDouble + 23] == 'd')
                                && (ripbuffer[dwTempDouble + 24] == 'i')
                                && (ripbuffer[dwTempDouble + 25] == 'o'))
                            {
                                // STR2 needs both the tag and the text at +20; channels, sizes and
                                // rate are big-endian.
                                adpcmfile = new ADPCMFile();

                                adpcmfile.SourcePath = sFullPath;
                                adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.STR2;
                                adpcmfile.NbOfChannels = ReadLongBE(ref ripbuffer, dwTempDouble + 16);
                                // FileLength is the sum of the two size fields at +4 and +8.
                                adpcmfile.FileLength = ReadLongBE(ref ripbuffer, dwTempDouble + 4) + ReadLongBE(ref ripbuffer, dwTempDouble + 8);
                                adpcmfile.SampleRate = (int)ReadLongBE(ref ripbuffer, dwTempDouble + 12);
                                if ((adpcmfile.SampleRate >= 11025) && (adpcmfile.SampleRate <= 96000))
                                {
                                    adpcmfile.TotalSamples = (adpcmfile.FileLength - 32) / 16 * 28;
                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                                else adpcmfile = null;
                            }
                            else if ((ripbuffer[dwTempDouble] == 'M')
                                && (ripbuffer[dwTempDouble + 1] == 'C')
                                && (ripbuffer[dwTempDouble + 2] == 'S')
                                && (ripbuffer[dwTempDouble + 3] == 'S')
                                )
                            {
                                // Namco MultiChannel Streams ( Taiko 2,Taiko drummania 5
                                if ((ReadLong(ref ripbuffer, dwTempDouble + 16) > 11000) && (ReadLong(ref ripbuffer, dwTempDouble + 16) <= 48000))
                                {
                                    // The rate at +16 must be above 11,000 and at most 48,000
                                    // before anything is built; otherwise the offset is simply
                                    // passed over.
                                    adpcmfile = new ADPCMFile();

                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.MCSS;
                                    // Channels are the 16-bit value at +22, and FileLength is the
                                    // field at +12 minus the field at +8.
                                    adpcmfile.NbOfChannels = (uint)ReadInt(ref ripbuffer, dwTempDouble + 22);
                                    adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 12) - ReadLong(ref ripbuffer, dwTempDouble + 8);
                                    adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 16);
                                    adpcmfile.TotalSamples = ReadLong(ref ripbuffer, dwTempDouble + 28) * adpcmfile.NbOfChannels;
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + 64;
                                    bChannelsNo = 2;
                                    // The words from header offset 64 up to the offset stored at
                                    // +8 are read from the file and must all be zero: with 0x800
                                    // at +8 that is (2048 - 64) / 4 = 496 words. Any nonzero word
                                    // sets bChannelsNo to 0 and rejects the candidate.
                                    for (dwTestChannelNo = 0; dwTestChannelNo < (ReadLong(ref ripbuffer, dwTempDouble + 8) - 64) / 4; dwTestChannelNo++)
                                    {
                                        if (fileSourceBinary.ReadInt32() != 0)
                                        {
                                            bChannelsNo = 0;
                                            break;
                                        }
                                    }
                                    // bChannelsNo acts only as a pass flag here, set to 2 just
                                    // above.
                                    if ((bChannelsNo != 0) && (adpcmfile.NbOfChannels <= 2))
                                    {
                                        adpcmfile.TotalSamples = (adpcmfile.FileLength - 32) / 16 * 28;
                                        filefound(adpcmfile);
                                        fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                        dwTempDouble = (uint)dwBytesRead;
                                        break;
                                    }
                                    else
                                    {
                                        // Rejection leaves the for loop at once; with adpcmfile
                                        // null, the bottom of the chunk loop sets the next read to
                                        // 128 bytes before this chunk's end.
                                        fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset;
                                        adpcmfile = null;
                                        break;
                                    }
                                }
                            }
                            else if ((ripbuffer[dwTempDouble] == 'S')
                                && (ripbuffer[dwTempDouble + 1] == 'v')
                                && (ripbuffer[dwTempDouble + 2] == 'a')
                                && (ripbuffer[dwTempDouble + 3] == 'g')
                                )
                            {
                                // SVAG
                                if ((ReadLong(ref ripbuffer, dwTempDouble + 8) >= 11025) && (ReadLong(ref ripbuffer, dwTempDouble + 8) <= 48000))
                                {
                                    // Svag: the rate at +8 must be 11,025 to 48,000; the channel
                                    // field at +12 is used without a range check.
                                    adpcmfile = new ADPCMFile();

                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.SVAG;
                                    adpcmfile.NbOfChannels = ReadLong(ref ripbuffer, dwTempDouble + 12);
                                    // The size at +4 plus 2048; a result of 30,000,000 or more is
                                    // treated as a false match.
                                    adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 4) + 2048;
                                    if (adpcmfile.FileLength < 30000000)
                                    {
                                        adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 8);
                                        // Only 1024 of the 2048 added bytes are left out of the
                                        // count: a field of 100,000 gives 102,048, then 101,024 /
                                        // 16 * 28 = 176,792.
                                        adpcmfile.TotalSamples = (adpcmfile.FileLength - 1024) / 16 * 28;
                                        filefound(adpcmfile);
                                        fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                        dwTempDouble = (uint)dwBytesRead;
                                        break;
                                    }
                                    else adpcmfile = null;
                                }
                            }
                            else if ((ripbuffer[dwTempDouble] == 'F')
                                && (ripbuffer[dwTempDouble + 1] == 'S')
                                && (ripbuffer[dwTempDouble + 2] == 'B')
                                && (ripbuffer[dwTempDouble + 3] == '3'))
                            {
                                // FSB3 needs the field at +4 to be 1 and the field at +16 to be at
                                // least 196,608; the word at +72 then picks one of the two
                                // variants below, or neither.
                                if ((ReadLong(ref ripbuffer, dwTempDouble + 4) == 1) && (ReadLong(ref ripbuffer, dwTempDouble + 16) >= 196608))
                                {
                                    // Three values of the word at +72 select the first variant;
                                    // the third test compares only its low 16 bits.
                                    if ((ReadLong(ref ripbuffer, dwTempDouble + 72) == 0x00480041) ||
                                        (ReadLong(ref ripbuffer, dwTempDouble + 72) == 0x00480040) ||
                                        (ReadInt(ref ripbuffer, dwTempDouble + 72) == 0x0040))
                                    {
                                        // xbox file
                                        adpcmfile = new ADPCMFile();
                                        adpcmfile.NbOfChannels = 2;
                                        adpcmfile.SourcePath = sFullPath;
                                        adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                        adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.XBOX_FSB;
                                        adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 76);
                                        adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 12) + 88;
                                        // Samples use the size field alone, without the 88 added
                                        // to FileLength: 720,000 bytes give 10,000 blocks of 72
                                        // and 1,300,000 samples.
                                        adpcmfile.TotalSamples = ReadLong(ref ripbuffer, dwTempDouble + 12) / (36 * adpcmfile.NbOfChannels) * 130;

                                        // The name at +26 is read until a zero byte or 30
                                        // characters, whichever comes first.
                                        dwTempDouble2 = 0;
                                        do
                                        {
                                            adpcmfile.FileName += Convert.ToChar(ripbuffer[dwTempDouble + 26 + dwTempDouble2]);
                                            dwTempDouble2++;
                                        }
                                        while (ripbuffer[dwTempDouble + 26 + dwTempDouble2] != '\0' && (dwTempDouble2 < 30));
                                        filefound(adpcmfile);
                                        fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                        dwTempDouble = (uint)dwBytesRead;
                                        break;
                                    }
                                    else if (ReadLong(ref ripbuffer, dwTempDouble + 72) == 0x00880042)
                                    {
                                        adpcmfile = new ADPCMFile();
                                        adpcmfile.NbOfChannels = 2;
                                        adpcmfile.SourcePath = sFullPath;
                                        adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                        adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.PS2_FSB;
                                        adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 76);
                                        adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 12) + 88;
                                        // This variant counts 28 samples per 16 bytes of
                                        // FileLength, the 88 added bytes included.
                                        adpcmfile.TotalSamples = adpcmfile.FileLength * 28 / 16;

                                        // Unlike the first variant, this name loop has no
                                        // 30-character limit.
                                        dwTempDouble2 = 0;
                                        do
                                        {
                                            adpcmfile.FileName += Convert.ToChar(ripbuffer[dwTempDouble + 26 + dwTempDouble2]);
                                            dwTempDouble2++;
                                        }
                                        while (ripbuffer[dwTempDouble + 26 + dwTempDouble2] != '\0');
                                        filefound(adpcmfile);
                                        fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                        dwTempDouble = (uint)dwBytesRead;
                                        break;
                                    }
                                }
                            }
                            else if ((ripbuffer[dwTempDouble] == ' ')
                                && (ripbuffer[dwTempDouble + 1] == 'H')
                                && (ripbuffer[dwTempDouble + 2] == 'A')
                                && (ripbuffer[dwTempDouble + 3] == 'L')
                                && (ripbuffer[dwTempDouble + 4] == 'P')
                                && (ripbuffer[dwTempDouble + 5] == 'S')
                                && (ripbuffer[dwTempDouble + 6] == 'T'))
                            {
                                // The big-endian rate at +8 must be 11,025 to 96,000; channels
                                // come from +12 without a check.
                                if ((ReadLongBE(ref ripbuffer, dwTempDouble + 8) >= 11025) && (ReadLongBE(ref ripbuffer, dwTempDouble + 8) <= 96000))
                                {
                                    adpcmfile = new ADPCMFile();
                                    adpcmfile.NbOfChannels = ReadLongBE(ref ripbuffer, dwTempDouble + 12);
                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.NGC_HALPST;
                                    adpcmfile.SampleRate = (int)ReadLongBE(ref ripbuffer, dwTempDouble + 8);
                                    adpcmfile.FileLength = ReadLongBE(ref ripbuffer, dwTempDouble + 24);
                                    // 14 samples per 16 bytes of the size at +24, not multiplied
                                    // by channels: 160,000 bytes give 140,000.
                                    adpcmfile.TotalSamples = ReadLongBE(ref ripbuffer, dwTempDouble + 24) * 14 / 16;

                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                            }
                            else if ((ripbuffer[dwTempDouble] == 'R')
                                && (ripbuffer[dwTempDouble + 1] == 'S')
                                && (ripbuffer[dwTempDouble + 2] == 'T')
                                && (ripbuffer[dwTempDouble + 3] == 'M')
                                && (ReadLong(ref ripbuffer, dwTempDouble + 8) >= 11025) && (ReadLong(ref ripbuffer, dwTempDouble + 8) <= 96000))
                            {
                                // The rate range is part of the match itself, so an RSTM tag with
                                // a rate out of range just lets the else-if chain continue.
                                adpcmfile = new ADPCMFile();
                                adpcmfile.NbOfChannels = ReadLong(ref ripbuffer, dwTempDouble + 12);
                                adpcmfile.SourcePath = sFullPath;
                                adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.RSTM;
                                adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 8);
                                // The size at +24 plus a 2048-byte header; samples come from the
                                // size alone, so 16,000 gives 28,000.
                                adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 24) + 2048;
                                adpcmfile.TotalSamples = ReadLong(ref ripbuffer, dwTempDouble + 24) * 28 / 16;

                                filefound(adpcmfile);
                                fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                dwTempDouble = (uint)dwBytesRead;
                                break;
                            }
                            else if ((ripbuffer[dwTempDouble] == 'I')
                                && (ripbuffer[dwTempDouble + 1] == 'L')
                                && (ripbuffer[dwTempDouble + 2] == 'D')
                                && (ripbuffer[dwTempDouble + 3] == 0x00)
                                && (ReadLong(ref ripbuffer, dwTempDouble + 4) == 0x01)
                                )
                            {
                                // ILD needs the tag, a zero fourth byte and the value 1 at +4;
                                // channels are at +36 and the rate at +40.
                                adpcmfile = new ADPCMFile();
                                adpcmfile.NbOfChannels = ReadLong(ref ripbuffer, dwTempDouble + 36);
                                adpcmfile.SourcePath = sFullPath;
                                adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.ILD;
                                adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 40);
                                adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 28) + 2048;
                                // Samples come from FileLength with the 2048 header bytes
                                // included, then are split across channels: 18,048 bytes give
                                // 31,584 / 2 = 15,792 in stereo; zero channels divides by zero and
                                // ends the scan through the catch.
                                adpcmfile.TotalSamples = adpcmfile.FileLength * 28 / 16 / adpcmfile.NbOfChannels;

                                filefound(adpcmfile);
                                fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                dwTempDouble = (uint)dwBytesRead;
                                break;
                            }
                            else if ((ripbuffer[dwTempDouble] == 'R')
                                && (ripbuffer[dwTempDouble + 1] == 'S')
                                && (ripbuffer[dwTempDouble + 2] == 'D')
                                && (ripbuffer[dwTempDouble + 3] == '6')
                                && (ripbuffer[dwTempDouble + 4] == 'V')
                                && (ripbuffer[dwTempDouble + 5] == 'A')
                                && (ripbuffer[dwTempDouble + 6] == 'G')
                                && (ripbuffer[dwTempDouble + 7] == ' '))
                            {
                                // The field at +8 must be 1 or 2 and is also taken as the channel
                                // count.
                                if (ReadLong(ref ripbuffer, dwTempDouble + 8) == 1 || ReadLong(ref ripbuffer, dwTempDouble + 8) == 2)
                                { // metal gear versus
                                    adpcmfile = new ADPCMFile();
                                    adpcmfile.NbOfChannels = ReadLong(ref ripbuffer, dwTempDouble + 8);
                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.RSD6VAG;
                                    adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 16);
                                    adpcmfile.Interleave = ReadLong(ref ripbuffer, dwTempDouble + 12);

                                    // The length is found by walking the data: the walk starts
                                    // 2048 + Interleave + 4 bytes past the header and reads one
                                    // 32-bit word per 16 bytes.
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + 2048 + adpcmfile.Interleave + 4;
                                    do
                                    {
                                        // Each pass adds 16, skips 12 bytes and reads the next
                                        // word; the walk stops at the first zero word or at end of
                                        // file, so a zero third word leaves 48 bytes counted
                                        // before the 2048 are added.
                                        adpcmfile.FileLength += 16;
                                        fileSourceBinary.BaseStream.Position += 12;
                                    } while ((fileSourceBinary.BaseStream.Position < fileSourceBinary.BaseStream.Length) && (fileSourceBinary.ReadUInt32() != 0));

                                    // The 2048 added here is removed again for TotalSamples: 2096
                                    // bytes give 48 * 28 / 16 = 84 samples.
                                    adpcmfile.FileLength += 2048;
                                    adpcmfile.TotalSamples = (adpcmfile.FileLength - 2048) * 28 / 16;

                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                            }
                            else if ((ripbuffer[dwTempDouble] == 'R')
                                && (ripbuffer[dwTempDouble + 1] == 'I')
                                && (ripbuffer[dwTempDouble + 2] == 'F')
                                && (ripbuffer[dwTempDouble + 3] == 'F')
                                && (ripbuffer[dwTempDouble + 8] == 'W')
                                && (ripbuffer[dwTempDouble + 9] == 'A')
                                && (ripbuffer[dwTempDouble + 10] == 'V')
                                && (ripbuffer[dwTempDouble + 11] == 'E')
                                && (ripbuffer[dwTempDouble + 12] == 'f')
                                && (ripbuffer[dwTempDouble + 13] == 'm')
                                && (ripbuffer[dwTempDouble + 14] == 't')
                                && (ReadLong(ref ripbuffer, dwTempDouble + 24) >= 11025) && (ReadLong(ref ripbuffer, dwTempDouble + 24) <= 96000)
                                )
                            {
                                // RIFF WAVE with the rate at +24 in range; the 16-bit format tag
                                // at +20 selects the type and the 16-bit channel count at +22 is
                                // used as is. A tag matching none of the four leaves adpcmfile
                                // null and the search goes on.
                                if (ReadInt(ref ripbuffer, dwTempDouble + 20) == 0x0069)
                                { //xbox wave
                                    adpcmfile = new ADPCMFile();
                                    adpcmfile.NbOfChannels = (uint)ReadInt(ref ripbuffer, dwTempDouble + 22);
                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.XBOXWAVE;
                                    adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 24);
                                    // FileLength is the RIFF size field at +4 plus 4.
                                    adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 4) + 4;
                                    adpcmfile.TotalSamples = adpcmfile.FileLength / (36 * adpcmfile.NbOfChannels) * 130;
                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                                else if (ReadInt(ref ripbuffer, dwTempDouble + 20) == 0x0001)
                                { // common wav 
                                    // Format tag 1 is plain PCM in the WAVE format; it is reported
                                    // as RAWWAVE.
                                    adpcmfile = new ADPCMFile();
                                    adpcmfile.NbOfChannels = (uint)ReadInt(ref ripbuffer, dwTempDouble + 22);
                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.RAWWAVE;
                                    adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 24);
                                    adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 4) + 4;
                                    // Byte length over channels: 40,004 stereo bytes give 20,002.
                                    adpcmfile.TotalSamples = adpcmfile.FileLength / adpcmfile.NbOfChannels;
                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                                else if (ReadInt(ref ripbuffer, dwTempDouble + 20) == 0x0270)
                                { // rayman psp wave
                                    adpcmfile = new ADPCMFile();
                                    adpcmfile.NbOfChannels = (uint)ReadInt(ref ripbuffer, dwTempDouble + 22);
                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.PSPWAVE;
                                    adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 24);
                                    adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 4) + 4;
                                    adpcmfile.TotalSamples = adpcmfile.FileLength / adpcmfile.NbOfChannels;
                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                                else if ((ReadInt(ref ripbuffer, dwTempDouble + 20) == 0xFFFF) &&
                                    (ReadInt(ref ripbuffer, dwTempDouble + 16) == 0x12))
                                { // PS2 wav
                                    // Tag 0xFFFF is accepted only together with the 16-bit value
                                    // 0x12 at +16.
                                    adpcmfile = new ADPCMFile();
                                    adpcmfile.NbOfChannels = (uint)ReadInt(ref ripbuffer, dwTempDouble + 22);
                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.PS2WAVE;
                                    adpcmfile.SampleRate = (int)ReadLong(ref ripbuffer, dwTempDouble + 24);
                                    adpcmfile.FileLength = ReadLong(ref ripbuffer, dwTempDouble + 4) + 4;
                                    // 28 samples per 16 bytes of the whole reported length, with
                                    // no division by channels.
                                    adpcmfile.TotalSamples = adpcmfile.FileLength * 28 / 16;
                                    filefound(adpcmfile);
                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                    dwTempDouble = (uint)dwBytesRead;
                                    break;
                                }
                            }
                            else if ((ripbuffer[dwTempDouble] == 0x80) &&
                                     (ripbuffer[dwTempDouble + 1] == 0x00) &&
                                     (((ripbuffer[dwTempDouble + 7] == 0x01) && (ReadLongBE(ref ripbuffer, dwTempDouble + 8) <= 48000)) ||
                                      ((ripbuffer[dwTempDouble + 7] == 0x02) && (ReadLongBE(ref ripbuffer, dwTempDouble + 8) <= 48000))) &&
                                     (ripbuffer[dwTempDouble + 16] == 0x01) &&
                                     (ripbuffer[dwTempDouble + 17] == 0xF4))
                            {
                                // ADX 
                                i64TestPointerLinkFlag = 0;
                                bolData = false;
                                bolAudio = false;
                                // ADX: a candidate needs 0x80 0x00 at +0, a channel byte of 1 or 2
                                // at +7 with a big-endian rate of at most 48,000 at +8, and 0x01
                                // 0xF4 at +16; i64TestPointer is its file offset.
                                i64TestPointer = i64TempLong + dwTempDouble - dwBytesRead;
                                // Big-endian 16-bit value at +2, used as the distance from the
                                // candidate to a block checked next; being 0 to 65,535, the > 0
                                // test excludes only zero.
                                i64TestPointerLinkFlag = ReadIntBE(ref ripbuffer, dwTempDouble + 2);
                                if ((ripbuffer[dwTempDouble + 16] == 0x01) &&
                                    (ripbuffer[dwTempDouble + 17] == 0xF4) &&
                                    (ripbuffer[dwTempDouble + 18] == 0x04) &&
                                    (ripbuffer[dwTempDouble + 19] == 0x08))
                                { // typical adx header
                                    // Bytes 0x04 0x08 at +18 select ADX_ENC instead of ADX for a
                                    // reported stream.
                                    bolAudio = true;
                                }

                                if ((i64TestPointerLinkFlag > 0) && (i64TestPointer >= 0))
                                {
                                    // Reads from the file at the linked offset, not from the
                                    // buffer, so the block may lie in a later chunk.
                                    fileSourceBinary.BaseStream.Position = i64TestPointer + i64TestPointerLinkFlag;
                                }

                                // A report needs the 32-bit word at the linked offset to equal a
                                // fixed value; the word is read even when the link is 0, and the
                                // position is restored at the end of this branch.
                                if ((fileSourceBinary.ReadInt32() == 0x49524329)
                                    && (i64TestPointerLinkFlag > 0) && (i64TestPointer >= 0))
                                { // check for Criwarex header
                                    byte[] pbRipbuffer = new byte[0x1000];
                                    fileSourceBinary.Read(pbRipbuffer, 0, 0x1000);
                                    // The 4 KB after that word is searched for the text SUDPS;
                                    // finding it rejects the candidate.
                                    for (dwTestPointerDouble = 0; dwTestPointerDouble < (0x1000 - 10); dwTestPointerDouble++)
                                    {
                                        if ((pbRipbuffer[dwTestPointerDouble] == 'S')
                                            && (pbRipbuffer[dwTestPointerDouble + 1] == 'U')
                                            && (pbRipbuffer[dwTestPointerDouble + 2] == 'D')
                                            && (pbRipbuffer[dwTestPointerDouble + 3] == 'P')
                                            && (pbRipbuffer[dwTestPointerDouble + 4] == 'S'))
                                        {
                                            bolData = true;
                                            break;
                                        }
                                    }

                                    pbRipbuffer = null;

                                    if (bolData == false)
                                    { // exclude SuperShinobi criware headers
                                        adpcmfile = new ADPCMFile();
                                        adpcmfile.SourcePath = sFullPath;
                                        if (bolAudio == true) adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.ADX_ENC;
                                        else adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.ADX;

                                        adpcmfile.StartOffset = i64TestPointer;
                                        // Channels come from byte 7, the only byte of the count
                                        // that the match tested.
                                        adpcmfile.NbOfChannels = ripbuffer[dwTempDouble + 7];
                                        adpcmfile.TotalSamples = ReadLongBE(ref ripbuffer, dwTempDouble + 12) * adpcmfile.NbOfChannels;
                                        adpcmfile.SampleRate = (int)ReadLongBE(ref ripbuffer, dwTempDouble + 8);
                                        // Bytes derive from samples as 18 per 32 total samples,
                                        // plus the link and 16: 1,000,000 samples per channel in
                                        // stereo give 2,000,000 / 32 * 18 = 1,125,000, then with a
                                        // link of 284, 1,125,300.
                                        adpcmfile.FileLength = (uint)(adpcmfile.TotalSamples / 32 * 18) + (uint)i64TestPointerLinkFlag + 16;

                                        // Streams of 80,000 bytes or less are not reported.
                                        if (adpcmfile.FileLength > 80000)
                                        {
                                            filefound(adpcmfile);
                                            fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                            dwTempDouble = (uint)dwBytesRead;
                                            break;
                                        }
                                        else adpcmfile = null;
                                    }
                                    else adpcmfile = null;
                                }
                                // Nothing was found: the position goes back from the check's
                                // reads to the chunk's end, where the header-less search expects it.
                                fileSourceBinary.BaseStream.Position = i64TempLong;
                            }
                            else if ((dwTempDouble % 16 == 0)
                                && (ripbuffer[dwTempDouble + 1] == 0x40)
                                && (ripbuffer[dwTempDouble + 2] <= 0x64)
                                && (ripbuffer[dwTempDouble + 3] == 0x00)
                                && ((ReadInt(ref ripbuffer, dwTempDouble + 8) == 22050)
                                    || (ReadInt(ref ripbuffer, dwTempDouble + 8) == 48000)
                                    || (ReadInt(ref ripbuffer, dwTempDouble + 8) == 17580)
                                    || (ReadInt(ref ripbuffer, dwTempDouble + 8) == 47999))
                                )
                            {
                                // The match also requires the buffer offset to be a multiple of
                                // 16, counted from the buffer start rather than the file start,
                                // and the 16-bit rate at +8 to be one of four fixed values; a
                                // nonzero byte at +10 skips this candidate.
                                if (ripbuffer[dwTempDouble + 10] == 0x00)
                                {
                                    adpcmfile = new ADPCMFile();
                                    adpcmfile.SourcePath = sFullPath;
                                    adpcmfile.StartOffset = i64TempLong - dwBytesRead + dwTempDouble;
                                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.PS2_WITHHEADER;
                                    adpcmfile.NbOfChannels = 2;
                                    // Length is the 16-bit value at +12 in 0x800-byte units: 50
                                    // gives 102,400 bytes, which passes the 80,000 minimum.
                                    adpcmfile.FileLength = (uint)(ReadInt(ref ripbuffer, dwTempDouble + 12) * 0x800);
                                    if (adpcmfile.FileLength > 80000)
                                    {
                                        adpcmfile.SampleRate = ReadInt(ref ripbuffer, dwTempDouble + 8);
                                        // 102,400 bytes make 6,400 frames, so 179,200 samples.
                                        adpcmfile.TotalSamples = adpcmfile.FileLength / 16 * 28;
                                        filefound(adpcmfile);
                                        fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset + adpcmfile.FileLength + 128;
                                        dwTempDouble = (uint)dwBytesRead;
                                        break;
                                    }
                                    else adpcmfile = null;
                                }
                            }
                        }

                        // try to find interleaved files
                        bolData = false;

                        // Header-less search over the same chunk, only when the header search left
                        // no descriptor and CheckForInterleave is on; candidates are 16-byte
                        // aligned buffer offsets.
                        if ((adpcmfile == null) && (m_CheckForInterleave))
                        {
                            dwTestChannelNo = 0;

                            // Stops 128 bytes short of the data read, as the header search does; a
                            // walk below may advance dwTestPointerDouble and refill the buffer,
                            // and the loop continues from there.
                            for (dwTestPointerDouble = 0; dwTestPointerDouble < dwBytesRead - 128; dwTestPointerDouble += 16)
                            {

                                bChannelsNo = 0;
                                bFirst = true;
                                // first found channel ...
                                if (
                                    (HINIBBLE(ripbuffer[dwTestPointerDouble + 16]) < 5) &&
                                    (LONIBBLE(ripbuffer[dwTestPointerDouble + 16]) <= 12) &&
                                    (ripbuffer[dwTestPointerDouble + 16] != 0x00) &&
                                    (ripbuffer[dwTestPointerDouble + 17] < 7))
                                {
                                    // A candidate needs a plausible frame at +16: high nibble of
                                    // its first byte under 5, low nibble at most 12, first byte
                                    // nonzero, second byte under 7. If every byte of the candidate
                                    // frame except byte 1 is then zero, bFirst stays true and
                                    // bChannelsNo becomes 1.
                                    for (int iTempLong = 0; iTempLong < 16; iTempLong++)
                                    {
                                        if ((iTempLong != 1) && (ripbuffer[dwTestPointerDouble + iTempLong] != 0))
                                        {
                                            bFirst = false;
                                        }
                                    }

                                    if (bFirst == true)
                                    {
                                        bChannelsNo = 1;
                                    }

                                    // File offset of the candidate frame, worked out from the
                                    // current position; the walk measures the stream from here.
                                    i64ChannelStart = fileSourceBinary.BaseStream.Position - dwBytesRead + dwTestPointerDouble;
                                    dwTempDouble = 0;

                                    // Walks frame by frame with dwTempDouble reused as the count
                                    // of bytes walked, 16 per pass; it ends on a fixed fill
                                    // pattern, an implausible frame, silence that fits the channel
                                    // state, or end of file.
                                    for (; ; )
                                    {
                                        // check whether channel header follows
                                        if (
                                                (ripbuffer[dwTestPointerDouble + 1] == 0x07) &&
                                             (ripbuffer[dwTestPointerDouble + 2] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 3] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 4] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 5] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 6] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 7] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 8] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 9] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 10] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 11] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 12] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 13] == 0x77) &&
                                             (ripbuffer[dwTestPointerDouble + 14] == 0x77))
                                        {
                                            // A frame whose byte 1 is 0x07 followed by thirteen
                                            // 0x77 bytes ends the walk with bolEOF set.
                                            bolEOF = true;
                                            break;
                                        }
                                        else if ((HINIBBLE(ripbuffer[dwTestPointerDouble]) > 5) ||
                                             (LONIBBLE(ripbuffer[dwTestPointerDouble]) > 12) ||
                                             (ripbuffer[dwTestPointerDouble + 1] > 7))
                                        {
                                            // A frame outside the nibble and flag limits ends the
                                            // walk without setting bolEOF.
                                            break;
                                        }
                                        // try next channel
                                        dwTestPointerDouble += 16;
                                        // Advances to the next frame and tests whether the 32
                                        // bytes from there, byte 1 excepted, are all zero.
                                        bolEOF = true;

                                        for (int iTempLong = 0; iTempLong < 32; iTempLong++)
                                        {
                                            if ((iTempLong != 1) && (ripbuffer[dwTestPointerDouble + iTempLong] != 0))
                                            {
                                                bolEOF = false;
                                            }
                                        }

                                        // check whether we got silence on the next channel, directly after first one
                                        if (bolEOF == true)
                                        {
                                            // Two silent frames end the walk; when no second
                                            // channel has been recorded they also clear bFirst, so
                                            // only the PS2_INTERLEAVE layout can result.
                                            if (bChannelsNo == 2)
                                            {
                                                // one channel still silence but we already have found one channel with signal
                                                break;
                                            }
                                            else
                                            {
                                                bFirst = false;
                                                break;
                                            }
                                        }

                                        // bolEOF now means the single next frame is silent, byte 1
                                        // excepted.
                                        bolEOF = true;

                                        for (int iTempLong = 0; iTempLong < 16; iTempLong++)
                                        {
                                            if ((iTempLong != 1) && (ripbuffer[dwTestPointerDouble + iTempLong] != 0))
                                            {
                                                bolEOF = false;
                                            }
                                        }

                                        if (ripbuffer[dwTestPointerDouble + 1] == 0x02 || ripbuffer[dwTestPointerDouble + 1] == 0x03)
                                        {
                                            // After 0x20000 bytes walked, a frame with flag 2 or 3
                                            // and first byte 0x0C is treated like a silent frame.
                                            if (ripbuffer[dwTestPointerDouble] == 0xC && dwTempDouble >= 0x20000)
                                            {
                                                // looped end of music file
                                                bolEOF = true;
                                            }
                                        }

                                        // A flag byte of 4 ends the walk at once, with bFirst
                                        // false and bolEOF true, and sets bolData, which later
                                        // moves StartOffset back 0x400 and adds 1024 to the
                                        // length.
                                        if (ripbuffer[dwTestPointerDouble + 1] == 0x04)
                                        {
                                            bFirst = false;
                                            bolEOF = true;
                                            bChannelsNo = 0;
                                            bolData = true;
                                        }

                                        // With bFirst false any end condition stops the walk; with
                                        // bFirst true the first silent frame records the second
                                        // channel's distance and the next one stops the walk.
                                        if (bolEOF == true && bFirst == false)
                                        {
                                            break;
                                        }
                                        else if (bolEOF == true)
                                        {
                                            if (bChannelsNo == 1)
                                            {
                                                // Bytes walked when the second silent frame appears;
                                                // 16 is added to it later to give the Interleave.
                                                dwTestChannelNo = dwTempDouble;
                                                bChannelsNo = 2;
                                            }
                                            else if (bChannelsNo == 2)
                                            {
                                                break;
                                            }
                                        }

                                        // Near the end of the buffer the walk refills: at end of
                                        // file it stops with bolEOF set, otherwise it steps back
                                        // 48 bytes, rereads 32 KB and carries on from buffer index
                                        // 0.
                                        if (dwTestPointerDouble >= dwBytesRead - 128)
                                        {
                                            if (fileSourceBinary.BaseStream.Position >= i64SourceLength)
                                            {
                                                bolEOF = true;
                                                break;
                                            }

                                            fileSourceBinary.BaseStream.Position -= 3 * 16;
                                            dwTestPointerDouble = 0;
                                            dwBytesRead = fileSourceBinary.Read(ripbuffer, 0, 0x8000);
                                        }

                                        dwTempDouble += 16;
                                    }

                                    // Recomputes the walked distance from file positions so it
                                    // holds across refills: the current frame's file offset minus
                                    // i64ChannelStart.
                                    dwTempDouble = (uint)(fileSourceBinary.BaseStream.Position - dwBytesRead + dwTestPointerDouble - i64ChannelStart);

                                    // Only a walk longer than 0x6000 bytes (24,576) builds a
                                    // descriptor; a shorter one that ended on an end condition
                                    // just moves the candidate pointer.
                                    if ((bolEOF == true) || (dwTempDouble > 0x6000))
                                    {
                                        if (dwTempDouble > 0x6000)
                                        {
                                            adpcmfile = new ADPCMFile();
                                            adpcmfile.SourcePath = sFullPath;

                                            // The MIB layout needs bFirst still set, a second
                                            // channel found, and its distance at most 0x20000;
                                            // anything else is reported as PS2_INTERLEAVE with a
                                            // fixed Interleave of 2000.
                                            if ((bFirst == true) && (bChannelsNo == 2) && (dwTestChannelNo <= 0x20000))
                                            {
                                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.MIB;
                                                // dwTestChannelNo counts from the frame after the
                                                // first channel's silent first frame.
                                                adpcmfile.Interleave = dwTestChannelNo + 16;
                                                adpcmfile.NbOfChannels = 2;
                                                adpcmfile.SampleRate = 44100;
                                                adpcmfile.StartOffset = i64ChannelStart;
                                                // Total length is the walked distance plus the first
                                                // channel's span: with 0x9000 walked and 0x7FF0
                                                // recorded, 0x10FF0.
                                                adpcmfile.FileLength = dwTempDouble + dwTestChannelNo;

                                                // A MIB result under 0x10000 bytes gets no callback:
                                                // the reader is moved past it and the for loop ends
                                                // with adpcmfile still set, so the next chunk starts
                                                // at its end.
                                                if (adpcmfile.FileLength < 0x10000)
                                                {
                                                    fileSourceBinary.BaseStream.Position = i64ChannelStart + dwTempDouble + dwTestChannelNo + 128;
                                                    dwTestPointerDouble = (uint)dwBytesRead;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.PS2_INTERLEAVE;
                                                adpcmfile.Interleave = 2000;
                                                adpcmfile.NbOfChannels = 2;
                                                adpcmfile.SampleRate = 44100;

                                                // With bolData the start moves back 0x400 bytes,
                                                // matching the 1024 added to the length below.
                                                if (bolData == true) i64ChannelStart -= 0x400;

                                                adpcmfile.StartOffset = i64ChannelStart;
                                                // Kawasaki SnowMobile, check for offset -16
                                                if ((adpcmfile.StartOffset >= 16) && (bolData == false))
                                                {
                                                    // Reads the 32-bit word 16 bytes before the start;
                                                    // if it is zero, the start moves 16 bytes forward.
                                                    fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset - 16;
                                                    if (fileSourceBinary.ReadInt32() == 0)
                                                    {
                                                        adpcmfile.StartOffset += 16;
                                                    }
                                                }

                                                fileSourceBinary.BaseStream.Position = adpcmfile.StartOffset;
                                                fileSourceBinary.ReadByte();
                                                // Reads the second byte at the chosen start; if it
                                                // exceeds 7 the start goes back to i64ChannelStart,
                                                // undoing the 16-byte shift.
                                                if (fileSourceBinary.ReadByte() > 0x07) adpcmfile.StartOffset = i64ChannelStart;
                                                // Length is the walked distance plus 1024 when
                                                // bolData moved the start back, plus 32 otherwise.
                                                if (bolData == true) adpcmfile.FileLength = dwTempDouble + 1024;
                                                else adpcmfile.FileLength = dwTempDouble + 32;
                                            }

                                            // 28 samples per 16 bytes of the whole length, with
                                            // channels not split; FileName is set empty since no
                                            // header supplies one.
                                            adpcmfile.TotalSamples = adpcmfile.FileLength / 16 * 28;
                                            adpcmfile.FileName = "";
                                            filefound(adpcmfile);
                                            // The resume point is based on i64ChannelStart rather
                                            // than StartOffset, so the 16-byte shift above does
                                            // not move it.
                                            fileSourceBinary.BaseStream.Position = i64ChannelStart + adpcmfile.FileLength + 128;
                                            dwTestPointerDouble = (uint)dwBytesRead;
                                            break;
                                        }
                                        else if ((bolEOF == true) && (dwTempDouble >= 16) && (dwTestPointerDouble != 0))
                                        {
                                            // it seems we have found the bug
                                            dwTestPointerDouble -= 16;
                                        }

                                    }
                                }
                            }
                        }
                        // A chunk that reaches the end of the file ends the scan once it has been
                        // searched and nothing was found in it.
                        if ((adpcmfile == null) && (i64TempLong == i64SourceLength))
                        {
                            break;
                        }
                        // No find: the next chunk starts 128 bytes before this one's end, exactly
                        // where this chunk's candidate offsets stopped, e.g. a chunk ending at
                        // 32,768 is followed by a read at 32,640. A find: the position was set 128
                        // past the stream, so the next read starts at its end.
                        if (adpcmfile == null) fileSourceBinary.BaseStream.Position = i64TempLong - 128;
                        else fileSourceBinary.BaseStream.Position -= 128;
                    }
                    while (dwBytesRead != 0);
                }
            }
            catch (Exception e)
            {
                // Any exception from the parsers or the scan, such as an end-of-stream read or a
                // division by zero, is shown to the user; streams already passed to filefound stay
                // reported and the file is closed below.
                MessageBox.Show(e.Message);
            }

            adpcmfile = null;
            ripbuffer = null;
            // Closing the reader closes the underlying FileStream, so a descriptor holding this
            // reader cannot read through it once RipFile returns; the Close on the stream after it
            // has no further effect.
            fileSourceBinary.Close();
            fileSourceBinary = null;
            streamSourceFile.Close();
            streamSourceFile = null;
        }

        /// <summary>
        /// Walks a RIFF/CDXA image one 2352-byte sector at a time from offset 60 and groups sectors
        /// into runs in a 256-entry table indexed by buffer byte 1. A run is reported when a
        /// closing sector arrives, and runs still open at the end are reported after the file is
        /// closed. Sectors whose 2304 bytes from offset 8 are all zero are skipped, and
        /// StopProcessNow is not polled.
        /// </summary>
        private void RipCDXA(string sFullPath, FileFound filefound, UpdateProgress updatep)
        {
            Stream streamSourceFile = new FileStream(sFullPath, FileMode.Open, FileAccess.Read);
            Int64 i64SourceLength = streamSourceFile.Length;
            Int64 i64CD2336FilePos = 0;
            byte bSubmode;
            bool bolEOF = false, bolDataPresent = false;
            BinaryReader fileSourceBinary = new BinaryReader(streamSourceFile);
            Decoder_XA XAD = new Decoder_XA();

            // Starting at 60 and reading 2352 bytes per sector keeps every read at the same place
            // within a sector; the reported StartOffset uses the same 60-byte base.
            fileSourceBinary.BaseStream.Position = 60;
            byte[] btemp2336 = new byte[2352];
            // iSectorCounter is incremented before each read, so the first sector is 1 and 0 can
            // mark an empty slot.
            UInt32 iSectorCounter = 0, t = 0;
            CDXA_File[] XAFile = new CDXA_File[256];

            do
            {
                // Progress is reported before every sector read.
                updatep((fileSourceBinary.BaseStream.Position), (fileSourceBinary.BaseStream.Length));
                iSectorCounter++;

                if (fileSourceBinary.Read(btemp2336, 0, 2352) > 0)
                {
                    bolDataPresent = true;
                    // bolDataPresent starts true and stays true only if all 2304 bytes from offset
                    // 8 are zero; only sectors where it ends false, that is with some nonzero
                    // data, are examined further.
                    for (t = 0; t < 2304; t++)
                    {
                        if (btemp2336[t + 8] != 0)
                        {
                            bolDataPresent = false;
                            break;
                        }
                    }

                    if (bolDataPresent == false)
                    {
                        if (m_XASearchEmptyBuffer)
                        {
                            // Offset 2176 into the sector: the 16 bytes at 2184 to 2199 must all
                            // be 0x0C and the 112 bytes at 2200 to 2311 all zero for bolEOF to
                            // stay true; the outer loop runs once. With the option off, bolEOF
                            // stays false for the whole run.
                            i64CD2336FilePos = 2352 - 176;
                            bolEOF = true;
                            for (UInt32 a = 0; a < 1; a++)
                            {
                                for (UInt32 s = 0; s <= 15; s++)
                                {
                                    if (btemp2336[(a * 128) + 8 + s + i64CD2336FilePos] != 0x0C)
                                        bolEOF = false;
                                }

                                if (bolEOF == true)
                                {
                                    for (UInt32 s = 0; s <= 111; s++)
                                    {
                                        if (btemp2336[(a * 128) + 24 + s + i64CD2336FilePos] != 0x00)
                                            bolEOF = false;
                                    }
                                }
                            }
                        }

                        // Byte 2 equal to 100 adds the sector to the run for channel byte 1,
                        // opening it if the slot is empty; a sector that matched the end pattern
                        // takes the else branch instead.
                        if ((btemp2336[2] == 100) && (bolEOF == false))
                        {
                            // new file found  
                            if (XAFile[btemp2336[1]].BeginSector == 0)
                            {
                                // The first sector of a run fixes its start and its coding byte;
                                // later sectors only extend it.
                                XAFile[btemp2336[1]].BeginSector = iSectorCounter;
                                XAFile[btemp2336[1]].CodingInfo = btemp2336[3];
                            }

                            XAFile[btemp2336[1]].EndSector = iSectorCounter;
                            // Each sector adds 2304 bytes and 8064 samples, whatever its coding
                            // byte says.
                            XAFile[btemp2336[1]].FileSize += 2304;
                            XAFile[btemp2336[1]].TotalSamples += 8064;
                        }
                        else if ((btemp2336[2] == 0xE4) || (bolEOF == true))
                        {
                            // new file found  
                            if (bolEOF == true)
                            {
                                // With bolEOF the closing sector is counted into the run first; a
                                // sector whose byte 2 is 0xE4 closes the run without being
                                // counted.
                                XAFile[btemp2336[1]].EndSector = iSectorCounter;
                                XAFile[btemp2336[1]].FileSize += 2304;
                                XAFile[btemp2336[1]].TotalSamples += 8064;
                            }

                            // A closing sector for an empty slot reports nothing.
                            if (XAFile[btemp2336[1]].BeginSector != 0) // start/end found for one file
                            {
                                XAFile[btemp2336[1]].EndSector = iSectorCounter;

                                ADPCMFile adpcmfile = new ADPCMFile();
                                adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.CDXA;

                                // set sample rate
                                bSubmode = XAD.AUDIO_CODING_GET_FREQ(XAFile[btemp2336[1]].CodingInfo);
                                // The frequency code maps 0 to 37,800 Hz and 1 to 18,900 Hz; any
                                // other code gives 0.
                                switch (bSubmode)
                                {
                                    case 0x00:
                                        adpcmfile.SampleRate = 37800;
                                        break;
                                    case 0x01:
                                        adpcmfile.SampleRate = 18900;
                                        break;
                                    default:
                                        adpcmfile.SampleRate = 0;
                                        break;
                                }

                                // set xa bits
                                bSubmode = XAD.AUDIO_CODING_GET_BPS(XAFile[btemp2336[1]].CodingInfo);
                                switch (bSubmode)
                                {
                                    case 0x00:
                                        adpcmfile.XABits = 4;
                                        break;
                                    case 0x01:
                                        adpcmfile.XABits = 8;
                                        break;
                                    default:
                                        adpcmfile.XABits = 0;
                                        break;
                                }

                                // chanels
                                bSubmode = XAD.AUDIO_CODING_GET_STEREO(XAFile[btemp2336[1]].CodingInfo);
                                switch (bSubmode)
                                {
                                    case 0x00:
                                        adpcmfile.NbOfChannels = 1;
                                        break;
                                    case 0x01:
                                        adpcmfile.NbOfChannels = 2;
                                        break;
                                    default:
                                        adpcmfile.NbOfChannels = 0;
                                        break;
                                }

                                adpcmfile.FileLength = XAFile[btemp2336[1]].FileSize;
                                // Total samples are split across channels: 10 stereo sectors give
                                // 80,640 / 2 = 40,320. A stereo code other than 0 or 1 gives 0
                                // channels, this division throws, and the exception leaves
                                // RipFile, since RipCDXA runs outside its try block.
                                adpcmfile.TotalSamples = XAFile[btemp2336[1]].TotalSamples / adpcmfile.NbOfChannels;

                                adpcmfile.SourcePath = sFullPath;
                                // Byte offset of the run's first sector: BeginSector 1 gives 60,
                                // BeginSector 3 gives 2 * 2352 + 60 = 4764.
                                adpcmfile.StartOffset = (XAFile[btemp2336[1]].BeginSector - 1) * (2352) + 60;
                                filefound(adpcmfile);

                                // The slot is cleared so a later sector with the same channel byte
                                // opens a new run.
                                XAFile[btemp2336[1]].BeginSector = 0;
                                XAFile[btemp2336[1]].Channel = 0;
                                XAFile[btemp2336[1]].EndSector = 0;
                                XAFile[btemp2336[1]].CodingInfo = 0;
                                XAFile[btemp2336[1]].FileSize = 0;
                                XAFile[btemp2336[1]].TotalSamples = 0;

                                adpcmfile = null;
                            }
                        }
                    }
                }
            }
            while (fileSourceBinary.BaseStream.Position < fileSourceBinary.BaseStream.Length);
            // Closing the reader also closes the stream; the leftover runs below are built from
            // the table alone.
            fileSourceBinary.Close();

            // just in case :o)
            for (Int32 i = 0; i < 80; i++)
            {
                // Runs that never saw a closing sector are reported here for slots 0 to 79, with
                // the same field mapping as above.
                if (XAFile[i].BeginSector != 0)
                {
                    ADPCMFile adpcmfile = new ADPCMFile();
                    adpcmfile.ADPCMType = ADPCMFile.ADPCM_TYPE.CDXA;

                    // set sample rate
                    bSubmode = XAD.AUDIO_CODING_GET_FREQ(XAFile[i].CodingInfo);
                    switch (bSubmode)
                    {
                        case 0x00:
                            adpcmfile.SampleRate = 37800;
                            break;
                        case 0x01:
                            adpcmfile.SampleRate = 18900;
                            break;
                        default:
                            adpcmfile.SampleRate = 0;
                            break;
                    }

                    // set xa bits
                    bSubmode = XAD.AUDIO_CODING_GET_BPS(XAFile[i].CodingInfo);
                    switch (bSubmode)
                    {
                        case 0x00:
                            adpcmfile.XABits = 4;
                            break;
                        case 0x01:
                            adpcmfile.XABits = 8;
                            break;
                        default:
                            adpcmfile.XABits = 0;
                            break;
                    }

                    // chanels
                    bSubmode = XAD.AUDIO_CODING_GET_STEREO(XAFile[i].CodingInfo);
                    switch (bSubmode)
                    {
                        case 0x00:
                            adpcmfile.NbOfChannels = 1;
                            break;
                        case 0x01:
                            adpcmfile.NbOfChannels = 2;
                            break;
                        default:
                            adpcmfile.NbOfChannels = 0;
                            break;
                    }

                    adpcmfile.FileLength = XAFile[i].FileSize;
                    adpcmfile.TotalSamples = XAFile[i].TotalSamples / adpcmfile.NbOfChannels;

                    adpcmfile.SourcePath = sFullPath;
                    adpcmfile.StartOffset = (XAFile[i].BeginSector - 1) * (2352) + 60;
                    filefound(adpcmfile);

                    adpcmfile = null;
                }
            }
        }
        
        /// <summary>
        /// Little-endian 16-bit value: bytes 44 AC give 44100; the result is 0 to 65,535 and never
        /// negative.
        /// </summary>
        private int ReadInt(ref byte[] buffer, uint Offset) { return ((buffer[Offset + 1] << 8) | buffer[Offset]); }
        /// <summary>
        /// Little-endian 32-bit value: bytes 44 AC 00 00 give 44100. A top byte of 0x80 or more
        /// makes the int sum negative, and the cast to uint, unchecked by default, keeps the same
        /// bits.
        /// </summary>
        private uint ReadLong(ref byte[] buffer, uint Offset) { return (uint)((buffer[Offset + 3] << 24) + (buffer[Offset + 2] << 16) + (buffer[Offset + 1] << 8) + (buffer[Offset])); }
        /// <summary>
        /// Returns 0 to 65,535; the ADX branch uses it for the 16-bit link at +2.
        /// </summary>
        private int ReadIntBE(ref byte[] buffer, uint Offset) { return ((buffer[Offset] << 8) | buffer[Offset + 1]); }
        /// <summary>
        /// ReadLongBE assembles four bytes with the highest byte first (big-endian): bytes 00 00 AC 44
        /// give 44100. ReadIntBE does the same for two bytes.
        /// </summary>
        private uint ReadLongBE(ref byte[] buffer, uint Offset) { return (uint)((buffer[Offset] << 24) + (buffer[Offset + 1] << 16) + (buffer[Offset + 2] << 8) + (buffer[Offset + 3])); }

        // byte->nibble stuff
        private byte HINIBBLE(byte bByte) { return (byte)((bByte & 0xF0) >> 4); }
        /// <summary>
        /// Pairs with HINIBBLE above: for 0xC7 HINIBBLE gives 0x0C and this gives 7; the interleave
        /// search checks both halves of a frame's first byte against its limits.
        /// </summary>
        private byte LONIBBLE(byte bByte) { return (byte)(bByte & 0x0F); }
    }
}
