/*
 * Holds the timeline display filter settings: six mute flags, one per kind of item, a list of 80
 * per-layer flags, and a dictionary of flags keyed by character. Every change is reported through
 * PropertyChanged. Each mute flag is reported under its own name, any change to the layer list as
 * "LayerFilter", and any change to the character dictionary as
 * "CharacterFilter_CollectionChanged". SetCharacters attaches a character collection and then
 * keeps the dictionary keys in step with it, adding new characters with false and dropping removed
 * ones.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// タイムラインアイテム表示のフィルタの設定情報を保有するクラス
    /// </summary>
    public class TimelineItemsFilterManager : INotifyPropertyChanged
    {
        private bool isYukkuriMuted;
        /// <summary>
        /// The setter raises PropertyChanged even when the new value equals the old one; the other
        /// flag setters do the same.
        /// </summary>
        public bool IsYukkuriMuted
        {
            get { return isYukkuriMuted; }
            set { this.isYukkuriMuted = value; this.OnPropertyChanged("IsYukkuriMuted"); }
        }
        private bool isVideoItemMuted;
        public bool IsVideoItemMuted
        {
            get { return isVideoItemMuted; }
            set { this.isVideoItemMuted = value; this.OnPropertyChanged("IsVideoItemMuted"); }
        }

        private bool isImageItemMuted;

        public bool IsImageItemMuted
        {
            get { return isImageItemMuted; }
            set { this.isImageItemMuted = value; this.OnPropertyChanged("IsImageItemMuted"); }
        }

        private bool isShapeItemMuted;

        public bool IsShapeItemMuted
        {
            get { return isShapeItemMuted; }
            set { this.isShapeItemMuted = value; this.OnPropertyChanged("IsShapeItemMuted"); }
        }

        private bool isJimakuItemMuted;

        public bool IsJimakuItemMuted
        {
            get { return isJimakuItemMuted; }
            set { this.isJimakuItemMuted = value; this.OnPropertyChanged("IsJimakuItemMuted"); }
        }

        private bool isAudioItemMuted;

        public bool IsAudioItemMuted
        {
            get { return isAudioItemMuted; }
            set { this.isAudioItemMuted = value; this.OnPropertyChanged("IsAudioItemMuted"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event field is null, so this check skips raising instead of
            // throwing.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Indexed by layer. Replacing an element, e.g. LayerFilter[3] = true, raises
        /// CollectionChanged, which is forwarded as PropertyChanged "LayerFilter". The property has
        /// no setter, so the handler stays attached to this instance.
        /// </summary>
        private ObservableCollection<bool> layerFilter = new ObservableCollection<bool>();

        public ObservableCollection<bool> LayerFilter
        {
            get { return layerFilter; }
        }
        private ObservableDictionary<CharacterSetting, bool> characterFilter = new ObservableDictionary<CharacterSetting, bool>();

        public ObservableDictionary<CharacterSetting, bool> CharacterFilter
        {
            get { return characterFilter; }
        }
        public TimelineItemsFilterManager()
        {
            for (int i = 0; i < 80; i++)
            {
                this.layerFilter.Add(false);
            }
            // Subscribing only after the 80 Adds means the initial fill raises no notifications.
            this.layerFilter.CollectionChanged += layerFilter_CollectionChanged;
            this.characterFilter.CollectionChanged += characterFilter_CollectionChanged;
        }

        void characterFilter_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Listeners must match this exact string, not "CharacterFilter".
            this.OnPropertyChanged("CharacterFilter_CollectionChanged");
        }

        void layerFilter_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged("LayerFilter");
        }

        /// <summary>
        /// Remembered so the handler can be detached from it when another list is set.
        /// </summary>
        ObservableCollection<CharacterSetting> characters;

        public void SetCharacters(ObservableCollection<CharacterSetting> list)
        {
            // Detaching stops later edits of the old list from changing the dictionary. Entries
            // already added for its characters remain, and passing null just detaches.
            if (this.characters != null)
            {
                this.characters.CollectionChanged -= this.list_CollectionChanged;
            }
            this.characters = list;
            if (list != null)
            {
                list.CollectionChanged += list_CollectionChanged;
                foreach (CharacterSetting key in list)
                {
                    // Only missing keys are added, so existing flags survive. Setting the same
                    // list again keeps a flag that is already true.
                    if (!this.characterFilter.ContainsKey(key))
                    {
                        this.characterFilter.Add(key, false);
                    }
                }
            }
        }

        /// <summary>
        /// A Replace carries both OldItems and NewItems, so the old character's entry is removed
        /// and the new one is added as false. A Move lists the same item in both, so its flag is
        /// reset to false. A Reset from Clear carries no OldItems, so nothing is removed here.
        /// </summary>
        void list_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (CharacterSetting key in e.OldItems)
                {
                    if (this.characterFilter.ContainsKey(key))
                    {
                        this.characterFilter.Remove(key);
                    }
                }
            }
            if (e.NewItems != null)
            {
                foreach (CharacterSetting key in e.NewItems)
                {
                    
                    if (!this.characterFilter.ContainsKey(key))
                    {
                        this.characterFilter.Add(key, false);
                    }
                    
                }
            }
        }
    }
}
