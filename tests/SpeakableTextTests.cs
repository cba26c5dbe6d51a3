/*
 * Calls conversion helpers of SpeakableTextConverterBase through a nested subclass whose
 * MainConvert returns its input unchanged, so each test sees the output of a single helper.
 */
using Xunit;
using YukkuriMovieMaker_v3;

namespace Tests
{
    /// <summary>
    /// The reading-conversion steps of SpeakableTextConverterBase that touch no setting.
    /// </summary>
    public class SpeakableTextTests
    {
        private class Converter : SpeakableTextConverterBase
        {
            protected override string MainConvert(string text, bool isYokuyou)
            {
                return text;
            }

            internal string Romaji(string text)
            {
                return hiraganaKatakanaYomi(text);
            }

            internal static string Remove(string text, ReadableCharacter format)
            {
                return removeUninterpretedWord(text, format);
            }
        }

        [Fact]
        public void RomajiDoublesConsonantOfCombinedKanaAfterOneSokuon()
        {
            var converter = new Converter();

            // A sokuon before a combined kana doubles only that kana's first consonant, giving
            // kky, and this holds for hiragana and katakana alike.
            Assert.Equal("kikkya", converter.Romaji("きっきゃ"));
            Assert.Equal("rokkyo", converter.Romaji("ロッキョ"));
        }

        [Fact]
        public void KanjiVoiceKeepsSupplementaryKanjiAndDropsLetters()
        {
            // U+2000B is a CJK Extension B kanji, written as a surrogate pair.
            Assert.Equal("\U0002000B漢字", Converter.Remove("\U0002000B漢字abc!\U0001F600", ReadableCharacter.Kanji));
            // The result keeps the surrogate-pair kanji whole while the emoji pair, the letters
            // and '!' are removed. CheckConvertedText accepts that result and rejects text that
            // still has Latin letters.
            Assert.True(SpeakableTextConverterBase.CheckConvertedText("\U0002000B漢字", ReadableCharacter.Kanji));
            Assert.False(SpeakableTextConverterBase.CheckConvertedText("漢字abc", ReadableCharacter.Kanji));
        }
    }
}
