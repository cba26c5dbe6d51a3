/*
 * Lists 18 caption anchor positions, nine horizontal and then nine with a V prefix;
 * SingleCharacterEditor fills its combo box in this declaration order.
 */
namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 字幕の配置の基準（横書きの左・中央・右×上・中・下と、縦書きの上寄・中央・下寄×右・中・左）
    /// </summary>
    public enum PosBase
    {
        LeftTop,
        CenterTop,
        RightTop,
        LeftCenter,
        CenterCenter,
        RightCenter,
        LeftBottom,
        CenterBottom,
        RightBottom,
        VTopRight,
        VCenterRight,
        VBottomRight,
        VTopCenter,
        VCenterCenter,
        VBottomCenter,
        VTopLeft,
        VCenterLeft,
        VBottomLeft,
    }
}
