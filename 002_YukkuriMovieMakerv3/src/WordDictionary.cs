using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// ユーザー辞書（dictionary.xmlに保存される）
    /// </summary>
    public class WordDictionary
    {
        /// <summary>
        /// 置換辞書
        /// </summary>
        public ObservableCollection<WordPair> WordDic { get; set; }
        /// <summary>
        /// 読み置換辞書
        /// </summary>
        public ObservableCollection<WordPair> SpeakWordDic { get; set; }
        /// <summary>
        /// 正規表現置換辞書
        /// </summary>
        public ObservableCollection<WordPair> RegWordDic { get; set; }
        /// <summary>
        /// 正規表現読み置換辞書
        /// </summary>
        public ObservableCollection<WordPair> RegSpeakWordDic { get; set; }
    }

    /// <summary>
    /// 辞書の1項目（Equalsは上書きしない：参照で比較される）
    /// </summary>
    public class WordPair
    {
        /// <summary>
        /// 置換前
        /// </summary>
        public string From { get; set; }
        /// <summary>
        /// 置換後
        /// </summary>
        public string To { get; set; }
        /// <summary>
        /// 備考
        /// </summary>
        public string Bikou { get; set; }
    }

    /// <summary>
    /// 置換前の文字数で比べる
    /// 長い語から先に置換されるよう、降順に並べて使う
    /// </summary>
    public class WordPairComparer : IComparer<WordPair>
    {
        public int Compare(WordPair x, WordPair y)
        {
            return (x.From ?? "").Length.CompareTo((y.From ?? "").Length);
        }
    }
}
