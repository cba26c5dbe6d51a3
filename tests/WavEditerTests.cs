/*
 * Checks WavEditer's rate change and echo, and AquesTalk's buffer editing, on WAV files written
 * byte by byte. Each test writes src with WriteWav, runs the editor into dst, then reads header
 * fields at fixed offsets and the samples through Samples. Both temporary files are created per
 * test instance and removed by Dispose. A rate change rewrites only the rate fields while echo
 * makes the data longer, so sizes are checked along with the samples.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using YukkuriMovieMaker_v3;

namespace Tests
{
    /// <summary>
    /// WavEditer on 16-bit mono PCM files written here: a 44-byte header, or 46 with a 2-byte
    /// fmt extension, and 20 more with a LIST chunk before the data.
    /// </summary>
    public class WavEditerTests : IDisposable
    {
        private readonly string src = Path.GetTempFileName();
        private readonly string dst = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(src);
            File.Delete(dst);
        }

        /// <summary>
        /// Writes a little-endian header in which 1 is both the PCM format tag and the channel
        /// count, block align is 2, and the byte rate is rate * 2 for 16-bit mono.
        /// </summary>
        private void WriteWav(int rate, short[] samples, bool exBlock = false, bool list = false)
        {
            using (var w = new BinaryWriter(File.Create(src)))
            {
                int fmt = exBlock ? 18 : 16;
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: "WAVE" (4), the fmt chunk
                // header (8) and its body, the 20-byte LIST chunk if present, the data header (8)
                // and the data.
                w.Write(4 + 8 + fmt + (list ? 20 : 0) + 8 + samples.Length * 2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(fmt);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(rate);
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                if (exBlock) w.Write((short)0);
                // A 20-byte INFO list placed between fmt and data, so data no longer starts at
                // byte 36.
                if (list) w.Write(Encoding.ASCII.GetBytes("LIST\x0c\0\0\0INFOISFT\0\0\0\0"));
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(samples.Length * 2);
                foreach (var s in samples) w.Write(s);
            }
        }

        private static short[] Samples(byte[] file, int offset)
        {
            // Reads little-endian 16-bit samples from offset to the end of the file; an odd last
            // byte is ignored.
            var samples = new short[(file.Length - offset) / 2];
            for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(file, offset + i * 2);
            return samples;
        }

        [Fact]
        public void RateChangeRewritesHeaderRatesAndKeepsSamples()
        {
            var samples = Enumerable.Range(0, 22050).Select(i => (short)(i * 7 - 30000)).ToArray();
            WriteWav(22050, samples);

            var editer = new WavEditer(src);
            // A rate of 150 % scales both rate fields: 22050 * 1.5 = 33075 Hz, and 66150 bytes a
            // second. The 44100 data bytes and the samples stay as they were.
            editer.ChangeSamplingRate(150);
            editer.WriteFile(dst);

            var file = File.ReadAllBytes(dst);
            Assert.Equal(44 + 44100, file.Length);
            Assert.Equal(33075, BitConverter.ToInt32(file, 24));
            Assert.Equal(66150, BitConverter.ToInt32(file, 28));
            Assert.Equal(36 + 44100, BitConverter.ToInt32(file, 4));
            Assert.Equal(44100, BitConverter.ToInt32(file, 40));
            Assert.Equal(samples, Samples(file, 44));
            // 44100 bytes at 66150 bytes a second, where the original lasted one second.
            Assert.Equal(TimeSpan.FromMilliseconds(666), editer.GetWavSpan());
        }

        [Fact]
        public void RateOutsideFiftyToTwoHundredLeavesFileAsItWas()
        {
            WriteWav(22050, new short[] { 1, -2, 300, short.MinValue });

            var editer = new WavEditer(src);
            // 201 is just past the accepted range, so WriteFile writes out the input byte for
            // byte.
            editer.ChangeSamplingRate(201);
            editer.WriteFile(dst);

            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));
        }

        [Fact]
        public void RateChangeKeepsFmtExtension()
        {
            WriteWav(8000, new short[] { 5, -5 }, exBlock: true);

            var editer = new WavEditer(src);
            // A rate of 50 % halves 8000 Hz to 4000 Hz and the byte rate to 8000. The 18-byte fmt
            // size and its zero extension stay, so "data" is at offset 38 and the samples start at
            // 46.
            editer.ChangeSamplingRate(50);
            editer.WriteFile(dst);

            var file = File.ReadAllBytes(dst);
            Assert.Equal(18, BitConverter.ToInt32(file, 16));
            Assert.Equal(4000, BitConverter.ToInt32(file, 24));
            Assert.Equal(8000, BitConverter.ToInt32(file, 28));
            Assert.Equal(0, BitConverter.ToInt16(file, 36));
            Assert.Equal("data", Encoding.ASCII.GetString(file, 38, 4));
            Assert.Equal(new short[] { 5, -5 }, Samples(file, 46));
        }

        [Fact]
        public void RateChangeSkipsListChunkBeforeData()
        {
            var samples = new short[] { 1, -2, 300, short.MinValue };
            WriteWav(22050, samples, list: true);

            var editer = new WavEditer(src);
            // A rate of 200 % doubles 22050 Hz to 44100 Hz, leaving 8 data bytes, a 44 + 8 byte
            // file and a RIFF size of 36 + 8.
            editer.ChangeSamplingRate(200);
            editer.WriteFile(dst);

            // The LIST chunk is left out, so the output is a plain 44-byte header and the samples.
            var file = File.ReadAllBytes(dst);
            Assert.Equal(44 + 8, file.Length);
            Assert.Equal(36 + 8, BitConverter.ToInt32(file, 4));
            Assert.Equal(16, BitConverter.ToInt32(file, 16));
            Assert.Equal(44100, BitConverter.ToInt32(file, 24));
            Assert.Equal("data", Encoding.ASCII.GetString(file, 36, 4));
            Assert.Equal(8, BitConverter.ToInt32(file, 40));
            Assert.Equal(samples, Samples(file, 44));
        }

        [Fact]
        public void EchoAddsFadingCopiesEverySpanAndATail()
        {
            var samples = new short[10];
            samples[0] = 1000;
            samples[1] = -400;
            WriteWav(8000, samples);

            // 1 s of reverb at 0.5 s spans: the original and two copies at 50 % and 25 %, 4000
            // samples apart, with a tail of three spans.
            var editer = new WavEditer(src);
            // The arguments are echo time, span and rate in percent. A time of 1.0 over a span of
            // 0.5 gives two copies, and at 8000 Hz one span is 4000 samples.
            editer.EffectEcho(1.0, 0.5, 50);
            editer.WriteFile(dst);

            var file = File.ReadAllBytes(dst);
            var output = Samples(file, 44);
            Assert.Equal(10 + 12000, output.Length);
            // Both size fields grow with the tail: the data size is 2 bytes per sample, and the
            // RIFF size adds 36 header bytes.
            Assert.Equal(output.Length * 2, BitConverter.ToInt32(file, 40));
            Assert.Equal(36 + output.Length * 2, BitConverter.ToInt32(file, 4));
            Assert.Equal(8000, BitConverter.ToInt32(file, 24));
            Assert.Equal(new short[] { 1000, -400 }, output.Take(2));
            Assert.Equal(new short[] { 500, -200 }, output.Skip(4000).Take(2));
            Assert.Equal(new short[] { 250, -100 }, output.Skip(8000).Take(2));
            // There are six non-zero samples, the two originals plus two per copy, so the rest of
            // the tail is silent.
            Assert.Equal(6, output.Count(s => s != 0));
        }

        [Fact]
        public void EchoScalesAllSamplesWhenOverlapPassesShortRange()
        {
            var samples = new short[4001];
            samples[0] = 30000;
            samples[4000] = 30000;
            WriteWav(8000, samples);

            // One copy at 50 %: it lands on the second sample, 30000 + 15000 = 45000, and every
            // sample is scaled by 32767 / 45000.
            var editer = new WavEditer(src);
            editer.EffectEcho(0.5, 0.5, 50);
            editer.WriteFile(dst);

            var output = Samples(File.ReadAllBytes(dst), 44);
            // One copy gives a tail of two spans, 8000 samples, just as two copies gave three
            // spans above.
            Assert.Equal(4001 + 8000, output.Length);
            // Scaling truncates: 30000 * 32767 / 45000 = 21844.67 becomes 21844, and the 15000
            // copy of the second sample becomes 10922.
            Assert.Equal(21844, output[0]);
            Assert.Equal(32767, output[4000]);
            Assert.Equal(10922, output[8000]);
        }

        [Fact]
        public void EchoShorterThanOneSpanLeavesFileAsItWas()
        {
            WriteWav(8000, new short[] { 100, 200, 300 });

            var editer = new WavEditer(src);
            // 0.4 s is shorter than one 0.5 s span, so no copy is made.
            editer.EffectEcho(0.4, 0.5, 50);
            editer.WriteFile(dst);

            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));
        }

        private class EchoedAquesTalk : AquesTalk
        {
            /// <summary>
            /// Runs AquesTalk's BufEditer on a WAV buffer built here, through a subclass.
            /// </summary>
            internal byte[] Edit(byte[] buf, VoiceParameter param)
            {
                BufEditer(buf, param, out byte[] bufout);
                return bufout;
            }
        }

        [Fact]
        public void AquesTalkEchoKeepsRiffAndDataSizesInStep()
        {
            var samples = new short[8000];
            samples[0] = 1000;
            WriteWav(8000, samples);

            var file = new EchoedAquesTalk().Edit(File.ReadAllBytes(src),
                new VoiceParameter { Rate = 100, EchoTime = 1.0, EchoSpan = 0.5, EchoRate = 50 });

            // Rate 100 leaves the rate as it is, and the echo adds 12000 samples to the 8000. The
            // RIFF size must equal length - 8 and the data size length - 44.
            Assert.Equal(44 + (8000 + 12000) * 2, file.Length);
            Assert.Equal(file.Length - 8, BitConverter.ToInt32(file, 4));
            Assert.Equal(file.Length - 44, BitConverter.ToInt32(file, 40));
        }
    }
}
