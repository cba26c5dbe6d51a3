/*
 * Turns Japanese text into a kana reading using NMeCab morphological analysis. When isYokuyou is
 * set, the reading is marked with "/" between accent phrases, "+" between words in a phrase and
 * "'" after the accented character. One static tagger and one dictionary mode are shared by every
 * instance: the constructor records the mode and drops the tagger on a change, and MecabConvert
 * rebuilds it on the next parse. MainConvert turns each output line into fields with
 * CsvToArrayList. The unidic path groups words into phrases and derives one accent per phrase; the
 * ipadic path appends readings word by word.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NMeCab;

namespace YukkuriMovieMaker_v3
{
    class MecabSpeakableTextConverter : SpeakableTextConverterBase
    {
        /// <summary>
        /// Shared by all instances; null until the first MecabConvert call, and set back to null by
        /// the constructor when the dictionary changes, so the next call loads the new one.
        /// </summary>
        private static MeCabTagger Tagger = null;
        /// <summary>
        /// Dictionary folder name under dic. "unidic" selects the accent-phrase path in
        /// MainConvert, "ipadic" selects the word-by-word path, and any other value yields an empty
        /// reading.
        /// </summary>
        private static string mode = "ipadic";

        private string MecabConvert(string str)
        {
            if (Tagger == null)
            {
                var param = new MeCabParam();
                // If the requested dictionary has no sys.dic, the mode itself falls back to
                // ipadic, so MainConvert then also takes the ipadic branch.
                if (!File.Exists(AppSetting.ExeDirectory + @"dic\" + mode + @"\sys.dic"))
                    mode = "ipadic";
                param.DicDir = AppSetting.ExeDirectory + @"dic\" + mode;
                Tagger = MeCabTagger.Create(param);
            }

            return Tagger.Parse(str);
        }

        /// <summary>
        /// Compares under ja-JP ignoring kana type, so hiragana and katakana spellings of the same
        /// sound count as equal. Callers use it to keep a kana surface in its own script when it
        /// differs from the reading only in that way.
        /// </summary>
        private bool isStringEquals(string a, string b)
        {
            return CompareInfo.GetCompareInfo("ja-JP").Compare(a, b, CompareOptions.IgnoreKanaType) == 0;
        }

        /// <summary>
        /// Because mode and Tagger are static, creating an instance with a different dictionary
        /// disposes the tagger every other instance was using and switches them all to the new
        /// dictionary.
        /// </summary>
        public MecabSpeakableTextConverter(string dictionary)
        {
            if (mode != dictionary && Tagger != null)
            {
                Tagger.Dispose();
                Tagger = null;
            }
            mode = dictionary;
        }

        protected override string MainConvert(string text, bool isYokuyou)
        {
            var parsedString = MecabConvert(text);
            // MeCab output ends with an EOS line. That line is stripped and the rest is split on
            // CRLF with empty lines dropped, leaving one "surface<tab>features" line per word.
            var parsedArray = Regex.Replace(parsedString, @"(\r\n)?EOS(\r\n)?$", "")
                .Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            // Without isYokuyou all three markers are empty, so the same steps produce plain kana
            // with no separators or accent marks.
            var sep = isYokuyou ? "/" : "";
            var suf = isYokuyou ? "+" : "";
            var apostrophe = isYokuyou ? "'" : "";
            var retSpeakableText = "";
            if (mode == "unidic")
            {
                var parsed = new List<string[]>();
                var phrases = new List<List<string[]>>();
                var accents = new List<List<accent>>();
                //品詞で文節を分ける
                //-------------------------------
                foreach (var str in parsedArray)
                {
                    // When the line has exactly one tab, the array holds the surface at index 0
                    // and feature n at index n+1. Index 1 is then the main part of speech, 2 and 3
                    // its subtypes, 10 the kana written as the reading, and 24 and 25 the accent
                    // fields. Otherwise the surface is not stored and the features start at index
                    // 0.
                    var splited = str.Split('\t');
                    var featArray = CsvToArrayList(splited[1]);
                    var tmpParsedArray = new string[1 + featArray.Length];
                    var count = 0;
                    if (splited.Length == 2)
                    {
                        tmpParsedArray[0] = splited[0];
                        count++;
                    }
                    foreach (var feat1 in featArray)
                    {
                        tmpParsedArray[count] = feat1;
                        count++;
                    }
                    parsed.Add(tmpParsedArray);
                }

                // If the first word does not join phrase 0 under the rule below, phraseIndex moves
                // to 1 before any word is added. Phrase 0 then stays empty and later contributes
                // only a bare separator.
                var phraseIndex = 0;
                for (var i = 0; i < parsed.Count; i++)
                {
                    if (phrases.Count == 0)
                    {
                        phrases.Add(new List<string[]>());
                        accents.Add(new List<accent>());
                    }

                    var wordAccent = new accent();
                    // Accent data is read only from entries with more than 11 fields; other words
                    // keep accentPos 0 and no connection rules.
                    if (parsed[i].Length > 11)
                    {
                        //アクセント結合規則
                        var acs = Regex.Replace(parsed[i][24], "\"", "").Split(',');
                        // Quotes kept by CsvToArrayList are removed first. Only the first number
                        // of the accent list is used, and a non-numeric value leaves accentPos at
                        // 0.
                        int.TryParse(acs[0], out wordAccent.accentPos);

                        // Each comma-separated rule has the form target%type@number or just type.
                        // For example, "名詞%F2@0" gives target 名詞, type F2 and num1 0, while "C1"
                        // gives an empty target that fits any position.
                        foreach (var a in Regex.Replace(parsed[i][25], "\"", "").Split(','))
                        {
                            var b = a.Split('%');
                            var connect = new connect();
                            var ec = "";
                            if (b.Length == 2)
                            {
                                connect.target = b[0];
                                ec = b[1];
                            }
                            else
                            {
                                connect.target = "";
                                ec = b[0];
                            }
                            var c = ec.Split('@');
                            if (c.Length == 1)
                            {
                                connect.type = c[0];
                            }
                            else
                            {
                                connect.type = c[0];
                                var d = c[1].Split(',');
                                int.TryParse(d[0], out connect.num1);
                                if (d.Length > 1)
                                    int.TryParse(d[1], out connect.num2);

                            }
                            wordAccent.connects.Add(connect);
                        }
                    }


                    // Particles, auxiliaries, suffixes, supplementary symbols and auxiliary stems
                    // always join the current phrase. So does a word after a prefix, a
                    // non-independent verb after another one, or a symbol after a symbol.
                    if (parsed[i][1] == "助詞" || parsed[i][1] == "助動詞" || parsed[i][1] == "係助詞" || parsed[i][1] == "接尾辞" || parsed[i][1] == "補助記号" || parsed[i][2] == "助動詞語幹" ||
                       (i > 0 && (parsed[i - 1][1] == "接頭辞" || (parsed[i - 1][1] == "動詞" && parsed[i - 1][2] == "非自立可能" && parsed[i][1] == "動詞" && parsed[i][2] == "非自立可能" || parsed[i - 1][1] == "記号" && parsed[i][1] == "記号"))))
                    {
                        phrases[phraseIndex].Add(parsed[i]);
                        accents[phraseIndex].Add(wordAccent);
                    }
                    else
                    {
                        // A noun or 形状詞 after a noun, 形状詞 or suffix may extend a compound.
                        // Otherwise, or when the checks below fail, a new phrase starts.
                        if (i > 0 && (parsed[i - 1][1] == "名詞" || parsed[i - 1][1] == "形状詞" || parsed[i - 1][1] == "接尾辞") && (parsed[i][1] == "名詞" || parsed[i][1] == "形状詞"))
                        {
                            // Joining needs the two words to agree on being 副詞可能 or not.
                            if (parsed[i - 1][3] == "副詞可能" == (parsed[i][3] == "副詞可能"))
                            {
                                // Two サ変可能 nouns in a row never join; the empty branch falls
                                // through to the new phrase below.
                                if (parsed[i - 1][3] == "サ変可能" && parsed[i][3] == "サ変可能")
                                {
                                }
                                else if (parsed[i - 1][3] == "サ変可能" || parsed[i][3] == "サ変可能")
                                {
                                    // When only one of the pair is サ変可能, the word joins only if
                                    // two things hold. No earlier word (the previous one excluded)
                                    // may share its subtype, and the phrase so far must hold fewer
                                    // than two general, 形状詞, prefix, 形状詞可能 or 副詞可能 entries.
                                    var pi = phrases[phraseIndex].GetRange(0, phrases[phraseIndex].Count - 1);
                                    var p1 = from x in pi where x[3] == parsed[i][3] select x;
                                    var p2 = from x in phrases[phraseIndex] where x[3] == "一般" || x[1] == "形状詞" || x[1] == "接頭辞"|| x[3]=="形状詞可能" || x[3]=="副詞可能" select x;
                                    if (p1.Count() == 0 && p2.Count() < 2)
                                    {
                                        phrases[phraseIndex].Add(parsed[i]);
                                        accents[phraseIndex].Add(wordAccent);
                                        continue;
                                    }
                                }
                                else
                                {
                                    // Neither word is サ変可能, so the noun simply extends the
                                    // compound.
                                    phrases[phraseIndex].Add(parsed[i]);
                                    accents[phraseIndex].Add(wordAccent);
                                    continue;
                                }

                            }
                        }
                        phraseIndex++;
                        phrases.Add(new List<string[]>());
                        accents.Add(new List<accent>());

                        phrases[phraseIndex].Add(parsed[i]);
                        accents[phraseIndex].Add(wordAccent);
                    }
                }
                //---------------------------------

                for (var i = 0; i < phrases.Count; i++)
                {
                    // nAc is the accent position counted in characters from the phrase start; 0
                    // means no accent mark is written.
                    var nAc = 0;
                    var apr = "";
                    var str = "";
                    // apr ends as the part of speech of the first word that is not a prefix,
                    // particle, auxiliary, suffix or symbol, with 形状詞 counted as 名詞. If every word
                    // is of those kinds, it ends as the last word's part of speech. For prefix +
                    // noun + particle it is 名詞.
                    foreach (var word in phrases[i])
                    {
                        switch (apr)
                        {
                            case "":
                            case "接頭辞":
                            case "助詞":
                            case "助動詞":
                            case "係助詞":
                            case "接尾辞":
                            case "補助記号":
                            case "記号":
                                if (word[1] == "形状詞")
                                    apr = "名詞";
                                else
                                    apr = word[1];
                                break;
                            default:
                                break;
                        }
                    }

                    var skipCount = 0;

                    for (var j = 0; j < accents[i].Count; j++)
                    {
                        // skipCount skips the next word after a P-type rule, because that rule has
                        // already taken in the following word's accent.
                        if (skipCount > 0)
                        {
                            skipCount--;
                            continue;
                        }
                        connect rule = null;
                        // The first rule that fits is taken. That is one with no target, a non-P
                        // rule whose target equals apr on any word but the first, or a P rule
                        // whose target is the next word's part of speech.
                        foreach (var con in accents[i][j].connects)
                        {
                            if (con.target == "" ||
                                (j > 0 && (con.target == apr && !Regex.IsMatch(con.type, "^P")) ||
                                          (phrases[i].Count > j + 1 &&
                                          con.target == phrases[i][j + 1][1] && Regex.IsMatch(con.type, "^P"))))
                            {
                                rule = con;
                                break;
                            }
                        }
                        if (rule != null)
                        {
                            // For the first word, a non-P rule just takes that word's own accent
                            // position.
                            if (!Regex.IsMatch(rule.type, "^P") && j == 0)
                            {
                                nAc = accents[i][j].accentPos;
                            }
                            else
                            {
                                // nacM is the character length of the words before this one, using
                                // the reading where there is one. After "がっこう" (4) it is 4, so an
                                // F2@1 rule on the next word of a still-flat phrase gives nAc 5.
                                var nacM = phrases[i].GetRange(0, j).Sum(x => x.Length > 10 ? x[10].Length : x[0].Length);
                                // F rules set the accent from num1 or num2, depending on whether
                                // the phrase is flat so far. C rules set it from this word: its
                                // own accent (C1), its first character (C2), the last character
                                // before it (C3), or none (C4).
                                switch (rule.type)
                                {
                                    default:
                                        break;
                                    case "F2":
                                        if (nAc == 0)
                                            nAc = nacM + rule.num1;
                                        break;
                                    case "F3":
                                        if (nAc != 0)
                                            nAc = nacM + rule.num1;
                                        break;
                                    case "F4":
                                        nAc = nacM + rule.num1;
                                        break;
                                    case "F5":
                                        nAc = 0;
                                        break;
                                    case "F6":
                                        if (nAc == 0)
                                            nAc = nacM + rule.num1;
                                        else
                                            nAc = nacM + rule.num2;
                                        break;
                                    case "C1":
                                        nAc = nacM + accents[i][j].accentPos;
                                        break;
                                    case "C2":
                                        nAc = nacM + 1;
                                        break;
                                    case "C3":
                                        nAc = nacM;
                                        break;
                                    case "C4":
                                        nAc = 0;
                                        break;
                                    case "P1":
                                        {
                                            // P1 and P2 take the accent from the next word,
                                            // counted past the end of this one, and skip that
                                            // word's own rule. On the last word, continue leaves
                                            // nAc unchanged. If the next word is flat, P1 makes
                                            // the phrase flat while P2 marks the next word's first
                                            // character.
                                            if (phrases[i].Count <= j + 1) continue;
                                            if (accents[i][j + 1].accentPos == 0)
                                            {
                                                nAc = 0;
                                            }
                                            else
                                            {
                                                nAc = nacM + (phrases[i][j].Length > 10 ? phrases[i][j][10].Length : phrases[i][j][0].Length) + accents[i][j + 1].accentPos;
                                            }
                                            skipCount++;
                                            break;
                                        }
                                    case "P2":
                                        {
                                            if (phrases[i].Count <= j + 1) continue;
                                            if (accents[i][j + 1].accentPos == 0)
                                            {
                                                nAc = nacM + (phrases[i][j].Length > 10 ? phrases[i][j][10].Length : phrases[i][j][0].Length) + 1;
                                            }
                                            else
                                            {
                                                nAc = nacM + (phrases[i][j].Length > 10 ? phrases[i][j][10].Length : phrases[i][j][0].Length) + accents[i][j + 1].accentPos;
                                            }
                                            skipCount++;
                                            break;
                                        }
                                    case "P4":
                                        nAc = 0;
                                        break;
                                    case "P6":
                                        nAc = 0;
                                        break;
                                    // P13 makes no accent change but still skips the next word's
                                    // rule.
                                    case "P13":
                                        skipCount++;
                                        break;
                                    case "P14":
                                        // As with P1 and P2, a P14 rule on the last word has
                                        // no next word, so the accent is left unchanged.
                                        if (accents[i][j].accentPos != 0 && phrases[i].Count > j + 1)
                                        {
                                            nAc = nacM + (phrases[i][j].Length > 10 ? phrases[i][j][10].Length : phrases[i][j][0].Length) + accents[i][j + 1].accentPos;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    // This second pass writes each word and places the apostrophe. nAc is lowered
                    // by each written word's length, so it always counts from the start of the
                    // current word.
                    for (var j = 0; j < phrases[i].Count; j++)
                    {
                        var fe = phrases[i][j];
                        var pss = j == 0 ? "" : suf;

                        // nAc of -1 here can mean the mark fell at the very end of the previous
                        // word. For example, "はし" with nAc 2 gives "はし'", and 2 - 3 = -1. A flat
                        // phrase whose first word is one character also reaches -1. A following
                        // particle, auxiliary or suffix is then written without "+".
                        if (j > 0 && nAc == -1)
                            switch (phrases[i][j][1])
                            {
                                case "助詞":
                                case "助動詞":
                                case "係助詞":
                                case "接尾辞":
                                    pss = "";
                                    break;
                            }
                        var sa = "";
                        if (fe.Length > 10)
                        {
                            // A particle spelled ハ but pronounced ワ is written as わ.
                            if (fe[7] == "ハ" && fe[10] == "ワ")
                            {
                                sa = sa + "わ";
                            }
                            else
                            {
                                // A surface written only in kana, spaces or these marks is kept as
                                // written when it matches the reading apart from kana type, or
                                // when there is no reading. Otherwise the reading is used.
                                if (Regex.IsMatch(fe[0], "^[\\p{IsHiragana}\\p{IsKatakana}ー \u3000。？?、]+$") && (isStringEquals(fe[0], fe[10]) || fe[10] == ""))
                                {
                                    sa = sa + fe[0];
                                }
                                else if (Regex.IsMatch(fe[0], "^[0-9]+$"))
                                {
                                    // Digits, like Latin letters below, are written as they are
                                    // and clear the accent, so no mark is placed in this or any
                                    // later word of the phrase.
                                    nAc=0;
                                    sa = sa + fe[0];
                                }
                                else if (Regex.IsMatch(fe[0], "^[a-zA-Z]+$"))
                                {
                                    nAc = 0;
                                    sa = sa + fe[0];
                                }
                                else
                                {
                                    sa = sa + fe[10];
                                }
                            }
                        }
                        else
                        {
                            sa = sa + fe[0];
                        }
                        // The mark is placed only when the position falls inside this word, 0 <
                        // nAc <= length.
                        if (nAc > 0 && nAc <= sa.Length)
                        {
                            // The mark is moved past small kana so it never splits a contracted
                            // sound: "きょう" with nAc 1 becomes "きょ'う".
                            for (; sa.Length > nAc && Regex.IsMatch(sa.Substring(nAc, 1), "[ゃゅょぁぃぅぇぉャュョァィゥェォ]"); nAc++)
                            { }
                            sa = sa.Insert(nAc, apostrophe);
                            // Subtracting the new length, apostrophe included, leaves nAc zero or
                            // negative, so no later word in the phrase gets a second mark.
                            nAc = nAc - sa.Length;
                        }
                        else
                        {
                            // Otherwise the position moves into the next word. nAc 3 after "あめ"
                            // (2) becomes 1, putting the mark after that word's first character.
                            nAc = nAc - sa.Length;
                        }
                        str = str + pss + sa;
                    }
                    // Every phrase, the first included, is preceded by the phrase separator.
                    retSpeakableText = retSpeakableText + sep + str;
                }


                // Separators next to a comma are dropped: "あ/,/い" becomes "あ,い".
                retSpeakableText = Regex.Replace(retSpeakableText, @"[+/]*,[+/]*", ",");
                // Separators between two Latin letters, and below between two digits, are removed
                // so spelled words and numbers stay whole.
                retSpeakableText = Regex.Replace(retSpeakableText, "(?<=[a-zA-Z])[+/]+(?=[a-zA-Z])", "");
                retSpeakableText = Regex.Replace(retSpeakableText, "(?<=[0-9])[+/]+(?=[0-9])", "");
                // A separator right after small っ or ッ, with or without an accent mark, is
                // dropped, joining it to the following kana.
                retSpeakableText = Regex.Replace(retSpeakableText, "([っッ]'?)[+/]+", "$1");
                // A "/" becomes ";" under two conditions. The text before it must be a single
                // character after another separator. The next phrase must be accented on its first
                // sound and have at least two more characters. So "/は/き'れい" becomes "/は;き'れい".
                retSpeakableText = Regex.Replace(retSpeakableText, @"(?<=[\+/][^\+/])[/](?=.[ぁぃぅぇぉゃゅょァィゥェォャュョ]?'[^\+/][^\+/])", ";");
            }
            else if (mode == "ipadic")
            {
                // Each word is appended on its own, particles and auxiliaries after "+" and
                // everything else after "/". Features 7 and 8 are the kana fields checked below.
                foreach (var str in parsedArray)
                {
                    var splited = str.Split('\t');
                    var featArray = CsvToArrayList(splited[1]);

                    if (featArray.Length > 8)
                    {
                        //アクセント情報が削除された単語のパターン
                        if (featArray[7] == "*")
                        {
                            // When feature 7 is "*", the word is written only if its surface is
                            // kana, digits or these marks; otherwise it is left out of the output.
                            if (Regex.IsMatch(splited[0], "^[\\p{IsHiragana}\\p{IsKatakana}ー \u3000。？?、0-9]+$"))
                            {
                                if (featArray[0] == "助詞" || featArray[0] == "助動詞" || featArray[0] == "係助詞")
                                {
                                    retSpeakableText = retSpeakableText + suf + splited[0];
                                }
                                else
                                {
                                    retSpeakableText = retSpeakableText + sep + splited[0];
                                }
                            }
                        }

                        //「は」を「わ」にしたいやつ
                        else if (featArray[0] == "助詞" || featArray[0] == "助動詞" || featArray[0] == "係助詞")
                        {
                            // A particle with ハ in feature 7 and ワ in feature 8 becomes わ, as in
                            // the unidic path.
                            if (featArray[7] == "ハ" && featArray[8] == "ワ")
                            {
                                retSpeakableText = retSpeakableText + suf + "わ";
                            }
                            else if (Regex.IsMatch(splited[0], "^[\\p{IsHiragana}\\p{IsKatakana}ー \u3000。？?、0-9]+$") && isStringEquals(splited[0], featArray[8]))
                            {
                                retSpeakableText = retSpeakableText + suf + splited[0];
                            }
                            else
                            {
                                // Otherwise the kana of feature 8 is written instead of the
                                // surface.
                                retSpeakableText = retSpeakableText + suf + featArray[8];
                            }
                        }
                        else
                        {
                            if (Regex.IsMatch(splited[0], "^[\\p{IsHiragana}\\p{IsKatakana}ー \u3000。？?、0-9]+$") && isStringEquals(splited[0], featArray[8]))
                            {
                                retSpeakableText = retSpeakableText + sep + splited[0];
                            }
                            else
                            {
                                retSpeakableText = retSpeakableText + sep + featArray[8];
                            }
                        }
                    }
                    else
                    {
                        // Words with nine or fewer features are written as their surface.
                        retSpeakableText = retSpeakableText + sep + splited[0];
                    }
                }
                // A separator is also put after the last word.
                retSpeakableText = retSpeakableText + sep;
            }

            // The static result carries the raw parser output after a blank line, while only the
            // reading is returned.
            SpeakableTextConverterBase.ConvertResult = retSpeakableText + "\n\n" + parsedString;

            return retSpeakableText;
        }
        /// <summary>
        /// Accent data for one word. accentPos is the first number of field 24, and 0 is treated as
        /// flat. connects holds its rules in field order.
        /// </summary>
        private class accent
        {
            public int accentPos = 0;
            public List<connect> connects = new List<connect>();
        }
        /// <summary>
        /// One connection rule. target is the neighbouring part of speech it applies to, empty for
        /// any. type names the rule, such as F2, C1 or P1. num1 and num2 are its offsets.
        /// </summary>
        private class connect
        {
            public string target = "";
            public string type = "";
            public int num1 = 0;
            public int num2 = 0;
        }
        /// <summary>
        /// Splits one CSV line. Each field is either quoted, with doubled quotes inside, or runs to
        /// the next comma. Leading spaces and the trailing comma are trimmed but quotes stay, so
        /// for the line "1,2",x the first field is "1,2" with its quotes.
        /// </summary>
        private static string[] CsvToArrayList(String csvText)
        {
            var matches = Regex.Matches(csvText, @"((""(?:[^""]|"""")*""|[^,]*),|(""(?:[^""]|"""")*""|[^,]*)$)");
            var ret = new string[matches.Count];
            for (var i = 0; i < matches.Count; i++)
            {
                ret[i] = Regex.Replace(matches[i].Value, "(^ +|,$)", "");
            }
            return ret;
        }
    }
}
