/*
 * Decodes 4-bit VAG ADPCM, or raw 16-bit PCM, from a file into the per-channel sample buffers of
 * an ADPCMFile. fillbufferVAG walks fixed 16-byte frames with interleaved channels and loop
 * rewinds, while fillbufferVS reads length-prefixed blocks, one per channel per call. Both hand
 * each compressed frame to VAGdecodebuffer, which expands it to 28 samples using two history
 * values kept on the channel, so frames must arrive in file order. File offsets, sample counts and
 * loop state persist on the ADPCMFile between calls, and each call refills its buffers from output
 * offset zero.
 */
namespace TestPlayer
{
    internal class PS2Decoder
    {
        /// <summary>
        /// Prediction coefficients indexed by the frame's filter number: column 0 weights the
        /// previous sample and column 1 the one before it. Row 0 is all zero, so filter 0 outputs
        /// the scaled nibble alone.
        /// </summary>
        double[,] VAG_f = {
                {0, 0 },
                {  60.0 / 64.0,  0.0 },    /*  R - 1 R - 2 */
                { 115.0 / 64.0, -52.0 / 64.0 }, /*  R - 1 R - 2 */
                {  98.0 / 64.0, -55.0 / 64.0 }, /*  R - 1 R - 2 */
                { 122.0 / 64.0, -60.0 / 64.0 }, /*  R - 1 R - 2 */
            };

        /// <summary>
        /// Expands one 16-byte frame into 28 samples at the channel's OutputBufferWriteOffset. It
        /// always returns 0. On an unknown filter or flag byte 7 it writes nothing and leaves the
        /// history unchanged, but the callers still advance their offsets by 28.
        /// </summary>
        private int VAGdecodebuffer(byte[] bufferInput, ref ADPCMChannel CurrentChannel)
        {
            int predict_nr, i;
            // History carried from the previous frame of this channel; it is stored back at the
            // end, so the next frame's prediction continues seamlessly.
            double s_1 = CurrentChannel.PreviousSample;
            var s_2 = CurrentChannel.CurrentSample;

            // The header byte holds the filter number in its high nibble and the shift amount in
            // its low nibble, e.g. 0x2A gives filter 2, shift 10.
            predict_nr = bufferInput[0] >> 4;
            // Upto 5 Hardcoded filters.
            if (predict_nr >= 5 || predict_nr < 0)
            {
                return 0;
            }
            i = bufferInput[0] & 0xf;
            // Byte 1 holds the frame flags; value 7 is handled as the end marker.
            if (bufferInput[1] == 7)/* check flags */
            {
                return 0; /* and quit because there's nothing left to parse */
            }

            double samples_dbl;
            int samples_nibble;
            ulong j;
            for (j = 0; j < 28; j += 2)
            {
                // Shifting the nibble to the top of a short sign-extends it, then >> i scales it
                // down, e.g. nibble 0xF becomes -4096 and with shift 10 gives -4, nibble 7 gives
                // 28672 >> 10 = 28.
                samples_nibble = (short)((bufferInput[j / 2 + 2] & 0xf) << 12);
                // New sample equals the scaled nibble plus the two weighted history samples,
                // computed in double so the history keeps its fraction between samples.
                samples_dbl = (samples_nibble >> i) + s_1 * VAG_f[predict_nr, 0] + s_2 * VAG_f[predict_nr, 1];
                // Bytes 2 to 15 each give two samples, low nibble first, so j runs 0, 2, ... 26
                // and fills 28 consecutive slots.
                CurrentChannel.ChannelBuffer[j + CurrentChannel.OutputBufferWriteOffset] = (short)(samples_dbl + 0.5);
                s_2 = s_1;
                s_1 = samples_dbl;

                samples_nibble = (short)((bufferInput[j / 2 + 2] >> 4) << 12);
                samples_dbl = (samples_nibble >> i) + s_1 * VAG_f[predict_nr, 0] + s_2 * VAG_f[predict_nr, 1];
                CurrentChannel.ChannelBuffer[j + CurrentChannel.OutputBufferWriteOffset + 1] = (short)(samples_dbl + 0.5);
                s_2 = s_1;
                s_1 = samples_dbl;
            }

            CurrentChannel.PreviousSample = s_1;
            CurrentChannel.CurrentSample = s_2;
            return 0;
        }

        /// <summary>
        /// Fills the channel buffers frame by frame and returns the bytes produced, counting all
        /// channels as 16-bit. Left and right frames are decoded in turn within each pass.
        /// </summary>
        public int fillbufferVAG(ADPCMFile ADPCMFile)
        {

            var inputBuffer = new byte[16];

            uint i = 0;
            bool EmptyFrame;
            bool LoopFlag;
            long ReadSize;

            ulong ByteIndex = 0;
            short Sample;

            ADPCMFile.ChannelLeft.OutputBufferWriteOffset = 0;
            ADPCMFile.ChannelRight.OutputBufferWriteOffset = 0;

            // History is cleared only at the very start of playback; a loop rewind keeps the last
            // decoded values.
            if (ADPCMFile.NbSamplesPlayed == 0)
            {
                ADPCMFile.ChannelLeft.PreviousSample = 0.0;   /* for context in PSX decoder */
                ADPCMFile.ChannelLeft.CurrentSample = 0.0;    /* for context in PSX decoder */
                ADPCMFile.ChannelRight.PreviousSample = 0.0;   /* for context in PSX decoder */

                ADPCMFile.ChannelRight.CurrentSample = 0.0;    /* for context in PSX decoder */
            }

            do
            {
                //Detect end of file or end of loop
                if (ADPCMFile.NbSamplesPlayed >= ADPCMFile.TotalSamples && !ADPCMFile.CanLoop)
                {
                    // Per-channel sample count times 2 bytes times channel count, e.g. 1000 stereo
                    // samples give 4000 bytes.
                    return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2 * ADPCMFile.NbOfChannels));
                }

                // At each Interleave boundary, skip over the other channel's block, except on the
                // very first read at StartOffset.
                if (ADPCMFile.ChannelLeft.InputDoneOffset % ADPCMFile.Interleave == 0 && ADPCMFile.ChannelLeft.InputFileReadOffset != ADPCMFile.ChannelLeft.StartOffset && ADPCMFile.Interleave != 16)
                {
                    ADPCMFile.ChannelLeft.InputFileReadOffset += ADPCMFile.Interleave;
                }

                // With 16-byte interleave in stereo, left and right frames alternate, so every
                // read after the first skips one right frame.
                if (ADPCMFile.Interleave == 16 && ADPCMFile.NbOfChannels == 2 && ADPCMFile.ChannelLeft.InputFileReadOffset != ADPCMFile.ChannelLeft.StartOffset)
                {
                    ADPCMFile.ChannelLeft.InputFileReadOffset += ADPCMFile.Interleave;
                }

                ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Seek(ADPCMFile.ChannelLeft.InputFileReadOffset, System.IO.SeekOrigin.Begin);
                ReadSize = ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(inputBuffer, 0, 16);
                // NbSamplesPlayed counts both channels, hence the division. The first time
                // playback reaches LoopStart, LoopStart is replaced by the file position of the
                // frame just read, and the input progress of both channels is saved for rewinds.
                if (!ADPCMFile.LoopSet && ADPCMFile.NbSamplesPlayed / (ADPCMFile.NbOfChannels) >= ADPCMFile.LoopStart)
                {

                    ADPCMFile.LoopSet = true;
                    ADPCMFile.LoopStartSample = ADPCMFile.LoopStart * 2;
                    ADPCMFile.LoopStart = (uint)ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Position - 16; /* get current file pos */
                    ADPCMFile.ChannelLeft.InputDoneOffsetSaveForLoop = ADPCMFile.ChannelLeft.InputDoneOffset;
                    ADPCMFile.ChannelRight.InputDoneOffsetSaveForLoop = ADPCMFile.ChannelRight.InputDoneOffset;

                }
                // A frame of sixteen zero bytes is treated like end of data and can trigger a
                // loop.
                EmptyFrame = true;
                if (ReadSize != 0)
                {
                    for (i = 0; i < 16; i++)
                    {
                        if (inputBuffer[i] != 0)
                        {

                            EmptyFrame = false;
                        }
                    }
                }

                // A frame whose header byte is 12 and whose bytes 2 to 15 are all zero is skipped:
                // nothing is decoded, but the input offsets still advance.
                LoopFlag = true;
                if (ReadSize != 0)
                {
                    if (inputBuffer[0] != 12)
                    {
                        LoopFlag = false;
                    }
                    else
                    {
                        for (i = 2; i < 16; i++)
                        {
                            if (inputBuffer[i] != 0)
                            {
                                LoopFlag = false;
                            }
                        }
                    }
                }

                // The first frame of a file with a header is zeroed after the empty and loop
                // checks, so it decodes to 28 silent samples instead of ending playback.
                if (ADPCMFile.ADPCMType == ADPCMFile.ADPCM_TYPE.PS2_WITHHEADER && ADPCMFile.NbSamplesPlayed == 0)
                {
                    for (i = 0; i < 16; i++)
                    {
                        inputBuffer[i] = 0;
                    }

                }
                if (ReadSize == 0 || EmptyFrame)
                {
                    if (ADPCMFile.LoopSet && ADPCMFile.CanLoop)
                    { /* Empty Frame There */
                        // Counts loops down: from 1 the count reaches 0, which rewinds once more
                        // and clears CanLoop; from 0 it reaches -1 and returns what was filled so
                        // far.
                        ADPCMFile.NumOfLoops--;
                        if (ADPCMFile.NumOfLoops >= 0)
                        { /* if not counted to zero yet */
                            if (ADPCMFile.NumOfLoops == 0)
                            { /* if just counted to zero */
                                ADPCMFile.CanLoop = false;
                            }
                            ADPCMFile.ChannelLeft.InputFileReadOffset = ADPCMFile.LoopStart; /* back to the position to loop */
                            ADPCMFile.ChannelRight.InputFileReadOffset = ADPCMFile.ChannelLeft.InputFileReadOffset + ADPCMFile.Interleave; /* back to the position to loop */
                            ADPCMFile.ChannelLeft.InputDoneOffset = ADPCMFile.ChannelLeft.InputDoneOffsetSaveForLoop;
                            ADPCMFile.ChannelRight.InputDoneOffset = ADPCMFile.ChannelRight.InputDoneOffsetSaveForLoop;
                            // Restores the played count from the value saved when the loop point
                            // was found; continue then rereads from LoopStart.
                            ADPCMFile.NbSamplesPlayed = ADPCMFile.LoopStartSample * 2; //Go to loop sample;

                            continue;
                        }
                        else
                        {

                            return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2 * ADPCMFile.NbOfChannels));

                        }
                    }

                }
                //Detect end of file or end of loop
                if (ReadSize == 0)
                {
                    return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2 * ADPCMFile.NbOfChannels));

                }

                // Compressed frames give 28 samples per channel; uncompressed frames give 8.
                if (ADPCMFile.Compressed)
                {
                    if (!LoopFlag)
                    {


                        VAGdecodebuffer(inputBuffer, ref ADPCMFile.ChannelLeft);
                        ADPCMFile.ChannelLeft.OutputBufferWriteOffset += 28;
                        ADPCMFile.NbSamplesPlayed += 28;

                    }

                    ADPCMFile.ChannelLeft.InputFileReadOffset += 16;
                    ADPCMFile.ChannelLeft.InputDoneOffset += 16;

                }
                else
                {//Sample decoding

                    ByteIndex = 0;
                    for (i = 0; i < 8; i++)
                    {

                        // Uncompressed frames hold little-endian 16-bit samples, e.g. bytes 0x34,
                        // 0x12 give 0x1234.
                        Sample = (short)((inputBuffer[ByteIndex + 1] << 8) | (inputBuffer[ByteIndex]));
                        ADPCMFile.ChannelLeft.ChannelBuffer[i + ADPCMFile.ChannelLeft.OutputBufferWriteOffset] = Sample;
                        ByteIndex += 2;

                    }

                    ADPCMFile.ChannelLeft.OutputBufferWriteOffset += 8;
                    ADPCMFile.NbSamplesPlayed += 8;

                    ADPCMFile.ChannelLeft.InputFileReadOffset += 16;
                    ADPCMFile.ChannelLeft.InputDoneOffset += 16;
                }


                // The right frame reuses inputBuffer, and its skip decision comes from LoopFlag
                // computed on the left frame.
                if (ADPCMFile.NbOfChannels == 2)
                {

                    // Mirrors the left skip, with the right channel's first block taken to start
                    // one Interleave after the left StartOffset.
                    if (ADPCMFile.ChannelRight.InputDoneOffset % ADPCMFile.Interleave == 0 && ADPCMFile.ChannelRight.InputFileReadOffset != ADPCMFile.Interleave + ADPCMFile.ChannelLeft.StartOffset)
                    {
                        ADPCMFile.ChannelRight.InputFileReadOffset += ADPCMFile.Interleave;
                    }

                    ADPCMFile.ChannelRight.FileBinaryReader.BaseStream.Seek(ADPCMFile.ChannelRight.InputFileReadOffset, System.IO.SeekOrigin.Begin);
                    ADPCMFile.ChannelRight.FileBinaryReader.BaseStream.Read(inputBuffer, 0, 16);

                    if (ADPCMFile.Compressed)
                    {
                        if (!LoopFlag)
                        {

                            VAGdecodebuffer(inputBuffer, ref ADPCMFile.ChannelRight);
                            ADPCMFile.ChannelRight.OutputBufferWriteOffset += 28;
                            ADPCMFile.NbSamplesPlayed += 28;

                        }
                        ADPCMFile.ChannelRight.InputDoneOffset += 16;
                        ADPCMFile.ChannelRight.InputFileReadOffset += 16;

                    }
                    else
                    {//Sample decoding

                        ByteIndex = 0;
                        for (i = 0; i < 8; i++)
                        {

                            Sample = (short)((inputBuffer[ByteIndex + 1] << 8) | (inputBuffer[ByteIndex]));
                            ADPCMFile.ChannelRight.ChannelBuffer[i + ADPCMFile.ChannelRight.OutputBufferWriteOffset] = Sample;
                            ByteIndex += 2;

                        }

                        ADPCMFile.ChannelRight.OutputBufferWriteOffset += 8;
                        ADPCMFile.NbSamplesPlayed += 8;

                        ADPCMFile.ChannelRight.InputFileReadOffset += 16;
                        ADPCMFile.ChannelRight.InputDoneOffset += 16;
                    }


                }




            } while (ADPCMFile.ChannelLeft.OutputBufferWriteOffset < (ADPCMFile.BufferLength / (ADPCMFile.NbOfChannels * 2)) - 56);



            // The loop above continues only while the left offset is more than 56 samples below
            // the per-channel capacity. For BufferLength 8192 in stereo that capacity is 2048, so
            // filling stops once the offset reaches 1992 or more.
            return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2 * ADPCMFile.NbOfChannels));

        }

        /// <summary>
        /// Decodes one length-prefixed block for the left channel and, in stereo, the block that
        /// follows it for the right. It returns 0 once the read offset passes FileLength.
        /// </summary>
        public int fillbufferVS(ADPCMFile ADPCMFile)
        {

            var inputBuffer = new byte[16];
            byte[] fileBuffer;

            int ReadSize = 0;

            ADPCMFile.ChannelLeft.OutputBufferWriteOffset = 0;
            ADPCMFile.ChannelRight.OutputBufferWriteOffset = 0;
            // Each call reads into a new fileBuffer, so the offset within it starts again at zero.
            ADPCMFile.ChannelLeft.InputBufferReadOffset = 0;
            ADPCMFile.ChannelRight.InputBufferReadOffset = 0;

            if (ADPCMFile.NbSamplesPlayed == 0)
            {
                ADPCMFile.ChannelLeft.PreviousSample = 0.0;   /* for context in PSX decoder */
                ADPCMFile.ChannelLeft.CurrentSample = 0.0;    /* for context in PSX decoder */
                ADPCMFile.ChannelRight.PreviousSample = 0.0;   /* for context in PSX decoder */

                ADPCMFile.ChannelRight.CurrentSample = 0.0;    /* for context in PSX decoder */
            }



            if (ADPCMFile.ChannelLeft.InputFileReadOffset >= ADPCMFile.FileLength)
            {

                return 0;
            }


            ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Seek(ADPCMFile.ChannelLeft.InputFileReadOffset, System.IO.SeekOrigin.Begin);
            // Each block starts with a little-endian 32-bit size, clamped to what the stream still
            // holds.
            ReadSize = ClampBlockSize(ADPCMFile.ChannelLeft.FileBinaryReader.ReadInt32(), ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream);
            // Advances past the size field and the block, so the right block is read from the
            // offset just after it.
            ADPCMFile.ChannelLeft.InputFileReadOffset += (uint)(ReadSize + 4);
            fileBuffer = new byte[ReadSize];

            ReadSize = ADPCMFile.ChannelLeft.FileBinaryReader.BaseStream.Read(fileBuffer, 0, ReadSize);

            if (ReadSize == 0)
            {

                return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2 * ADPCMFile.NbOfChannels));
            }

            // Every full 16 bytes becomes 28 samples; a remainder under 16 bytes is not decoded.
            while (ReadSize >= 16)
            {
                for (int i = 0; i < 16; i++)
                {
                    inputBuffer[i] = fileBuffer[i + ADPCMFile.ChannelLeft.InputBufferReadOffset];
                }
                ADPCMFile.ChannelLeft.InputBufferReadOffset += 16;
                VAGdecodebuffer(inputBuffer, ref ADPCMFile.ChannelLeft);
                ADPCMFile.ChannelLeft.OutputBufferWriteOffset += 28;
                ADPCMFile.NbSamplesPlayed += 28;

                ADPCMFile.ChannelLeft.InputDoneOffset += 16;
                ReadSize -= 16;
            }


            if (ADPCMFile.NbOfChannels == 2)
            {

                // The right block is located through the left channel's offset, which serves as
                // the shared file position for both blocks.
                ADPCMFile.ChannelRight.FileBinaryReader.BaseStream.Seek(ADPCMFile.ChannelLeft.InputFileReadOffset, System.IO.SeekOrigin.Begin);
                ReadSize = ClampBlockSize(ADPCMFile.ChannelRight.FileBinaryReader.ReadInt32(), ADPCMFile.ChannelRight.FileBinaryReader.BaseStream);
                fileBuffer = new byte[ReadSize];
                ReadSize = ADPCMFile.ChannelRight.FileBinaryReader.BaseStream.Read(fileBuffer, 0, ReadSize);
                // Here the advance uses the count actually read, whereas the left block used the
                // clamped size.
                ADPCMFile.ChannelLeft.InputFileReadOffset += (uint)(ReadSize + 4);
                if (ReadSize == 0)
                {

                    return (int)(ADPCMFile.ChannelRight.OutputBufferWriteOffset * (2 * ADPCMFile.NbOfChannels));
                }


                while (ReadSize >= 16)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        inputBuffer[i] = fileBuffer[i + ADPCMFile.ChannelRight.InputBufferReadOffset];
                    }
                    ADPCMFile.ChannelRight.InputBufferReadOffset += 16;
                    VAGdecodebuffer(inputBuffer, ref ADPCMFile.ChannelRight);
                    ADPCMFile.ChannelRight.OutputBufferWriteOffset += 28;
                    ADPCMFile.NbSamplesPlayed += 28;
                    ADPCMFile.ChannelRight.InputDoneOffset += 16;
                    ReadSize -= 16;
                }
            }



            return (int)(ADPCMFile.ChannelLeft.OutputBufferWriteOffset * (2 * ADPCMFile.NbOfChannels));

        }

        /// <summary>
        /// Bounds a block size read from the file to the stream's remaining bytes, e.g. a size of
        /// 5000 with 3000 bytes left gives 3000.
        /// </summary>
        private static int ClampBlockSize(int blockSize, System.IO.Stream stream)
        {
            long remaining = stream.Length - stream.Position;
            // A negative size or an exhausted stream yields 0, so the caller allocates an empty
            // buffer and decodes nothing.
            if (blockSize < 0 || remaining <= 0)
            {
                return 0;
            }
            return blockSize > remaining ? (int)remaining : blockSize;
        }

    }
}
