using System;
using System.Collections.Generic;
using System.Linq;
using YukkuriMovieMaker_v3.IME;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// Gets readings from the system input method through ImeLanguage.
    /// </summary>
    class IMESpeakableTextConverter : SpeakableTextConverterBase
    {
        protected override string MainConvert(string text, bool isYokuyou)
        {
            var retText = "";

            var imeLanguage = new ImeLanguage();

            // Text over 100 characters is split at 。, then 、, then ".", then ",", and pieces that
            // are still too long are cut into 100-character chunks; each piece is read separately
            // and the readings are joined.
            if (text.Length > 100)
            {
                var pieces = new List<string>();
                var sentences = text.Split('。');
                foreach (var s1 in sentences)
                {
                    if (s1.Length <= 100)
                    {
                        // The split delimiter is put back on; the one this gives the last piece is
                        // taken off below.
                        pieces.Add(s1 + "。");
                        continue;
                    }
                    var clauses = s1.Split('、');
                    foreach (var s2 in clauses)
                    {
                        if (s2.Length <= 100)
                        {
                            pieces.Add(s2 + "、");
                            continue;
                        }
                        var periodParts = s2.Split('.');
                        foreach (var s3 in periodParts)
                        {
                            if (s3.Length <= 100)
                            {
                                pieces.Add(s3 + ".");
                                continue;
                            }
                            var commaParts = s3.Split(',');
                            foreach (var s4 in commaParts)
                            {
                                if (s4.Length <= 100)
                                {
                                    pieces.Add(s4 + ",");
                                    continue;
                                }
                                // A 250-character piece gives chunks of 100, 100 and 50; when the
                                // length is an exact multiple of 100, the guard stops an empty
                                // final chunk.
                                for (var j = 0; j < s4.Length / 100 + 1; j++)
                                {
                                    if (s4.Length > j * 100)
                                    {
                                        pieces.Add(s4.Substring(j * 100, Math.Min(100, s4.Length - j * 100)));
                                    }
                                }
                            }
                        }
                    }
                }
                // Nothing follows the last piece in the text, so the delimiter put on it is taken
                // off again; "あ。い" gives "あ。" and "い", and "あ。" gives "あ。" and "". A piece
                // from the 100-character cut has no delimiter and ends in none of them.
                var last = pieces[pieces.Count - 1];
                if ("。、.,".IndexOf(last[last.Length - 1]) >= 0)
                    pieces[pieces.Count - 1] = last.Substring(0, last.Length - 1);
                foreach (var s in pieces)
                {
                    retText += imeLanguage.GetYomi(s, isYokuyou);
                }
            }
            else
            {
                retText = imeLanguage.GetYomi(text, isYokuyou);

            }
            // CoUninitialize must run on this thread, the one that made the instance, not later
            // on the finalizer thread.
            imeLanguage.Dispose();
            SpeakableTextConverterBase.ConvertResult = retText;
            return retText;
        }
    }
}
