/*
 * Builds a YMMTimelinePlayer over the given project, with its movie player chosen from the preview
 * setting. DirectShowDES gets the same DirectShow EVR player as UIPreviewDS_EVR, and an unlisted
 * value throws, so a new preview option needs its own case here.
 */
using System;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// タイムラインプレイヤーを生成
    /// </summary>
    public static class TimelinePlayerCreater
    {

        public static TimelinePlayer Create(ProjectPreview value, YukkuriMovieMakerProject vm)
        {
            switch (value)
            {
                case ProjectPreview.UIPreviewDS_EVR:
                    return new YMMTimelinePlayer(vm, MoviePlayers.DirectShowEVR);
                case ProjectPreview.UIPreviewDS_VMR9:
                    return new YMMTimelinePlayer(vm, MoviePlayers.DirectShowVMR9);
                case ProjectPreview.UIPreviewME:
                    return new YMMTimelinePlayer(vm, MoviePlayers.MediaElement);
                case ProjectPreview.DirectShowDES:
                    return new YMMTimelinePlayer(vm, MoviePlayers.DirectShowEVR);
                default:
                    throw new Exception("未知のプレビュー用プレイヤーです。");
            }
        }
    }
}
