// Stand-in for WPFMediaKit (WPFMediaKit.DirectShow.MediaPlayers): the two enums that MoviePlayer.cs sets on
// MediaUriElement.
namespace WPFMediaKit.DirectShow.MediaPlayers
{
    public enum VideoRendererType
    {
        VideoMixingRenderer9,
        EnhancedVideoRenderer,
    }

    public enum MediaState
    {
        Pause,
    }
}
