/*
 * Holds one voice clip on the timeline: its settings, the character it speaks with, and its
 * timing. onCreateVoice produces the audio in one of two ways: when Hatsuon names an existing .wav
 * or .mp3 file it takes the length from AudioStatusManager, otherwise it has a creator chosen by
 * the character's voice API synthesize Hatsuon into a temporary wav. The setters that affect the
 * audio change the field inside PropertySetter and then call onCreateVoice. The new voiceSpan plus
 * voiceInterval becomes ItemEnd while the item is snapped, which means the offset is zero and the
 * end matches the voice length. isVoiceSnapped is the shared state: the ItemEnd setters recompute
 * it, and VoiceInterval and onCreateVoice read it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Serialization;
using System.ComponentModel;

namespace YukkuriMovieMaker_v3
{
    public class VoiceItem : CommonItem
    {
        /// <summary>
        /// Name reported by CharacterName only while no character object is attached; once one is
        /// attached, its Name takes over.
        /// </summary>
        private string cName = "";
        /// <summary>
        /// Path of the audio last produced or adopted by onCreateVoice; the temp-file search also
        /// skips this name so the current clip is not overwritten.
        /// </summary>
        private string voiceFilePath = "";
        /// <summary>
        /// Length of the current voice audio, written only by onCreateVoice; SnapLength and the
        /// snap check in the ItemEnd setters compare against it.
        /// </summary>
        private TimeSpan voiceSpan = new TimeSpan(0);
        /// <summary>
        /// Extra time added after the voice when the end is snapped; a 2.30 s voice with a 0.5 s
        /// interval gives an ItemEnd of 2.80 s.
        /// </summary>
        private TimeSpan voiceInterval = TimeSpan.FromSeconds(0);
        /// <summary>
        /// Starts true, so the first voice that is created sets ItemEnd to its own length.
        /// </summary>
        private bool isVoiceSnapped = true;

        private string serihu = "";
        private string hatsuon = "";
        /// <summary>
        /// Null in these nullable settings means the character's value is used instead;
        /// onCreateVoice falls back for Speed, Rate, Volume and Pan, and the ShouldSerialize
        /// methods leave nulls out of the XML.
        /// </summary>
        private double? speed = null;
        private double? rate = null;
        private double? volume = null;
        private double? volume2 = null;
        private AnimationMode volumeAnm = AnimationMode.None;
        private double? pan = null;
        private double? pan2 = null;
        private AnimationMode panAnm = AnimationMode.None;
        private double? fadeIn = null;
        private double? fadeOut = null;
        /// <summary>
        /// The echo values reach the voice creator only when useEcho is true; otherwise
        /// onCreateVoice passes nulls.
        /// </summary>
        private bool useEcho;
        private double echoTime = 0.5;
        private double echoSpan = 0.1;
        private int echoRate = 40;
        private UseJimakuSetting useJimaku;
        private JimakuSetting jimakuSetting = new JimakuSetting();
        private bool useAdditionalItems = true;
        private FaceSetSetting faceSetting = new FaceSetSetting();

        private CharacterSetting _character;
        /// <summary>
        /// Moves the four event subscriptions from the old character to the new one, so only the
        /// current character's events reach this item; assigning the same instance does nothing,
        /// which keeps handlers from being attached twice.
        /// </summary>
        private CharacterSetting character
        {
            get => _character;
            set
            {
                if (_character == value)
                    return;
                // The old character is unsubscribed first; without this it would keep raising
                // notifications and regenerating audio on an item that no longer uses it.
                if (_character != null)
                {
                    _character.CharacterVoiceUpdated -= _character_CharacterVoiceUpdated;
                    _character.HeaderUpdated -= _character_HeaderUpdated;
                    _character.DefaultJimakuUpdated -= _character_DefaultJimakuUpdated;
                    _character.AdditionalItemChanged -= _character_AdditionalItemChanged;
                }
                _character = value;
                if (_character != null)
                {
                    _character.CharacterVoiceUpdated += _character_CharacterVoiceUpdated;
                    _character.HeaderUpdated += _character_HeaderUpdated;
                    _character.DefaultJimakuUpdated += _character_DefaultJimakuUpdated;
                    _character.AdditionalItemChanged += _character_AdditionalItemChanged;
                }
            }
        }

        /// <summary>
        /// Relays the character's property name unchanged, so bindings on this item see the same
        /// name.
        /// </summary>
        private void _character_AdditionalItemChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Notifies only when this item follows the character's defaults (Use or UseDefault).
        /// </summary>
        private void _character_DefaultJimakuUpdated(object sender, EventArgs e)
        {
            if (UseJimaku == UseJimakuSetting.Use || UseJimaku == UseJimakuSetting.UseDefault)
            {
                OnPropertyChanged("JimakuSetting");
            }
        }

        private void _character_HeaderUpdated(object sender, EventArgs e)
        {
            OnPropertyChanged("Header");
            OnPropertyChanged("HeadColor");
            OnPropertyChanged("FootColor");
        }

        /// <summary>
        /// The character's voice changed, so the audio is regenerated before bindings are told
        /// about the new voice setting.
        /// </summary>
        private void _character_CharacterVoiceUpdated(object sender, EventArgs e)
        {
            onCreateVoice();
            OnPropertyChanged("VoiceSetting");
        }

        public override bool IsShownOverable => false;

        public string VoiceFilePath => voiceFilePath;
        
        public string CharacterName
        {
            get => character == null ? cName : character.Name;
            set => cName = value;
        }
        /// <summary>
        /// Left out of XML; the name travels through CharacterName instead.
        /// </summary>
        [XmlIgnore]
        public CharacterSetting Character
        {
            get => character;
            set
            {
                if (character == value)
                    return;
                PropertySetter(x =>
                {
                    // Worked out before the assignment: audio is regenerated only when there was
                    // no character or the new one differs by DeepEquals, so switching to an equal
                    // copy keeps the existing clip.
                    var needsVoice = character == null || !character.DeepEquals(x);
                    character = x;
                    if (needsVoice) onCreateVoice();
                    OnPropertyChanged("CharacterName");
                    OnPropertyChanged("Character");
                    OnPropertyChanged("Header");
                    OnPropertyChanged("HeadColor");
                    OnPropertyChanged("FootColor");
                    OnPropertyChanged("ToolTip");
                }, character, value);
            }
        }


        /// <summary>
        /// Changes only the display text (Header, ToolTip); no audio is regenerated.
        /// </summary>
        [DefaultValue("")]
        public string Serihu
        {
            get => serihu;
            set
            {
                if (serihu == value)
                    return;
                PropertySetter(x =>
                {
                    serihu = x;
                    OnPropertyChanged("Serihu");
                    OnPropertyChanged("Header");
                    OnPropertyChanged("ToolTip");
                }, serihu, value);
            }
        }

        /// <summary>
        /// Input to onCreateVoice, either the path of an existing audio file or the text to
        /// synthesize, so every change regenerates the audio.
        /// </summary>
        [DefaultValue("")]
        public string Hatsuon
        {
            get => hatsuon;
            set
            {
                if (hatsuon == value)
                    return;
                PropertySetter(x =>
                {
                    hatsuon = x;
                    onCreateVoice();
                    OnPropertyChanged("Hatsuon");
                }, hatsuon, value);
            }
        }

        public double? Speed
        {
            get => speed;
            set
            {
                if (speed == value)
                    return;
                PropertySetter(x =>
                {
                    speed = x;
                    onCreateVoice();
                    OnPropertyChanged("Speed");
                }, speed, value);
            }
        }
        /// <summary>
        /// XmlSerializer honours ShouldSerializeX methods, so the element is written only when a
        /// value overrides the character's.
        /// </summary>
        public bool ShouldSerializeSpeed() => Speed != null;

        public double? Rate
        {
            get => rate;
            set
            {
                if (rate == value)
                    return;
                PropertySetter(x =>
                {
                    rate = x;
                    onCreateVoice();
                    OnPropertyChanged("Rate");
                }, rate, value);
            }
        }
        public bool ShouldSerializeRate() => Rate != null;

        /// <summary>
        /// Raises only its own notification when it changes.
        /// </summary>
        public double? Volume
        {
            get => volume;
            set
            {
                if (volume == value)
                    return;
                PropertySetter(x =>
                {
                    volume = x;
                    OnPropertyChanged("Volume");
                }, volume, value);
            }
        }
        public bool ShouldSerializeVolume() => Volume != null;

        public double? Volume2
        {
            get => volume2;
            set
            {
                if (volume2 == value)
                    return;
                PropertySetter(x =>
                {
                    volume2 = x;
                    OnPropertyChanged("Volume2");
                }, volume2, value);
            }
        }
        public bool ShouldSerializeVolume2() => Volume2 != null;

        [DefaultValue(AnimationMode.None)]
        public AnimationMode VolumeAnm
        {
            get => volumeAnm;
            set
            {
                if (volumeAnm == value)
                    return;
                PropertySetter(x =>
                {
                    volumeAnm = x;
                    OnPropertyChanged("VolumeAnm");
                }, volumeAnm, value);
            }
        }
        

        public double? Pan
        {
            get => pan;
            set
            {
                if (pan == value)
                    return;
                PropertySetter(x =>
                {
                    pan = x;
                    OnPropertyChanged("Pan");
                }, pan, value);
            }
        }
        public bool ShouldSerializePan() => Pan != null;

        public double? Pan2
        {
            get => pan2;
            set
            {
                if (pan2 == value)
                    return;
                PropertySetter(x =>
                {
                    pan2 = x;
                    OnPropertyChanged("Pan2");
                }, pan2, value);
            }
        }
        public bool ShouldSerializePan2() => Pan2 != null;

        [DefaultValue(AnimationMode.None)]
        public AnimationMode PanAnm
        {
            get => panAnm;
            set
            {
                if (panAnm == value)
                    return;
                PropertySetter(x =>
                {
                    panAnm = x;
                    OnPropertyChanged("PanAnm");
                }, panAnm, value);
            }
        }
        
        public double? FadeIn
        {
            get => fadeIn;
            set
            {
                if (fadeIn == value)
                    return;
                PropertySetter(x =>
                {
                    fadeIn = x;
                    OnPropertyChanged("FadeIn");
                }, fadeIn, value);
            }
        }
        public bool ShouldSerializeFadeIn() => FadeIn != null;

        public double? FadeOut
        {
            get => fadeOut;
            set
            {
                if (fadeOut == value)
                    return;
                PropertySetter(x =>
                {
                    fadeOut = x;
                    OnPropertyChanged("FadeOut");
                }, fadeOut, value);
            }
        }
        public bool ShouldSerializeFadeOut() => FadeOut != null;

        /// <summary>
        /// The echo toggle and its three parameters all regenerate the audio, because they go into
        /// the VoiceParameter.
        /// </summary>
        [DefaultValue(false)]
        public bool UseEcho
        {
            get => useEcho;
            set
            {
                if (useEcho == value)
                    return;
                PropertySetter(x =>
                {
                    useEcho = x;
                    onCreateVoice();
                    OnPropertyChanged("UseEcho");
                }, useEcho, value);
            }
        }

        [DefaultValue(0.5)]
        public double EchoTime
        {
            get => echoTime;
            set
            {
                if (echoTime == value)
                    return;
                PropertySetter(x =>
                {
                    echoTime = x;
                    onCreateVoice();
                    OnPropertyChanged("EchoTime");
                }, echoTime, value);
            }
        }

        [DefaultValue(0.1)]
        public double EchoSpan
        {
            get => echoSpan;
            set
            {
                if (echoSpan == value)
                    return;
                PropertySetter(x =>
                {
                    echoSpan = x;
                    onCreateVoice();
                    OnPropertyChanged("EchoSpan");
                }, echoSpan, value);
            }
        }
        [DefaultValue(40)]
        public int EchoRate
        {
            get => echoRate;
            set
            {
                if (echoRate == value)
                    return;
                PropertySetter(x =>
                {
                    echoRate = x;
                    onCreateVoice();
                    OnPropertyChanged("EchoRate");
                }, echoRate, value);
            }
        }





        /// <summary>
        /// SnapLength is voiceSpan minus ItemOffset, so moving the offset changes it as well.
        /// </summary>
        [XmlIgnore]
        public override TimeSpan ItemOffset
        {
            get => base.ItemOffset;
            set
            {
                base.ItemOffset = value;
                OnPropertyChanged("SnapLength");
            }
        }
        /// <summary>
        /// An end earlier than the offset is ignored. TimelineY is resolved for the new length
        /// before the change is committed, and the snap state is then recomputed from the new end.
        /// </summary>
        [XmlIgnore]
        public override TimeSpan ItemEnd
        {
            get => itemEnd;
            set
            {
                if (itemEnd == value)
                    return;
                if (value < itemOffset)
                    return;
                if ((TargetTimelineItems != null))
                {
                    // The length passed is the timeline length, which is the span divided by
                    // speedRate; an end of 3000 ms, an offset of 1000 ms and a speedRate of 2 give
                    // 1000 ms.
                    TimelineY = TimelineUtil.GetTimelineY(TargetTimelineItems, this, TimelineY, timelineX, TimeSpan.FromMilliseconds((value.TotalMilliseconds - itemOffset.TotalMilliseconds) / speedRate), false);
                }
                PropertySetter(x =>
                {
                    itemEnd = x;
                    // The item counts as snapped only with a zero offset and either an empty
                    // Hatsuon or an end that equals voiceSpan or voiceSpan plus voiceInterval,
                    // with seconds compared as two-decimal strings; for example 2.804 s and 2.80 s
                    // both format as "2.80" and match.
                    if (itemOffset == TimeSpan.FromMilliseconds(0))
                    {
                        if (hatsuon == null || hatsuon == "" || (itemEnd.TotalSeconds.ToString("F2") == voiceSpan.TotalSeconds.ToString("F2") || itemEnd.TotalSeconds.ToString("F2") == (voiceSpan + voiceInterval).TotalSeconds.ToString("F2")))
                        {
                            isVoiceSnapped = true;
                        }
                        else
                        {
                            isVoiceSnapped = false;
                        }
                    }
                    else
                    {
                        isVoiceSnapped = false;
                    }
                    OnPropertyChanged("ItemEnd");
                    OnPropertyChanged("Length");
                    computeTimelineY();
                }, itemEnd, value);
            }
        }

        /// <summary>
        /// The millisecond form writes the field directly, without the range check, the TimelineY
        /// lookup or PropertySetter, and here an empty Hatsuon does not count as snapped on its
        /// own.
        /// </summary>
        public override double DoubleItemEnd
        {
            get => ItemEnd.TotalMilliseconds;
            set
            {
                itemEnd = TimeSpan.FromMilliseconds(value);
                if (itemOffset == TimeSpan.FromMilliseconds(0))
                {
                    if (itemEnd.TotalSeconds.ToString("F2") == voiceSpan.TotalSeconds.ToString("F2") || itemEnd.TotalSeconds.ToString("F2") == (voiceSpan + voiceInterval).TotalSeconds.ToString("F2"))
                    {
                        isVoiceSnapped = true;
                    }
                    else
                    {
                        isVoiceSnapped = false;
                    }
                }
                else
                {
                    isVoiceSnapped = false;
                }
                OnPropertyChanged("ItemEnd");
                OnPropertyChanged("Length");
                computeTimelineY();
            }
        }

        [XmlIgnore]
        public TimeSpan VoiceSpan => voiceSpan;
        
        /// <summary>
        /// With a snapped end and a zero offset, the end moves by the change in interval; an end of
        /// 2.8 s with the interval going from 0.5 to 1.0 becomes 3.3 s. The field is written
        /// directly, so only Length is notified.
        /// </summary>
        [XmlIgnore]
        public TimeSpan VoiceInterval
        {
            get => voiceInterval;
            set
            {
                var old = voiceInterval;
                voiceInterval = value;
                OnPropertyChanged("VoiceInterval");
                if (isVoiceSnapped && itemOffset == TimeSpan.FromSeconds(0))
                {
                    itemEnd += -old + value;
                    OnPropertyChanged("Length");
                }
            }
        }

        /// <summary>
        /// VoiceInterval is left out of XML, so this millisecond form carries the value; its setter
        /// stores the field only, without moving the end or raising notifications.
        /// </summary>
        public double DoubleVoiceInterval
        {
            get => voiceInterval.TotalMilliseconds;
            set
            {
                voiceInterval = TimeSpan.FromMilliseconds(value);
            }
        }
        /// <summary>
        /// How much of the voice remains after the offset; for example a 3 s voice with a 1 s
        /// offset gives 2 s.
        /// </summary>
        [XmlIgnore]
        public override TimeSpan SnapLength => voiceSpan - ItemOffset;


        [DefaultValue(UseJimakuSetting.UseDefault)]
        public UseJimakuSetting UseJimaku
        {
            get => useJimaku;
            set
            {
                if (useJimaku == value)
                    return;
                PropertySetter(x =>
                {
                    useJimaku = x;
                    OnPropertyChanged("UseJimaku");
                }, useJimaku, value);
            }
        }



        /// <summary>
        /// Keeps exactly one PropertyChanged subscription, on whichever JimakuSetting instance is
        /// current, so edits inside it bubble up through jimakuSetting_PropertyChanged.
        /// </summary>
        public JimakuSetting JimakuSetting
        {
            get => jimakuSetting;
            set
            {
                // The early return applies only when the current value is non-null and the same
                // instance.
                if (jimakuSetting != null && jimakuSetting == value)
                    return;
                PropertySetter(x =>
                {
                    if (jimakuSetting != null)
                        jimakuSetting.PropertyChanged -= jimakuSetting_PropertyChanged;
                    jimakuSetting = x;
                    x.PropertyChanged += jimakuSetting_PropertyChanged;
                    OnPropertyChanged("JimakuSetting");
                }, jimakuSetting, value);
            }
        }

        [DefaultValue(true)]
        public bool UseAdditionalItems
        {
            get => useAdditionalItems;
            set
            {
                if (useAdditionalItems == value)
                    return;
                PropertySetter(x =>
                {
                    useAdditionalItems = x;
                    OnPropertyChanged("UseAdditionalItems");
                }, useAdditionalItems, value);
            }
        }

        /// <summary>
        /// Same rewiring as JimakuSetting, so any property change inside the face setting is raised
        /// as FaceSetting.
        /// </summary>
        public FaceSetSetting FaceSetting
        {
            get => faceSetting;
            set {
                if (faceSetting == value)
                    return;
                PropertySetter(x =>
                {
                    if (faceSetting != null)
                        faceSetting.PropertyChanged -= faceSetting_PropertyChanged;
                    faceSetting = x;
                    x.PropertyChanged += faceSetting_PropertyChanged;
                    OnPropertyChanged("FaceSetting");
                }, faceSetting, value);
            }
        }






        /// <summary>
        /// The field initializers create these two setting objects without going through their
        /// setters, so the constructor subscribes to them here.
        /// </summary>
        public VoiceItem() : base()
        {
            jimakuSetting.PropertyChanged += jimakuSetting_PropertyChanged;
            faceSetting.PropertyChanged += faceSetting_PropertyChanged;
        }
        private void faceSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("FaceSetting");
        }

        /// <summary>
        /// Splits the changes into two notification names, so listeners that care only about the
        /// listed properties can react to JimakuSetting_NotImage alone.
        /// </summary>
        private void jimakuSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "DrawX":
                case "DrawY":
                case "Opacity":
                case "RotationAngle":
                case "FadeIn":
                case "FadeOut":
                case "Zoom":
                    //図形と動画で適用されるプロパティだけ
                    OnPropertyChanged("JimakuSetting_NotImage");
                    break;
                default:
                    OnPropertyChanged("JimakuSetting");
                    break;
            }
        }

        /// <summary>
        /// A non-empty Serihu is shown with its line breaks (\r\n or \n) removed; otherwise a fixed
        /// label, followed by the character name when there is a character.
        /// </summary>
        public override string Header
        {
            get
            {
                if (serihu == null || serihu == "")
                {
                    if (character != null)
                    {
                        return "ゆっくりボイス / " + character.Name;
                    }
                    else
                    {
                        return "ゆっくりボイス";
                    }
                }
                else
                {
                    return System.Text.RegularExpressions.Regex.Replace(serihu, "\r?\n", "");
                }
            }
        }

        /// <summary>
        /// Without a character a fixed label is returned; otherwise the character name is combined
        /// with Serihu, or with a fixed label when Serihu is empty.
        /// </summary>
        public override string ToolTip
        {
            get
            {
                if (character == null)
                {
                    return "不明なキャラクターボイス";
                }
                else
                {
                    if (serihu == null || serihu == "")
                    {
                        return "ゆっくりボイス（" + character.Name + "）";
                    }
                    else
                    {
                        return character.Name + " / " + serihu;
                    }
                }

            }
        }

        /// <summary>
        /// Black without a character and gray when muted; the setter writes into the character
        /// object and does nothing when there is none.
        /// </summary>
        public override System.Windows.Media.Color HeadColor
        {
            get
            {
                if (character == null)
                {
                    return System.Windows.Media.Colors.Black;
                }
                else
                {
                    if (IsMuted)
                        return System.Windows.Media.Colors.Gray;
                    else
                        return character.HeadColor;
                }
            }
            set
            {
                if (character == null)
                { }
                else
                {
                    character.HeadColor = value;
                }
            }
        }
        
        /// <summary>
        /// Same rules as HeadColor, with light gray for a muted item.
        /// </summary>
        public override System.Windows.Media.Color FootColor
        {
            get
            {
                if (character == null)
                {
                    return System.Windows.Media.Colors.Black;
                }
                else
                {
                    if (IsMuted)
                        return System.Windows.Media.Colors.LightGray;
                    else
                        return character.FootColor;
                }
            }
            set
            {
                if (character == null)
                { }
                else
                {
                    character.FootColor = value;
                }
            }
        }

        /// <summary>
        /// Creates an empty VoiceItem and fills it through CopyToClone.
        /// </summary>
        public override CommonItem GetClone()
        {
            CommonItem vi = new VoiceItem();
            this.CopyToClone(vi);
            return vi;
        }
        
        /// <summary>
        /// Values are copied through the public setters, so notifications fire. Setting Character
        /// on the new clone always triggers onCreateVoice, because the clone has no character yet,
        /// and later audio-related setters may trigger it again.
        /// </summary>
        protected override void CopyToClone(CommonItem clone)
        {
            base.CopyToClone(clone);
            VoiceItem vi = (VoiceItem)clone;
            vi.Character = character;
            vi.Serihu = serihu;
            vi.Hatsuon = hatsuon;
            vi.Speed = speed;
            vi.Rate = rate;
            vi.Volume = volume;
            vi.Volume2 = volume2;
            vi.VolumeAnm = volumeAnm;
            vi.Pan = pan;
            vi.Pan2 = pan2;
            vi.PanAnm = panAnm;
            vi.FadeIn = fadeIn;
            vi.FadeOut = fadeOut;
            vi.UseEcho = useEcho;
            vi.EchoTime = echoTime;
            vi.EchoSpan = echoSpan;
            vi.EchoRate = echoRate;
            vi.UseJimaku = useJimaku;
            // The subtitle and face settings are cloned rather than shared, so editing the copy
            // leaves this item unchanged.
            vi.JimakuSetting = jimakuSetting.GetClone();
            vi.UseAdditionalItems = useAdditionalItems;
            vi.FaceSetting = faceSetting.GetClone();
            // The interval is copied last, after the setters above may already have produced audio
            // and set ItemEnd.
            vi.VoiceInterval = VoiceInterval;
        }

        public override bool DeepEquals(object obj)
        {
            if (obj is VoiceItem i)
            {
                // The two Character checks together require both to be null, or both to be
                // non-null and deep-equal.
                if ((i.Character == null || i.Character.DeepEquals(Character)) && (i.Character != null || Character == null) && i.DoubleItemEnd == DoubleItemEnd && i.DoubleItemOffset == DoubleItemOffset && i.DoubleTimelineX == DoubleTimelineX && i.EchoRate == EchoRate && i.EchoSpan == EchoSpan && i.EchoTime == EchoTime && i.FaceSetting.DeepEquals(FaceSetting) && i.FootColor == FootColor && i.Hatsuon == Hatsuon && i.HeadColor == HeadColor && i.Header == Header && i.JimakuSetting.DeepEquals(JimakuSetting) && i.Pan == Pan && i.Pan2 == Pan2 && i.PanAnm == PanAnm && i.FadeIn == FadeIn && i.FadeOut == FadeOut && i.Rate == Rate && i.Serihu == Serihu && i.SpeedRate == SpeedRate && i.TimelineY == TimelineY && i.UseEcho == UseEcho && i.UseJimaku == UseJimaku && i.UseAdditionalItems == UseAdditionalItems && i.Volume == Volume && i.Volume2 == Volume2 && i.VolumeAnm == VolumeAnm && i.VoiceInterval == VoiceInterval && i.IsLocked == IsLocked)
                {
                    return true;
                }
                return false;
            }
            else
                return base.Equals(obj);
        }

        /// <summary>
        /// Keeps the base hash; the fields that DeepEquals compares do not go into it.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        

        /// <summary>
        /// Finds the audio for the current Hatsuon, either an existing file or newly synthesized
        /// speech, updates voiceSpan and voiceFilePath, and moves ItemEnd when the item is snapped.
        /// </summary>
        private void onCreateVoice()
        {
            // A path to an existing .wav or .mp3 is used as it is; its status is refreshed before
            // its length is read.
            if(System.IO.File.Exists(hatsuon))
            {
                if(System.IO.Path.GetExtension(hatsuon) == ".wav" || System.IO.Path.GetExtension(hatsuon) == ".mp3")
                {
                    AudioStatusManager.RefreshStatus(hatsuon);
                    var length = AudioStatusManager.GetStatus(hatsuon).Length;
                    voiceSpan = length;
                    // && binds tighter than ||, so the end is reset when the length is zero, or
                    // when the offset is zero and the item is snapped.
                    if (voiceSpan.TotalSeconds == 0 || ItemOffset.TotalSeconds == 0 && isVoiceSnapped)
                    {
                        ItemEnd = length + voiceInterval;
                    }
                    voiceFilePath = hatsuon;
                    OnPropertyChanged("VoiceSpan");
                    OnPropertyChanged("SnapLength");
                    return;
                }
            }
            // Without a character nothing is synthesized, and voiceSpan and the end keep their
            // previous values.
            if(Character == null)
            {
                return;
            }
            var creator = VoiceCreatorCreater.Create(Character.Voice.API);
            string text = Hatsuon;
            // Text the creator cannot speak is converted, and the result is stored back into
            // hatsuon through PropertySetter rather than the Hatsuon setter, which avoids calling
            // onCreateVoice again.
            if (!creator.IsSpeakableText(Character.Voice.Arg, text))
            {
                text = creator.ConvertText(text, Character.Voice.Arg, AppSetting.GetInstance().IsYokuyou, SpeakableTextConverterCreater.Create(AppSetting.GetInstance().SpeakableTextConverter));
                PropertySetter(x =>
                {
                    hatsuon = x;
                    OnPropertyChanged("Hatsuon");
                }, hatsuon, text, "Hatsuon");
            }
            // Empty text stops here, before any file is chosen or written.
            if (text == "")
            {
                return;
            }
            // Echo values go in only when UseEcho is set; Pan, Rate, Speed and Volume fall back to
            // the character's values when null.
            var parameter = new VoiceParameter
            {
                EchoRate = UseEcho ? EchoRate : (int?)null,
                EchoSpan = UseEcho ? EchoSpan : (double?)null,
                EchoTime = UseEcho ? EchoTime : (double?)null,
                Pan = Pan ?? Character.Pan,
                Rate = Rate ?? Character.Rate,
                Speed = Speed ?? Character.Speed,
                Volume = Volume ?? Character.Volume
            };
            // Tries TmpPath + ID + " - " + i + ".wav" for i = 0, 1, 2 and so on. It skips the
            // current voiceFilePath and takes the first name that either does not exist or can be
            // opened with FileMode.Create, which empties it. If "- 0" is the current file and "-
            // 1" is locked, "- 2" is used.
            var fileName = "";
            var i = 0;
            while(true)
            {
                fileName = AppSetting.GetInstance().TmpPath + ID + " - " + i + ".wav";
                if(fileName != voiceFilePath)
                {
                    if(File.Exists(fileName))
                    {
                        var isWritable = true;
                        try
                        {
                            using var fs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);

                        }
                        catch
                        {
                            isWritable = false;
                        }
                        if(isWritable)
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                i++;
            }
            // The creator writes the audio; its reported length and path are used below rather
            // than the requested name.
            var voice = creator.CreateVoice(Character.Voice.Arg, parameter, text, fileName);
            voiceSpan = voice.VoiceLength;
            // Same rule as the file branch: a zero length, or a zero offset with a snapped end,
            // makes ItemEnd the voice length plus the interval.
            if(voiceSpan.TotalSeconds == 0 || (ItemOffset.TotalSeconds == 0 && isVoiceSnapped))
            {
                ItemEnd = voice.VoiceLength + VoiceInterval;
            }
              
            voiceFilePath = voice.FilePath;
            OnPropertyChanged("VoiceSpan");
            OnPropertyChanged("SnapLength");
        }
    }

}
