/*
 * Passes the settings types through one XmlSerializer write and read, then checks that keys, their
 * order, values and the element after a dictionary come back as written. It also checks that
 * EncodingChecker reports the code page of a Japanese sample. RoundTrip is the shared path: each
 * serialization test builds an object, runs it through memory once and asserts on the copy.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Xunit;
using YukkuriMovieMaker_v3;

namespace Tests
{
    /// <summary>
    /// Holds the dictionary the way AppSetting holds RememberDialog, with an element after it.
    /// </summary>
    public class RememberDialogHolder
    {
        /// <summary>
        /// The property starts out empty, so a new holder writes an empty dictionary rather than
        /// leaving the element out. After comes next, so a test can see whether reading the
        /// dictionary leaves the reader on the following element.
        /// </summary>
        public SerializableObservableDictionary<int, ValuePair<string, int, string>> RememberDialog { get; set; } = new SerializableObservableDictionary<int, ValuePair<string, int, string>>();
        public string After { get; set; }
    }

    public class DataTypesTests
    {
        private static T RoundTrip<T>(T obj)
        {
            var xs = new XmlSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                xs.Serialize(ms, obj);
                // Rewinds the stream before reading; otherwise Deserialize would start at the end
                // of what was just written.
                ms.Position = 0;
                return (T)xs.Deserialize(ms);
            }
        }

        [Fact]
        public void RememberDialogSurvivesXmlRoundTrip()
        {
            var holder = new RememberDialogHolder() { After = "next" };
            holder.RememberDialog.Add(1, new ValuePair<string, int, string>() { Value1 = "単語を上書きしますか？", Value2 = 0, Value3 = "上書き" });
            holder.RememberDialog.Add(7, new ValuePair<string, int, string>() { Value1 = "msg", Value2 = 2, Value3 = "キャンセル" });

            var read = RoundTrip(holder);

            // Key order 1 then 7 must survive along with the values, including a zero in Value2
            // and non-ASCII text.
            Assert.Equal(new[] { 1, 7 }, read.RememberDialog.Select(x => x.Key));
            Assert.Equal("単語を上書きしますか？", read.RememberDialog[1].Value1);
            Assert.Equal(0, read.RememberDialog[1].Value2);
            Assert.Equal("上書き", read.RememberDialog[1].Value3);
            Assert.Equal(2, read.RememberDialog[7].Value2);
            Assert.Equal("キャンセル", read.RememberDialog[7].Value3);
            Assert.Equal("next", read.After);
        }

        [Fact]
        public void EmptyRememberDialogReadsBackEmpty()
        {
            // An empty dictionary must read back as an empty collection and must not swallow the
            // After element that follows it.
            var read = RoundTrip(new RememberDialogHolder() { After = "next" });

            Assert.Empty(read.RememberDialog);
            Assert.Equal("next", read.After);
        }

        [Fact]
        public void WordDictionarySurvivesXmlRoundTrip()
        {
            // Two plain lists are included, one of them empty, as well as the regex lists, whose
            // $1 replacement and Bikou field must come back as plain text.
            var dic = new WordDictionary()
            {
                WordDic = new ObservableCollection<WordPair>() { new WordPair() { From = "うp主", To = "ウプヌシ" }, new WordPair() { From = "うp", To = "ウプ" } },
                SpeakWordDic = new ObservableCollection<WordPair>(),
                RegWordDic = new ObservableCollection<WordPair>() { new WordPair() { From = "([^。])$", To = "$1。", Bikou = "末尾に句点を追加" } },
                RegSpeakWordDic = new ObservableCollection<WordPair>() { new WordPair() { From = "a", To = "b" } },
            };

            var read = RoundTrip(dic);

            Assert.Equal(new[] { "うp主", "うp" }, read.WordDic.Select(x => x.From));
            Assert.Equal(new[] { "ウプヌシ", "ウプ" }, read.WordDic.Select(x => x.To));
            Assert.Empty(read.SpeakWordDic);
            Assert.Equal("([^。])$", read.RegWordDic[0].From);
            Assert.Equal("$1。", read.RegWordDic[0].To);
            Assert.Equal("末尾に句点を追加", read.RegWordDic[0].Bikou);
            Assert.Equal("b", read.RegSpeakWordDic[0].To);
        }

        [Theory]
        [InlineData("shift_jis")]
        [InlineData("utf-8")]
        [InlineData("euc-jp")]
        [InlineData("utf-16")]
        [InlineData("utf-16BE")]
        public void EncodingCheckerDetectsJapaneseText(string name)
        {
            Encoding encoding = Encoding.GetEncoding(name);
            // The sample mixes ASCII, CRLF, hiragana, kanji, a full-width space and half-width
            // katakana. GetBytes adds no byte-order mark, so the checker has to tell utf-16 from
            // utf-16BE, and shift_jis from euc-jp, from the bytes alone.
            byte[] bytes = encoding.GetBytes("顔=1\r\nゆっくりしていってね！　ｶﾀｶﾅ、漢字とカタカナ。\r\n");

            Assert.Equal(encoding.CodePage, new EncodingChecker().GetCode(bytes).CodePage);
        }
    }
}
