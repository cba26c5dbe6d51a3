/*
 * Carries the width, height, frame rate and length that are read for one video or audio file.
 */
using System;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 動画・音声ファイルの情報
    /// </summary>
    public class VideoStatus
    {
        public double Width { get; set; }
        public double Heignt { get; set; }
        public double FPS { get; set; }
        public TimeSpan Length { get; set; }
    }
}
