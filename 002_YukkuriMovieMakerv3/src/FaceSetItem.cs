/*
 * Models a face-set item on the timeline: it links a CharacterSetting found by name to a
 * FaceSetSetting and shows the character's name and colors. The private character accessor moves
 * the HeaderUpdated subscription between instances, and changes inside FaceSetting are relayed as
 * changes of the FaceSetting property. The requested name is kept in cName, so a name with no
 * matching character still reads back through CharacterName.
 */
using System.ComponentModel;
using System.Windows.Media;
using System.Xml.Serialization;
using System;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 表情セットの一つ一つの設定 そしてタイムライン上の一つ
    /// </summary>
    public class FaceSetItem : CommonItem
    {
        CharacterSetting _character;
        /// <summary>
        /// Only HeaderUpdated is hooked; the old instance is unhooked before switching, and
        /// assigning the same instance returns early.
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
                }
                _character = value;
                if (_character != null)
                {
                    _character.HeaderUpdated += _character_HeaderUpdated;
                }
            }
        }
        private void _character_HeaderUpdated(object sender, EventArgs e)
        {
            OnPropertyChanged("Header");
            OnPropertyChanged("ToolTip");
            OnPropertyChanged("HeadColor");
            OnPropertyChanged("FootColor");
        }

        /// <summary>
        /// Face-set items are fixed as neither lockable nor shown as overable.
        /// </summary>
        public override bool IsLockable { get => false; }
        public override bool IsShownOverable { get => false; }
        public string CharacterName
        {
            get
            {
                if (character != null)
                    return character.Name;
                else
                    return cName;
            }
            set
            {
                // The raw name is stored first, even when nothing matches, so the getter can
                // return it while no character is attached.
                cName = value;
                CharacterSetting chara = null;
                foreach (CharacterSetting set in CharacterSetting.Characters)
                {
                    if (set.Name == value)
                    {
                        chara = set;
                        break;
                    }
                }
                
                // Returns without calling PropertySetter only when nothing matches and no
                // character is attached. An unmatched name with a character attached detaches it,
                // while cName keeps the text.
                if (chara == null && chara == character)
                {
                    return;
                }
                this.PropertySetter((CharacterSetting x) =>
                {
                    character = x;

                    OnPropertyChanged("CharacterName");
                    OnPropertyChanged("Character");
                    OnPropertyChanged("Header");
                    OnPropertyChanged("HeadColor");
                    OnPropertyChanged("FootColor");
                    OnPropertyChanged("ToolTip");
                }, character, chara, "Character");
            }
        }
        /// <summary>
        /// Excluded from XML and not set by CopyToClone here.
        /// </summary>
        [XmlIgnore]
        public string VoicePath { get; set; }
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
                this.PropertySetter((CharacterSetting x) =>
                {
                    character = x;

                    OnPropertyChanged("CharacterName");
                    OnPropertyChanged("Character");
                    OnPropertyChanged("Header");
                    OnPropertyChanged("HeadColor");
                    OnPropertyChanged("FootColor");
                    OnPropertyChanged("ToolTip");
                }, character, value, "Character");
            }
        }
        FaceSetSetting faceSetting = new FaceSetSetting();
        public FaceSetSetting FaceSetting
        {
            get
            {
                return faceSetting;
            }
            set
            {
                if (faceSetting == value)
                    return;
                // The old instance is unhooked first; x must not be null, because it is subscribed
                // without a check.
                this.PropertySetter(delegate (FaceSetSetting x)
                {
                    if (faceSetting != null)
                        faceSetting.PropertyChanged -= faceSetting_PropertyChanged;
                    faceSetting = x;
                    x.PropertyChanged += faceSetting_PropertyChanged;
                    OnPropertyChanged("FaceSetting");
                }, faceSetting, value, "FaceSetting");
            }
        }
        private string cName = "";
        /// <summary>
        /// Hooks the initial FaceSetSetting, which the field initializer created without going
        /// through the setter.
        /// </summary>
        public FaceSetItem()
        {
           faceSetting.PropertyChanged += faceSetting_PropertyChanged;
        }

        private void faceSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("FaceSetting");
        }

        public override string Header
        {
            get
            {
                // Without a character, the header is only the prefix.
                if (character == null)
                    return "表情 / ";
                return "表情 / " + character.Name;
            }
        }
        public override string ToolTip
        {
            get
            {
                return Header;
            }
        }
        /// <summary>
        /// Same color precedence as the character base item: black without a character, gray when
        /// muted. The setter writes into the shared CharacterSetting.
        /// </summary>
        public override Color HeadColor
        {
            get
            {
                if (character == null)
                    return Colors.Black;
                if (IsMuted)
                    return Colors.Gray;
                else
                    return character.HeadColor;
            }
            set
            {
                if (character == null)
                {
                    return;
                }
                character.HeadColor = value;
            }
        }
        public override Color FootColor
        {
            get
            {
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
        public override CommonItem GetClone()
        {
            CommonItem res = new FaceSetItem();
            CopyToClone(res);
            return res;
        }

        protected override void CopyToClone(CommonItem clone)
        {
            base.CopyToClone(clone);
            var item = clone as FaceSetItem;
            item.Character = Character;
            // The clone shares the CharacterSetting but gets its own FaceSetSetting copy; cName is
            // not copied here.
            item.FaceSetting = faceSetting.GetClone();
            
        }
        public override bool DeepEquals(object obj)
        {
            var other = obj as FaceSetItem;
            if (other != null)
            {
                if (other.Character != null ? !other.Character.DeepEquals(Character) : false)
                    return false;
                if (other.Character == null && !ReferenceEquals(other.Character, Character))
                    return false;

                if (other.DoubleItemEnd != DoubleItemEnd) return false;
                if (other.DoubleItemOffset != DoubleItemOffset) return false;
                if (other.DoubleTimelineX != DoubleTimelineX) return false;
                // Compared through FaceSetSetting.DeepEquals, so the parameter values, not the
                // instances, must match.
                if (!other.FaceSetting.DeepEquals(FaceSetting)) return false;
                if (other.FootColor != FootColor) return false;
                if (other.HeadColor != HeadColor) return false;
                if (other.Header != Header) return false;
                if (other.SpeedRate != SpeedRate) return false;
                if (other.TimelineY != TimelineY) return false;
                if (other.IsLocked != IsLocked) return false;

                return true;
            }
            // Objects that are not a FaceSetItem fall back to base.Equals.
            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
