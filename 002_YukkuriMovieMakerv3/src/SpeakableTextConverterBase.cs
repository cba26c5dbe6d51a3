/*
 * Turns text into a form a speech engine can read, driven by a ReadableCharacter flag set that
 * says which kinds of characters the engine accepts as written. Convert runs the pipeline in a
 * fixed order: normalize, the user's word and regex dictionaries, the subclass's MainConvert,
 * optional '_' marks from MuseiKa, Latin and digit handling, then either kana clean-up or romaji.
 * A filter then drops or rewrites what the engine cannot take, and the speech dictionaries run
 * last. Every conversion table is a list of ordered string pairs applied one Regex.Replace at a
 * time, so each row sees the output of every row above it. The same filter runs in check mode
 * through CheckConvertedText to test text without changing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// Base for engine-specific converters; a subclass supplies only MainConvert and can override
    /// Convert, which is virtual.
    /// </summary>
    abstract class SpeakableTextConverterBase: ISpeakableTextConverter
    {


        /// <summary>
        /// Static, so one value is shared by every converter instance; it starts as an empty
        /// string.
        /// </summary>
        private static string convertResult = "";

        public static string ConvertResult
        {
            get
            {
                return SpeakableTextConverterBase.convertResult;

            }
            set
            {
                SpeakableTextConverterBase.convertResult = value;
                // The event is raised on every assignment, even when the new value equals the old
                // one, since no comparison is made.
                OnConvertResultChanged();
            }

        }

        public static event EventHandler ConvertResultChanged;
        /// <summary>
        /// Passes null as the sender because the event is static; with no subscribers nothing is
        /// raised.
        /// </summary>
        static void OnConvertResultChanged()
        {
            if (ConvertResultChanged != null)
            {
                ConvertResultChanged(null, new EventArgs());
            }
        }

        protected SpeakableTextConverterBase()
        {
        }

        /// <summary>
        /// Called from Convert only when the format lacks the Kanji flag; isYokuyou is passed
        /// through only when the format also has the Yokuyou flag, otherwise false is passed.
        /// </summary>
        protected abstract string MainConvert(string text, bool isYokuyou);

        /// <summary>
        /// Each row holds a regex for one kana in either script, the marked form written after '_'
        /// by the first pass of MuseiKa, and the katakana and hiragana forms used when a second
        /// mark in a row is dropped. The しゅ and ちゅ rows are not shadowed by the bare し and ち rows,
        /// because ゅ is not in the first pass's lookahead set.
        /// </summary>
        private string[][] MuseiKaSet = new[]{
            new[]{"[きキ]","キ","キ","き"},
            new[]{"[くク]","ク","ク","く"},
            new[]{"[しシ]","シ","シ","し"},
            new[]{"[しシ]ゅ","シゅ","シュ","しゅ"},
            new[]{"[しシ]ュ","シュ","シュ","しゅ"},
            new[]{"[すス]","ス","ス","す"},
            new[]{"[ちチ]","チ","チ","ち"},
            new[]{"[ちチ]ゅ","チゅ","チュ","ちゅ"},
            new[]{"[ちチ]ュ","チュ","チュ","ちゅ"},
            new[]{"[つツ]","ツ","ツ","つ"},
            new[]{"[ひヒ]","ヒ","ヒ","ひ"},
            new[]{"[ふフ]","フ","フ","ふ"},
            new[]{"[ぴピ]","ピ","ピ","ぴ"},
            new[]{"[ぷプ]","プ","プ","ぷ"}
        };
        /// <summary>
        /// Replaces a kana with '_' plus its marked form when the next kana, after an optional '+',
        /// is from the か, さ, た, は or ぱ rows or is one of their ゃ/ゅ/ょ syllables. The second pass
        /// keeps only the first of two marks in a row. For "きくか" the first pass gives "_キ_クか", and
        /// the second gives "_キクか", or "_キくか" under unify-to-hiragana.
        /// </summary>
        protected string MuseiKa(string text)
        {

            foreach (var item in MuseiKaSet)
            {
                // The lookahead also accepts syllables such as きゃ or シャ, so in "しきゃ" the し is
                // marked.
                text = Regex.Replace(
                    text,
                    item[0] + "(?=[+]?([かきくけこさしすせそたちつてとはひふへほぱぴぷぺぽカキクケコサシスセソタチツテトハヒフヘホパピプペポ]|[きしちひぴ][ゃゅょ]|[キシチヒピ][ャュョ]))",
                    "_" + item[1],
                    RegexOptions.Compiled
                );
            }

            foreach (var item in MuseiKaSet)
            {
                // The named group keeps the first mark and an optional '+'; only the second '_'
                // and its marked kana are replaced.
                var pattern = "(?<from>_([キクシスチツヒフピプ]|[シチ][ゅュ])[+]?)_" + item[1];
                if (AppSetting.GetInstance().IsUnifyToHiragana)
                {
                    // Under unify-to-hiragana the first mark is kept and the second kana is given
                    // back as hiragana. The other branch gives it back as katakana.
                    text = Regex.Replace(text, pattern, "${from}" + item[3]);
                }
                else
                {
                    text = Regex.Replace(text, pattern, "${from}" + item[2]);
                }

            }
            // A です or ます right after '+' and before 。 (an apostrophe and any '+' or '/' may come
            // between) gets its last kana marked, giving で_ス or ま_ス.
            text = Regex.Replace(text, "(?<=\\+)(です|デス)(?='?[+/]*。)", "で_ス");
            text = Regex.Replace(text, "(?<=\\+)(ます|マス)(?='?[+/]*。)", "ま_ス");
            // Turns the mixed シゅ and チゅ forms written from the table into シュ and チュ; the rule
            // applies to every ゅ after シ or チ, marked or not.
            text = Regex.Replace(text, @"(?<=[シチ])ゅ", "ュ");
            return text;

        }


        /// <summary>
        /// Brings text to one form before the dictionaries run: half-width katakana become full
        /// width, full-width letters and ASCII capitals become lowercase ASCII, full-width digits
        /// become ASCII, number tags become plain numbers, and line feeds are removed. The
        /// half-width and digit guards only skip loops that would find nothing. The letter guard
        /// looks only for full-width letters, so ASCII capitals are lowered only when such a letter
        /// is also present.
        /// </summary>
        protected string normalize(string text)
        {

            if (Regex.IsMatch(text, @"[ｦ-ﾟ]"))
            {
                foreach (var item in halfKatakana)
                {
                    text = Regex.Replace(text, item[0], item[1]);
                }


            }


            if (Regex.IsMatch(text, @"[Ａ-Ｚａ-ｚ]"))
            {
                foreach (var item in Alphabet)
                {
                    text = Regex.Replace(text, item[0], item[1]);
                }
            }

            if (Regex.IsMatch(text, @"[０-９]"))
            {
                foreach (var item in Number)
                {
                    text = Regex.Replace(text, item[0], item[1]);
                }
            }


            text = unTagNumber(text);

            // Only '\n' is removed here; a lone '\r' is left for the character filter in
            // removeUninterpretedWord, which keeps no control characters.
            text = Regex.Replace(text, "\n", "");


            return text;
        }

        /// <summary>
        /// Rows with ﾞ or ﾟ come first because half-width katakana writes the sound mark as a
        /// separate character; if the base rows ran first, "ｶﾞ" would become "カﾞ" and never match
        /// its row.
        /// </summary>
        private static string[][] halfKatakana = new[]{
            new []{"ｶﾞ","ガ"},
            new []{"ｷﾞ","ギ"},
            new []{"ｸﾞ","グ"},
            new []{"ｹﾞ","ゲ"},
            new []{"ｺﾞ","ゴ"},
            new []{"ｻﾞ","ザ"},
            new []{"ｼﾞ","ジ"},
            new []{"ｽﾞ","ズ"},
            new []{"ｾﾞ","ゼ"},
            new []{"ｿﾞ","ゾ"},
            new []{"ﾀﾞ","ダ"},
            new []{"ﾁﾞ","ヂ"},
            new []{"ﾂﾞ","ヅ"},
            new []{"ﾃﾞ","デ"},
            new []{"ﾄﾞ","ド"},
            new []{"ﾊﾞ","バ"},
            new []{"ﾋﾞ","ビ"},
            new []{"ﾌﾞ","ブ"},
            new []{"ﾍﾞ","ベ"},
            new []{"ﾎﾞ","ボ"},
            new []{"ﾊﾟ","パ"},
            new []{"ﾋﾟ","ピ"},
            new []{"ﾌﾟ","プ"},
            new []{"ﾍﾟ","ペ"},
            new []{"ﾎﾟ","ポ"},
            new []{"ｱ","ア"},
            new []{"ｲ","イ"},
            new []{"ｳ","ウ"},
            new []{"ｴ","エ"},
            new []{"ｵ","オ"},
            new []{"ｶ","カ"},
            new []{"ｷ","キ"},
            new []{"ｸ","ク"},
            new []{"ｹ","ケ"},
            new []{"ｺ","コ"},
            new []{"ｻ","サ"},
            new []{"ｼ","シ"},
            new []{"ｽ","ス"},
            new []{"ｾ","セ"},
            new []{"ｿ","ソ"},
            new []{"ﾀ","タ"},
            new []{"ﾁ","チ"},
            new []{"ﾂ","ツ"},
            new []{"ﾃ","テ"},
            new []{"ﾄ","ト"},
            new []{"ﾅ","ナ"},
            new []{"ﾆ","ニ"},
            new []{"ﾇ","ヌ"},
            new []{"ﾈ","ネ"},
            new []{"ﾉ","ノ"},
            new []{"ﾊ","ハ"},
            new []{"ﾋ","ヒ"},
            new []{"ﾌ","フ"},
            new []{"ﾍ","ヘ"},
            new []{"ﾎ","ホ"},
            new []{"ﾏ","マ"},
            new []{"ﾐ","ミ"},
            new []{"ﾑ","ム"},
            new []{"ﾒ","メ"},
            new []{"ﾓ","モ"},
            new []{"ﾔ","ヤ"},
            new []{"ﾕ","ユ"},
            new []{"ﾖ","ヨ"},
            new []{"ﾗ","ラ"},
            new []{"ﾘ","リ"},
            new []{"ﾙ","ル"},
            new []{"ﾚ","レ"},
            new []{"ﾛ","ロ"},
            new []{"ﾜ","ワ"},
            new []{"ｦ","ヲ"},
            new []{"ﾝ","ン"},
            new []{"ｧ","ァ"},
            new []{"ｨ","ィ"},
            new []{"ｩ","ゥ"},
            new []{"ｪ","ェ"},
            new []{"ｫ","ォ"},
            new []{"ｬ","ャ"},
            new []{"ｭ","ュ"},
            new []{"ｮ","ョ"},
            new []{"ｯ","ッ"},
            new []{"ｰ","ー"}
        };

        /// <summary>
        /// Each row maps the full-width lowercase, full-width capital and ASCII capital forms of
        /// one letter to its lowercase ASCII form.
        /// </summary>
        private static string[][] Alphabet = new[]{
            new []{"[ａＡA]","a"},
            new []{"[ｂＢB]","b"},
            new []{"[ｃＣC]","c"},
            new []{"[ｄＤD]","d"},
            new []{"[ｅＥE]","e"},
            new []{"[ｆＦF]","f"},
            new []{"[ｇＧG]","g"},
            new []{"[ｈＨH]","h"},
            new []{"[ｉＩI]","i"},
            new []{"[ｊＪJ]","j"},
            new []{"[ｋＫK]","k"},
            new []{"[ｌＬL]","l"},
            new []{"[ｍＭM]","m"},
            new []{"[ｎＮN]","n"},
            new []{"[ｏＯO]","o"},
            new []{"[ｐＰP]","p"},
            new []{"[ｑＱQ]","q"},
            new []{"[ｒＲR]","r"},
            new []{"[ｓＳS]","s"},
            new []{"[ｔＴT]","t"},
            new []{"[ｕＵU]","u"},
            new []{"[ｖＶV]","v"},
            new []{"[ｗＷW]","w"},
            new []{"[ｘＸX]","x"},
            new []{"[ｙＹY]","y"},
            new []{"[ｚＺZ]","z"}
        };

        private static string[][] Number = new[]{
            new []{"０","0"},
            new []{"１","1"},
            new []{"２","2"},
            new []{"３","3"},
            new []{"４","4"},
            new []{"５","5"},
            new []{"６","6"},
            new []{"７","7"},
            new []{"８","8"},
            new []{"９","9"}
        };

        /// <summary>
        /// Reads Latin letters as katakana. With OmojiAlphabetWoRomeJiYomiShinai set, each run of
        /// capitals with no lowercase letter on either side is spelled letter by letter first, so
        /// "NHK" becomes "エヌエイチケー". The remaining letters go through AlphabetYomi: "tokyo" becomes
        /// "toキョ" at the kyo row and "トキョ" at the to row.
        /// </summary>
        protected string alphabetToKatakana(string text)
        {
            if (Regex.IsMatch(text, @"[a-z]", RegexOptions.IgnoreCase))
            {
                if (AppSetting.GetInstance().OmojiAlphabetWoRomeJiYomiShinai)
                {
                    // The lookarounds test only lowercase ASCII, since no IgnoreCase is given, so
                    // "Abc" is left for the romaji rows while "ABC" is spelled out.
                    text = Regex.Replace(text, @"(?<![a-z])[A-Z]+(?![a-z])", delegate(Match arg)
                    {
                        string val = arg.Value;
                        foreach (var tuple in AlphabetYomi2)
                            val = Regex.Replace(val, tuple[0], tuple[1]);
                        return val;
                    });
                }

                // IgnoreCase lets the lowercase rows also match capitals that neither normalize
                // nor the spelling step changed.
                foreach (var item in AlphabetYomi)
                {
                    text = Regex.Replace(text, item[0], item[1], RegexOptions.IgnoreCase);
                }
            }

            return text;

        }

        /// <summary>
        /// The first rows turn a doubled consonant into ッ plus one letter, so "kka" becomes "ッka"
        /// before the "ka" row gives "ッカ". A double n is read ン instead, so its ッ row comes after
        /// the "nn" row. Three-letter syllables come before two-letter ones, and those before the
        /// single-letter fallbacks.
        /// </summary>
        private static string[][] AlphabetYomi = new[]{
            new []{"b{2,}","ッb"},
            new []{"c{2,}","ッc"},
            new []{"d{2,}","ッd"},
            new []{"f{2,}","ッf"},
            new []{"g{2,}","ッg"},
            new []{"h{2,}","ッh"},
            new []{"j{2,}","ッj"},
            new []{"k{2,}","ッk"},
            new []{"l{2,}","ッl"},
            new []{"m{2,}","ッm"},
            new []{"p{2,}","ッp"},
            new []{"q{2,}","ッq"},
            new []{"r{2,}","ッr"},
            new []{"s{2,}","ッs"},
            new []{"t{2,}","ッt"},
            new []{"v{2,}","ッv"},
            new []{"w{2,}","ッw"},
            new []{"x{2,}","ッx"},
            new []{"y{2,}","ッy"},
            new []{"z{2,}","ッz"},
            new []{"whu","ウ"},
new []{"lyi","ィ"},
new []{"xyi","ィ"},
new []{"lye","ェ"},
new []{"xye","ェ"},
new []{"whi","ウィ"},
new []{"whe","ウェ"},
new []{"who","ウォ"},
new []{"kyi","キ"},
new []{"kya","キャ"},
new []{"kyu","キュ"},
new []{"kye","キェ"},
new []{"kyo","キョ"},
new []{"qya","クヤ"},
new []{"qyu","クユ"},
new []{"qyo","クヨ"},
new []{"qwa","クア"},
new []{"qwi","クイ"},
new []{"qwu","クウ"},
new []{"qwe","クエ"},
new []{"qwo","クオ"},
new []{"qyi","クイ"},
new []{"qye","クエ"},
new []{"syi","シ"},
new []{"shi","シ"},
new []{"sya","シャ"},
new []{"syu","シュ"},
new []{"sye","シェ"},
new []{"syo","ショ"},
new []{"sha","シャ"},
new []{"shu","シュ"},
new []{"she","シェ"},
new []{"sho","ショ"},
new []{"swa","スア"},
new []{"swi","スィ"},
new []{"swu","スウ"},
new []{"swe","スエ"},
new []{"swo","スオ"},
new []{"chi","チ"},
new []{"ltsu","ッ"},
new []{"tsu","ツ"},
new []{"ltu","ッ"},
new []{"xtu","ッ"},
new []{"tya","チャ"},
new []{"tyi","チ"},
new []{"tyu","チュ"},
new []{"tye","チェ"},
new []{"tyo","チョ"},
new []{"cha","チャ"},
new []{"chu","チュ"},
new []{"che","チェ"},
new []{"cho","チョ"},
new []{"cya","チャ"},
new []{"cyi","チ"},
new []{"cyu","チュ"},
new []{"cye","チェ"},
new []{"cyo","チョ"},
new []{"tsa","ツァ"},
new []{"tsi","ツィ"},
new []{"tse","ツェ"},
new []{"tso","ツォ"},
new []{"tha","テヤ"},
new []{"thi","ティ"},
new []{"thu","テュ"},
new []{"the","テ"},
new []{"tho","テヨ"},
new []{"twa","トゥア"},
new []{"twi","トゥイ"},
new []{"twu","トゥ"},
new []{"twe","トゥエ"},
new []{"two","トゥオ"},
new []{"nya","ニャ"},
new []{"nyi","ニ"},
new []{"nyu","ニュ"},
new []{"nye","ニェ"},
new []{"nyo","ニョ"},
new []{"hya","ヒャ"},
new []{"hyi","ヒ"},
new []{"hyu","ヒュ"},
new []{"hye","ヒェ"},
new []{"hyo","ヒョ"},
new []{"fya","フヤ"},
new []{"fyu","フユ"},
new []{"fyo","フヨ"},
new []{"fwa","ファ"},
new []{"fwi","フィ"},
new []{"fwu","フ"},
new []{"fwe","フェ"},
new []{"fwo","フォ"},
new []{"fyi","フィ"},
new []{"fye","フェ"},
new []{"mya","ミャ"},
new []{"myi","ミ"},
new []{"myu","ミュ"},
new []{"mye","ミェ"},
new []{"myo","ミョ"},
new []{"lya","ャ"},
new []{"lyu","ュ"},
new []{"lyo","ョ"},
new []{"xya","ャ"},
new []{"xyu","ュ"},
new []{"xyo","ョ"},
new []{"rya","リャ"},
new []{"ryi","リ"},
new []{"ryu","リュ"},
new []{"rye","リェ"},
new []{"ryo","リョ"},
new []{"wha","ワ"},
new []{"gya","ギャ"},
new []{"gyi","ギ"},
new []{"gyu","ギュ"},
new []{"gye","ギェ"},
new []{"gyo","ギョ"},
new []{"gwa","グワ"},
new []{"gwi","グイ"},
new []{"gwu","グ"},
new []{"gwe","グエ"},
new []{"gwo","グオ"},
new []{"vya","ビャ"},
new []{"vyi","ビ"},
new []{"vyu","ビュ"},
new []{"vye","ビェ"},
new []{"vyo","ビョ"},
new []{"zya","ジャ"},
new []{"zyi","ジ"},
new []{"zyu","ジュ"},
new []{"zye","ジェ"},
new []{"zyo","ジョ"},
new []{"jya","ジャ"},
new []{"jyi","ジ"},
new []{"jyu","ジュ"},
new []{"jye","ジェ"},
new []{"jyo","ジョ"},
new []{"dya","ジャ"},
new []{"dyi","ジ"},
new []{"dyu","ジュ"},
new []{"dye","ジェ"},
new []{"dyo","ジョ"},
new []{"dha","デヤ"},
new []{"dhi","ディ"},
new []{"dhu","デュ"},
new []{"dhe","デ"},
new []{"dho","ド"},
new []{"dwa","ドゥ"},
new []{"dwi","ドゥ"},
new []{"dwu","ドゥ"},
new []{"dwe","ドゥ"},
new []{"dwo","ドゥオ"},
new []{"bya","ビャ"},
new []{"byi","ビ"},
new []{"byu","ビュ"},
new []{"bye","ビェ"},
new []{"byo","ビョ"},
new []{"pya","ピャ"},
new []{"pyi","ピ"},
new []{"pyu","ピュ"},
new []{"pye","ピェ"},
new []{"pyo","ピョ"},
new []{"yi","イ"},
new []{"wu","ウ"},
new []{"la","ァ"},
new []{"li","ィ"},
new []{"lu","ゥ"},
new []{"le","ェ"},
new []{"lo","ォ"},
new []{"xa","ァ"},
new []{"xi","ィ"},
new []{"xu","ゥ"},
new []{"xe","ェ"},
new []{"xo","ォ"},
new []{"ye","イェ"},
new []{"wi","ウィ"},
new []{"we","ウェ"},
new []{"ka","カ"},
new []{"ki","キ"},
new []{"ku","ク"},
new []{"ke","ケ"},
new []{"ko","コ"},
new []{"ca","カ"},
new []{"cu","ク"},
new []{"co","コ"},
new []{"qu","ク"},
new []{"qa","クア"},
new []{"qi","クイ"},
new []{"qu","クウ"},
new []{"qe","クエ"},
new []{"qo","クオ"},
new []{"sa","サ"},
new []{"si","シ"},
new []{"su","ス"},
new []{"se","セ"},
new []{"so","ソ"},
new []{"ci","シ"},
new []{"ce","セ"},
new []{"ta","タ"},
new []{"ti","チ"},
new []{"tu","ツ"},
new []{"te","テ"},
new []{"to","ト"},
new []{"na","ナ"},
new []{"ni","ニ"},
new []{"nu","ヌ"},
new []{"ne","ネ"},
new []{"no","ノ"},
new []{"ha","ハ"},
new []{"hi","ヒ"},
new []{"hu","フ"},
new []{"he","ヘ"},
new []{"ho","ホ"},
new []{"fu","フ"},
new []{"fa","ファ"},
new []{"fi","フィ"},
new []{"fe","フェ"},
new []{"fo","フォ"},
new []{"ma","マ"},
new []{"mi","ミ"},
new []{"mu","ム"},
new []{"me","メ"},
new []{"mo","モ"},
new []{"ya","ヤ"},
new []{"yu","ユ"},
new []{"yo","ヨ"},
new []{"ra","ラ"},
new []{"ri","リ"},
new []{"ru","ル"},
new []{"re","レ"},
new []{"ro","ロ"},
new []{"wa","ワ"},
new []{"wo","ヲ"},
new []{"nn","ン"},
new []{"n{2,}","ッn"},
new []{"xn","ン"},
new []{"ga","ガ"},
new []{"gi","ギ"},
new []{"gu","グ"},
new []{"ge","ゲ"},
new []{"go","ゴ"},
new []{"va","バ"},
new []{"vi","ビ"},
new []{"vu","ブ"},
new []{"ve","ベ"},
new []{"vo","ボ"},
new []{"za","ザ"},
new []{"zi","ジ"},
new []{"zu","ズ"},
new []{"ze","ゼ"},
new []{"zo","ゾ"},
new []{"ji","ジ"},
new []{"ja","ジャ"},
new []{"ju","ジュ"},
new []{"je","ジェ"},
new []{"jo","ジョ"},
new []{"da","ダ"},
new []{"di","ジ"},
new []{"du","ズ"},
new []{"de","デ"},
new []{"do","ド"},
new []{"ba","バ"},
new []{"bi","ビ"},
new []{"bu","ブ"},
new []{"be","ベ"},
new []{"bo","ボ"},
new []{"pa","パ"},
new []{"pi","ピ"},
new []{"pu","プ"},
new []{"pe","ペ"},
new []{"po","ポ"},
new []{"a","ア"},
new []{"b","バ"},
new []{"c","ク"},
new []{"d","ド"},
new []{"e","エ"},
new []{"f","フ"},
new []{"g","グ"},
new []{"h","フ"},
new []{"i","イ"},
new []{"j","ジ"},
new []{"k","ケ"},
new []{"l","ル"},
new []{"m","ム"},
new []{"n","ン"},
new []{"o","オ"},
new []{"p","プ"},
new []{"q","ク"},
new []{"r","ア"},
new []{"s","ス"},
new []{"t","ト"},
new []{"u","ウ"},
new []{"v","ブ"},
new []{"w","ウ"},
new []{"x","ク"},
new []{"y","イ"},
            new []{"z","ズ"}};
        /// <summary>
        /// Letter names, used only on the capital runs picked out in alphabetToKatakana. The rows
        /// are case-sensitive, and no output holds a Latin letter, so row order does not matter.
        /// </summary>
        private static string[][] AlphabetYomi2 = new[]{
            new []{"A","エー"},
            new []{"B","ビー"},
            new []{"C","シー"},
            new []{"D","ディー"},
            new []{"E","イー"},
            new []{"F","エフ"},
            new []{"G","ジー"},
            new []{"H","エイチ"},
            new []{"I","アイ"},
            new []{"J","ジェー"},
            new []{"K","ケー"},
            new []{"L","エル"},
            new []{"M","エム"},
            new []{"N","エヌ"},
            new []{"O","オー"},
            new []{"P","ピー"},
            new []{"Q","キュー"},
            new []{"R","アール"},
            new []{"S","エス"},
            new []{"T","ティー"},
            new []{"U","ユー"},
            new []{"V","ブイ"},
            new []{"W","ダブリュー"},
            new []{"X","エックス"},
            new []{"Y","ワイ"},
            new []{"Z","ゼット"}
        };

        /// <summary>
        /// Archaic or rare kana are rewritten to the kana that sound the same. The two-character ゔ
        /// and ヴ rows come before bare ゔ and ヴ. This table is also used as a check list in
        /// removeUninterpretedWord.
        /// </summary>
        private static string[][] HiraganaKatakanaYomi = new[]{
            new []{"ぢ","じ"},
            new []{"づ","ず"},
            new []{"ゐ","い"},
            new []{"ゑ","え"},
            new []{"ゔぁ","ば"},
            new []{"ゔぅ","ぶ"},
            new []{"ゔぇ","べ"},
            new []{"ゔぉ","ぼ"},
            new []{"ゔ","ぶ"},
            new []{"ゕ","か"},
            new []{"ゖ","け"},
            new []{"ヂ","ジ"},
            new []{"ヅ","ズ"},
            new []{"ヰ","イ"},
            new []{"ヱ","エ"},
            new []{"ヴァ","バ"},
            new []{"ヴィ","ビ"},
            new []{"ヴェ","ベ"},
            new []{"ヴォ","ボ"},
            new []{"ヴ","ブ"},
            new []{"ヷ","ワ"},
            new []{"ヸ","イ"},
            new []{"ヹ","エ"},
            new []{"ヺ","ヲ"},
            new []{"ヵ","カ"},
            new []{"ヶ","ケ"}
        };

        /// <summary>
        /// Wraps each number in a &lt;NUMK VAL=…&gt; tag. The first step turns any run of '.', '/'
        /// or '+' between two digits into one '.', so "3/4" becomes "3.4" and then "&lt;NUMK
        /// VAL=3.4&gt;"; "1.2.3" stays one tag.
        /// </summary>
        protected string tagNumber(string text)
        {
            if (Regex.IsMatch(text, @"[0-9\.]"))
            {
                text = Regex.Replace(text, @"(?<=[0-9])[\./+]+(?=[0-9])", ".");
                text = Regex.Replace(text, @"[0-9]+(\.[0-9]+)*", "<NUMK VAL=$&>");

            }
            return text;
        }
        /// <summary>
        /// Strips both &lt;NUMK VAL=…&gt; and &lt;NUM VAL=…&gt; tags back to their numbers. Only
        /// the NUM form also allows '-' between digit groups, so "&lt;NUM VAL=1-2&gt;" becomes
        /// "1-2".
        /// </summary>
        protected string unTagNumber(string text)
        {
            text = Regex.Replace(text, "<NUMK VAL=(?<num>[0-9]+(\\.[0-9]+)*)>", "${num}");
            text = Regex.Replace(text, @"<NUM VAL=(?<num>[0-9]+([\.\-][0-9]+)*)>", "${num}");
            return text;
        }
        private static string[][] NumberYomi = new[]{
            new []{"0","ゼロ"},
            new []{"1","いち"},
            new []{"2","に"},
            new []{"3","さん"},
            new []{"4","よん"},
            new []{"5","ご"},
            new []{"6","ろく"},
            new []{"7","なな"},
            new []{"8","はち"},
            new []{"9","きゅう"}
        };
        /// <summary>
        /// Reads each digit on its own with no place value, so "105" becomes "いちゼロご"; a '.' is left
        /// as it is.
        /// </summary>
        protected string numberToYomi(string text)
        {
            foreach (var item in NumberYomi)
                text = Regex.Replace(text, item[0], item[1]);
            return text;
        }

        /// <summary>
        /// Called from Convert only when the format keeps kana; the same rows run again inside
        /// removeUninterpretedWord for Yokuyou formats.
        /// </summary>
        protected string normalizeParticularHiraganaKatakana(string text)
        {
            foreach (var item in HiraganaKatakanaYomi)
                text = Regex.Replace(text, item[0], item[1]);
            return text;
        }

        /// <summary>
        /// Turns kana into romaji for voices that cannot read kana. Sokuon and yōon rows must come
        /// before single kana, or "っきゃ" would become "っkiゃ". The sokuon rows take either っ or ッ.
        /// </summary>
        private static string[][] HiraganaKatakanaToAlphabet = new[]{
            new []{@"(っ|ッ)(きゃ|キャ)","kkya"},
            new []{@"(っ|ッ)(きゅ|キュ)","kkyu"},
            new []{@"(っ|ッ)(きょ|キョ)","kkyo"},
            new []{@"(っ|ッ)(ぎゃ|ギャ)","ggya"},
            new []{@"(っ|ッ)(ぎゅ|ギュ)","ggyu"},
            new []{@"(っ|ッ)(ぎょ|ギョ)","ggyo"},
            new []{@"(っ|ッ)(しゃ|シャ)","ssha"},
            new []{@"(っ|ッ)(しゅ|シュ)","sshu"},
            new []{@"(っ|ッ)(しょ|ショ)","ssho"},
            new []{@"(っ|ッ)(じゃ|ジャ)","jja"},
            new []{@"(っ|ッ)(じゅ|ジュ)","jju"},
            new []{@"(っ|ッ)(じょ|ジョ)","jjo"},
            new []{@"(っ|ッ)(ちゃ|チャ)","ccha"},
            new []{@"(っ|ッ)(ちゅ|チュ)","cchu"},
            new []{@"(っ|ッ)(ちょ|チョ)","ccho"},
            new []{@"(っ|ッ)(ぢゃ|ヂャ)","ddya"},
            new []{@"(っ|ッ)(ぢゅ|ヂュ)","ddyu"},
            new []{@"(っ|ッ)(ぢょ|ヂョ)","ddyo"},
            new []{@"(っ|ッ)(にゃ|ニャ)","nnya"},
            new []{@"(っ|ッ)(にゅ|ニュ)","nnyu"},
            new []{@"(っ|ッ)(にょ|ニョ)","nnyo"},
            new []{@"(っ|ッ)(ひゃ|ヒャ)","hhya"},
            new []{@"(っ|ッ)(ひゅ|ヒュ)","hhyu"},
            new []{@"(っ|ッ)(ひょ|ヒョ)","hhyo"},
            new []{@"(っ|ッ)(びゃ|ビャ)","bbya"},
            new []{@"(っ|ッ)(びゅ|ビュ)","bbyu"},
            new []{@"(っ|ッ)(びょ|ビョ)","bbyo"},
            new []{@"(っ|ッ)(ぴゃ|ピャ)","ppya"},
            new []{@"(っ|ッ)(ぴゅ|ピュ)","ppyu"},
            new []{@"(っ|ッ)(ぴょ|ピョ)","ppyo"},
            new []{@"(っ|ッ)(みゃ|ミャ)","mmya"},
            new []{@"(っ|ッ)(みゅ|ミュ)","mmyu"},
            new []{@"(っ|ッ)(みょ|ミョ)","mmyo"},
            new []{@"(っ|ッ)(りゃ|リャ)","rrya"},
            new []{@"(っ|ッ)(りゅ|リュ)","rryu"},
            new []{@"(っ|ッ)(りょ|リョ)","rryo"},
            new []{@"(きゃ|キャ)","kya"},
            new []{@"(きゅ|キュ)","kyu"},
            new []{@"(きょ|キョ)","kyo"},
            new []{@"(ぎゃ|ギャ)","gya"},
            new []{@"(ぎゅ|ギュ)","gyu"},
            new []{@"(ぎょ|ギョ)","gyo"},
            new []{@"(しゃ|シャ)","sha"},
            new []{@"(しゅ|シュ)","shu"},
            new []{@"(しょ|ショ)","sho"},
            new []{@"(じゃ|ジャ)","ja"},
            new []{@"(じゅ|ジュ)","ju"},
            new []{@"(じょ|ジョ)","jo"},
            new []{@"(ちゃ|チャ)","cha"},
            new []{@"(ちゅ|チュ)","chu"},
            new []{@"(ちょ|チョ)","cho"},
            new []{@"(ぢゃ|ヂャ)","dya"},
            new []{@"(ぢゅ|ヂュ)","dyu"},
            new []{@"(ぢょ|ヂョ)","dyo"},
            new []{@"(にゃ|ニャ)","nya"},
            new []{@"(にゅ|ニュ)","nyu"},
            new []{@"(にょ|ニョ)","nyo"},
            new []{@"(ひゃ|ヒャ)","hya"},
            new []{@"(ひゅ|ヒュ)","hyu"},
            new []{@"(ひょ|ヒョ)","hyo"},
            new []{@"(びゃ|ビャ)","bya"},
            new []{@"(びゅ|ビュ)","byu"},
            new []{@"(びょ|ビョ)","byo"},
            new []{@"(ぴゃ|ピャ)","pya"},
            new []{@"(ぴゅ|ピュ)","pyu"},
            new []{@"(ぴょ|ピョ)","pyo"},
            new []{@"(みゃ|ミャ)","mya"},
            new []{@"(みゅ|ミュ)","myu"},
            new []{@"(みょ|ミョ)","myo"},
            new []{@"(りゃ|リャ)","rya"},
            new []{@"(りゅ|リュ)","ryu"},
            new []{@"(りょ|リョ)","ryo"},
            new []{@"(っ|ッ)(か|カ)","kka"},
            new []{@"(っ|ッ)(き|キ)","kki"},
            new []{@"(っ|ッ)(く|ク)","kku"},
            new []{@"(っ|ッ)(け|ケ)","kke"},
            new []{@"(っ|ッ)(こ|コ)","kko"},
            new []{@"(っ|ッ)(さ|サ)","ssa"},
            new []{@"(っ|ッ)(し|シ)","ssi"},
            new []{@"(っ|ッ)(す|ス)","ssu"},
            new []{@"(っ|ッ)(せ|セ)","sse"},
            new []{@"(っ|ッ)(そ|ソ)","sso"},
            new []{@"(っ|ッ)(た|タ)","tta"},
            new []{@"(っ|ッ)(ち|チ)","tchi"},
            new []{@"(っ|ッ)(つ|ツ)","ttu"},
            new []{@"(っ|ッ)(て|テ)","tte"},
            new []{@"(っ|ッ)(と|ト)","tto"},
            new []{@"(っ|ッ)(な|ナ)","nna"},
            new []{@"(っ|ッ)(に|ニ)","nni"},
            new []{@"(っ|ッ)(ぬ|ヌ)","nnu"},
            new []{@"(っ|ッ)(ね|ネ)","nne"},
            new []{@"(っ|ッ)(の|ノ)","nno"},
            new []{@"(っ|ッ)(は|ハ)","hha"},
            new []{@"(っ|ッ)(ひ|ヒ)","hhi"},
            new []{@"(っ|ッ)(ふ|フ)","hhu"},
            new []{@"(っ|ッ)(へ|ヘ)","hhe"},
            new []{@"(っ|ッ)(ほ|ホ)","hho"},
            new []{@"(っ|ッ)(ま|マ)","mma"},
            new []{@"(っ|ッ)(み|ミ)","mmi"},
            new []{@"(っ|ッ)(む|ム)","mmu"},
            new []{@"(っ|ッ)(め|メ)","mme"},
            new []{@"(っ|ッ)(も|モ)","mmo"},
            new []{@"(っ|ッ)(や|ヤ)","yya"},
            new []{@"(っ|ッ)(ゆ|ユ)","yyu"},
            new []{@"(っ|ッ)(よ|ヨ)","yyo"},
            new []{@"(っ|ッ)(ら|ラ)","rra"},
            new []{@"(っ|ッ)(り|リ)","rri"},
            new []{@"(っ|ッ)(る|ル)","rru"},
            new []{@"(っ|ッ)(れ|レ)","rre"},
            new []{@"(っ|ッ)(ろ|ロ)","rro"},
            new []{@"(っ|ッ)(わ|ワ)","wwa"},
            new []{@"(が|ガ)","ga"},
            new []{@"(ぎ|ギ)","gi"},
            new []{@"(ぐ|グ)","gu"},
            new []{@"(げ|ゲ)","ge"},
            new []{@"(ご|ゴ)","go"},
            new []{@"(ざ|ザ)","za"},
            new []{@"(じ|ジ)","zi"},
            new []{@"(ず|ズ)","zu"},
            new []{@"(ぜ|ゼ)","ze"},
            new []{@"(ぞ|ゾ)","zo"},
            new []{@"(だ|ダ)","da"},
            new []{@"(ぢ|ヂ)","di"},
            new []{@"(づ|ヅ)","du"},
            new []{@"(で|デ)","de"},
            new []{@"(ど|ド)","do"},
            new []{@"(ば|バ)","ba"},
            new []{@"(び|ビ)","bi"},
            new []{@"(ぶ|ブ)","bu"},
            new []{@"(べ|ベ)","be"},
            new []{@"(ぼ|ボ)","bo"},
            new []{@"(ぱ|パ)","pa"},
            new []{@"(ぴ|ピ)","pi"},
            new []{@"(ぷ|プ)","pu"},
            new []{@"(ぺ|ペ)","pe"},
            new []{@"(ぽ|ポ)","po"},
            new []{@"(あ|ア)","a"},
            new []{@"(い|イ)","i"},
            new []{@"(う|ウ)","u"},
            new []{@"(え|エ)","e"},
            new []{@"(お|オ)","o"},
            new []{@"(か|カ)","ka"},
            new []{@"(き|キ)","ki"},
            new []{@"(く|ク)","ku"},
            new []{@"(け|ケ)","ke"},
            new []{@"(こ|コ)","ko"},
            new []{@"(さ|サ)","sa"},
            new []{@"(し|シ)","si"},
            new []{@"(す|ス)","su"},
            new []{@"(せ|セ)","se"},
            new []{@"(そ|ソ)","so"},
            new []{@"(た|タ)","ta"},
            new []{@"(ち|チ)","chi"},
            new []{@"(つ|ツ)","tu"},
            new []{@"(て|テ)","te"},
            new []{@"(と|ト)","to"},
            new []{@"(な|ナ)","na"},
            new []{@"(に|ニ)","ni"},
            new []{@"(ぬ|ヌ)","nu"},
            new []{@"(ね|ネ)","ne"},
            new []{@"(の|ノ)","no"},
            new []{@"(は|ハ)","ha"},
            new []{@"(ひ|ヒ)","hi"},
            new []{@"(ふ|フ)","hu"},
            new []{@"(へ|ヘ)","he"},
            new []{@"(ほ|ホ)","ho"},
            new []{@"(ま|マ)","ma"},
            new []{@"(み|ミ)","mi"},
            new []{@"(む|ム)","mu"},
            new []{@"(め|メ)","me"},
            new []{@"(も|モ)","mo"},
            new []{@"(や|ヤ)","ya"},
            new []{@"(ゆ|ユ)","yu"},
            new []{@"(よ|ヨ)","yo"},
            new []{@"(ら|ラ)","ra"},
            new []{@"(り|リ)","ri"},
            new []{@"(る|ル)","ru"},
            new []{@"(れ|レ)","re"},
            new []{@"(ろ|ロ)","ro"},
            new []{@"(わ|ワ)","wa"},
            new []{@"(を|ヲ)","wo"},
            new []{@"(ん|ン)","nn"},
            new []{@"　"," "},
            new []{"、",","},
            new []{"。","."},
            new []{"！","!"},
            new []{"？","?"},
        };


        /// <summary>
        /// Runs only when the format lacks HiraganaKatakana. Kana not listed in the table, such as
        /// a small ゃ with no kana before it, are left as kana and then removed by
        /// removeUninterpretedWord. Note that ん gives "nn" and っち gives "tchi".
        /// </summary>
        protected string hiraganaKatakanaYomi(string text)
        {
            foreach (var item in HiraganaKatakanaToAlphabet)
                text = Regex.Replace(text, item[0], item[1]);
            return text;
        }

        /// <summary>
        /// Each flag in format marks a kind of character the target reads as written, and a missing
        /// flag makes the matching step rewrite that kind instead. The user dictionaries see
        /// normalized text before MainConvert, and the speech dictionaries see filtered text after
        /// it, so their output is filtered again at the end.
        /// </summary>
        virtual public string Convert(string text, ReadableCharacter format, bool isYokuyou)
        {

            // The dictionary is read from the shared settings at the start of each call.
            WordDictionary dic = AppSetting.GetInstance().Dictionary;
            text = normalize(text);

            foreach (var item in dic.WordDic)
            {

                // From is escaped, so word entries match literally and ignore case; To is still a
                // replacement string, so a '$' in it is read as a group reference.
                text = Regex.Replace(text, Regex.Escape(item.From), item.To, RegexOptions.IgnoreCase);
            }
            foreach (var item in dic.RegWordDic)
            {
                // An entry whose pattern fails to parse or run throws, and the empty catch skips
                // just that entry.
                try
                {
                    text = Regex.Replace(text, item.From, item.To, RegexOptions.IgnoreCase);
                }
                catch { }
            }


            // MainConvert runs only for targets that cannot read kanji; with Kanji set the text
            // keeps its kanji.
            if ((format & ReadableCharacter.Kanji) != ReadableCharacter.Kanji)
            {

                // MuseiKa marks are added only when the format has Yokuyou, the caller passed
                // isYokuyou and the IsMuseiKa setting is on.
                if ((format & ReadableCharacter.Yokuyou) == ReadableCharacter.Yokuyou)
                {
                    text = MainConvert(text, isYokuyou);
                    if (isYokuyou && AppSetting.GetInstance().IsMuseiKa)
                        text = MuseiKa(text);

                }
                else
                {
                    text = MainConvert(text, false);
                }

            }

            if ((format & ReadableCharacter.Alphabet) != ReadableCharacter.Alphabet)
            {
                text = alphabetToKatakana(text);
            }

            // Digits become kana only when neither Number nor TaggedNumber is set; when both are
            // set TaggedNumber wins and the numbers are tagged.
            if ((format & ReadableCharacter.Number) != ReadableCharacter.Number && (format & ReadableCharacter.TaggedNumber) != ReadableCharacter.TaggedNumber)
            {
                text = numberToYomi(text);
            }
            else if ((format & ReadableCharacter.TaggedNumber) == ReadableCharacter.TaggedNumber)
            {
                text = tagNumber(text);
            }

            if ((format & ReadableCharacter.HiraganaKatakana) == ReadableCharacter.HiraganaKatakana)
            {
                // Removes any '/' or '+' right after '_', so "_/キ" becomes "_キ"; otherwise the
                // "_(?!…)" rule in removeUninterpretedWord would drop the mark.
                text = Regex.Replace(text, "_[/+]*", "_");
                if (AppSetting.GetInstance().IsUnifyToHiragana)
                {
                    text = unifyToHiragana(text);
                }
                text = normalizeParticularHiraganaKatakana(text);


            }
            // Runs after the digit step, so the kana written by numberToYomi are turned into
            // romaji too.
            if ((format & ReadableCharacter.HiraganaKatakana) != ReadableCharacter.HiraganaKatakana)
            {
                text = hiraganaKatakanaYomi(text);
            }

            // This first filter pass gives normalizeYokuyou text already stripped of characters
            // the target cannot read.
            text = removeUninterpretedWord(text, format);
            if (isYokuyou && (format & ReadableCharacter.Yokuyou) == ReadableCharacter.Yokuyou)
            {
                text = normalizeYokuyou(text);
            }

            // Speech dictionary entries run only for targets without Kanji and with Yokuyou, on
            // text that has already been converted.
            if ((format & ReadableCharacter.Kanji) != ReadableCharacter.Kanji
                && (format & ReadableCharacter.Yokuyou) == ReadableCharacter.Yokuyou)
            {
                foreach (var item in dic.SpeakWordDic)
                {

                    text = Regex.Replace(text, Regex.Escape(item.From), item.To, RegexOptions.IgnoreCase);
                }
                foreach (var item in dic.RegSpeakWordDic)
                {
                    try
                    {
                        text = Regex.Replace(text, item.From, item.To, RegexOptions.IgnoreCase);
                    }
                    catch { }
                }

            }
            // Filters again because speech dictionary output can bring back characters the target
            // cannot read.
            text = removeUninterpretedWord(text, format);
            return text;

        }
        /// <summary>
        /// Keeps in katakana every kana that the Yokuyou rules in removeUninterpretedWord look for
        /// in katakana: the kana after '_', the small ィ, ゥ and ュ after a marked kana, and the kana
        /// next to ゜. Turning "_キ" into "_き" would make the "_(?!…)" rule drop the mark.
        /// </summary>
        private string unifyToHiragana(string text)
        {
            foreach (var item in KatakanaToHiragana)
            {
                text = Regex.Replace(text, item[0], item[1]);
            }
            return text;
        }
        /// <summary>
        /// The lookbehinds and lookaheads hold the exceptions: base kana that can follow '_' have a
        /// (?&lt;!_) guard, カ to コ skip a kana followed by ゜, and small ェ, ャ, ュ and ョ skip one
        /// after キ゜.
        /// </summary>
        private static string[][] KatakanaToHiragana = new[]{
            new []{"ァ","ぁ"},
            new []{"(?<!_[ステツフ])ィ","ぃ"},
            new []{"(?<!_ト)ゥ","ぅ"},
            new []{"(?<!キ゜)ェ","ぇ"},
            new []{"ォ","ぉ"},
            new []{"(?<!キ゜)ャ","ゃ"},
            new []{"(?<!(_[シチ]|キ゜))ュ","ゅ"},
            new []{"(?<!キ゜)ョ","ょ"},
            new []{"ヮ","ゎ"},
            new []{"ッ","っ"},
            new []{"ガ","が"},
            new []{"ギ","ぎ"},
            new []{"グ","ぐ"},
            new []{"ゲ","げ"},
            new []{"ゴ","ご"},
            new []{"ザ","ざ"},
            new []{"ジ","じ"},
            new []{"ズ","ず"},
            new []{"ゼ","ぜ"},
            new []{"ゾ","ぞ"},
            new []{"ダ","だ"},
            new []{"ヂ","ぢ"},
            new []{"ヅ","づ"},
            new []{"デ","で"},
            new []{"ド","ど"},
            new []{"バ","ば"},
            new []{"ビ","び"},
            new []{"ブ","ぶ"},
            new []{"ベ","べ"},
            new []{"ボ","ぼ"},
            new []{"パ","ぱ"},
            new []{"(?<!_)ピ","ぴ"},
            new []{"(?<!_)プ","ぷ"},
            new []{"ペ","ぺ"},
            new []{"ポ","ぽ"},
            new []{"ア","あ"},
            new []{"イ","い"},
            new []{"ウ","う"},
            new []{"エ","え"},
            new []{"オ","お"},
            new []{"カ(?!゜)","か"},
            new []{"(?<!_)キ(?!゜)","き"},
            new []{"(?<!_)ク(?!゜)","く"},
            new []{"ケ(?!゜)","け"},
            new []{"コ(?!゜)","こ"},
            new []{"サ","さ"},
            new []{"(?<!_)シ","し"},
            new []{"(?<!_)ス","す"},
            new []{"セ","せ"},
            new []{"ソ","そ"},
            new []{"タ","た"},
            new []{"(?<!_)チ","ち"},
            new []{"(?<!_)ツ","つ"},
            new []{"(?<!_)テ","て"},
            new []{"(?<!_)ト","と"},
            new []{"ナ","な"},
            new []{"ニ","に"},
            new []{"ヌ","ぬ"},
            new []{"ネ","ね"},
            new []{"ノ","の"},
            new []{"ハ","は"},
            new []{"(?<!_)ヒ","ひ"},
            new []{"(?<!_)フ","ふ"},
            new []{"ヘ","へ"},
            new []{"ホ","ほ"},
            new []{"マ","ま"},
            new []{"ミ","み"},
            new []{"ム","む"},
            new []{"メ","め"},
            new []{"モ","も"},
            new []{"ヤ","や"},
            new []{"ユ","ゆ"},
            new []{"ヨ","よ"},
            new []{"ラ","ら"},
            new []{"リ","り"},
            new []{"ル","る"},
            new []{"レ","れ"},
            new []{"ロ","ろ"},
            new []{"ワ","わ"},
            new []{"ヲ","を"},
            new []{"ン","ん"}
        };

        /// <summary>
        /// Tidies the '+' and '/' marks. Any run of two or more becomes one '/', marks touching 、,
        /// 。, ？ or ? are dropped, a mark at the very end becomes 。, and one at the start is
        /// removed. For "あ++い+" this gives "あ/い+" and then "あ/い。".
        /// </summary>
        protected string normalizeYokuyou(string text)
        {

            text = Regex.Replace(text, @"[+/]{2,}", "/");
            text = Regex.Replace(text, @"[+/]?(?<str>[、。？?])[+/]?", "${str}");

            text = Regex.Replace(text, @"(?<![。、])[+/]$", "。");
            text = Regex.Replace(text, @"(?<=[。、])[+/]$", "");
            text = Regex.Replace(text, @"^[+/]", "");
            return text;
        }

        /// <summary>
        /// In replace mode, returns the text with every character the format cannot read removed
        /// and with the context rules applied. With isCheck it returns the string "true" or
        /// "false", and "false" as soon as any rule matches. The first stage is one negated
        /// character class built from the flags. The second stage is the patterns2 list plus kana
        /// rules that run at once.
        /// </summary>
        protected static string removeUninterpretedWord(string text, ReadableCharacter format, bool isCheck = false)
        {


            string newText = text;
            List<string> patterns = new List<string>();
            if ((format & ReadableCharacter.Alphabet) == ReadableCharacter.Alphabet)
            {
                patterns.Add("a-zA-Z");

            }
            if ((format & ReadableCharacter.HiraganaKatakana) == ReadableCharacter.HiraganaKatakana)
            {
                patterns.Add("ぁ-ゖ");
                patterns.Add("ァ-ヺ");
            }
            if ((format & ReadableCharacter.Kanji) == ReadableCharacter.Kanji)
            {
                patterns.Add("㐀-鿿");
                patterns.Add("\uF900-\uFAFF");
                patterns.Add("㐀-䶿");
                // U+20000-U+2FFFF as UTF-16: its high surrogates, then any low surrogate. A low
                // surrogate left without its high one by the first filter is dropped in patterns2.
                patterns.Add("\uD840-\uD87F\uDC00-\uDFFF");
                patterns.Add(@"々〇〻");
            }
            // TaggedNumber keeps digits too, since the tag values are digits.
            if ((format & ReadableCharacter.Number) == ReadableCharacter.Number || (format & ReadableCharacter.TaggedNumber) == ReadableCharacter.TaggedNumber)
            {
                patterns.Add("0-9");

            }
            if ((format & ReadableCharacter.TaggedNumber) == ReadableCharacter.TaggedNumber)
            {
                // These are the characters of a tag, so the first stage keeps them; tag letters or
                // '=' found outside a tag are removed by patterns2 below.
                patterns.Add(@"<NUMK VAL=>\.\-");

            }
            // Keeps the marks ''', '+', '/', '_', ';' and ゜ that the Yokuyou rules below work on.
            if ((format & ReadableCharacter.Yokuyou) == ReadableCharacter.Yokuyou)
            {
                patterns.Add(@"'+/_;゜");
            }

            // These punctuation marks, the ASCII space and ー are kept for every format.
            patterns.Add(",、。？? ー");
            // With only HiraganaKatakana set the class becomes [^ぁ-ゖァ-ヺ,、。？? ー], so "ab漢あ" becomes
            // "あ".
            string pattern = @"[^";
            for (int i = 0; i < patterns.Count; i++)
            {
                pattern += patterns[i];
            }
            pattern += @"]";

            if (isCheck)
            {
                if (Regex.IsMatch(newText, pattern, RegexOptions.IgnoreCase))
                    return "false";
            }
            else
            {
                // With IgnoreCase the kept tag letters also cover their lowercase forms; patterns2
                // also uses IgnoreCase when it removes those outside a tag.
                newText = Regex.Replace(newText, pattern, "", RegexOptions.IgnoreCase);

            }

            List<string> patterns2 = new List<string>();

            if ((format & ReadableCharacter.Kanji) == ReadableCharacter.Kanji)
            {
                patterns2.Add(@"(?<![\uD840-\uD87F])[\uDC00-\uDFFF]");
            }

            if ((format & ReadableCharacter.TaggedNumber) == ReadableCharacter.TaggedNumber)
            {
                // Each tag character is removed unless it sits in its own place within a
                // well-formed <NUM VAL=…> or <NUMK VAL=…> tag, so "a<b" loses its '<' while "<NUMK
                // VAL=12>" is untouched.
                patterns2.Add(@"<(?!NUMK? VAL=[0-9]+([\.\-][0-9]+)*>)");
                patterns2.Add(@"(?<!<NUMK? VAL)=(?![0-9]+([\.\-][0-9]+)*>)");
                patterns2.Add(@"(?<!<NUMK? VAL=[0-9]+([\.\-][0-9]+)*)>");
                // A '-' is kept only inside a NUM tag, the only tag form whose value allows it.
                patterns2.Add(@"(?<!<NUM VAL=[0-9]+([\.\-][0-9]+)*)-");

                // When letters are not readable, N, U, M, K, V, A, L and the space passed the
                // first stage only for the tags, so each one is kept only at its own position in a
                // tag.
                if ((format & ReadableCharacter.Alphabet) != ReadableCharacter.Alphabet)
                {
                    patterns2.Add(@"(?<!<)N(?!UMK? VAL=[0-9]+([\.\-][0-9]+)*>)");
                    patterns2.Add(@"(?<!<N)U(?!MK? VAL=[0-9]+([\.\-][0-9]+)*>)");
                    patterns2.Add(@"(?<!<NU)M(?!K? VAL=[0-9]+([\.\-][0-9]+)*>)");
                    patterns2.Add(@"(?<!<NUM)K(?! VAL=[0-9]+([\.\-][0-9]+)*>)");
                    patterns2.Add(@"(?<!<NUMK?) (?!AL=[0-9]+([\.\-][0-9]+)*>)");
                    patterns2.Add(@"(?<!<NUMK? )V(?!AL=[0-9]+([\.\-][0-9]+)*>)");
                    patterns2.Add(@"(?<!<NUMK? V)A(?!L=[0-9]+([\.\-][0-9]+)*>)");
                    patterns2.Add(@"(?<!<NUMK? VA)L(?!=[0-9]+([\.\-][0-9]+)*>)");
                }
                if ((format & ReadableCharacter.Number) != ReadableCharacter.Number)
                {
                    // With TaggedNumber but not Number, bare digit runs outside tags are removed;
                    // the lookarounds keep any digits inside a tag value.
                    patterns2.Add(@"(?<!<NUMK? VAL=([0-9]+([\.\-][0-9]+)*)?[\.\-]?)[0-9]+([\.\-][0-9]+)*(?!([\.\-]?[0-9]+([\.\-][0-9]+)*)?>)");

                }

            }

            if ((format & ReadableCharacter.HiraganaKatakana) == ReadableCharacter.HiraganaKatakana)
            {
                // Maps a small kana to its full-size form and a small っ or ッ to 、; anything else
                // gives an empty string.
                MatchEvaluator toFullSizeKana = delegate(Match match)
                {
                    switch (match.Value)
                    {
                        case "ぁ":
                            return "あ";
                        case "ぃ":
                            return "い";
                        case "ぅ":
                            return "う";
                        case "ぇ":
                            return "え";
                        case "ぉ":
                            return "お";
                        case "ゕ":
                            return "か";
                        case "ゎ":
                            return "わ";
                        case "ゃ":
                            return "や";
                        case "ゅ":
                            return "ゆ";
                        case "ょ":
                            return "よ";
                        case "ァ":
                            return "ア";
                        case "ィ":
                            return "イ";
                        case "ゥ":
                            return "ウ";
                        case "ェ":
                            return "エ";
                        case "ォ":
                            return "オ";
                        case "ヵ":
                            return "カ";
                        case "ヮ":
                            return "ワ";
                        case "ャ":
                            return "ヤ";
                        case "ュ":
                            return "ユ";
                        case "ョ":
                            return "ヨ";
                        case "っ":
                            return "、";
                        case "ッ":
                            return "、";
                    }
                    return "";
                };

                // Each test in this branch matches the same pattern that the else branch rewrites,
                // in the same order.
                if (isCheck)
                {
                    if (Regex.IsMatch(newText, "[+/_;]+(?=[ぁぃぅぇぉゃゅょァィゥェォャュョ])"))
                        return "false";

                    if (Regex.IsMatch(newText, @"(?<![きしちにひみりぎじぴびキシチニヒミリギジピビ゜])[ゃょャョ]"))
                        return "false";

                    if (Regex.IsMatch(newText, @"(?<![きしちにひみりぎじぴびキシチニヒミリギジピビでてデテ゜])[ゅュ]"))
                        return "false";

                    if (Regex.IsMatch(newText, @"(?<![つふツフ])[ぁァ]"))
                        return "false";

                    if (Regex.IsMatch(newText, @"(?<![うつすてふずでウツステフズデ])[ぃィ]"))
                        return "false";

                    if (Regex.IsMatch(newText, @"(?<![とどトド])[ぅゥ]"))
                        return "false";

                    if (Regex.IsMatch(newText, @"(?<![うきしちつにひみりぎじぴびウキシチツニヒミリギジピビうつふウツフいイ゜])[ぇェ]"))
                        return "false";

                    if (Regex.IsMatch(newText, @"(?<![うつふウツフ])[ぉォ]"))
                        return "false";

                    if (Regex.IsMatch(newText, @"(?<=[っッ])[+/;]+"))
                        return "false";
                    if (Regex.IsMatch(newText, @"[っッ]$"))
                        return "false";

                    if (Regex.IsMatch(newText, @"[っッ](?=[っッ、。,])"))
                        return "false";

                    if (Regex.IsMatch(newText, @"[ゎゕヮヵ]"))
                        return "false";

                    if (Regex.IsMatch(newText, "　"))
                        return "false";

                }
                else
                {

                    // A '+', '/', '_' or ';' right before a small kana is removed, so the rules
                    // below test the small kana against the kana in front of those marks.
                    newText = Regex.Replace(newText, "[+/_;]+(?=[ぁぃぅぇぉゃゅょァィゥェォャュョ])", "");

                    // A small ゃ or ょ stays small only after a kana it can combine with; otherwise
                    // it becomes full size, so "あゃ" becomes "あや".
                    newText = Regex.Replace(newText, @"(?<![きしちにひみりぎじぴびキシチニヒミリギジピビ゜])[ゃょャョ]", toFullSizeKana);

                    newText = Regex.Replace(newText, @"(?<![きしちにひみりぎじぴびキシチニヒミリギジピビでてデテ゜])[ゅュ]", toFullSizeKana);

                    // The same rule for the small vowels, in either script: ぁ stays small only
                    // after つ or ふ, ぃ after う, つ, す, て, ふ, ず or で, ぅ after と or ど, ぇ after the
                    // listed kana, and ぉ after う, つ or ふ.
                    newText = Regex.Replace(newText, @"(?<![つふツフ])[ぁァ]", toFullSizeKana);

                    newText = Regex.Replace(newText, @"(?<![うつすてふずでウツステフズデ])[ぃィ]", toFullSizeKana);

                    newText = Regex.Replace(newText, @"(?<![とどトド])[ぅゥ]", toFullSizeKana);

                    newText = Regex.Replace(newText, @"(?<![うきしちつにひみりぎじぴびウキシチツニヒミリギジピビうつふウツフいイ゜])[ぇェ]", toFullSizeKana);

                    newText = Regex.Replace(newText, @"(?<![うつふウツフ])[ぉォ]", toFullSizeKana);

                    // Marks right after a small っ are removed. Then a small っ at the end, or one
                    // before another small っ or punctuation, becomes 、, so "まっ。" gives "ま、。".
                    newText = Regex.Replace(newText, @"(?<=[っッ])[+/;]+", "");
                    newText = Regex.Replace(newText, @"[っッ]$", "、");

                    newText = Regex.Replace(newText, @"[っッ](?=[っッ、。,])", "、");

                    newText = Regex.Replace(newText, @"[ゎゕヮヵ]", toFullSizeKana);

                    newText = Regex.Replace(newText, "　", " ");

                }

            }

            // These context rules are only queued here; they run after the キ゜ and rare-kana
            // rewrites below.
            if ((format & ReadableCharacter.Yokuyou) == ReadableCharacter.Yokuyou)
            {

                // Punctuation, marks and ー right after a small っ or ッ are removed.
                patterns2.Add(@"(?<=[っッ])[、。,+/;？?ー]");
                // Spaces, ー and marks at the very start are removed.
                patterns2.Add(@"^[ 　ー+/;？?]+");
                patterns2.Add(@"[、。,+/;？?]+(?=ー)");
                // An apostrophe is removed before a small kana, and also after punctuation, ー or a
                // mark.
                patterns2.Add(@"'+(?=[ぁぃぅぇぉゃゅょゎゕゖァィゥェォャュョヮヵヶ])");
                patterns2.Add(@"(?<=[ー、。,.;_？?+/])'");
                patterns2.Add(@"[+/](?=[、。,.;？?])");
                // A '+', ';' or '/' right after a marked kana is removed, so "_キ+か" becomes "_キか".
                patterns2.Add(@"(?<=_([キクスヒフピプシチツ]|スィ|ティ|トゥ|シュ|チュ|ツィ|フィ))[+;/]");
                // The '_' is dropped when its marked kana is followed by a vowel kana, ん, ー, or
                // one of the listed voiced kana and syllables, so "_キあ" becomes "キあ".
                patterns2.Add(@"_(?=([キクスヒフピプシチツ]|スィ|ティ|トゥ|シュ|チュ|ツィ|フィ)([ーあいうえおんやゆよわをだでどばびぶべぼガギグゲゴ]|いぇ|うぃ|うぇ|うぉ|びゃ|びゅ|びぇ|びょ|でぃ|どぅ|でゅ|ギャ|ギュ|ギェ|ギョ))");
                // Any '_' not followed by one of the markable katakana forms is removed, so "_あ"
                // becomes "あ".
                patterns2.Add(@"_(?!([キクスヒフピプシチツ]|スィ|ティ|トゥ|シュ|チュ|ツィ|フィ))");
                // ゜ stays only after katakana カ to コ.
                patterns2.Add(@"(?<![カキクケコ])゜");

                if (isCheck)
                {

                    if (Regex.IsMatch(newText, @"キ゜(?![ャュェョ])"))
                        return "false";

                    foreach (var item in HiraganaKatakanaYomi)
                    {
                        if (Regex.IsMatch(newText, item[0]))
                            return "false";
                    }
                }
                else
                {
                    // キ゜ with no small ャ, ュ, ェ or ョ after it becomes ギ.
                    newText = Regex.Replace(newText, @"キ゜(?![ャュェョ])", "ギ");

                    // Rare kana are rewritten with the HiraganaKatakanaYomi rows; in check mode
                    // the presence of any of them fails the check.
                    foreach (var item in HiraganaKatakanaYomi)
                    {
                        newText = Regex.Replace(newText, item[0], item[1]);
                    }
                }
            }
            // Check mode joins the rules into one alternation for a single test. Replace mode runs
            // them one by one in list order, so each rule sees the text left by the rules before
            // it.
            if (patterns2.Count > 0)
            {

                string pattern2 = @"(";
                for (int i = 0; i < patterns2.Count; i++)
                {
                    if (i == 0)
                    {
                        pattern2 += patterns2[i];
                    }
                    else
                    {
                        pattern2 += "|" + patterns2[i];
                    }
                }
                pattern2 += @")";

                if (isCheck)
                {
                    if (Regex.IsMatch(newText, pattern2, RegexOptions.IgnoreCase))
                        return "false";
                }
                else
                {
                    foreach (var rule in patterns2)
                    {
                        newText = Regex.Replace(newText, rule, "", RegexOptions.IgnoreCase);
                    }
                }

            }

            // Reaching this point in check mode means no test matched.
            if (isCheck)
                return "true";
            else
                return newText;

        }

        /// <summary>
        /// Returns false when removeUninterpretedWord in check mode finds anything it would strip
        /// or rewrite for this format; for example, a final っ with HiraganaKatakana set fails.
        /// </summary>
        public static bool CheckConvertedText(string text, ReadableCharacter format)
        {

            if (removeUninterpretedWord(text, format, true) == "false")
                return false;

            return true;
        }

    }
}
