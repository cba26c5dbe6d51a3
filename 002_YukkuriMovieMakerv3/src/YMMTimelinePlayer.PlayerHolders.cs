/*
 * Pushes a character object's current settings onto its WPF player control, and keeps maps from
 * timeline items to their image and shape players. RefreshPlayer resolves each setting by taking
 * the object's own value first, then the character's, then a fixed default. Animated values such
 * as position, zoom, opacity and rotation are evaluated at BasePosition. Face details come from
 * the owning VoiceItem or FaceSetItem, or are cleared when there is neither. All property writes
 * sit between setting NoRefresh to true and back to false, after which the player is placed on its
 * Canvas and given a Z order taken from the character list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// YMMの再生クラス
    /// </summary>
    public partial class YMMTimelinePlayer : TimelinePlayer
    {

        /// <summary>
        /// 立ち絵のプレイヤーと状態を保持する
        /// </summary>
        private partial class CharacterObjectPlayerAndStatus
        {
            /// <summary>
            /// プレイヤーを最新の状態にする。
            /// </summary>
            /// <param name="videoWidth"></param>
            /// <param name="videoHeight"></param>
            /// <param name="videoFPS"></param>
            public void RefreshPlayer(double videoWidth, double videoHeight, double videoFPS)
            {
                // The path is written only when it differs from the current application setting,
                // so an unchanged path is not reassigned on every refresh.
                if (this.Player.BasePath != AppSetting.GetInstance().CharacterSozaiPath)
                {
                    this.Player.BasePath = AppSetting.GetInstance().CharacterSozaiPath;
                }

                //差分
                FaceSetSetting faceSetSetting = null;
                // faceSetSetting stays null unless the owning item is a VoiceItem or a
                // FaceSetItem. A null value sends the face section below to its clearing branch.
                if(_ownerFaceItem is VoiceItem)
                {
                    faceSetSetting = ((VoiceItem)_ownerFaceItem).FaceSetting;
                }
                if(_ownerFaceItem is FaceSetItem)
                {
                    faceSetSetting = ((FaceSetItem)_ownerFaceItem).FaceSetting;
                }

                // cObj holds this object's overrides and cChara holds the character's defaults.
                // Each setting below uses the first non-null value of cObj, then cChara, then a
                // literal fallback.
                CharacterObjectBaseSetting cObj = this._owner.COBaseSetting;
                CharacterObjectBaseSetting cChara = this._owner.Character.COBaseSetting;

                // The start X is the first non-null of the object's DrawX and the character's
                // DrawX, or 0. GetAnimationValue also gets DrawX2, BasePosition within the owner's
                // Length, the frame rate and DrawAnm. DrawX2 and DrawAnm are read only from the
                // object, with no fallback to the character.
                double base_x1 = TimelineUtil.GetAnimationValue(cObj.DrawX ?? cChara.DrawX ?? 0, cObj.DrawX2, this.BasePosition, this._owner.Length, videoFPS, cObj.DrawAnm);
                double base_y1 = TimelineUtil.GetAnimationValue(cObj.DrawY ?? cChara.DrawY ?? 0, cObj.DrawY2, this.BasePosition, this._owner.Length, videoFPS, cObj.DrawAnm);

                // Offset of the animated position from the start position, e.g. start X 100
                // animated to 130 gives offset_x 30; mark coordinates subtract it so marks keep their
                // place while the body moves.
                double offset_x = (base_x1 - (cObj.DrawX ?? cChara.DrawX ?? 0));
                double offset_y = (base_y1 - (cObj.DrawY ?? cChara.DrawY ?? 0));


                // Set before the batch of property writes below and cleared again only after all
                // of them, so every write, from Length through the face fields, happens while
                // NoRefresh is true.
                this.Player.NoRefresh = true;

                this.Player.Length = this._owner.Length;
                this.Player.AllPartsSet = this._owner.Character.COBaseSetting.AllPartsSet;

                // The player's position is the same BasePosition used for the animated values, so
                // all of them describe one instant.
                this.Player.CurrentPosition = this.BasePosition;

                this.Player.CharacterName = cChara.SozaiName;



                // From here through FuchiWidth, each setting uses the object-then-character chain,
                // with 0 or false as the final default.
                this.Player.DefBack = cObj.DefBack ?? cChara.DefBack ?? 0;

                this.Player.DefBody = cObj.DefBody ?? cChara.DefBody ?? 0;

                this.Player.DefMayu = cObj.DefMayu ?? cChara.DefMayu ?? 0;

                this.Player.DefEye = cObj.DefEye ?? cChara.DefEye ?? 0;

                this.Player.DefMouth = cObj.DefMouth ?? cChara.DefMouth ?? 0;

                this.Player.DefEtc = cObj.DefEtc ?? cChara.DefEtc ?? 0;

                this.Player.Accessory = cObj.Accessory ?? cChara.Accessory ?? 0;

                this.Player.AccessoryX = cObj.AccessoryX ?? cChara.AccessoryX ?? 0;

                this.Player.AccessoryY = cObj.AccessoryY ?? cChara.AccessoryY ?? 0;

                this.Player.AccessoryZoom = cObj.AZoom ?? cChara.AZoom ?? 0;

                this.Player.IsAccessoryReversed = cObj.IsAccessoryReversed ?? cChara.IsAccessoryReversed ?? false;

                this.Player.AccessoryShikisou = cObj.AShikisou ?? cChara.AShikisou ?? 0;

                this.Player.StartingEffect = cObj.StartingEffect ?? cChara.StartingEffect ?? 0;

                this.Player.EndingEffect = cObj.EndingEffect ?? cChara.EndingEffect ?? 0;

                // Zoom falls back to 0 when neither side sets it, and only the object supplies
                // Zoom2 and ZoomAnm.
                this.Player.Zoom = TimelineUtil.GetAnimationValue(cObj.Zoom ?? cChara.Zoom ?? 0, cObj.Zoom2, this.BasePosition, this._owner.Length, videoFPS, cObj.ZoomAnm);

                // The player is hidden (Opacity 0, no hit testing) only when SerihunashiHyouji
                // resolves to false, with true as its default here, and one of three things holds.
                // The face item is absent; or it is a FaceSetItem; or IsOutputOldCOExo is off and
                // it is a VoiceItem whose VoiceSpan is shorter than FacePosition. For example,
                // with that setting false, a 2 second VoiceSpan and a FacePosition of 3 seconds
                // hide the character, while at 1 second it stays visible.
                if (
                    !(
                    (this._owner.COBaseSetting.SerihunashiHyouji ?? this._owner.Character.COBaseSetting.SerihunashiHyouji ?? true) == false
                    && (this._ownerFaceItem == null
                        || (this._ownerFaceItem is FaceSetItem)
                        || (
                        !(AppSetting.GetInstance().IsOutputOldCOExo)
                        && (this._ownerFaceItem is VoiceItem)
                        && (((VoiceItem)this._ownerFaceItem).VoiceSpan < this.FacePosition)
                        )
                        )
                    )
                    )
                {
                    // A locked owner keeps the player visible but not clickable.
                    this.Player.IsHitTestVisible = this.Owner.IsLocked ? false : true;

                    // Opacity defaults to 1 when unset, unlike most settings here, so an unset
                    // value gives a fully opaque player.
                    this.Player.Opacity = TimelineUtil.GetAnimationValue(cObj.Opacity ?? cChara.Opacity ?? 1, cObj.Opacity2, this.BasePosition, this._owner.Length, videoFPS, cObj.OpacityAnm);
                }
                else
                {
                    this.Player.IsHitTestVisible = false;
                    this.Player.Opacity = 0;
                }
                
                this.Player.IsReversedBase = cObj.IsReversed ?? cChara.IsReversed ?? false;

                this.Player.BaseArukiTakasa = cObj.ArukiTakasa ?? cChara.ArukiTakasa ?? 0;
                
                this.Player.TsuneniArukiShindou = cObj.TsuneniArukiShindou ?? cChara.TsuneniArukiShindou ?? false;
                
                this.Player.BaseHaneTakasa = cObj.HaneTakasa ?? cChara.HaneTakasa ?? 0;

                this.Player.BaseJumpTakasa = cObj.JumpTakasa ?? cChara.JumpTakasa ?? 0;
                
                this.Player.BaseChakuchiMa = cObj.ChakuchiMa ?? cChara.ChakuchiMa ?? 0;

                this.Player.BaseCushionDo = cObj.CushionDo ?? cChara.CushionDo ?? 0;
                
                this.Player.StartingSpeed = cObj.StartingSpeed ?? cChara.StartingSpeed ?? 0;

                this.Player.EndingSpeed = cObj.EndingSpeed ?? cChara.EndingSpeed ?? 0;
                
                this.Player.InReversed = cObj.InReverse ?? cChara.InReverse ?? false;

                this.Player.OutReversed = cObj.OutReverse ?? cChara.OutReverse ?? false;
                
                this.Player.StartingEffectX = cObj.StartingEffectX ?? cChara.StartingEffectX ?? 0;

                this.Player.StartingEffectY = cObj.StartingEffectY ?? cChara.StartingEffectY ?? 0;

                this.Player.EndingEffectX = cObj.EndingEffectX ?? cChara.EndingEffectX ?? 0;

                this.Player.EndingEffectY = cObj.EndingEffectY ?? cChara.EndingEffectY ?? 0;

                this.Player.MepachiStart = cObj.MepachiStart ?? cChara.MepachiStart ?? 0;

                this.Player.MepachiSpan = cObj.MepachiSpan ?? cChara.MepachiSpan ?? 0;

                this.Player.DropShadow = cObj.DropShadow ?? cChara.DropShadow ?? false;

                this.Player.ShadowWidth = cObj.ShadowWidth ?? cChara.ShadowWidth ?? 0;

                this.Player.SerifunashiHyouji = cObj.SerihunashiHyouji ?? cChara.SerihunashiHyouji ?? false;

                this.Player.FuyuuDo = cObj.HuyuuDo ?? cChara.HuyuuDo ?? 0;

                this.Player.FuyuuA = cObj.HuyuuA ?? cChara.HuyuuA ?? 0;

                this.Player.FuyuuSpan = cObj.HuyuuSpan ?? cChara.HuyuuSpan ?? 0;
                
                this.Player.FuchiWidth = cObj.FuchiWidth ?? cChara.FuchiWidth ?? 0;

                // Transparent on the object counts as unset and takes the character's color; any
                // other color on the object wins.
                this.Player.FuchiColor = cObj.FuchiColor == Colors.Transparent ? cChara.FuchiColor : cObj.FuchiColor;
                
                this.Player.RotationAngle = TimelineUtil.GetAnimationValue(cObj.RotationAngle ?? cChara.RotationAngle ?? 0, cObj.RotationAngle2, this.BasePosition, this._owner.Length, videoFPS, cObj.RotationAngleAnm);

                //立ち絵
                if (faceSetSetting != null)
                {
                    // VoiceLength comes only from a VoiceItem; a FaceSetItem gets a zero TimeSpan.
                    if(this.OwnerFaceItem != null && this.OwnerFaceItem is VoiceItem)
                    {
                        this.Player.VoiceLength = ((VoiceItem)this.OwnerFaceItem).VoiceSpan;
                    }
                    else
                    {
                        this.Player.VoiceLength = new TimeSpan();
                    }
                    this.Player.FacePosition = this.FacePosition;

                    this.Player.FaceLength = this.OwnerFaceItem.Length;

                    this.Player.All = faceSetSetting.All;

                    this.Player.Face = faceSetSetting.Face;

                    this.Player.Back = faceSetSetting.Back;

                    this.Player.Body = faceSetSetting.Body;

                    this.Player.Mayu = faceSetSetting.Mayu;

                    this.Player.Eye = faceSetSetting.Eye;

                    this.Player.Mouth = faceSetSetting.Mouth;

                    this.Player.Etc = faceSetSetting.Etc;

                    this.Player.ChakuchiMa = faceSetSetting.ChakuchiMa;
                    
                    this.Player.Mark = faceSetSetting.Mark;

                    // Mark coordinates subtract the animated offset computed above: with MarkX 50
                    // and offset_x 30, the player gets 20.
                    this.Player.MarkX = faceSetSetting.MarkX - offset_x;

                    this.Player.MarkY = faceSetSetting.MarkY - offset_y;

                    this.Player.MarkZoom = faceSetSetting.MarkZoom;

                    this.Player.MarkEffect = faceSetSetting.MarkEffect;

                    // The mark effect's starting point gets the same offset correction as MarkX
                    // and MarkY, so both sets of coordinates shift together when the body is
                    // animated.
                    this.Player.MarkEffectBaseX = faceSetSetting.MarkFromX - offset_x;

                    this.Player.MarkEffectBaseY = faceSetSetting.MarkFromY - offset_y;

                    this.Player.MarkEffectAngle = faceSetSetting.MarkYureKakudo;

                    this.Player.MarkSokudo = faceSetSetting.MarkSpeed;

                    this.Player.IsMarkReversed = faceSetSetting.IsMarkReversed;

                    this.Player.MarkShikisou = faceSetSetting.MarkShikisou;

                    this.Player.MarkShadow = faceSetSetting.MarkShadow;

                    this.Player.JumpTakasa = faceSetSetting.HaneTakasa;

                    this.Player.JumpSpeed = faceSetSetting.HaneSpeed;

                    this.Player.CushionDo = faceSetSetting.CushionDo;

                    this.Player.FurueSpan = faceSetSetting.HurueHaba;

                    this.Player.IsReversed = faceSetSetting.IsReversed;
                }
                else
                {
                    // With no face settings, the face position, length, part selections, and the
                    // mark and jump values are reset to zero, null or false, so these fields do
                    // not keep values from an earlier refresh.
                    this.Player.FacePosition = new TimeSpan();

                    this.Player.FaceLength = new TimeSpan();

                    this.Player.All = 0;

                    this.Player.Face = null;

                    this.Player.Back = null;

                    this.Player.Body = null;

                    this.Player.Mayu = null;

                    this.Player.Eye = null;

                    this.Player.Mouth = null;

                    this.Player.Etc = null;

                    this.Player.ChakuchiMa = 0;

                    this.Player.Mark = 0;

                    this.Player.MarkX = 0;

                    this.Player.MarkY = 0;

                    this.Player.MarkZoom = 0;

                    this.Player.IsMarkReversed = false;

                    this.Player.JumpTakasa = 0;

                    this.Player.JumpSpeed = 0;

                    this.Player.CushionDo = 0;

                    this.Player.FurueSpan = 0;

                    this.Player.IsReversed = false;

                }

                this.Player.NoRefresh = false;

                // Centers the player horizontally and then adds the animated offset. With a video
                // width of 1280, a player width of 400 and base_x1 of 30, the left edge is 470.
                Canvas.SetLeft(this.Player, ((videoWidth - this.Player.Width) / 2) + base_x1);

                // Same centering vertically: a video height of 720, a player height of 300 and
                // base_y1 of -20 give a top of 190.
                Canvas.SetTop(this.Player, ((videoHeight - this.Player.Height) / 2) + base_y1);

                //表示順番を同じにするためにZIndexを設定
                int charaIndex = 0;
                // charaIndex becomes the position of this owner's character in
                // CharacterSetting.Characters, matched by reference. The (object) casts keep == a
                // reference comparison even if an operator is overloaded. If the character is not
                // in the list, the index equals the list's length.
                foreach (CharacterSetting cs in CharacterSetting.Characters)
                {
                    if((object)cs == (object)this.Owner.Character)
                    {
                        break;
                    }
                    charaIndex++;
                }
                // The Z order is 30000 plus that index. The third character therefore gets 30002
                // and, within the same panel, is drawn above the first two.
                Panel.SetZIndex(this.Player, (30000 + charaIndex));
            }
        }

        /// <summary>
        /// アイテムのプレイヤー、状態など
        /// </summary>
        private class AdditionalItemPlayers
        {
            /// <summary>
            /// 画像のプレイヤー
            /// </summary>
            public Dictionary<CommonItem, Image> ImagePlayers
            {
                // Returns the live dictionary, not a copy, so callers add and remove players
                // through it.
                get
                {
                    return this.imagePlayers;
                }
            }
            /// <summary>
            /// Keyed by CommonItem using the dictionary's default equality comparer. It is created
            /// once per AdditionalItemPlayers and, with no setter, is never replaced.
            /// </summary>
            private Dictionary<CommonItem, Image> imagePlayers = new Dictionary<CommonItem, Image>();
            /// <summary>
            /// 図形のプレイヤー
            /// </summary>
            public Dictionary<CommonItem, ShapePlayer> ShapePlayers
            {
                get
                {
                    return this.shapePlayers;
                }
            }
            /// <summary>
            /// Built and exposed the same way as imagePlayers, as a separate map for ShapePlayer
            /// controls.
            /// </summary>
            private Dictionary<CommonItem, ShapePlayer> shapePlayers = new Dictionary<CommonItem, ShapePlayer>();
        }
    }
}
