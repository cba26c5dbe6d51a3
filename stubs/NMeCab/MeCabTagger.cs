// Stand-in for the NMeCab library (the MeCab morphological analyzer for .NET): only the members
// MecabSpeakableTextConverter calls. It reads no dictionary: Parse cuts the text into runs of one
// script and writes them as MeCab output with the IPADic feature columns.
using System;
using System.Text;

namespace NMeCab
{
    public class MeCabParam
    {
        /// <summary>
        /// The dictionary folder. The stand-in reads no dictionary, so it is only kept.
        /// </summary>
        public string DicDir { get; set; }
    }

    public class MeCabTagger : IDisposable
    {
        private const int Space = 0, Hiragana = 1, Katakana = 2, Kanji = 3, Letter = 4, Digit = 5, Other = 6;

        /// <summary>
        /// The IPADic part-of-speech columns of a run, by its script: kana and kanji are nouns,
        /// letters proper nouns, digits numbers and the rest symbols. Kana runs get their base
        /// form, reading and pronunciation columns after these; the others are unknown words,
        /// whose base form is "*" and which have no reading.
        /// </summary>
        private static readonly string[] Features =
        {
            null,
            "名詞,一般,*,*,*,*",
            "名詞,一般,*,*,*,*",
            "名詞,一般,*,*,*,*,*",
            "名詞,固有名詞,組織,*,*,*,*",
            "名詞,数,*,*,*,*,*",
            "記号,一般,*,*,*,*,*",
        };

        public static MeCabTagger Create(MeCabParam param)
        {
            return new MeCabTagger();
        }

        /// <summary>
        /// Writes one "surface&lt;TAB&gt;features" line a run and a closing "EOS" line. A long vowel
        /// mark stays in the hiragana run before it; whitespace only separates runs, as in MeCab.
        /// </summary>
        public string Parse(string str)
        {
            var sb = new StringBuilder();
            var start = 0;
            for (var i = 1; i <= str.Length; i++)
            {
                var kind = Kind(str[start]);
                if (i < str.Length && (Kind(str[i]) == kind || str[i] == 'ー' && kind == Hiragana)) continue;
                if (kind != Space)
                {
                    var surface = str.Substring(start, i - start);
                    sb.Append(surface).Append('\t').Append(Features[kind]);
                    if (kind == Hiragana || kind == Katakana)
                    {
                        // The katakana reading: each hiragana moves up to its katakana.
                        var reading = new StringBuilder(surface);
                        for (var j = 0; j < reading.Length; j++)
                            if (reading[j] >= '\u3041' && reading[j] <= '\u3096') reading[j] = (char)(reading[j] + 0x60);
                        sb.Append(',').Append(surface).Append(',').Append(reading).Append(',').Append(reading);
                    }
                    sb.Append("\r\n");
                }
                start = i;
            }
            return sb.Append("EOS\r\n").ToString();
        }

        /// <summary>
        /// The script of a character, as an index into Features.
        /// </summary>
        private static int Kind(char c)
        {
            if (char.IsWhiteSpace(c)) return Space;
            if (c >= '\u3040' && c <= '\u309F') return Hiragana;
            if (c >= '\u30A0' && c <= '\u30FF') return Katakana;
            if (c >= '\u4E00' && c <= '\u9FFF' || c == '々') return Kanji;
            if (c < 0x80 && char.IsLetter(c)) return Letter;
            if (char.IsDigit(c)) return Digit;
            return Other;
        }

        public void Dispose()
        {
        }
    }
}
