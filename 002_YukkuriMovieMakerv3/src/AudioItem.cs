/*
 * Holds the settings of an audio clip on the timeline: a volume with an optional second value and
 * an animation mode, a source path, and fade lengths, on top of the timing kept by CommonItem.
 * Each setter returns early when the value is unchanged. Otherwise it hands a lambda, the old
 * value and the new value to PropertySetter, and the field is written and notifications are raised
 * only inside that lambda. Cloning builds a fresh item, which gets its own ID from the base
 * constructor, and then copies fields down the CopyToClone chain. DeepEquals compares the settings
 * field by field.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 音声用のアイテム
    /// </summary>
    public class AudioItem : CommonItem
    {
        private double volume = 100;
        /// <summary>
        /// Optional second volume; null means unset, and ShouldSerializeVolume2 then keeps it out
        /// of the XML.
        /// </summary>
        private double? volume2 = null;
        private AnimationMode volumeAnm = AnimationMode.None;
        private string filePath = "";
        private double fadeIn = 0;
        private double fadeOut = 0;

        /// <summary>
        /// 初期化したType1つ分のオブジェクトを作ります。
        /// </summary>
        public AudioItem()
        {
        }

        /// <summary>
        /// XmlSerializer leaves this element out while the volume equals the DefaultValue of 100.
        /// </summary>
        [DefaultValue(100d)]
        public double Volume
        {
            get { return volume; }
            set
            {
                if (volume == value) return;

                PropertySetter(x => { volume = x; OnPropertyChanged("Volume"); }, this.volume, value);
            }
        }

        public double? Volume2
        {
            get { return volume2; }
            set
            {
                if (volume2 == value) return;

                PropertySetter(x => { volume2 = x; OnPropertyChanged("Volume2"); }, this.volume2, value);
            }
        }

        public bool ShouldSerializeVolume2()
        {
            return Volume2.HasValue;
        }

        [DefaultValue(AnimationMode.None)]
        public AnimationMode VolumeAnm
        {
            get { return volumeAnm; }
            set
            {
                if (volumeAnm == value) return;

                PropertySetter(x => { volumeAnm = x; OnPropertyChanged("VolumeAnm"); }, this.volumeAnm, value);
            }
        }

        [DefaultValue("")]
        public string FilePath 
        { 
            get { return filePath; }
            set
            {
                if (filePath == value) return;

                // Header and ToolTip are both computed from the path, so their notifications go
                // out with the path change and bindings re-read them.
                PropertySetter(x => { filePath = x; OnPropertyChanged("FilePath"); OnPropertyChanged("Header"); OnPropertyChanged("ToolTip"); }, this.filePath, value);
            }
        }

        [DefaultValue(0d)]
        public double FadeIn
        {
            get { return fadeIn; }
            set
            {
                if (fadeIn == value) return;

                PropertySetter(x => { fadeIn = x; OnPropertyChanged("FadeIn"); }, this.fadeIn, value);
            }
        }

        [DefaultValue(0d)]
        public double FadeOut
        {
            get { return fadeOut; }
            set
            {
                if (fadeOut == value) return;

                PropertySetter(x => { fadeOut = x; OnPropertyChanged("FadeOut"); }, this.fadeOut, value);
            }
        }

        public override string Header
        {
            get
            {
                // A null or empty path gives the fixed audio label. Otherwise only the file name
                // is shown, e.g. "clips/voice.wav" gives "voice.wav".
                if (filePath == null || filePath == "")
                    return "音声ファイル";

                return Path.GetFileName(filePath);
            }
        }

        public override string ToolTip
        {
            get
            {
                // An empty path yields just the prefix and separator.
                return "音声 / " + filePath;
            }
        }

        public override CommonItem GetClone()
        {
            CommonItem item = new AudioItem();

            // The new item already has its own ID from the constructor. CopyToClone writes fields
            // directly, so the clone raises no notifications and PropertySetter is not called.
            CopyToClone(item);

            return item;
        }

        protected override void CopyToClone(CommonItem clone)
        {
            base.CopyToClone(clone);

            // The cast holds for the callers shown: GetClone passes an AudioItem or a VideoItem,
            // and VideoItem.GetAudioClone passes an AudioItem.
            var item = (AudioItem)clone;

            item.volume = this.volume;
            item.volume2 = this.volume2;
            item.volumeAnm = this.volumeAnm;
            item.filePath = this.filePath;
            item.fadeIn = this.fadeIn;
            item.fadeOut = this.fadeOut;
        }

        /// <summary>
        /// Audio clips report false for both capabilities; VideoItem turns them back on.
        /// </summary>
        public override bool IsShownOverable
        {
            get { return false; }
        }

        public override bool IsLockable
        {
            get { return false; }
        }

        public override bool DeepEquals(object obj)
        {
            // A VideoItem also passes this cast and is compared on the audio fields alone. Null
            // and any non-AudioItem fall through to base.Equals.
            var item = obj as AudioItem;

            if (item != null)
            {
                // HeadColor and FootColor are read through their getters, so two muted items match
                // on color whatever their stored colors are. IsShownOver and OverThan are not part
                // of this comparison.
                if (
                     item.DoubleItemEnd == this.DoubleItemEnd &&
                     item.DoubleItemOffset == this.DoubleItemOffset &&
                     item.DoubleTimelineX == this.DoubleTimelineX &&
                     item.FilePath == this.FilePath &&
                     item.FootColor == FootColor &&
                     item.HeadColor == HeadColor &&
                     item.Header == Header &&
                     item.SpeedRate == this.SpeedRate &&
                     item.TimelineY == this.TimelineY &&
                     item.Volume == this.Volume &&
                     item.Volume2 == this.Volume2 &&
                     item.VolumeAnm == this.VolumeAnm &&
                     item.FadeIn == this.FadeIn &&
                     item.FadeOut == this.FadeOut &&
                     item.IsLocked == this.IsLocked
                     )
                    return true;
                else
                    return false;
            }
            else 
                return base.Equals(obj);
        }

        /// <summary>
        /// Stays the base hash; the settings compared by DeepEquals do not feed it.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
