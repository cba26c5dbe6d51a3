/*
 * Gets a kana reading for Japanese text from the Windows IME through COM. The constructor
 * initializes COM on the calling thread, and Dispose or the finalizer undoes that. GetYomi
 * resolves the IME class, creates its IFELanguage object, opens it and asks for a morphological
 * result. It then copies the result string and word array out of unmanaged memory, frees that
 * memory, builds the reading word by word and closes the object. A failure at any COM step returns
 * the input unchanged and calls Dispose, so the instance gives up its COM initialization.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;

namespace YukkuriMovieMaker_v3.IME
{
    public class ImeLanguage
    {
        const int S_OK = 0;
        const int S_FALSE = 1;
        const int CLSCTX_LOCAL_SERVER = 0x4;
        const int CLSCTX_INPROC_SERVER = 0x1;
        const int CLSCTX_INPROC_HANDLER = 0x2;
        /// <summary>
        /// 0x1 | 0x4 = 0x5, so CoCreateInstance may use either an in-process or a local-server
        /// implementation.
        /// </summary>
        const int CLSCTX_SERVER = (CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER);

        #region 変換モード
        const int FELANG_REQ_REV = 0x00030000;         /* The Reserved Minor version is 1.          *
                                                         * Now, the Morph engine doesn't support     *
                                                         * the Reserved version information.         */
        const int FELANG_CMODE_MONORUBY = 0x00000002;  /* マルチルビ(各文字単位に付けられたルビ)   */
        const int FELANG_CMODE_NOPRUNING = 0x00000004;  /* 品詞情報展開抑制                         */
        const int FELANG_CMODE_KATAKANAOUT = 0x00000008;  /* カタカナ出力を行う。                     */
        const int FELANG_CMODE_HIRAGANAOUT = 0x00000000;  /* 平仮名出力(デフォルト)                   */
        const int FELANG_CMODE_HALFWIDTHOUT = 0x00000010;  /* 半角出力を行う。                         */
        const int FELANG_CMODE_FULLWIDTHOUT = 0x00000020;  /* 全角出力(デフォルト)                     */
        const int FELANG_CMODE_BOPOMOFO = 0x00000040;  /* 注音一拼作成モード(台湾中国語)           */
        const int FELANG_CMODE_HANGUL = 0x00000080;  /* ハングル作成モード(韓国語)               */
        const int FELANG_CMODE_PINYIN = 0x00000100;  /* 拼音作成モード(中国本土中国語)           */
        const int FELANG_CMODE_PRECONV = 0x00000200;  /* 逆変換(かな \-> 漢字変換)モードにする    */
        const int FELANG_CMODE_RADICAL = 0x00000400;  /* 漢字の読みと偏(分解)を出力する           */
        const int FELANG_CMODE_UNKNOWNREADING = 0x00000800;  /* 未知の読みに対して、全角ひらがな表記の  *
                                                               * 始点フラグを設定する。                   */
        const int FELANG_CMODE_MERGECAND = 0x00001000;  /* 動詞と非自立動詞及び形容詞と非自立形容詞を合成し、*
                                                               * 同概念語として扱う                       */
        const int FELANG_CMODE_ROMAN = 0x00002000;  /* ローマ字出力を行う。                     */
        const int FELANG_CMODE_BESTFIRST = 0x00004000;  /* 最長一致指定                             */
        const int FELANG_CMODE_USENOREVWORDS = 0x00008000;  /* 逆変換で非標準の表記も利用する           */
        const int FELANG_CMODE_NONE = 0x01000000;  /* 形態素解析なし                           */
        const int FELANG_CMODE_PLAURALCLAUSE = 0x02000000;  /* 複文節出力                               */
        const int FELANG_CMODE_SINGLECONVERT = 0x04000000;  /* 単漢字変換(郵政変換)モード               */
        const int FELANG_CMODE_AUTOMATIC = 0x08000000;  /* 自動変換                                 */
        const int FELANG_CMODE_PHRASEPREDICT = 0x10000000;  /* 連文節予測入力モードを有効               */
        const int FELANG_CMODE_CONVERSATION = 0x20000000;  /* 会話文モード                             */
        const int FELANG_CMODE_NAME = FELANG_CMODE_PHRASEPREDICT;        /* 氏名変換モード (FELANG_CMODE_PHRASEPREDICTと同値) */
        const int FELANG_CMODE_NOINVISIBLECHAR = 0x40000000;  /* 不可視文字情報を省く                     */

        #endregion


        /// <summary>
        /// Each ole32 call below returns an HRESULT, which the code compares with S_OK or S_FALSE.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CLSIDFromString([MarshalAs(UnmanagedType.LPWStr)]string lpsz, out Guid pclsid);

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance([MarshalAs(UnmanagedType.LPStruct)] Guid rclsid, IntPtr pUnkOuter, uint dwClsContext, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr rpv);

        [DllImport("ole32.dll")]
        private static extern int CoInitialize(IntPtr pvReserved);

        [DllImport("ole32.dll")]
        private static extern int CoUninitialize();
        /// <summary>
        /// ひらがなとカタカナの対応表
        /// </summary>
        private string[][] hiraganaToKatakana = new string[][]{
            new string[] {"あ", "ア"},
            new string[] {"い", "イ"},
            new string[] {"う", "ウ"},
            new string[] {"え", "エ"},
            new string[] {"お", "オ"},
            new string[] {"ぁ", "ァ"},
            new string[] {"ぃ", "ィ"},
            new string[] {"ぅ", "ゥ"},
            new string[] {"ぇ", "ェ"},
            new string[] {"ぉ", "ォ"},
            new string[] {"か", "カ"},
            new string[] {"き", "キ"},
            new string[] {"く", "ク"},
            new string[] {"け", "ケ"},
            new string[] {"こ", "コ"},
            new string[] {"が", "ガ"},
            new string[] {"ぎ", "ギ"},
            new string[] {"ぐ", "グ"},
            new string[] {"げ", "ゲ"},
            new string[] {"ご", "ゴ"},
            new string[] {"ゕ", "ヵ"},
            new string[] {"さ", "サ"},
            new string[] {"し", "シ"},
            new string[] {"す", "ス"},
            new string[] {"せ", "セ"},
            new string[] {"そ", "ソ"},
            new string[] {"ざ", "ザ"},
            new string[] {"じ", "ジ"},
            new string[] {"ず", "ズ"},
            new string[] {"ぜ", "ゼ"},
            new string[] {"ぞ", "ゾ"},
            new string[] {"た", "タ"},
            new string[] {"ち", "チ"},
            new string[] {"つ", "ツ"},
            new string[] {"て", "テ"},
            new string[] {"と", "ト"},
            new string[] {"だ", "ダ"},
            new string[] {"ぢ", "ヂ"},
            new string[] {"づ", "ヅ"},
            new string[] {"で", "デ"},
            new string[] {"ど", "ド"},
            new string[] {"な", "ナ"},
            new string[] {"に", "ニ"},
            new string[] {"ぬ", "ヌ"},
            new string[] {"ね", "ネ"},
            new string[] {"の", "ノ"},
            new string[] {"は", "ハ"},
            new string[] {"ひ", "ヒ"},
            new string[] {"ふ", "フ"},
            new string[] {"へ", "ヘ"},
            new string[] {"ほ", "ホ"},
            new string[] {"ば", "バ"},
            new string[] {"び", "ビ"},
            new string[] {"ぶ", "ブ"},
            new string[] {"べ", "ベ"},
            new string[] {"ぼ", "ボ"},
            new string[] {"ぱ", "パ"},
            new string[] {"ぴ", "ピ"},
            new string[] {"ぷ", "プ"},
            new string[] {"ぺ", "ペ"},
            new string[] {"ぽ", "ポ"},
            new string[] {"ま", "マ"},
            new string[] {"み", "ミ"},
            new string[] {"む", "ム"},
            new string[] {"め", "メ"},
            new string[] {"も", "モ"},
            new string[] {"や", "ヤ"},
            new string[] {"ゆ", "ユ"},
            new string[] {"よ", "ヨ"},
            new string[] {"ゃ", "ャ"},
            new string[] {"ゅ", "ュ"},
            new string[] {"ょ", "ョ"},
            new string[] {"ら", "ラ"},
            new string[] {"り", "リ"},
            new string[] {"る", "ル"},
            new string[] {"れ", "レ"},
            new string[] {"ろ", "ロ"},
            new string[] {"わ", "ワ"},
            new string[] {"を", "ヲ"},
            new string[] {"ん", "ン"},
            new string[] {"ゎ", "ヮ"},
        };

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ImeLanguage()
        {
            // CoInitialize returns S_OK when this call initialized COM on the thread, and S_FALSE
            // when COM was already initialized there; both add a count that Dispose must balance
            // with CoUninitialize. A failure leaves FInitialized false.
            int hr = CoInitialize(IntPtr.Zero);
            if (hr == S_OK || hr == S_FALSE)
            {
                FInitialized = true;
            }
        }

        /// <summary>
        /// 解放処理
        /// </summary>
        public void Dispose()
        {
            // The flag is cleared so CoUninitialize runs at most once here and the finalizer does
            // not repeat it. The finalizer runs on its own thread, not the one that called
            // CoInitialize, so the caller disposes the instance on its own thread.
            if (FInitialized)
            {
                CoUninitialize();
                FInitialized = false;
            }
        }
        /// <summary>
        /// デストラクタ(Disposeほぼ同一処理)
        /// </summary>
        ~ImeLanguage()
        {
            if (FInitialized)
            {
                CoUninitialize();
            }
        }
        /// <summary>
        /// 漢字等からよみを取得
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        ///
        public string GetYomi(string str, bool isYokuyou)
        {
            // Null or empty text returns an empty string without touching COM.
            if (str == "" || str == null || str == string.Empty) return "";
            string answer = string.Empty;//戻り値用
            Guid GUID_MSIME_JAPAN;
            //clsidからGUIDを取得
            int hr = CLSIDFromString("MSIME.Japan", out GUID_MSIME_JAPAN);
            // A class id that cannot be resolved, for example when the ProgID is not registered,
            // makes the method return the text itself as its reading.
            if (hr != S_OK)//失敗はCoUninitialize
            {
                Dispose();
                return str;
            }

            // Passed as riid, so the returned pointer is for the interface that the IFELanguage
            // wrapper expects.
            Guid iid = new Guid("019F7152-E6DB-11D0-83C3-00C04FDDB82E ");
            IntPtr ppv;
            //IMEオブジェクトを取得するための処理
            hr = CoCreateInstance(GUID_MSIME_JAPAN, IntPtr.Zero, CLSCTX_SERVER, iid, out ppv);
            if (hr != S_OK)//失敗はCoUninitialize
            {
                Dispose();
                return str;
            }

            /*
             注意#1
             VTBLアドレスの先頭(Open)を指す構造体は(QueryInterfaceやAddRefでは登録されてはいない)、
             Marshal.PtrToStructure()では取得できず、例外「次のインターフェイスを逆アセンブルできません」
             がスローされる場合があります。
             IFELanguageインターフェイスをアンマネージコードから呼び出す場合は、
             ppvを、IFELanguage型に変換して使います。
            */
            IFELanguage IFELang = Marshal.GetTypedObjectForIUnknown(ppv, typeof(IFELanguage)) as IFELanguage;
            // The wrapper holds its own reference, so the one from CoCreateInstance is released.
            Marshal.Release(ppv);

            // Open must succeed before GetJMorphResult. Once it has, Close is called on every
            // path.
            hr = IFELang.Open();//失敗はCoUninitialize
            if (hr != S_OK)
            {
                Dispose();
                return str;
            }
            // The call below ORs its flags together, 0x2 | 0x10 | 0x100 | 0x40000000 = 0x40000112,
            // and passes str.Length as the UTF-16 length of szSource.
            IntPtr ppOutput;
            //読み仮名取得処理
            //                mode        cmode             ucchSource          szSource            pWDD        ppResult
            hr = IFELang.GetJMorphResult(FELANG_REQ_REV, FELANG_CMODE_MONORUBY | FELANG_CMODE_HALFWIDTHOUT | FELANG_CMODE_PINYIN | FELANG_CMODE_NOINVISIBLECHAR, str.Length, str, System.IntPtr.Zero, out ppOutput);
            // A call that reports success but returns no block is treated as a failure. Close runs
            // here because Open has already succeeded.
            if (hr != S_OK || ppOutput == System.IntPtr.Zero)
            {
                IFELang.Close();
                Dispose();
                return str;
            }


            // All word offsets refer to this text. Its pointer is read at byte 4 of the result
            // block, and its length in UTF-16 characters is read as a 16-bit value at byte 8.
            answer = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ppOutput, 4), Marshal.ReadInt16(ppOutput, 8));

            // The same block is also copied into MorphResult to get the word count and the pointer
            // to the word array.
            MorphResult morphResult = (MorphResult)Marshal.PtrToStructure(ppOutput, typeof(MorphResult));

            // A word count of zero leaves the array empty, and the method then returns an empty
            // string.
            WDD[] wddArray = new WDD[morphResult.WDDArrayLength];//単語分割情報配列の用意
            for (int i = 0; i < morphResult.WDDArrayLength; i++)//代入
            {
                // Entries are read 5 * 4 = 20 bytes apart from the start of the array, so entry 2
                // is read at offset 40.
                wddArray[i] = (WDD)Marshal.PtrToStructure(new IntPtr(morphResult.PtrToWDDArray.ToInt32() + 5 * 4 * i), typeof(WDD));
            }
            // Everything needed is copied out, so the block the IME allocated is freed.
            Marshal.FreeCoTaskMem(ppOutput);

            // Collects each word's prefix and text in the order in which the words come back.
            string readWord = "";
            foreach (var w in wddArray)
            {
                //読みと表記を取得
                string readingText = "";
                string outputText = "";
                // An offset that runs past answer leaves the text empty. With answer 10 characters
                // long, offset 8 and count 3 give 11 > 10, so readingText stays empty.
                if (answer.Length >= w.OffsetOfReadingString + w.NumberOfPtchRead)
                {
                    readingText = answer.Substring((int)w.OffsetOfReadingString, (int)w.NumberOfPtchRead);
                }
                if (answer.Length >= w.OffsetOfOutputString + w.NumberOfPtchDisp)
                {
                    outputText = answer.Substring((int)w.OffsetOfOutputString, (int)w.NumberOfPtchDisp);
                }
                // With isYokuyou set, each word starts with a slash. Otherwise the words are
                // joined with nothing between them.
                string prefix = isYokuyou ? @"/" : "";
                if (w.PartOfSpeech == 0)
                {
                    // Every は in the output of a word whose PartOfSpeech is 0 becomes わ.
                    outputText = Regex.Replace(outputText, @"は", "わ");
                }

                // The pattern matches exactly one character. A single hiragana or punctuation mark
                // keeps outputText in hiragana; a longer readingText, such as "あい", sends
                // outputText through the katakana table.
                if (AppSetting.GetInstance().IsUnifyToHiragana == false && !Regex.IsMatch(readingText, "^[あ-んー、。！？\\!\\?]$"))
                {
                    // Each table pair is applied as a replacement in turn and turns every hiragana
                    // of that pair into its katakana, so かな becomes カナ. Characters missing from
                    // the table, such as ー, stay as they are.
                    foreach (var kana in hiraganaToKatakana)
                    {
                        outputText = Regex.Replace(outputText, kana[0], kana[1]);
                    }
                }




                // Under isYokuyou, a word whose PartOfSpeech is 0 takes a plus instead of the
                // slash. With IsUnifyToHiragana false, a word with reading and output その, followed
                // by a PartOfSpeech 0 word with reading and output は, gives /ソノ+わ.
                if (w.PartOfSpeech == 0)
                {
                    prefix = isYokuyou ? "+" : "";
                }

                readWord = readWord + prefix + outputText;

            }
            // The half-width comma, full stop and long-vowel mark are swapped for their full-width
            // forms across the whole reading.
            readWord = Regex.Replace(readWord, "､", "、");
            readWord = Regex.Replace(readWord, "｡", "。");
            readWord = Regex.Replace(readWord, "ｰ", "ー");
            IFELang.Close();

            // FInitialized is untouched when every step succeeds, so the instance can serve
            // further calls.
            return readWord;
        }
        /// <summary>
        /// 初期化済みか
        /// </summary>
        private bool FInitialized = false;
    }
}
