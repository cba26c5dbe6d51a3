/*
 * Defines two models: CharacterBaseItem, a timeline item tied to a shared CharacterSetting, and
 * FaceSetSetting, a set of face-part, mark and bounce parameters. Most setters first check for
 * equality. They then give PropertySetter a delegate along with the old value, the new value and a
 * name, and only that delegate assigns the field and raises PropertyChanged. CharacterBaseItem
 * relays events from its CharacterSetting and its CharacterObjectBaseSetting as its own property
 * changes, so views bound to the item refresh when those objects change. Cloning copies the
 * settings object but keeps the same CharacterSetting reference.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Media;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// キャラクターの設定と、タイムライン上の一つ
    /// </summary>
    public class CharacterBaseItem : CommonItem
    {

        /// <summary>
        /// Backing field that only the character accessor below should assign, because that
        /// accessor moves the event subscriptions from the old object to the new one.
        /// </summary>
        CharacterSetting _character;
        /// <summary>
        /// Keeps one subscription to HeaderUpdated and COBaseSettingUpdated on the current
        /// character. It unhooks the old instance before switching, so a replaced CharacterSetting
        /// no longer raises notifications here. Assigning the same instance returns early so
        /// handlers are not added twice. Null is allowed and leaves no subscriptions.
        /// </summary>
        CharacterSetting character
        {
            get
            {
                return _character;
            }
            set
            {
                if (_character == value)
                    return;
                if (_character != null)
                {
                    _character.HeaderUpdated -= _character_HeaderUpdated;
                    _character.COBaseSettingUpdated -= _character_COBaseSettingUpdated;
                }
                _character = value;
                if (_character != null)
                {
                    _character.HeaderUpdated += _character_HeaderUpdated;
                    _character.COBaseSettingUpdated += _character_COBaseSettingUpdated;
                }
            }
        }
        /// <summary>
        /// Relays the character's base-setting event under the name COBaseSetting, the same name
        /// raised when this item's own CharacterObjectBaseSetting changes.
        /// </summary>
        private void _character_COBaseSettingUpdated(object sender, EventArgs e)
        {
            OnPropertyChanged("COBaseSetting");
        }
        /// <summary>
        /// Header, ToolTip and both colors are read through the character, so a change to its
        /// header data is relayed as changes of these four properties.
        /// </summary>
        private void _character_HeaderUpdated(object sender, EventArgs e)
        {
            OnPropertyChanged("Header");
            OnPropertyChanged("ToolTip");
            OnPropertyChanged("HeadColor");
            OnPropertyChanged("FootColor");
        }

        /// <summary>
        /// Fixed to false for this item type, whatever the item's state.
        /// </summary>
        public override bool IsShownOverable { get => false; }

        [XmlIgnore()]
        public override TimeSpan ItemEnd
        {
            get
            {
                return itemEnd;
            }
            set
            {
                if (itemEnd == value)
                    return;
                // An end before the start is ignored without error, but an end equal to itemOffset
                // is accepted and gives a zero-length item. For example, with itemOffset at 5 s,
                // setting 3 s leaves itemEnd unchanged, while 5 s or 8 s is applied.
                if (value < itemOffset)
                    return;
                // The delegate, not this setter, assigns itemEnd and raises both ItemEnd and
                // Length, so bindings on Length refresh whenever the end moves.
                this.PropertySetter(delegate (TimeSpan x)
                {
                    itemEnd = x;
                    OnPropertyChanged("ItemEnd");
                    OnPropertyChanged("Length");
                }, itemEnd, value, "ItemEnd");
            }
        }
        /// <summary>
        /// Falls back to a fixed label when no character is attached, so a missing character still
        /// yields header text.
        /// </summary>
        public override string Header
        {
            get
            {
                if (character == null)
                    return "不明なキャラ素材ベースアイテム";
                else
                    return character.Name;
            }
        }
        public override string ToolTip
        {
            get
            {
                // Built from Header, which is why the HeaderUpdated relay raises both names.
                return "キャラ素材 / " + Header;
            }
        }
        public override Color HeadColor
        {
            get
            {
                // Order of precedence: no character gives black, then a muted item gives gray, and
                // only otherwise is the character's own color shown. Muting affects only the
                // display and leaves the character's stored color as it is.
                if (character == null)
                    return Colors.Black;
                if (IsMuted)
                    return Colors.Gray;
                else
                    return character.HeadColor;
            }
            set
            {
                // Without a character, the new color is dropped silently.
                if (character == null)
                {
                    return;
                }
                // Writes into the CharacterSetting instance itself, which clones of this item
                // share by reference, so their color changes too. No PropertySetter call is made
                // for this change.
                character.HeadColor = value;
            }
        }
        public override Color FootColor
        {
            get
            {
                // Same precedence as HeadColor, with light gray for a muted item.
                if (character == null)
                    return Colors.Black;
                if (IsMuted)
                    return Colors.LightGray;
                else
                    return character.FootColor;
            }
            set
            {
                if (character == null)
                {
                    return;
                }
                character.FootColor = value;
            }
        }
        /// <summary>
        /// Null when no character is attached. The name is the serialized link to the
        /// character, because Character is excluded by XmlIgnore.
        /// </summary>
        public string CharacterName
        {
            get
            {
                return character?.Name;
            }
            set
            {
                // Takes the first CharacterSetting in CharacterSetting.Characters whose Name
                // equals the value; with duplicate names, later entries are never chosen.
                CharacterSetting chara = null;
                foreach (CharacterSetting set in CharacterSetting.Characters)
                {
                    if (set.Name == value)
                    {
                        chara = set;
                        break;
                    }
                }
                // Returns early only when no character matches and none is attached. If the name
                // matches nothing while a character is attached, chara stays null and the code
                // detaches the current character. A name that matches the current character also
                // goes on to PropertySetter.
                if (chara == null && chara == character)
                {
                    return;
                }
                // Passed to PropertySetter under the name Character, the same name the Character
                // setter uses, and raises each property that depends on the character.
                this.PropertySetter((CharacterSetting x) =>
                {
                    character = x;

                    OnPropertyChanged("CharacterName");
                    OnPropertyChanged("Character");
                    OnPropertyChanged("Header");
                    OnPropertyChanged("ToolTip");
                    OnPropertyChanged("HeadColor");
                    OnPropertyChanged("FootColor");
                }, character, chara, "Character");
            }
        }
        [XmlIgnore]
        public CharacterSetting Character
        {
            get
            {
                return character;
            }
            set
            {
                if (character == value)
                    return;
                // Raises CharacterName along with Character, because the name getter reads the
                // same field.
                this.PropertySetter((CharacterSetting x) =>
                {
                    character = x;

                    OnPropertyChanged("CharacterName");
                    OnPropertyChanged("Character");
                    OnPropertyChanged("Header");
                    OnPropertyChanged("ToolTip");
                    OnPropertyChanged("HeadColor");
                    OnPropertyChanged("FootColor");
                }, character, value, "Character");
            }
        }
        /// <summary>
        /// The field initializer does not go through the COBaseSetting setter, so the constructor
        /// has to subscribe to this first instance itself.
        /// </summary>
        CharacterObjectBaseSetting coBaseSetting = new CharacterObjectBaseSetting();
        public CharacterObjectBaseSetting COBaseSetting
        {
            get
            {
                return coBaseSetting;
            }
            set
            {
                if (coBaseSetting == value)
                    return;
                // The delegate unhooks the old setting before hooking x, which keeps one
                // subscription per instance. x must not be null, because it is subscribed without
                // a check.
                this.PropertySetter((CharacterObjectBaseSetting x) =>
                {
                    if (coBaseSetting != null)
                        coBaseSetting.PropertyChanged -= coBaseSetting_PropertyChanged;
                    coBaseSetting = x;
                    x.PropertyChanged += coBaseSetting_PropertyChanged;
                    OnPropertyChanged("COBaseSetting");
                }, coBaseSetting, value, "COBaseSetting");
            }
        }
        /// <summary>
        /// Without this subscription, edits to the initial settings object would not be relayed
        /// until COBaseSetting is replaced.
        /// </summary>
        public CharacterBaseItem()
        {
            coBaseSetting.PropertyChanged += coBaseSetting_PropertyChanged;
        }

        /// <summary>
        /// Any change inside the settings object is reported as a change of the whole COBaseSetting
        /// property; the inner property name is not passed on.
        /// </summary>
        private void coBaseSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("COBaseSetting");
        }

        /// <summary>
        /// Builds a new CharacterBaseItem and fills it through CopyToClone, so the clone has this
        /// exact type.
        /// </summary>
        public override CommonItem GetClone()
        {
            CommonItem res = new CharacterBaseItem();
            CopyToClone(res);
            return res;
        }


        protected override void CopyToClone(CommonItem clone)
        {
            // Base fields are copied first. The clone then shares the same CharacterSetting
            // reference, while COBaseSetting gets its own copy, so later edits to the clone's base
            // setting do not reach this item.
            base.CopyToClone(clone);
            // clone must be a CharacterBaseItem; otherwise item is null and the next line throws.
            var item = clone as CharacterBaseItem;
            item.Character = Character;
            item.COBaseSetting = COBaseSetting.GetClone();
        }
        /// <summary>
        /// Empty for this item type, so no vertical timeline position is computed here.
        /// </summary>
        protected override void computeTimelineY()
        {

        }

        public override bool DeepEquals(object obj)
        {
            var other = obj as CharacterBaseItem;
            if (other != null)
            {
                // When other has a character, it must be DeepEquals to this item's character.
                if (other.Character != null ? !other.Character.DeepEquals(Character) : false)
                    return false;
                // When other has no character, this item must have none either, so two items
                // without a character both go on to the field comparisons.
                if (other.Character == null && !ReferenceEquals(other.Character, Character))
                    return false;
                // The settings object is compared by content, and the remaining values must match
                // exactly; double comparisons are exact, so values that differ only by rounding
                // count as different.
                if (!other.COBaseSetting.DeepEquals(COBaseSetting)) return false;
                if (other.DoubleItemEnd != DoubleItemEnd) return false;
                if (other.DoubleItemOffset != DoubleItemOffset) return false;
                if (other.DoubleTimelineX != DoubleTimelineX) return false;
                // The colors come from the getters, which depend on IsMuted, so two items that
                // differ only in muting are unequal here.
                if (other.FootColor != FootColor) return false;
                if (other.HeadColor != HeadColor) return false;
                if (other.Header != Header) return false;
                if (other.SpeedRate != SpeedRate) return false;
                if (other.TimelineY != TimelineY) return false;
                if (other.IsLocked != IsLocked) return false;
                return true;
            }

            // Objects that are not a CharacterBaseItem, including null, are handed to base.Equals.
            return base.Equals(obj);
        }
        /// <summary>
        /// Keeps the base hash code; DeepEquals does not feed into it.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
    /// <summary>
    /// Seven nullable face-part values come first, followed by the mark, bounce and reverse
    /// parameters. Each setter gives the change to PropertySetter with the old and new values.
    /// ShouldSerialize methods and DefaultValue attributes keep unset or default values out of XML.
    /// </summary>
    public class FaceSetSetting : UndoRedoSettingBase
    {

        #region 通常パーツ
        /// <summary>
        /// Null means the part is not set; ShouldSerializeFace then makes XmlSerializer skip the
        /// element.
        /// </summary>
        System.Nullable<double> face = null;
        public System.Nullable<double> Face
        {
            get
            {
                return face;
            }
            set
            {
                // Lifted nullable comparison: null equals null, and null differs from any number,
                // including 0.
                if (face == value)
                    return;
                this.PropertySetter((System.Nullable<double> x) =>
                {
                    face = x;
                    OnPropertyChanged("Face");
                }, face, value, "Face");
            }
        }
        /// <summary>
        /// Found by XmlSerializer through the ShouldSerialize naming pattern; returning false
        /// leaves Face out of the output, so after loading it stays at its null default.
        /// </summary>
        public bool ShouldSerializeFace()
        {
            return Face.HasValue;
        }
        /// <summary>
        /// Mayu, Eye, Mouth, Body, Etc and Back follow the same rule as Face: null means unset and
        /// is not serialized.
        /// </summary>
        System.Nullable<double> mayu = null;
        public System.Nullable<double> Mayu
        {
            get
            {
                return mayu;
            }
            set
            {
                if (mayu == value)
                    return;
                this.PropertySetter((System.Nullable<double> x) =>
                {
                    mayu = x;
                    OnPropertyChanged("Mayu");
                }, mayu, value, "Mayu");
            }
        }
        public bool ShouldSerializeMayu()
        {
            return Mayu.HasValue;
        }

        System.Nullable<double> eye = null;
        public System.Nullable<double> Eye
        {
            get
            {
                return eye;
            }
            set
            {
                if (eye == value)
                    return;
                this.PropertySetter((System.Nullable<double> x) =>
                {
                    eye = x;
                    OnPropertyChanged("Eye");
                }, eye, value, "Eye");
            }
        }
        public bool ShouldSerializeEye()
        {
            return Eye.HasValue;
        }
        System.Nullable<double> mouth = null;
        public System.Nullable<double> Mouth
        {
            get
            {
                return mouth;
            }
            set
            {
                if (mouth == value)
                    return;
                this.PropertySetter((System.Nullable<double> x) =>
                {
                    mouth = x;
                    OnPropertyChanged("Mouth");
                }, mouth, value, "Mouth");
            }
        }
        public bool ShouldSerializeMouth()
        {
            return Mouth.HasValue;
        }
        System.Nullable<double> body = null;
        public System.Nullable<double> Body
        {
            get
            {
                return body;
            }
            set
            {
                if (body == value)
                    return;
                this.PropertySetter((System.Nullable<double> x) =>
                {
                    body = x;
                    OnPropertyChanged("Body");
                }, body, value, "Body");
            }
        }
        public bool ShouldSerializeBody()
        {
            return Body.HasValue;
        }
        System.Nullable<double> etc = null;
        public System.Nullable<double> Etc
        {
            get
            {
                return etc;
            }
            set
            {
                if (etc == value)
                    return;
                this.PropertySetter((System.Nullable<double> x) =>
                {
                    etc = x;
                    OnPropertyChanged("Etc");
                }, etc, value, "Etc");
            }
        }
        public bool ShouldSerializeEtc()
        {
            return Etc.HasValue;
        }
        System.Nullable<double> back = null;
        public System.Nullable<double> Back
        {
            get
            {
                return back;
            }
            set
            {
                if (back == value)
                    return;
                this.PropertySetter((System.Nullable<double> x) =>
                {
                    back = x;
                    OnPropertyChanged("Back");
                }, back, value, "Back");
            }
        }
        public bool ShouldSerializeBack()
        {
            return Back.HasValue;
        }
        /// <summary>
        /// Declared in this region but exposed by All below; its initial 0 matches the DefaultValue
        /// on All.
        /// </summary>
        double all = 0;

        #endregion
        #region マークパーツ

        /// <summary>
        /// XmlSerializer leaves out a value equal to DefaultValue, so each attribute must match its
        /// field's initial value for a load to reproduce what was saved.
        /// </summary>
        [System.ComponentModel.DefaultValue(0.0)]
        public double All
        {
            get
            {
                return all;
            }
            set
            {
                if (all == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    all = x;
                    OnPropertyChanged("All");
                }, all, value, "All");
            }
        }

        double mark = 0;
        [System.ComponentModel.DefaultValue(0.0)]
        public double Mark
        {
            get
            {
                return mark;
            }
            set
            {
                if (mark == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    mark = x;
                    OnPropertyChanged("Mark");
                }, mark, value, "Mark");
            }
        }
        double markZoom = 100;
        /// <summary>
        /// 100	マーク倍率
        /// </summary>
        [System.ComponentModel.DefaultValue(100.0)]
        public double MarkZoom
        {
            get
            {
                return markZoom;
            }
            set
            {
                // The equality check uses the raw value before clamping, so a value that clamps to
                // the current zoom still reaches PropertySetter with equal old and new values.
                if (markZoom == value)
                    return;
                double v = value;
                // Clamped to the range 0 to 100: for example, 150 stores 100, -5 stores 0 and 42.5
                // is kept. Other numeric setters here store any value unchanged.
                if (v <= 0)
                    v = 0;
                 else   if (v >= 100)
                    v = 100;
                this.PropertySetter((double x) =>
                {
                    markZoom = x;
                    OnPropertyChanged("MarkZoom");
                }, markZoom, v, "MarkZoom");
            }
        }
        double markEffect = 0;
        [System.ComponentModel.DefaultValue(0.0)]
        public double MarkEffect
        {
            get
            {
                return markEffect;
            }
            set
            {
                if (markEffect == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markEffect = x;
                    OnPropertyChanged("MarkEffect");
                }, markEffect, value, "MarkEffect");
            }
        }
        bool isMarkReversed = false;
        [System.ComponentModel.DefaultValue(false)]
        public bool IsMarkReversed
        {
            get
            {
                return isMarkReversed;
            }
            set
            {
                if (isMarkReversed == value)
                    return;
                this.PropertySetter((bool x) =>
                {
                    isMarkReversed = x;
                    OnPropertyChanged("IsMarkReversed");
                }, isMarkReversed, value, "IsMarkReversed");
            }
        }
        double markShikisou = 0;

        [System.ComponentModel.DefaultValue(0.0)]
        public double MarkShikisou
        {
            get
            {
                return markShikisou;
            }
            set
            {
                if (markShikisou == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markShikisou = x;
                    OnPropertyChanged("MarkShikisou");
                }, markShikisou, value, "MarkShikisou");
            }
        }
        /// <summary>
        /// 0	フチ濃さ
        /// </summary>
        double markFuchi = 0;
        [System.ComponentModel.DefaultValue(0.0)]
        public double MarkFuchi
        {
            get
            {
                return markFuchi;
            }
            set
            {
                if (markFuchi == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markFuchi = x;
                    OnPropertyChanged("MarkFuchi");
                }, markFuchi, value, "MarkFuchi");
            }
        }
        /// <summary>
        /// 1	影濃さ
        /// </summary>
        double markShadow = 1;
        /// <summary>
        /// Starts at 1, unlike the nearby mark values, and the attribute repeats that 1 so a saved
        /// 1 is omitted and restored by the initializer.
        /// </summary>
        [System.ComponentModel.DefaultValue(1.0)]
        public double MarkShadow
        {
            get
            {
                return markShadow;
            }
            set
            {
                if (markShadow == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markShadow = x;
                    OnPropertyChanged("MarkShadow");
                }, markShadow, value, "MarkShadow");
            }
        }
        double markEdge = 0;
        [System.ComponentModel.DefaultValue(0.0)]
        public double MarkEdge
        {
            get
            {
                return markEdge;
            }
            set
            {
                if (markEdge == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markEdge = x;
                    OnPropertyChanged("MarkEdge");
                }, markEdge, value, "MarkEdge");
            }
        }
        double markSpeed = 10;
        /// <summary>
        /// 10	揺れ数値
        /// </summary>
        [System.ComponentModel.DefaultValue(10.0)]
        public double MarkSpeed
        {
            get
            {
                return markSpeed;
            }
            set
            {
                if (markSpeed == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markSpeed = x;
                    OnPropertyChanged("MarkSpeed");
                }, markSpeed, value, "MarkSpeed");
            }
        }
        double markYureKakudo = 15;

        /// <summary>
        /// 15	マーク揺れ角
        /// </summary>
        [System.ComponentModel.DefaultValue(15.0)]
        public double MarkYureKakudo
        {
            get
            {
                return markYureKakudo;
            }
            set
            {
                if (markYureKakudo == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markYureKakudo = x;
                    OnPropertyChanged("MarkYureKakudo");
                }, markYureKakudo, value, "MarkYureKakudo");
            }
        }
        double markX = 0.0;

        /// <summary>
        /// -,0,+	マーク位置X
        /// </summary>
        [System.ComponentModel.DefaultValue(0.0)]
        public double MarkX
        {
            get
            {
                return markX;
            }
            set
            {
                if (markX == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markX = x;
                    OnPropertyChanged("MarkX");
                }, markX, value, "MarkX");
            }
        }
        double markY = 0.0;
        /// <summary>
        /// -,0,+	マーク位置Y
        /// </summary>
        [System.ComponentModel.DefaultValue(0.0)]
        public double MarkY
        {
            get
            {
                return markY;
            }
            set
            {
                if (markY == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markY = x;
                    OnPropertyChanged("MarkY");
                }, markY, value, "MarkY");
            }
        }
        double markFromX = 0.0;
        /// <summary>
        /// 0,+	描画開始X座標のオフセット
        /// </summary>
        [System.ComponentModel.DefaultValue(0.0)]
        public double MarkFromX
        {
            get
            {
                return markFromX;
            }
            set
            {
                if (markFromX == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markFromX = x;
                    OnPropertyChanged("MarkFromX");
                }, markFromX, value, "MarkFromX");
            }
        }
        double markFromY = 0.0;
        /// <summary>
        /// 0,+	描画開始Y座標のオフセット
        /// </summary>
        [System.ComponentModel.DefaultValue(0.0)]
        public double MarkFromY
        {
            get
            {
                return markFromY;
            }
            set
            {
                if (markFromY == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    markFromY = x;
                    OnPropertyChanged("MarkFromY");
                }, markFromY, value, "MarkFromY");
            }
        }
        /// <summary>
        /// The bounce settings are ints, so fractional values cannot be stored; their DefaultValue
        /// attributes use matching int literals.
        /// </summary>
        int haneTakasa = 0;
        /// <summary>
        /// 0	フキダシ跳ね高さ
        /// </summary>
        [System.ComponentModel.DefaultValue(0)]
        public int HaneTakasa
        {
            get
            {
                return haneTakasa;
            }
            set
            {
                if (haneTakasa == value)
                    return;
                this.PropertySetter((int x) =>
                {
                    haneTakasa = x;
                    OnPropertyChanged("HaneTakasa");
                }, haneTakasa, value, "HaneTakasa");
            }
        }
        int haneSpeed = 20;
        [System.ComponentModel.DefaultValue(20)]
        public int HaneSpeed
        {
            get
            {
                return haneSpeed;
            }
            set
            {
                if (haneSpeed == value)
                    return;
                this.PropertySetter((int x) =>
                {
                    haneSpeed = x;
                    OnPropertyChanged("HaneSpeed");
                }, haneSpeed, value, "HaneSpeed");
            }
        }
        /// <summary>
        /// The initial 0.15 matches DefaultValue(0.15), so a stored 0.15 is not written to XML.
        /// </summary>
        double chakuchiMa = 0.15;
        /// <summary>
        /// 0.15	着地瞬間の間隔
        /// </summary>
        [System.ComponentModel.DefaultValue(0.15)]
        public double ChakuchiMa
        {
            get
            {
                return chakuchiMa;
            }
            set
            {
                if (chakuchiMa == value)
                    return;
                this.PropertySetter((double x) =>
                {
                    chakuchiMa = x;
                    OnPropertyChanged("ChakuchiMa");
                }, chakuchiMa, value, "ChakuchiMa");
            }
        }
        int cushionDo = 20;
        /// <summary>
        /// 20	バウンド感の強さ
        /// </summary>

        [System.ComponentModel.DefaultValue(20)]
        public int CushionDo
        {
            get
            {
                return cushionDo;
            }
            set
            {
                if (cushionDo == value)
                    return;
                this.PropertySetter((int x) =>
                {
                    cushionDo = x;
                    OnPropertyChanged("CushionDo");
                }, cushionDo, value, "CushionDo");
            }
        }
        int hurueHaba = 0;
        [System.ComponentModel.DefaultValue(0)]
        public int HurueHaba
        {
            get
            {
                return hurueHaba;
            }
            set
            {
                if (hurueHaba == value)
                    return;
                this.PropertySetter((int x) =>
                {
                    hurueHaba = x;
                    OnPropertyChanged("HurueHaba");
                }, hurueHaba, value, "HurueHaba");
            }
        }
        bool isReversed = false;
        [System.ComponentModel.DefaultValue(false)]
        public bool IsReversed
        {
            get
            {
                return isReversed;
            }
            set
            {
                if (isReversed == value)
                    return;
                this.PropertySetter((bool x) =>
                {
                    isReversed = x;
                    OnPropertyChanged("IsReversed");
                }, isReversed, value, "IsReversed");
            }
        }

        #endregion

        #region Undo/Redo
        /// <summary>
        /// Copies the fields directly in an object initializer, which can reach private fields
        /// inside the class and skips the setters. That means no PropertySetter call, no
        /// PropertyChanged and no MarkZoom clamping. All fields are value types or nullable value
        /// types, so the copy shares no state with this instance.
        /// </summary>
        public FaceSetSetting GetClone()
        {
            return new FaceSetSetting
            {
                 face= face,
                 mayu= mayu,
                 eye= eye,
                 mouth= mouth,
                 body= body,
                 etc= etc,
                 back= back,
                 all= all,
                 mark= mark,
                 markZoom= markZoom,
                 markEffect= markEffect,
                 isMarkReversed= isMarkReversed, 
                 markShikisou= markShikisou,
                 markFuchi= markFuchi,
                 markShadow= markShadow,
                 markEdge= markEdge,
                 markSpeed= markSpeed,
                 markYureKakudo= markYureKakudo,
                 markX= markX,
                 markY= markY,
                 markFromX= markFromX,
                 markFromY= markFromY,
                 haneTakasa= haneTakasa,
                 haneSpeed= haneSpeed,
                 chakuchiMa= chakuchiMa,
                 cushionDo= cushionDo,
                 hurueHaba= hurueHaba,
                 isReversed= isReversed,
            };
        }
        #endregion
        /// <summary>
        /// Not an override. The nullable parts are compared with lifted !=, so a null part differs
        /// from a set one, including one set to 0.
        /// </summary>
        public bool DeepEquals(object obj)
        {
            var other = obj as FaceSetSetting;
            if (other != null)
            {
                if (other.Face != Face) return false;
                if (other.Mayu != Mayu) return false;
                if (other.Eye != Eye) return false;
                if (other.Mouth != Mouth) return false;
                if (other.Body != Body) return false;
                if (other.Etc != Etc) return false;
                if (other.Back != Back) return false;
                if (other.All != All) return false;
                // From here on, fields are compared directly instead of through properties; the
                // result is the same, because the getters return the fields unchanged.
                if (other.mark != mark) return false;
                if (other.markZoom != markZoom) return false;
                if (other.markEffect != markEffect) return false;
                if (other.isMarkReversed != isMarkReversed) return false;
                if (other.markShikisou != markShikisou) return false;
                if (other.markFuchi != markFuchi) return false;
                if (other.markShadow != markShadow) return false;
                if (other.markEdge != markEdge) return false;
                if (other.markSpeed != markSpeed) return false;
                if (other.markYureKakudo != markYureKakudo) return false;
                if (other.markX != markX) return false;
                if (other.markY != markY) return false;
                if (other.markFromX != markFromX) return false;
                if (other.markFromY != markFromY) return false;
                if (other.haneTakasa != haneTakasa) return false;
                if (other.haneSpeed != haneSpeed) return false;
                if (other.chakuchiMa != chakuchiMa) return false;
                if (other.cushionDo != cushionDo) return false;
                if (other.hurueHaba != hurueHaba) return false;
                if (other.isReversed != isReversed) return false;
                return true;
            }

            // Any object that is not a FaceSetSetting, including null, is handed to base.Equals.
            return base.Equals(obj);
        }
        /// <summary>
        /// Keeps the base hash code, which does not follow DeepEquals.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
