using System;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// Pairs the written file path with the length reported by the engine that wrote it.
    /// </summary>
    class VoiceResult
    {
        /// <summary>
        /// 作成された音声の長さ。
        /// </summary>
        public TimeSpan VoiceLength { get; set; }
        /// <summary>
        /// 生成された音声ファイルパス
        /// </summary>
        public string FilePath { get; set; }
    }
}
