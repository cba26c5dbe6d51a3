/*
 * Extension methods that turn the application's enum values into the Japanese labels shown to the
 * user, plus two checks that sort animation modes into groups. Each ToStringEx method is a switch
 * with one label per listed value. A value with no case, such as an integer cast to the enum that
 * matches no member, falls through to a thrown Exception instead of a default label. Callers that
 * build a list from every enum value therefore need a case here for each member.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// Holds the label and grouping methods for every enum here except UseJimakuSetting, whose
    /// method sits in its own class below.
    /// </summary>
    public static class EnumEx
    {
        /// <summary>
        /// Returns the label for a text style. For example, Border gives "縁取り文字", and BorderLight
        /// gives the same text with "(薄)" added.
        /// </summary>
        public static string ToStringEx(this TextStyle e)
        {
            switch (e)
            {
                case TextStyle.Normal: return "標準文字";
                case TextStyle.Shadow: return "影付き文字";
                case TextStyle.ShadowLight: return "影付き文字(薄)";
                case TextStyle.Border: return "縁取り文字";
                case TextStyle.BorderLight: return "縁取り文字(薄)";
                case TextStyle.SoftShadow: return "ソフトシャドー";
                case TextStyle.SoftShadowDark: return "ソフトシャドー(濃)";
                case TextStyle.SoftShadowLight: return "ソフトシャドー(薄)";
            }
            // This throw is reached only when no case above returned.
            throw new Exception("定義されていないスタイルが選択されました。");
        }
        /// <summary>
        /// Horizontal alignments are labelled by side, with the vertical band in brackets. The
        /// V-prefixed values are vertical writing, labelled with their vertical alignment and the
        /// column side in brackets.
        /// </summary>
        public static string ToStringEx(this PosBase e)
        {
            switch (e)
            {
                case PosBase.LeftTop: return "左寄せ[上]";
                case PosBase.CenterTop: return "中央寄せ[上]";
                case PosBase.RightTop: return "右寄せ[上]";
                case PosBase.LeftCenter: return "左寄せ[中]";
                case PosBase.CenterCenter: return "中央寄せ[中]";
                case PosBase.RightCenter: return "右寄せ[中]";
                case PosBase.LeftBottom: return "左寄せ[下]";
                case PosBase.CenterBottom: return "中央寄せ[下]";
                case PosBase.RightBottom: return "右寄せ[下]";
                // The vertical-writing labels start with "縦書" so they stay apart from the
                // horizontal ones in a list.
                case PosBase.VTopRight: return "縦書 上寄[右]";
                case PosBase.VCenterRight: return "縦書 中央[右]";
                case PosBase.VBottomRight: return "縦書 下寄[右]";
                case PosBase.VTopCenter: return "縦書 上寄[中]";
                case PosBase.VCenterCenter: return "縦書 中央[中]";
                case PosBase.VBottomCenter: return "縦書 下寄[中]";
                case PosBase.VTopLeft: return "縦書 上寄[左]";
                case PosBase.VCenterLeft: return "縦書 中央[左]";
                case PosBase.VBottomLeft: return "縦書 下寄[左]";
            }
            throw new Exception("定義されていない書式が選択されました。");
        }
        /// <summary>
        /// The MediaElement label tells the user that the video frame rate must be set by hand. The
        /// DES label carries its own warning.
        /// </summary>
        public static string ToStringEx(this ProjectPreview e)
        {
            switch (e)
            {
                case ProjectPreview.UIPreviewDS_VMR9: return "DirectShowVMR9";
                case ProjectPreview.UIPreviewDS_EVR: return "DirectShowEVR";
                case ProjectPreview.UIPreviewME: return "MediaElement(要動画FPS手動設定)";
                case ProjectPreview.DirectShowDES: return "DirectShow+DES（不安定つき削除）";
            }
            throw new Exception("定義されていないプロジェクトプレイヤが選択されました。");
        }

        /// <summary>
        /// Returns the label for a voice preview player, which is the player's name as written.
        /// </summary>
        public static string ToStringEx(this YukkuriVoicePreview e)
        {
            switch (e)
            {
                case YukkuriVoicePreview.MediaPlayer: return "MediaPlayer";
                case YukkuriVoicePreview.MCI: return "MCI";
            }
            throw new Exception("定義されていないゆっくりボイスプレイヤが選択されました。");
        }

        /// <summary>
        /// Returns the label for a text converter, which names the analyser and, for the MeCab
        /// options, the dictionary.
        /// </summary>
        public static string ToStringEx(this SpeakableTextConverter e)
        {
            switch (e)
            {
                // The plain Mecab value is labelled with the IPADic dictionary. Mecab_Unidic gets
                // its own label, which also notes automatic intonation.
                case SpeakableTextConverter.Mecab: return "Mecab_IPADic";

                case SpeakableTextConverter.IME: return "IME再変換";
                case SpeakableTextConverter.Mecab_Unidic: return "Mecab_UniDic（抑揚自動付与）";
            }
            throw new Exception("定義されていないテキストコンバータが選択されました。");
        }
        /// <summary>
        /// Returns a label of a single character, or "-" for None, so it stays short wherever it is
        /// shown.
        /// </summary>
        public static string ToStringEx(this VoiceAddMode e)
        {
            switch (e)
            {
                case VoiceAddMode.None: return "-";
                case VoiceAddMode.Add: return "追";
                case VoiceAddMode.Renketsu: return "結";
                case VoiceAddMode.Ren: return "連";
                case VoiceAddMode.Tan: return "単";
            }
            throw new Exception("定義されていない追加モードが選択されました。");
        }
        /// <summary>
        /// Returns the label for the zoom setting, which names the position kept when the zoom
        /// changes: the current view offset or the current playback position.
        /// </summary>
        public static string ToStringEx(this TimelineZoomChangedAction e)
        {
            switch (e)
            {
                case TimelineZoomChangedAction.KeepCurrentOffset: return "現在の表示位置";
                case TimelineZoomChangedAction.KeepCurrentPosition: return "現在の再生位置";
            }
            throw new Exception("定義されていない拡大率変更モードが選択されました。");
        }
        /// <summary>
        /// The enum members are already Japanese words, so each label is the same text as its
        /// member name.
        /// </summary>
        public static string ToStringEx(this AnimationType e)
        {
            switch (e)
            {
                case AnimationType.往復: return "往復";
                case AnimationType.片道: return "片道";
            }
            throw new Exception("定義されていないアニメーションタイプが選択されました。");
        }
        /// <summary>
        /// Returns the label for an animation mode. As with AnimationType, each label equals its
        /// member name, except None, which shows "なし".
        /// </summary>
        public static string ToStringEx(this AnimationMode e)
        {
            switch (e)
            {
                case AnimationMode.None: return "なし";
                case AnimationMode.ランダム移動: return "ランダム移動";
                case AnimationMode.加減速移動: return "加減速移動";
                case AnimationMode.回転: return "回転";
                case AnimationMode.曲線移動: return "曲線移動";
                case AnimationMode.瞬間移動: return "瞬間移動";
                case AnimationMode.中間点無視: return "中間点無視";
                case AnimationMode.直線移動: return "直線移動";
                case AnimationMode.反復移動: return "反復移動";
                case AnimationMode.補完移動: return "補完移動";
                case AnimationMode.移動量指定: return "移動量指定";
                    
            }
            throw new Exception("定義されていないアニメーションモードが選択されました。");
        }
        /// <summary>
        /// Returns true for None, 直線移動, 反復移動, 加減速移動 and 移動量指定, and false for any other mode.
        /// </summary>
        public static bool IsMoveVal1(this AnimationMode e)
        {
            switch (e)
            {
                case AnimationMode.None: 
                case AnimationMode.直線移動: 
                case AnimationMode.反復移動: 
                case AnimationMode.加減速移動: 
                case AnimationMode.移動量指定:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true only for 直線移動, 反復移動 and 加減速移動. Each of these also returns true from
        /// IsMoveVal1, so this set lies inside that one.
        /// </summary>
        public static bool IsMoveVal2(this AnimationMode e)
        {
            switch (e)
            {
                case AnimationMode.直線移動: 
                case AnimationMode.反復移動: 
                case AnimationMode.加減速移動: 
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the label for a shape type. Background gives "背景", and each other shape gives
        /// its Japanese name.
        /// </summary>
        public static string ToStringEx(this ShapeType e)
        {
            switch (e)
            {
                case ShapeType.Background: return "背景";
                case ShapeType.Circle: return "円";
                case ShapeType.Triangle: return "三角";
                case ShapeType.Quadrilateral: return "四角";
                case ShapeType.Pentagon: return "五角";
                case ShapeType.Hexagon: return "六角";
                case ShapeType.Star: return "星形";
            }
            throw new Exception("定義されていないスタイルが選択されました。");
        }

        /// <summary>
        /// Returns the label for each OverThan value, which names an item category: added item,
        /// character material or subtitle.
        /// </summary>
        public static string ToStringEx(this OverThan e)
        {
            switch (e)
            {
                case OverThan.AdditionalItem: return "追加アイテム";
                case OverThan.CharacterSozai: return "キャラ素材";
                case OverThan.Jimaku: return "字幕";
            }
            throw new Exception("定義されていないアイテムの表示位置が選択されました。");
        }

        /// <summary>
        /// Both is labelled simply as enabled; WidthOnly and HeightOnly are labelled as enabled in
        /// one direction only.
        /// </summary>
        public static string ToStringEx(this AutoResize e)
        {
            switch (e)
            {
                case AutoResize.None: return "無効";
                case AutoResize.Both: return "有効";
                case AutoResize.WidthOnly: return "横方向のみ有効";
                case AutoResize.HeightOnly: return "縦方向のみ有効";
            }
            throw new Exception("定義されていないアイテムの表示位置が選択されました。");
        }
    }

    /// <summary>
    /// Returns the label for a subtitle choice: follow the character's setting, show, hide, or set
    /// it separately.
    /// </summary>
    public static class UseJimakuSettingEx
    {
        public static string ToStringEx(this UseJimakuSetting e)
        {
            switch (e)
            {
                case UseJimakuSetting.UseDefault: return "キャラクターの設定に従う";
                case UseJimakuSetting.Use: return "表示";
                case UseJimakuSetting.NotUse: return "非表示";
                case UseJimakuSetting.UseOriginalSetting: return "個別に設定する";
            }
            throw new Exception("定義されていない字幕の設定が選択されました。");
        }
    }

}
