/*
 * Produces speech files through System.Speech for a named installed voice, then edits the saved
 * WAV with WavEditer for rate and echo and reports the file path and length. A static per-voice
 * cache records which kinds of characters each voice can read. IsAquesTalkFormattable,
 * IsSpeakableText and ConvertText all answer from that cache, so the first query for a voice fills
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Synthesis;
using System.Text;
using System.Windows;

namespace YukkuriMovieMaker_v3
{
    class SAPI5VoiceCreator : IVoiceCreator
    {
        /// <summary>
        /// Cache keyed by the voice argument. Entries are never removed, so each voice is inspected
        /// only once.
        /// </summary>
        private static Dictionary<string, ReadableCharacter> readableCharacterDic = new Dictionary<string, ReadableCharacter>();
        private static ReadableCharacter getReadableChar(string voiceArg)
        {
            if (readableCharacterDic.ContainsKey(voiceArg))
            {
                return readableCharacterDic[voiceArg];
            }
            using (var synth = new SpeechSynthesizer())
            {
                try
                {
                    // A voice that cannot be selected is ignored, so the synthesizer's default
                    // voice is inspected instead and its result is cached under the requested
                    // name.
                    synth.SelectVoice(voiceArg);
                }
                catch
                {

                }
                if (synth.Voice.Culture.Name == "ja-JP")
                {
                    // Voices advertising UseAquesTalkFormat = Yes take kana input plus the flag
                    // that IsAquesTalkFormattable tests. Other Japanese voices read kanji,
                    // alphabet, numbers and kana, and non-Japanese voices read only alphabet and
                    // numbers.
                    if (synth.Voice.AdditionalInfo.ContainsKey("UseAquesTalkFormat") && synth.Voice.AdditionalInfo["UseAquesTalkFormat"] == "Yes")
                    {
                        var r = ReadableCharacter.HiraganaKatakana | ReadableCharacter.Yokuyou | ReadableCharacter.SAPIAquesTalkFormat;
                        readableCharacterDic[voiceArg] = r;
                        return r;
                    }
                    else
                    {
                        var r = ReadableCharacter.Kanji | ReadableCharacter.Alphabet | ReadableCharacter.Number | ReadableCharacter.HiraganaKatakana;
                        readableCharacterDic[voiceArg] = r;
                        return r;
                    }
                }
                else
                {
                    var r = ReadableCharacter.Alphabet | ReadableCharacter.Number;
                    readableCharacterDic[voiceArg] = r;
                    return r;
                }
            }
        }

        /// <summary>
        /// AquesTalkフォーマットに変換可能か。
        /// </summary>
        /// <param name="voiceArg"></param>
        /// <returns></returns>
        public static bool IsAquesTalkFormattable(string voiceArg)
        {
            return (getReadableChar(voiceArg) & ReadableCharacter.SAPIAquesTalkFormat) == ReadableCharacter.SAPIAquesTalkFormat;
        }

        public VoiceResult CreateVoice(string voiceArg, VoiceParameter param, string text, string filePath)
        {
            string sapiText;
            try
            {
                sapiText = text;
                // The synthesizer is disposed before the stream, and both close before WavEditer
                // reopens the same file.
                using (FileStream fs = new FileStream(filePath, FileMode.Create))
                {
                    using (var synth = new SpeechSynthesizer())
                    {
                        synth.SelectVoice(voiceArg);
                        synth.Volume = (int)(param.Volume ?? 100);
                        // Maps the speed percentage to the synthesizer rate as log base 3 of
                        // (speed/100)^10, truncated. Example: 200 gives about 6.31, so 6; 100
                        // gives 0; 50 gives -6; 300 gives 10.
                        synth.Rate = (int)Math.Log(Math.Pow((param.Speed ?? 100) / 100.0, 10), 3);
                        synth.SetOutputToWaveStream(fs);
                        if (synth.Voice.AdditionalInfo.ContainsKey("UseAquesTalkFormat") && synth.Voice.AdditionalInfo["UseAquesTalkFormat"] == "Yes")
                        {
                            sapiText = "[AquesTalkFormat:" + sapiText + "]";
                        }
                        synth.Speak(sapiText);
                        synth.Pause();
                    }
                }
            }
            catch (Exception e)
            {
                // A failed synthesis returns an empty VoiceResult, and no rate or echo edits run.
                MessageBox.Show("音声合成に失敗しました（SAPI5）：\n" + e.Message);
                return new VoiceResult();
            }

            var data = new WavEditer(filePath);
            data.ChangeSamplingRate((int)(param.Rate ?? 100));
            // Unlike BufEditer, any one echo setting is enough here, and unset ones default to 0,
            // 0 and 30.
            if (param.EchoRate != null || param.EchoSpan != null || param.EchoTime != null)
                data.EffectEcho(param.EchoTime ?? 0, param.EchoSpan ?? 0, param.EchoRate ?? 30);
            data.WriteFile(filePath);

            TimeSpan voiceLength = data.GetWavSpan();
            return new VoiceResult()
            {
                FilePath = filePath,
                VoiceLength = voiceLength,
            };
        }

        public bool IsSpeakableText(string voiceArg, string text)
        {
            return SpeakableTextConverterBase.CheckConvertedText(text, getReadableChar(voiceArg));
        }

        public string ConvertText(string text, string voiceArg, bool isYokuyou, ISpeakableTextConverter converter)
        {
            return converter.Convert(text, getReadableChar(voiceArg), isYokuyou);
        }
    }
}
