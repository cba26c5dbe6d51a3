/*
 * Builds a new sound player for the chosen preview setting, MCI or MediaPlayer; any other value
 * throws an Exception.
 */
using System;

namespace YukkuriMovieMaker_v3
{
    public static class SoundPlayerCreater
    {
        public static ISoundPlayer Create(YukkuriVoicePreview player)
        {
            switch (player)
            {
                case YukkuriVoicePreview.MCI: return new MCISoundPlayer();
                case YukkuriVoicePreview.MediaPlayer: return new MPSoundPlayer();
                default: throw new Exception("未定義のサウンドプレイヤーです。");
            }
        }
    }
}
