/*
 * Loads a WAV file into memory as its raw header fields plus the bytes of its data chunk, lets the
 * caller adjust it, and writes it back out. WavEditer passes each call on to one private WavFile,
 * whose constructor reads the file, so every later call works on that in-memory copy. Changing the
 * sampling rate rewrites only header values, while the echo effect rewrites the sample bytes. The
 * duration comes from the data size and the byte rate. Nothing reaches disk until WriteFile, which
 * first recomputes the size fields from the current data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace YukkuriMovieMaker_v3
{
    internal class WavEditer
    {
        WavFile wav;
        /// <summary>
        /// The whole file is read here, so a missing path fails when the editor is constructed
        /// rather than later.
        /// </summary>
        internal WavEditer(string WavPath)
        {
            wav = new WavFile(WavPath);
        }

        //rate: 50% ~ 200%
        internal void ChangeSamplingRate(int rate)
        {
            wav.ChangeSamplingRate(rate);
        }

        //RevSec: エコーの残響がなくなるまでの時間(s)
        //SpanSec: 音を重ねる間隔(s)
        //A: 音量(%)
        internal void EffectEcho(double RevSec, double SpanSec, int A)
        {
            wav.EffectEcho(RevSec, SpanSec, A);
        }

        internal void WriteFile(string Path)
        {
            wav.Write(Path);
        }

        internal TimeSpan GetWavSpan()
        {
            // The span follows the byte rate now in the header, so after ChangeSamplingRate it
            // reports the new playback length.
            return wav.GetVoiceSpan();
        }
        private class WavFile
        {
            //読み込んでおくバイト配列のメンバ変数
            bool HasExBlock;
            /// <summary>
            /// Each array keeps the header bytes exactly as read, with numbers in little-endian
            /// order; ByteToInt decodes them on demand, and Write emits them in this same order.
            /// </summary>
            byte[] RIFFHeader = new byte[4];
            byte[] FileSize = new byte[4];
            byte[] WAVEHeader = new byte[4];
            byte[] FMT_Chunk = new byte[4];
            byte[] FMT_ChunkByte = new byte[4];
            byte[] FormatID = new byte[2];
            byte[] Channel = new byte[2];
            byte[] SamplingRate = new byte[4];
            byte[] DataRate = new byte[4];
            byte[] BlockSize = new byte[2];
            byte[] BPS = new byte[2];
            byte[] ExSize = new byte[2];
            byte[] Ex;
            byte[] DATAChunk = new byte[4];
            byte[] DATAChunkByte = new byte[4];
            byte[] Data;

            internal WavFile(string path)
            {
                using (FileStream wavStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    wavStream.Read(RIFFHeader, 0, 4);
                    wavStream.Read(FileSize, 0, 4);
                    wavStream.Read(WAVEHeader, 0, 4);
                    wavStream.Read(FMT_Chunk, 0, 4);
                    wavStream.Read(FMT_ChunkByte, 0, 4);
                    wavStream.Read(FormatID, 0, 2);
                    wavStream.Read(Channel, 0, 2);
                    wavStream.Read(SamplingRate, 0, 4);
                    wavStream.Read(DataRate, 0, 4);
                    wavStream.Read(BlockSize, 0, 2);
                    wavStream.Read(BPS, 0, 2);
                    // The fmt chunk holds an extension (its size and bytes) only when it is longer
                    // than the 16 bytes read above.
                    int FmtLength = ByteToInt(FMT_ChunkByte);
                    if (FmtLength > 16)
                    {
                        HasExBlock = true;
                        wavStream.Read(ExSize, 0, 2);
                        // The extension byte count is the fmt length minus the 16 base bytes and
                        // the 2 size bytes, so a 40-byte fmt chunk leaves 22.
                        Ex = new byte[FmtLength - 18];
                        wavStream.Read(Ex, 0, Ex.Length);
                    }
                    wavStream.Read(DATAChunk, 0, 4);
                    wavStream.Read(DATAChunkByte, 0, 4);
                    // Chunks before the data chunk other than fmt (LIST, fact and so on) are
                    // skipped, with their pad byte, and are not written back.
                    while (Encoding.ASCII.GetString(DATAChunk) != "data" && wavStream.Position < wavStream.Length)
                    {
                        // A chunk's size is rounded up to an even count to cover its pad byte, so
                        // a size of 25 seeks (25 + 1) & ~1 = 26 bytes.
                        wavStream.Seek(((uint)ByteToInt(DATAChunkByte) + 1L) & ~1L, SeekOrigin.Current);
                        wavStream.Read(DATAChunk, 0, 4);
                        wavStream.Read(DATAChunkByte, 0, 4);
                    }
                    int DataLength = ByteToInt(DATAChunkByte);
                    Data = new byte[DataLength];
                    wavStream.Read(Data, 0, DataLength);

                    wavStream.Close();
                    wavStream.Dispose();
                }
            }

            internal void ChangeSamplingRate(int rate)
            {
                // Rates outside 50 to 200 fall back to 100, which keeps the sampling rate as it
                // was.
                if (rate > 200 || 50 > rate) rate = 100;
                int Sampling = ByteToInt(SamplingRate);
                int DataRate = ByteToInt(this.DataRate);
                // Only the header changes and the sample bytes stay the same, so players run them
                // faster or slower. At rate 150, 44100 Hz becomes 66150 Hz, and with 4-byte blocks
                // the byte rate becomes 264600.
                Sampling = Sampling * rate / 100;
                DataRate = Sampling * ByteToInt(BlockSize);
                SamplingRate = IntToByte(Sampling, 4);
                this.DataRate = IntToByte(DataRate, 4);
            }

            internal void EffectEcho(double RevSec, double SpanSec, int A)
            {
                if (SpanSec == 0) return;
                if (A == 0) return;
                // copyCount counts the original plus its echoes. RevSec 1.0 and SpanSec 0.25 give
                // 5, while a RevSec shorter than SpanSec gives 1, and then nothing is changed.
                int copyCount = (int)(RevSec / SpanSec) + 1;
                if (copyCount == 1) return;

                int samplingRate = ByteToInt(SamplingRate);
                int channels = ByteToInt(Channel);

                List<short> samples = new List<short>();
                List<int> mixed = new List<int>();
                List<short> output = new List<short>();

                // The buffer holds the original samples plus a tail of SpanSec * copyCount seconds
                // for the last echoes. Samples are 16-bit values interleaved by channel, so a
                // delay in frames spans that many samples times the channel count.
                for (int i = 0; i < Data.Length / 2 + (int)(samplingRate * SpanSec * copyCount) * channels; i++) mixed.Add(0); //領域確保
                // Samples are decoded two bytes at a time as 16-bit little-endian values.
                for (int i = 0; i < (Data.Length / 2); i++) samples.Add(ByteToShort(new byte[] { Data[i * 2], Data[i * 2 + 1] })); //変換

                //重ね合わせ
                for (int i = 0; i < samples.Count; i++)
                {
                    for (int k = 0; k < copyCount; k++)
                    {
                        // Copy k is scaled by A percent k times over, so with A = 50 the gains are
                        // 1, 0.5, 0.25 and so on, and copy 0 is the original at full level.
                        double gain = Math.Pow(A * 0.01, k);
                        // The delay is truncated to whole frames before it is multiplied by the
                        // channel count, so each echo lands on the same channel as its source
                        // sample.
                        int sum = (int)(mixed[i + (int)(samplingRate * SpanSec * k) * channels] + (samples[i] * (gain)));
                        mixed[i + (int)(samplingRate * SpanSec * k) * channels] = sum;
                    }
                }
                //最大値探索
                int max = 0;
                foreach (int sample in mixed)
                {
                    // The peak is the largest absolute value in the mix.
                    int sign = sample >= 0 ? 1 : -1;
                    if (max < (sample * sign)) max = sample * sign;
                }
                foreach (int sample in mixed)
                {
                    // Every sample is scaled by 32767 / peak only when the mix exceeds the 16-bit
                    // range, so a peak of 65534 halves all of them; otherwise values are copied
                    // unchanged.
                    if (max > 32767) output.Add((short)(sample * (32767.0 / max)));
                    else output.Add((short)(sample));
                }
                byte[] newData = new byte[output.Count * 2];
                for (int i = 0; i < output.Count; i++)
                {
                    // ShortToByte returns the high byte first, so the pair is stored swapped to
                    // restore little-endian order.
                    byte[] OutputByte = ShortToByte((output[i]), 2);
                    newData[i * 2 + 1] = OutputByte[0];
                    newData[i * 2] = OutputByte[1];
                }
                this.Data = newData;
                // The data size now matches the longer buffer; the RIFF size is refreshed later by
                // ComputeSize during Write.
                DATAChunkByte = IntToByte(this.Data.Length, 4);
            }

            byte[] ShortToByte(short num, int i)
            {
                return new byte[] { (byte)(num >> 8), (byte)(num) };
            }


            internal TimeSpan GetVoiceSpan()
            {
                int DataRate = ByteToInt(this.DataRate);
                // A zero byte rate yields an empty span instead of a division by zero.
                if (DataRate == 0) return new TimeSpan();
                // Milliseconds are data bytes times 1000 divided by bytes per second, so 88200
                // bytes at 176400 give 500 ms; the long cast keeps that product from overflowing
                // int.
                return new TimeSpan(0, 0, 0, 0, (int)((long)Data.Length * 1000 / DataRate));
            }

            short ByteToShort(byte[] buf)
            {
                // The low byte comes first, and the cast to short turns values above 32767 into
                // negatives.
                return (short)((buf[1] << 8) + buf[0]);
            }

            internal int ByteToInt(byte[] buf)
            {
                uint num = 0;
                for (int i = 0; i < buf.Length; i++)
                {
                    // Byte i is shifted by 8 * i bits, so bytes 0x44, 0xAC, 0, 0 decode to 44100.
                    num += (uint)(buf[i] << 8 * i);
                }
                return (int)num;
            }

            internal byte[] IntToByte(int num, int i)
            {
                byte[] buf = new byte[i];
                i--;
                for (; i >= 0; i--)
                {
                    // Bytes are filled from the highest place down, each taking the quotient by
                    // its power of 256 before the remainder moves on. For 66150 this gives buf[2]
                    // = 1, then 614 leaves buf[1] = 2, then 102 leaves buf[0].
                    buf[i] = (byte)(num / Math.Pow(256, i));
                    num -= (int)(num / Math.Pow(256, i)) * (int)(Math.Pow(256, i));
                }
                return buf;
            }

            internal void Write(string path)
            {
                using (FileStream wav = new FileStream(path, FileMode.Create))
                {
                    // Sizes are recomputed first so the header that is written matches the current
                    // data.
                    ComputeSize();
                    WriteStream(wav, RIFFHeader);
                    WriteStream(wav, FileSize);
                    WriteStream(wav, WAVEHeader);
                    WriteStream(wav, FMT_Chunk);
                    WriteStream(wav, FMT_ChunkByte);
                    WriteStream(wav, FormatID);
                    WriteStream(wav, Channel);
                    WriteStream(wav, SamplingRate);
                    WriteStream(wav, DataRate);
                    WriteStream(wav, BlockSize);
                    WriteStream(wav, BPS);
                    // The extension is written back only if one was read, which keeps the fmt
                    // chunk at the length its size field states.
                    if (HasExBlock)
                    {
                        WriteStream(wav, ExSize);
                        WriteStream(wav, Ex);
                    }
                    WriteStream(wav, DATAChunk);
                    WriteStream(wav, DATAChunkByte);
                    WriteStream(wav, Data);
                    wav.Close();
                    wav.Dispose();
                }
            }

            void ComputeSize()
            {
                int size = 0;
                DATAChunkByte = IntToByte(Data.Length, 4);
                // The RIFF size counts everything after its own size field. With no extension and
                // 1000 data bytes, that is 36 + 1000 = 1036.
                size = WAVEHeader.Length + FMT_Chunk.Length + FMT_ChunkByte.Length + FormatID.Length + Channel.Length + SamplingRate.Length + DataRate.Length
                    + BlockSize.Length + BPS.Length + DATAChunk.Length + DATAChunkByte.Length + Data.Length;
                if (HasExBlock)
                {
                    size += ExSize.Length + Ex.Length;
                }
                FileSize = IntToByte(size, 4);
            }

            void WriteStream(Stream stream, byte[] buf)
            {
                stream.Write(buf, 0, buf.Length);
                stream.Flush();
            }
        }
    }
}
