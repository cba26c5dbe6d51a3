/*
 * Post-processes a synthesized WAV byte array before it is saved. BufEditer splits the bytes into
 * header fields and sample data with VoiceData, rescales the sampling rate, optionally mixes in
 * echoes, and stores the clip length in a property the caller reads afterwards. It then joins the
 * pieces back into one array. Only the header fields and the sample bytes change; every field
 * keeps its byte position on output.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// Base for the synthesizer wrappers. Each derived CreateWave hands its raw wave to BufEditer
    /// and then writes out the returned bytes.
    /// </summary>
    class AquesTalk
    {
        /// <summary>
        /// 直前に行われた音声合成処理の合成された音声の長さを取得します。
        /// </summary>
        internal TimeSpan GetLastCreatedVoiceTimeSpan { get; private set; }

        /// <summary>
        /// Wavの波形を編集し、変更を加えたWavを返します。
        /// </summary>
        /// <param name="buf">変更するwav</param>
        /// <param name="param">切り替えるパラメータ</param>
        /// <returns>変更を加えたwav</returns>
        protected int BufEditer(byte[] buf, VoiceParameter param, out byte[] bufout)
        {
            VoiceData data = new VoiceData(buf);

            // Rate must be set, because .Value on a null Rate throws. The rate change comes before
            // the echo, so EffectEcho spaces echoes using the new sampling rate.
            data.ChangeSamplingRate((int)param.Rate.Value);
            // Echo is applied only when all three echo settings are present. If any one is null,
            // the echo step is skipped.
            if (param.EchoTime!=null&& param.EchoSpan != null && param.EchoRate != null)
                data.EffectEcho(param.EchoTime.Value, param.EchoSpan.Value, param.EchoRate.Value);

            // 生成された音声の長さを取得しておく。
            GetLastCreatedVoiceTimeSpan = data.GetVoiceSpan();

            // Always returns 0. The edited WAV comes back through bufout.
            bufout = data.OutputBuf();
            return 0;
        }

        /// <summary>
        /// WAVデータとして読み込み、編集しやすいように各パーツに分解して格納します。
        /// </summary>
        private class VoiceData
        {
            //ここから44バイト
            private byte[] RIFFHeader;   //RIFFヘッダ (配列長：4バイト, 固定値：'RIFF')
            private byte[] FileSize;     //ファイルサイズ - 8バイト (配列長：4バイト)
            private byte[] WAVEHeader;   //WAVEヘッダ (配列長：4バイト, 固定値：'WAVE')
            private byte[] FMTChunk;     //fmtチャンク (配列長：4バイト, 固定値：'fmt ')
            private byte[] FMTCByte;     //fmtチャンクのバイトサイズ(配列長：4バイト)
            private byte[] FormatID;     //フォーマットID(配列長：2バイト)
            private byte[] Channel;      //チャンネル数(モノラル:1, ステレオ:2)（配列長：2バイト）
            private byte[] SamplingRate; //サンプリングレート（配列長：4バイト）
            private byte[] DataRate;     //データ速度（配列長：4バイト）
            private byte[] BlockSize;    //ブロックサイズ（配列長：2バイト）
            private byte[] BitPerSample; //サンプルあたりのビット数（配列長：2バイト）
            private byte[] DATAChuck;    //dataチャンク以下の波形データの開始位置を特定するためのもの (配列長：4バイト, 固定値：'data')
            private byte[] DATACByte;    //波形データのバイト数（配列長：4バイト）
                                         //ここまで44バイト
            private byte[] DATA;         //波形データ

            /// <summary>
            /// Copies of the original sampling rate and byte rate. ChangeSamplingRate always scales
            /// from these, so repeated calls do not compound.
            /// </summary>
            private byte[] DefaultSR;
            private byte[] DefaultDR;

            /// <summary>
            /// byte配列をVoiceDataに分解
            /// </summary>
            /// <param name="buf"></param>
            internal VoiceData(byte[] buf)
            {
                // The input is cut at the fixed offsets of a 44-byte header with data starting at
                // byte 44. A shorter input yields short or empty pieces rather than an exception,
                // because Skip and Take stop at the end.
                RIFFHeader = buf.Skip(0).Take(4).ToArray();
                FileSize = buf.Skip(4).Take(4).ToArray();
                WAVEHeader = buf.Skip(8).Take(4).ToArray();
                FMTChunk = buf.Skip(12).Take(4).ToArray();
                FMTCByte = buf.Skip(16).Take(4).ToArray();
                FormatID = buf.Skip(20).Take(2).ToArray();
                Channel = buf.Skip(22).Take(2).ToArray();
                SamplingRate = buf.Skip(24).Take(4).ToArray();
                DataRate = buf.Skip(28).Take(4).ToArray();
                BlockSize = buf.Skip(32).Take(2).ToArray();
                BitPerSample = buf.Skip(34).Take(2).ToArray();
                DATAChuck = buf.Skip(36).Take(4).ToArray();
                DATACByte = buf.Skip(40).Take(4).ToArray();
                DATA = buf.Skip(44).ToArray();

                DefaultSR = buf.Skip(24).Take(4).ToArray();
                DefaultDR = buf.Skip(28).Take(4).ToArray();
            }

            /// <summary>
            /// VoiceDataをbyt配列に変換
            /// </summary>
            /// <returns></returns>
            internal byte[] OutputBuf()
            {
                // Writes the fields back in header order into an array sized by GetLength. A
                // longer DATA after EffectEcho therefore produces a longer output.
                byte[] buf = new byte[GetLength()];
                int bufPos = 0;
                AddBuf(ref buf, ref bufPos, this.RIFFHeader);
                AddBuf(ref buf, ref bufPos, this.FileSize);
                AddBuf(ref buf, ref bufPos, this.WAVEHeader);
                AddBuf(ref buf, ref bufPos, this.FMTChunk);
                AddBuf(ref buf, ref bufPos, this.FMTCByte);
                AddBuf(ref buf, ref bufPos, this.FormatID);
                AddBuf(ref buf, ref bufPos, this.Channel);
                AddBuf(ref buf, ref bufPos, this.SamplingRate);
                AddBuf(ref buf, ref bufPos, this.DataRate);
                AddBuf(ref buf, ref bufPos, this.BlockSize);
                AddBuf(ref buf, ref bufPos, this.BitPerSample);
                AddBuf(ref buf, ref bufPos, this.DATAChuck);
                AddBuf(ref buf, ref bufPos, this.DATACByte);
                AddBuf(ref buf, ref bufPos, this.DATA);

                return buf;
            }

            /// <summary>
            /// byteまとめるやつ
            /// </summary>
            /// <param name="buf"></param>
            /// <param name="bufPos"></param>
            /// <param name="bytes"></param>
            private void AddBuf(ref byte[] buf, ref int bufPos, byte[] bytes)
            {
                // Copies bytes into buf starting at bufPos and leaves bufPos just past them for
                // the next field.
                for (int i = 0; i < bytes.Length; i++)
                {
                    buf[bufPos] = bytes[i];
                    bufPos++;
                }
            }

            /// <summary>
            /// VoiceData合計のサイズ
            /// </summary>
            /// <returns></returns>
            internal int GetLength()
            {
                // Sum of all field lengths, which is 44 plus the sample byte count for a full
                // header.
                return this.RIFFHeader.Length + this.FileSize.Length + this.WAVEHeader.Length +
                    this.FMTChunk.Length + this.FMTCByte.Length + this.FormatID.Length + this.Channel.Length +
                    this.SamplingRate.Length + this.DataRate.Length + this.BlockSize.Length + this.BitPerSample.Length +
                    this.DATAChuck.Length + this.DATACByte.Length + this.DATA.Length;
            }

            /// <summary>
            /// サンプリング周波数を変更。デフォルトは100，50～200で指定可能。
            /// サンプリング周波数の変更により、速度とピッチも変更される。
            /// 機能的には、speedを増やすと速度量が増加、ピッチが上昇。
            /// </summary>
            /// <param name="rate">サンプリング周波数（標準100，最小50%～最大200%）</param>
            internal void ChangeSamplingRate(int rate = 100)
            {
                // Both values come from the untouched originals, decoded as little-endian
                // integers.
                uint SR = ByteToUint(DefaultSR);   //初期サンプリング周波数
                uint DR = ByteToUint(DefaultDR);   //初期データ速度
                // A rate outside 50 to 200 percent falls back to 100, which leaves the header
                // unchanged.
                if (rate < 50 || rate > 200)
                {
                    rate = 100;
                }
                // Example: an original rate of 8000 with rate 150 gives 8000 * 150 / 100 = 12000.
                SR = (uint)((SR * rate) / 100);
                // The byte rate is set to twice the new sampling rate, which is 24000 in that
                // example. Only these header fields change; the sample bytes stay the same, so
                // playback speed and pitch change with them.
                DR = (uint)(SR * 2);
                SamplingRate = UintToByte(SR, 4);
                DataRate = UintToByte(DR, 4);
            }

            /// <summary>
            /// 反響エコーを付与する。5分以内でお願いします。
            /// </summary>
            /// <param name="RevSec">反響エコーの継続秒数</param>
            /// <param name="SpanSec">反響エコーのループscpanSec秒ごと</param>
            /// <param name="A">反響エコーの強さ、大きいと強く響く</param>
            internal void EffectEcho(double RevSec, double SpanSec, int A)
            {
                // A zero span or zero strength leaves the data untouched.
                if (SpanSec == 0)
                { return; }
                if (A == 0)
                { return; }
                // The echo count is the number of whole spans in RevSec, plus one for the dry
                // signal. Example: RevSec 1.0 and SpanSec 0.25 give ave 5, while RevSec below
                // SpanSec gives 1 and returns early.
                int ave = (int)(RevSec / SpanSec) + 1;
                if (ave == 1)
                { return; }

                uint SR = ByteToUint(SamplingRate);   //サンプリング周波数
                uint DR = ByteToUint(DataRate);       //データ速度
                uint dc = ByteToUint(DATACByte);      //波形データのバイト数
                List<Int16> EdData = new List<Int16>();
                List<int> TmpData = new List<int>();

                List<Int16> NewData = new List<Int16>();

                int i;
                // The mix buffer holds one int per sample plus room for ave spans of SR * SpanSec
                // samples, so the last echo of the last sample still fits.
                for (i = 0; i < (int)(DATA.Length / 2 + SR * SpanSec * ave); i++)
                {
                    TmpData.Add(0);
                }
                // Decodes the data as little-endian 16-bit samples, two bytes each.
                for (i = 0; i < DATA.Length / 2; i++)
                {
                    EdData.Add(ByteToShort(new byte[] { DATA[i * 2], DATA[i * 2 + 1] }));
                }

                int a, j;
                double Q;
                int ED;
                // Each input sample is added at offsets of j spans, scaled by (A/100)^j. Example:
                // with A = 50, the echoes are 1, 0.5, 0.25 of the original, and so on.
                for (a = 0; a < EdData.Count; a++)
                {
                    for (j = 0; j < ave; j++)
                    {
                        Q = Math.Pow(A * 0.01, j);
                        ED = (int)(TmpData[(int)(a + SR * SpanSec * j)] + EdData[a] * Q);
                        TmpData[(int)(a + SR * SpanSec * j)] = ED;
                    }
                }

                // Finds the largest absolute value in the mix.
                int peak = 0;
                int sign;
                foreach (int sample in TmpData)
                {
                    sign = sample > 0 ? 1 : -1;
                    if (peak < sample * sign)
                    {
                        peak = sample * sign;
                    }
                }

                // When the mix exceeds the 16-bit range, every sample is scaled by 32767 / peak so
                // the loudest one lands at 32767. Example: a peak of 40000 scales by about 0.82.
                foreach (int sample in TmpData)
                {
                    if (peak > 32767)
                    {
                        NewData.Add((Int16)(sample * (32767.0 / peak)));
                    }
                    else
                    {
                        NewData.Add((Int16)sample);
                    }

                }
                byte[] tmpdata = new byte[NewData.Count * 2];

                // ShortToByte returns high then low, so swapping them here stores each sample
                // little-endian, matching how ByteToShort reads them.
                for (i = 0; i < NewData.Count; i++)
                {
                    byte[] tmpByte = ShortToByte(NewData[i], 2);
                    tmpdata[i * 2 + 1] = tmpByte[0];
                    tmpdata[i * 2] = tmpByte[1];
                }

                this.DATA = tmpdata;
                // Keeps the data chunk size and FileSize (the file length less 8) in step with the
                // longer data.
                this.DATACByte = UintToByte((uint)this.DATA.Length, 4);
                this.FileSize = UintToByte((uint)(GetLength() - 8), 4);
            }

            /// <summary>
            /// なんかサンプリング周波数とか変更で使ってる独自処理だからあんま参考にしないでぬ
            /// </summary>
            /// <param name="buf"></param>
            /// <returns></returns>
            private uint ByteToUint(byte[] buf)
            {
                // Reads the bytes as little-endian, with byte i weighted by 256^i. Example: {0x40,
                // 0x1F, 0, 0} gives 64 + 31 * 256 = 8000.
                uint a = 0;
                for (int i = 0; i < buf.Length; i++)
                {
                    a += (uint)((uint)buf[i] * Math.Pow(256, i));
                }
                return a;
            }

            /// <summary>
            /// なんかエコーで使ってる独自処理だからあんま参考にしないでぬ
            /// </summary>
            /// <param name="buf"></param>
            /// <returns></returns>
            private Int16 ByteToShort(byte[] buf)
            {
                // Combines two little-endian bytes into a signed 16-bit sample.
                return (Int16)((buf[1] << 8) + buf[0]);
            }

            /// <summary>
            /// なんかサンプリング周波数とか変更で使ってる独自処理だからあんま参考にしないでぬ
            /// </summary>
            /// <param name="num"></param>
            /// <param name="i"></param>
            /// <returns></returns>
            private byte[] UintToByte(uint num, int i)
            {
                // Fills the bytes from the highest index down, taking num / 256^i and subtracting
                // that part each time, which gives little-endian output. Example: 12000 becomes
                // {0xE0, 0x2E, 0, 0}.
                byte[] a = new byte[i];
                i--;
                while (i >= 0)
                {
                    a[i] = (byte)(num / Math.Pow(256, i));
                    num -= (uint)((uint)(num / Math.Pow(256, i)) * Math.Pow(256, i));
                    i--;
                }
                return a;
            }

            /// <summary>
            /// なんかエコーで使ってる独自処理だからあんま参考にしないでぬ
            /// </summary>
            /// <param name="num"></param>
            /// <param name="i"></param>
            /// <returns></returns>
            private byte[] ShortToByte(Int16 num, int i)
            {
                // Returns the high byte then the low byte, so callers must swap them for
                // little-endian storage.
                return new byte[] { (byte)(num >> 8), (byte)num };
            }

            /// <summary>
            /// 生成された音声の長さを取得する
            /// </summary>
            internal TimeSpan GetVoiceSpan()
            {
                // Milliseconds = data bytes * 1000 / byte rate, in long so long clips do not
                // overflow. Example: 24000 bytes at 24000 bytes/s gives 1000 ms.
                return new TimeSpan(0, 0, 0, 0, (int)(((long)DATA.Length * 1000) / ByteToUint(DataRate)));
            }
        }
    }
}
