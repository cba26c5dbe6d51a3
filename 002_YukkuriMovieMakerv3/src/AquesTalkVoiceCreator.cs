/*
 * Turns text into a voice file through one of nine engine objects kept in static fields, chosen by
 * the voice name passed to CreateVoice. It returns the written path together with a length read
 * back from that same engine. The engine objects are created once and shared by every
 * AquesTalkVoiceCreator, so their state carries over between calls. IsSpeakableText and
 * ConvertText both work from one fixed set of readable character kinds.
 */
using System;
using System.Text;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// AquesTalkを使って音声を作る
    /// </summary>
    class AquesTalkVoiceCreator : IVoiceCreator
    {

        /// <summary>
        /// Static, so every instance and every CreateVoice call reuses these same objects; no
        /// engine is created per call.
        /// </summary>
        private static ATf1 f1 = new ATf1();
        private static ATf2 f2 = new ATf2();
        private static ATdvd dvd = new ATdvd();
        private static ATimd1 imd1 = new ATimd1();
        private static ATjgr jgr = new ATjgr();
        private static ATm1 m1 = new ATm1();
        private static ATm2 m2 = new ATm2();
        private static ATr1 r1 = new ATr1();
        private static AT2 at2 = new AT2();

        public VoiceResult CreateVoice(string voiceArg, VoiceParameter param, string text, string filePath)
        {
            TimeSpan ts;

            // Each named case calls CreateWave and then reads GetLastCreatedVoiceTimeSpan on the
            // same object, in that order. Any other name, an unknown one included, falls to the
            // default branch.
            switch (voiceArg)
            {
                case "女性1":
                    f1.CreateWave(text, filePath, param);
                    ts = f1.GetLastCreatedVoiceTimeSpan;
                    break;
                case "機械2":
                    dvd.CreateWave(text, filePath, param);
                    ts = dvd.GetLastCreatedVoiceTimeSpan;
                    break;
                case "女性2":
                    f2.CreateWave(text, filePath, param);
                    ts = f2.GetLastCreatedVoiceTimeSpan;
                    break;
                case "中性":
                    imd1.CreateWave(text, filePath, param);
                    ts = imd1.GetLastCreatedVoiceTimeSpan;
                    break;
                case "機械1":
                    jgr.CreateWave(text, filePath, param);
                    ts = jgr.GetLastCreatedVoiceTimeSpan;
                    break;
                case "男性1":
                    m2.CreateWave(text, filePath, param);
                    ts = m2.GetLastCreatedVoiceTimeSpan;
                    break;
                case "男性2":
                    m1.CreateWave(text, filePath, param);
                    ts = m1.GetLastCreatedVoiceTimeSpan;
                    break;
                case "ロボット":
                    r1.CreateWave(text, filePath, param);
                    ts = r1.GetLastCreatedVoiceTimeSpan;
                    break;
                default:
                    // A voiceArg that names an existing file is stored as at2.phontPath before
                    // synthesis. Otherwise at2 runs with whatever phontPath it already holds,
                    // which can be a path set by an earlier call because at2 is static.
                    if (System.IO.File.Exists(voiceArg))
                    {
                        at2.phontPath = voiceArg;

                        at2.CreateWave(text, filePath, param);
                        ts = at2.GetLastCreatedVoiceTimeSpan;
                    }
                    else
                    {
                        at2.CreateWave(text, filePath, param);
                        ts = at2.GetLastCreatedVoiceTimeSpan;
                    }


                    break;
            }

            // FilePath is echoed from the argument, and ts is always assigned because every case,
            // default included, sets it.
            return new VoiceResult()
            {
                FilePath = filePath,
                VoiceLength = ts
            };
        }

        /// <summary>
        /// Flags combined with bitwise OR. IsSpeakableText and ConvertText both pass this same set,
        /// so checking and converting share one definition of readable characters.
        /// </summary>
        private readonly ReadableCharacter readableChar = ReadableCharacter.HiraganaKatakana | ReadableCharacter.TaggedNumber | ReadableCharacter.Yokuyou;

        /// <summary>
        /// 文字が読めるか確認する
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public bool IsSpeakableText(string voice, string text)
        {
            return SpeakableTextConverterBase.CheckConvertedText(text, readableChar);
        }

        /// <summary>
        /// 読めるように、文字列を変換する
        /// </summary>
        /// <param name="text"></param>
        /// <param name="voiceArg"></param>
        /// <param name="isYokuyou"></param>
        /// <param name="converter"></param>
        /// <returns></returns>
        public string ConvertText(string text, string voiceArg, bool isYokuyou, ISpeakableTextConverter converter)
        {
            return converter.Convert(text, readableChar, isYokuyou);
        }

    }
}
