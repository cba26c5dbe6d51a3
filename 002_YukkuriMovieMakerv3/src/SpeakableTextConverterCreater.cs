/*
 * Maps a SpeakableTextConverter choice to a new converter. The two MeCab choices give a MeCab
 * converter with the ipadic or unidic dictionary, IME gives the IME converter, and any other value
 * throws.
 */
using System;

namespace YukkuriMovieMaker_v3
{
    static class SpeakableTextConverterCreater
    {
        public static ISpeakableTextConverter Create(SpeakableTextConverter converter)
        {
            switch (converter)
            {
                case SpeakableTextConverter.Mecab:
                    return new MecabSpeakableTextConverter("ipadic");
                case SpeakableTextConverter.Mecab_Unidic:
                    return new MecabSpeakableTextConverter("unidic");
                case SpeakableTextConverter.IME:
                    return new IMESpeakableTextConverter();
                default:
                    throw new Exception("未定義のテキスト変換エンジンです。");
            }
        }
    }
}
