/*
 * Holds one character's settings (name, voice and its parameters, header colours, layer, default
 * subtitle, character object base and extra items) and raises change events for them. Every public
 * setter skips unchanged values (except Voice), then hands an assignment lambda with the old and
 * new values and the property name to PropertySetter from the base class. Changes are sorted into
 * CharacterVoiceUpdated, HeaderUpdated, DefaultJimakuUpdated, COBaseSettingUpdated and
 * AdditionalItemChanged, so listeners react only to the kind of change they care about. A static
 * collection set through SetCharacterList and the static IsLocked flag are shared by all instances
 * and drive the name checks.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// Registers these types with XmlSerializer so that instances of them can be written and read
    /// through members whose declared type is a base type.
    /// </summary>
    [XmlInclude(typeof(ShapeItem))]
    [XmlInclude(typeof(JimakuItem))]
    [XmlInclude(typeof(ImageItem))]
    public class CharacterSetting : UndoRedoSettingBase
    {
        /// <summary>
        /// Shared by every CharacterSetting and stays null until SetCharacterList is called. The
        /// Name setter reads it to find the other characters.
        /// </summary>
        private static ObservableCollection<CharacterSetting> list;
        public static ObservableCollection<CharacterSetting> Characters { get { return list; } }
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                // The checks and the assignment below run only when the shared list has been set;
                // with a null list the setter returns without storing the value. Only the empty
                // string is rejected here, and a null value passes this check.
                if (list != null && value == "")
                {
                    throw new ArgumentException("空白を指定することは出来ません。");
                }
                if (list != null)
                {
                    // Duplicate names are refused only while IsLocked is true. For example, with
                    // IsLocked true and a list holding "A" and "B", renaming "B" to "A" throws,
                    // while the same rename with IsLocked false is accepted.
                    foreach (CharacterSetting elem in list)
                    {
                        if (elem != this)
                        {
                            if (elem.Name == value && IsLocked)
                            {
                                throw new ArgumentException("既に使用されている名前です。");
                            }
                        }
                    }
                    // The early return comes after the checks, so even an unchanged name is
                    // checked against the empty string and against duplicates first.
                    if (name == value)
                    {
                        return;
                    }
                    // A rename raises HeaderUpdated as well as PropertyChanged, as HeadColor and
                    // FootColor do.
                    PropertySetter(x =>
                        {
                            name = x;
                            OnPropertyChanged("Name");
                            OnHeaderUpdated();
                            return;
                        },
                        this.name, value, "Name");
                }
            }
        }
        string name = "";

        public VoiceSetting Voice
        {
            get
            {
                return voice;
            }
            set
            {
                // If the incoming object is not itself in ControlUtil.VoiceList, it is swapped for
                // the list entry with the same API, Arg and Name. This keeps voice pointing at a
                // list instance, so a deserialized copy matches a list entry in the Voice !=
                // comparison in DeepEquals.
                VoiceSetting fixedValue = value;
                if(!ControlUtil.VoiceList.Contains(fixedValue))
                {
                    foreach (var item in ControlUtil.VoiceList)
                    {
                        if (item.API == fixedValue.API && item.Arg == fixedValue.Arg && item.Name == fixedValue.Name)
                        {
                            fixedValue = item;
                            break;
                        }
                    }
                }
                // Unlike the other setters there is no equality check before this call, so
                // assigning the current voice still goes through PropertySetter and raises
                // CharacterVoiceUpdated.
                PropertySetter(x =>
                    {
                        voice = x;
                        OnPropertyChanged("Voice");
                        OnCharacterVoiceUpdated();
                        return;
                    },
                    this.voice, fixedValue, "Voice");
            }
        }
        /// <summary>
        /// Takes the first entry of ControlUtil.VoiceList, so that list must already hold at least
        /// one voice when any CharacterSetting is constructed, including through GetClone and
        /// deserialization.
        /// </summary>
        VoiceSetting voice = ControlUtil.VoiceList[0];
        /// <summary>
        /// XmlSerializer leaves out a member whose value equals its DefaultValue, so settings still
        /// at these defaults are not written.
        /// </summary>
        [DefaultValue("")]
        public string CustomVoicePath
        {
            get
            {
                return this.customVoicePath;
            }
            set
            {
                if (customVoicePath == value)
                {
                    return;
                }
                // Changing the path raises only PropertyChanged and not CharacterVoiceUpdated.
                PropertySetter(x =>
                    {
                        customVoicePath = x;
                        OnPropertyChanged("CustomVoicePath");
                        return;
                    },
                    this.customVoicePath, value, "CustomVoicePath");
            }
        }
        string customVoicePath = "";
        [DefaultValue(100)]
        public int Speed
        {
            get
            {
                return this.speed;
            }
            set
            {
                if (speed == value)
                {
                    return;
                }
                // Speed, Rate, Pan, FadeIn, FadeOut and Volume all follow this pattern:
                // PropertyChanged and then CharacterVoiceUpdated.
                PropertySetter(x =>
                    {
                        speed = x;
                        OnPropertyChanged("Speed");
                        OnCharacterVoiceUpdated();
                        return;
                    },
                    this.speed, value, "Speed");
            }
        }
        int speed = 100;
        [DefaultValue(100.0)]
        public double Rate
        {
            get
            {
                return this.rate;
            }
            set
            {
                if (rate == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        rate = x;
                        OnPropertyChanged("Rate");
                        OnCharacterVoiceUpdated();
                        return;
                    },
                    this.rate, value, "Rate");
            }
        }
        double rate = 100.0;
        [DefaultValue(0.0)]
        public double Pan
        {
            get
            {
                return this.pan;
            }
            set
            {
                if (pan == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        pan = x;
                        OnPropertyChanged("Pan");
                        OnCharacterVoiceUpdated();
                        return;
                    },
                    this.pan, value, "Pan");
            }
        }
        double pan = 0.0;
        [DefaultValue(0.0)]
        public double FadeIn
        {
            get
            {
                return this.fadeIn;
            }
            set
            {
                if (fadeIn == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        fadeIn = x;
                        OnPropertyChanged("FadeIn");
                        OnCharacterVoiceUpdated();
                        return;
                    },
                    this.fadeIn, value, "FadeIn");
            }
        }
        double fadeIn = 0.0;
        [DefaultValue(0.0)]
        public double FadeOut
        {
            get
            {
                return this.fadeOut;
            }
            set
            {
                if (fadeOut == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        fadeOut = x;
                        OnPropertyChanged("FadeOut");
                        OnCharacterVoiceUpdated();
                        return;
                    },
                    this.fadeOut, value, "FadeOut");
            }
        }
        double fadeOut = 0.0;
        [DefaultValue(50.0)]
        public double Volume
        {
            get
            {
                return this.volume;
            }
            set
            {
                if (volume == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        volume = x;
                        OnPropertyChanged("Volume");
                        OnCharacterVoiceUpdated();
                        return;
                    },
                    this.volume, value, "Volume");
            }
        }
        double volume = 50.0;
        [DefaultValue(0)]
        public int Layer
        {
            get
            {
                return layer;
            }
            set
            {
                if (layer == value)
                {
                    return;
                }
                // Layer raises only PropertyChanged, with none of the grouped update events.
                PropertySetter(x =>
                    {
                        layer = x;
                        OnPropertyChanged("Layer");
                        return; 
                    },
                    this.layer, value, "Layer");
            }
        }
        int layer = 0;
        public Color HeadColor
        {
            get
            {
                return this.headColor;
            }
            set
            {
                if (headColor == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        headColor = x;
                        OnPropertyChanged("HeadColor");
                        OnHeaderUpdated();
                        return; 
                    },
                    this.headColor, value, "HeadColor");
            }
        }
        Color headColor = Color.FromRgb(85, 0, 0);
        public Color FootColor
        {
            get
            {
                return this.footColor;
            }
            set
            {
                if (footColor == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        footColor = x;
                        OnPropertyChanged("FootColor");
                        OnHeaderUpdated();
                        return;
                    },
                    this.footColor, value, "FootColor");
            }
        }
        Color footColor = Color.FromRgb(213, 0, 0);
        [DefaultValue(false)]
        public bool UseJimaku
        {
            get
            {
                return useJimaku;
            }
            set
            {
                if (useJimaku == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        useJimaku = x;
                        OnPropertyChanged("UseJimaku");
                        // Turning the default subtitle on or off is reported through the same
                        // DefaultJimakuUpdated event as edits inside JimakuItemSetting.
                        OnDefaultJimakuUpdated();
                        
                        return; 
                    },
                    this.useJimaku, value, "UseJimaku");
            }
        }
        bool useJimaku = false;
        public JimakuSetting JimakuItemSetting
        {
            get
            {
                return jimakuItemSetting;
            }
            set
            {
                if (jimakuItemSetting == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        // Only the old object is unhooked here. The new one is hooked, and
                        // DefaultJimakuUpdated is raised, in myPropertyChanged when the
                        // PropertyChanged for "JimakuItemSetting" arrives.
                        if (jimakuItemSetting != null)
                            jimakuItemSetting.PropertyChanged -= jimakuItemSetting_PropertyChanged;
                        jimakuItemSetting = x;
                        OnPropertyChanged("JimakuItemSetting");
                        return;
                    },
                    this.jimakuItemSetting, value, "JimakuItemSetting");
            }
        }
        /// <summary>
        /// The object created here is hooked up by the constructor, because no setter call happens
        /// for it.
        /// </summary>
        JimakuSetting jimakuItemSetting = new JimakuSetting();

        [DefaultValue(false)]
        public bool UseCharacterObject
        {
            get
            {
                return useCharacterObject;
            }
            set
            {
                if (useCharacterObject == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        useCharacterObject = x;
                        OnPropertyChanged("UseCharacterObject");
                        return; 
                    }, 
                    this.useCharacterObject, value, "UseCharacterObject");
            }
        }
        bool useCharacterObject = false;
        public CharacterObjectBaseSetting COBaseSetting
        {
            get
            {
                return coBaseSetting;
            }
            set
            {
                if (coBaseSetting == value)
                {
                    return;
                }
                PropertySetter(x =>
                    {
                        // As with JimakuItemSetting, the old object is unhooked here and the new
                        // one is hooked in myPropertyChanged. The difference is that
                        // COBaseSettingUpdated is raised directly from this lambda.
                        if (coBaseSetting != null)
                            coBaseSetting.PropertyChanged -= COBaseSetting_PropertyChanged;
                        coBaseSetting = x;
                        OnPropertyChanged("COBaseSetting");
                        OnCOBaseSettingUpdated();
                        return;
                    },
                    this.coBaseSetting, value, "COBaseSetting");
            }
        }
        CharacterObjectBaseSetting coBaseSetting = new CharacterObjectBaseSetting();
        public ObservableCollection<CommonItem> AdditionalItems 
        {
            get
            {
                return this.additionalItems;
            }
            set
            {
                if (additionalItems == value)
                {
                    return;
                }
                // The constructor hooks CollectionChanged only on the collection that exists when
                // the object is built.
                PropertySetter(x =>
                    {
                        additionalItems = x;
                        OnPropertyChanged("AdditionalItems");
                        return;
                    },
                    this.additionalItems, value, "AdditionalItems");
            }
        }
        ObservableCollection<CommonItem> additionalItems = new ObservableCollection<CommonItem>();

        /// <summary>
        /// Static, so setting it changes the duplicate-name check for every instance at once.
        /// </summary>
        [XmlIgnore]
        public static bool IsLocked = false;

        /// <summary>
        /// Raised with the property name "AdditionalItems" for collection changes and most item
        /// edits, and "AdditionalItems_Jimaku" when an item's JimakuSetting changes.
        /// </summary>
        public event PropertyChangedEventHandler AdditionalItemChanged = null;
        /// <summary>
        /// The constructor listens to its own PropertyChanged. When JimakuItemSetting or
        /// COBaseSetting is replaced, the new object's changes are then forwarded as
        /// DefaultJimakuUpdated or COBaseSettingUpdated. The objects made by the field
        /// initializers are listened to here.
        /// </summary>
        public CharacterSetting() : base()
        {
            this.PropertyChanged += myPropertyChanged;
            this.jimakuItemSetting.PropertyChanged += jimakuItemSetting_PropertyChanged;
            this.coBaseSetting.PropertyChanged += COBaseSetting_PropertyChanged;
            this.AdditionalItems.CollectionChanged += AdditionalItems_CollectionChanged;
        }

        /// <summary>
        /// Each added item gets item_PropertyChanged, so later edits to it are reported too. Every
        /// collection change, including removals and resets where NewItems is null, raises
        /// AdditionalItemChanged with "AdditionalItems".
        /// </summary>
        void AdditionalItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (CommonItem item in e.NewItems)
                {
                    item.PropertyChanged += item_PropertyChanged;
                }
            }
            if (AdditionalItemChanged != null)
            {
                this.AdditionalItemChanged(this, new PropertyChangedEventArgs("AdditionalItems"));
            }
        }
        /// <summary>
        /// Splits item edits into two kinds by property name, so listeners can tell a
        /// subtitle-setting change ("AdditionalItems_Jimaku") from any other edit
        /// ("AdditionalItems").
        /// </summary>
        void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "JimakuSetting")
            {
                if (AdditionalItemChanged != null)
                {
                    this.AdditionalItemChanged(this, new PropertyChangedEventArgs("AdditionalItems_Jimaku"));
                }
            }
            else
            {
                if (AdditionalItemChanged != null)
                {
                    this.AdditionalItemChanged(this, new PropertyChangedEventArgs("AdditionalItems"));
                }
            }
        }
        /// <summary>
        /// Handles this object's own PropertyChanged to attach handlers to a replacement object
        /// after the setter's lambda has stored it in the field.
        /// </summary>
        void myPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "JimakuItemSetting")
            {
                this.jimakuItemSetting.PropertyChanged += jimakuItemSetting_PropertyChanged;
                OnDefaultJimakuUpdated();
            }
            else if (e.PropertyName == "COBaseSetting")
            {
                this.COBaseSetting.PropertyChanged += COBaseSetting_PropertyChanged;
            }
        }

        /// <summary>
        /// Edits inside the character object base setting are reported the same way as replacing
        /// the whole object.
        /// </summary>
        void COBaseSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnCOBaseSettingUpdated();
        }

        /// <summary>
        /// Edits inside the default subtitle setting are reported the same way as replacing it or
        /// toggling UseJimaku.
        /// </summary>
        void jimakuItemSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnDefaultJimakuUpdated();
        }
        /// <summary>
        /// Builds the copy by writing fields directly, so no PropertySetter call, no events and no
        /// name checks happen. The clone may therefore carry the same name as this instance. The
        /// voice reference is shared, while the subtitle setting, the character object base and
        /// each additional item are copied through their own GetClone.
        /// </summary>
        public CharacterSetting GetClone()
        {
            CharacterSetting cs = new CharacterSetting();
            cs.name = this.name;
            cs.voice = this.voice;
            cs.speed = this.speed;
            cs.rate = this.rate;
            cs.pan = this.pan;
            cs.volume = this.volume;
            cs.fadeIn = this.fadeIn;
            cs.fadeOut = this.fadeOut;
            cs.layer = this.layer;
            // Color.FromRgb always sets alpha to 255, so only the RGB channels carry over. For
            // example, a head colour with alpha 128 comes out with alpha 255 in the clone.
            cs.headColor = Color.FromRgb(this.headColor.R, this.headColor.G, this.headColor.B);
            cs.footColor = Color.FromRgb(this.footColor.R, this.footColor.G, this.footColor.B);
            cs.useJimaku = this.useJimaku;
            cs.jimakuItemSetting = this.jimakuItemSetting.GetClone();
            cs.useCharacterObject = this.useCharacterObject;
            cs.coBaseSetting = this.coBaseSetting.GetClone();
            // The constructor hooked the objects made by the field initializers, which were just
            // replaced above, so the cloned objects need their own handlers here.
            cs.jimakuItemSetting.PropertyChanged += cs.jimakuItemSetting_PropertyChanged;
            cs.coBaseSetting.PropertyChanged += cs.COBaseSetting_PropertyChanged;
            // Adding through the collection raises CollectionChanged, which hooks
            // item_PropertyChanged on each cloned item.
            foreach (CommonItem item in this.additionalItems)
            {
                cs.additionalItems.Add(item.GetClone());
            }
            return cs;
        }
        /// <summary>
        /// Replaces the shared list for all instances. The Name setter only validates and stores
        /// names once a non-null list is set.
        /// </summary>
        public static void SetCharacterList(ObservableCollection<CharacterSetting> _list)
        {
            list = _list;
        }
        /// <summary>
        /// These events carry no detail, only the sender. Listeners read the current values back
        /// from the CharacterSetting.
        /// </summary>
        public event EventHandler CharacterVoiceUpdated;
        public event EventHandler HeaderUpdated;
        public event EventHandler DefaultJimakuUpdated;
        public event EventHandler COBaseSettingUpdated;
        /// <summary>
        /// Each On* helper raises its event only when at least one handler is attached.
        /// </summary>
        private void OnCharacterVoiceUpdated()
        {
            if (CharacterVoiceUpdated != null)
            {
                this.CharacterVoiceUpdated(this, new EventArgs());
            }
        }

        private void OnHeaderUpdated()
        {
            if (this.HeaderUpdated != null)
            {
                this.HeaderUpdated(this, new EventArgs());
            }
        }
        private void OnCOBaseSettingUpdated()
        {
            if (this.COBaseSettingUpdated != null)
            {
                this.COBaseSettingUpdated(this, new EventArgs());
            }
        }
        private void OnDefaultJimakuUpdated()
        {
            if (this.DefaultJimakuUpdated != null)
            {
                this.DefaultJimakuUpdated(this, new EventArgs());
            }
        }
        /// <summary>
        /// Compares value by value through the getters, and compares the nested settings and
        /// additional items through their own DeepEquals. Voice is compared with !=, which is why
        /// the Voice setter swaps in the shared list instance.
        /// </summary>
        public bool DeepEquals(Object obj)
        {
            CharacterSetting cs = obj as CharacterSetting;
            if (cs != null)
            {
                if (cs.FootColor != FootColor ||
                    cs.HeadColor != HeadColor ||
                    cs.Layer != Layer ||
                    cs.Name != Name ||
                    cs.Pan != Pan ||
                    cs.Rate != Rate ||
                    cs.Speed != Speed ||
                    cs.Volume != Volume ||
                    cs.FadeIn != FadeIn ||
                    cs.FadeOut != FadeOut ||
                    cs.UseCharacterObject != UseCharacterObject ||
                    cs.UseJimaku != UseJimaku ||
                    cs.Voice != Voice ||
                    !cs.COBaseSetting.DeepEquals(COBaseSetting) ||
                    !cs.JimakuItemSetting.DeepEquals(JimakuItemSetting))
                {
                    return false;
                }
                // Additional items must match in count and in order. The same items in a different
                // order make the result false.
                if (cs.AdditionalItems.Count == AdditionalItems.Count)
                {
                    for (int i = 0; i < cs.AdditionalItems.Count; i++)
                    {
                        if (!cs.AdditionalItems[i].DeepEquals(AdditionalItems[i]))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            // An argument that is not a CharacterSetting, including null, falls back to the base
            // class Equals.
            return base.Equals(obj);
        }
        /// <summary>
        /// DeepEquals does not override Equals, so the hash code stays that of the base class.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
