/*
 * Extends the audio clip with the settings of a video layer: position, zoom, opacity and rotation,
 * plus a reverse flag and an optional frame rate. Position, zoom, opacity and rotation each have a
 * value, an optional nullable second value and an animation mode. Setters follow the same
 * early-return and PropertySetter pattern as AudioItem, and only Zoom and Zoom2 clamp their input,
 * to the range 0 to 8. The nullable second values and FPS stay out of the XML while null, through
 * their ShouldSerialize methods. Cloning chains CopyToClone through AudioItem and CommonItem, and
 * GetAudioClone builds an audio-only copy that carries no video fields.
 */
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 動画用のアイテム
    /// </summary>
    public class VideoItem : AudioItem
    {
        /// <summary>
        /// Position values default to 0. The nullable *2 fields hold an optional second value and
        /// stay null until set.
        /// </summary>
        private double drawX = 0;
        private double drawY = 0;
        private double? drawX2 = null;
        private double? drawY2 = null;
        private AnimationMode drawAnm = AnimationMode.None;
        /// <summary>
        /// Zoom factor, 1 by default; its setter keeps it within 0 to 8.
        /// </summary>
        private double zoom = 1;
        private double? zoom2 = null;
        private AnimationMode zoomAnm = AnimationMode.None;
        /// <summary>
        /// Opacity, 1 by default, stored as given with no clamping.
        /// </summary>
        private double opacity = 1;
        private double? opacity2 = null;
        private AnimationMode opacityAnm = AnimationMode.None;
        private double rotationAngle = 0;
        private double? rotationAngle2 = null;
        private AnimationMode rotationAngleAnm = AnimationMode.None;
        private bool isReversed = false;
        /// <summary>
        /// Null means no frame rate is set, and ShouldSerializeFPS then keeps it out of the XML.
        /// </summary>
        private double? fps = null;

        /// <summary>
        /// 初期化したType1つ分のオブジェクトを作ります。
        /// </summary>
        public VideoItem()
        {
        }

        [DefaultValue(0d)]
        public double DrawX
        {
            get { return drawX; }
            set
            {
                if (drawX == value) return;

                PropertySetter(x => { drawX = x; OnPropertyChanged("DrawX"); }, this.drawX, value);

            }
        }

        public double? DrawX2
        {
            get { return drawX2; }
            set
            {
                if (drawX2 == value) return;

                PropertySetter(x => { drawX2 = x; OnPropertyChanged("DrawX2"); }, this.drawX2, value);
            }
        }

        /// <summary>
        /// XmlSerializer finds this method by its name and writes DrawX2 only when it holds a
        /// value. The other ShouldSerialize methods here work the same way for their properties.
        /// </summary>
        public bool ShouldSerializeDrawX2()
        {
            return DrawX2.HasValue;
        }

        [DefaultValue(0d)]
        public double DrawY
        {
            get { return drawY; }
            set
            {
                if (drawY == value) return;

                PropertySetter(x => { drawY = x; OnPropertyChanged("DrawY"); }, this.drawY, value);
            }
        }

        public double? DrawY2
        {
            get { return drawY2; }
            set
            {
                if (drawY2 == value) return;

                PropertySetter(x => { drawY2 = x; OnPropertyChanged("DrawY2"); }, this.drawY2, value);
            }
        }

        public bool ShouldSerializeDrawY2()
        {
            return DrawY2.HasValue;
        }

        [DefaultValue(AnimationMode.None)]
        public AnimationMode DrawAnm
        {
            get { return drawAnm; }
            set
            {
                if (drawAnm == value) return;

                PropertySetter(x => { drawAnm = x; OnPropertyChanged("DrawAnm"); }, this.drawAnm, value);
            }
        }

        [DefaultValue(1d)]
        public double Zoom
        {
            get { return zoom; }
            set
            {
                // The early return compares the raw input. Setting 12 while zoom is already 8
                // still reaches PropertySetter, with 8 as both the old and the new value.
                if (zoom == value) return;

                double newv = value;
                // Clamp to 0..8: -1 becomes 0, 12 becomes 8, and 2.5 passes unchanged.
                if (newv <= 0) newv = 0;
                if (newv >= 8) newv = 8;

                PropertySetter(x => { zoom = x; OnPropertyChanged("Zoom"); }, this.zoom, newv);
            }
        }

        public double? Zoom2
        {
            get { return zoom2; }
            set
            {
                if (zoom2 == value) return;

                //ここでassignしちゃだめや
                double? newv = value;
                // Lifted comparisons against null are false, so a null input skips both clamps and
                // is stored as null. Non-null values are clamped as in Zoom.
                if (newv <= 0) newv = 0;
                if (newv >= 8) newv = 8;

                PropertySetter(x => { zoom2 = x; OnPropertyChanged("Zoom2"); }, this.zoom2, newv);
            }
        }

        public bool ShouldSerializeZoom2()
        {
            return Zoom2.HasValue;
        }

        [DefaultValue(AnimationMode.None)]
        public AnimationMode ZoomAnm
        {
            get { return zoomAnm; }
            set
            {
                if (zoomAnm == value) return;

                PropertySetter(x => { zoomAnm = x; OnPropertyChanged("ZoomAnm"); }, this.zoomAnm, value);
            }
        }

        [DefaultValue(1d)]
        public double Opacity
        {
            get { return opacity; }
            set
            {
                if (opacity == value) return;

                // Unlike Zoom, any value is accepted here, including values outside 0 to 1.
                PropertySetter(x => { opacity = x; OnPropertyChanged("Opacity"); }, this.opacity, value);
            }
        }

        public double? Opacity2
        {
            get { return opacity2; }
            set
            {
                if (opacity2 == value) return;

                PropertySetter(x => { opacity2 = x; OnPropertyChanged("Opacity2"); }, this.opacity2, value);
            }
        }
        
        public bool ShouldSerializeOpacity2()
        {
            return Opacity2.HasValue;
        }

        [DefaultValue(AnimationMode.None)]
        public AnimationMode OpacityAnm
        {
            get { return opacityAnm; }
            set
            {
                if (opacityAnm == value) return;

                PropertySetter(x => { opacityAnm = x; OnPropertyChanged("OpacityAnm"); }, this.opacityAnm, value);
            }
        }

        [DefaultValue(0d)]
        public double RotationAngle
        {
            get { return rotationAngle; }
            set
            {
                // The angle is stored as given, with no wrapping into a fixed range.
                if (rotationAngle == value) return;

                PropertySetter(x => { rotationAngle = x; OnPropertyChanged("RotationAngle"); }, this.rotationAngle, value);
            }
        }

        public double? RotationAngle2
        {
            get { return rotationAngle2; }
            set
            {
                if (rotationAngle2 == value) return;

                PropertySetter(x => { rotationAngle2 = x; OnPropertyChanged("RotationAngle2"); }, this.rotationAngle2, value);
            }
        }

        public bool ShouldSerializeRotationAngle2()
        {
            return RotationAngle2.HasValue;
        }

        [DefaultValue(AnimationMode.None)]
        public AnimationMode RotationAngleAnm
        {
            get { return rotationAngleAnm; }
            set
            {
                if (rotationAngleAnm == value) return;

                PropertySetter(x => { rotationAngleAnm = x; OnPropertyChanged("RotationAngleAnm"); }, this.rotationAngleAnm, value);
            }
        }

        [DefaultValue(false)]
        public bool IsReversed
        {
            get { return isReversed; }
            set
            {
                if (isReversed == value) return;

                PropertySetter(x => { isReversed = x; OnPropertyChanged("IsReversed");  }, this.isReversed, value);
            }
        }

        public override string Header
        {
            get
            {
                // Reads FilePath through the AudioItem property because the path field is private
                // there. A null or empty path gives the fixed video label.
                if (FilePath == null || FilePath == "")
                    return "動画ファイル";

                // GetFileName keeps only the last path segment, e.g. "clips/intro.mp4" gives
                // "intro.mp4"; the null guard maps a null result to an empty string.
                return Path.GetFileName(FilePath) ?? "";
            }
        }

        public override string ToolTip
        {
            get
            {
                // Same shape as the audio tooltip with the video prefix; an empty path leaves just
                // the prefix.
                return "動画 / " + FilePath;
            }
        }

        public double? FPS
        {
            get
            {
                return fps;
            }
            set
            {
                // Nullable comparison: null to null counts as unchanged and returns early, while
                // null to a value counts as a change.
                if (fps == value) return;

                PropertySetter(x => { fps = x; OnPropertyChanged("FPS"); }, this.fps, value);
            }
        }

        public bool ShouldSerializeFPS()
        {
            return FPS.HasValue;
        }

        public override CommonItem GetClone()
        {
            // The VideoItem override of CopyToClone runs here. It calls AudioItem's and
            // CommonItem's versions before copying the video fields.
            CommonItem item = new VideoItem();

            CopyToClone(item);

            return item;
        }


        public AudioItem GetAudioClone() 
        {
            // A plain AudioItem, so it draws its own new ID from the CommonItem constructor.
            CommonItem item = new AudioItem();

            // base.CopyToClone is a non-virtual call to AudioItem's version. The new item gets the
            // timing, colors, volume, path and fades, and no video field is copied.
            base.CopyToClone(item);
            // The as cast cannot yield null here, since item was created as an AudioItem.
            return item as AudioItem;
        }

        protected override void CopyToClone(CommonItem clone)
        {
            base.CopyToClone(clone);

            // The clone passed in comes from GetClone above, which creates a VideoItem, so the
            // cast holds.
            var item = (VideoItem)clone;

            // Values go over as stored, with no clamping, no PropertySetter call and no
            // notifications.
            item.drawX = this.drawX;
            item.drawY = this.drawY;
            item.drawX2 = this.drawX2;
            item.drawY2 = this.drawY2;
            item.drawAnm = this.drawAnm;
            item.zoom = this.zoom;
            item.zoom2 = this.zoom2;
            item.zoomAnm = this.zoomAnm;
            item.rotationAngle = this.rotationAngle;
            item.rotationAngle2 = this.rotationAngle2;
            item.rotationAngleAnm = this.rotationAngleAnm;
            item.opacity = this.opacity;
            item.opacity2 = this.opacity2;
            item.opacityAnm = this.opacityAnm;
            item.isReversed = this.isReversed;
            item.fps = this.fps;
        }

        [XmlIgnore]
        public override bool IsShownOverable
        {
            // Both capabilities are switched off by AudioItem and turned back on for video.
            get { return true; }
        }

        public override bool IsLockable
        {
            get { return true; }
        }

        public override bool DeepEquals(object obj)
        {
            // Anything that is not a VideoItem goes to AudioItem.DeepEquals. That method compares
            // a plain AudioItem on the audio fields and hands other objects to base.Equals.
            var item = obj as VideoItem;

            if (item != null)
            {
                // Every listed video, audio and shared setting must match, including IsShownOver
                // and OverThan. Colors are the displayed ones, so muting affects the result.
                if (
                     item.DoubleItemEnd == DoubleItemEnd &&
                     item.DoubleItemOffset == DoubleItemOffset &&
                     item.DoubleTimelineX == DoubleTimelineX &&
                     item.DrawX == DrawX &&
                     item.DrawY == DrawY &&
                     item.DrawX2 == DrawX2 &&
                     item.DrawY2 == DrawY2 &&
                     item.DrawAnm == DrawAnm &&
                     item.FilePath == FilePath &&
                     item.FootColor == FootColor &&
                     item.HeadColor == HeadColor &&
                     item.Header == Header &&
                     item.Opacity == Opacity &&
                     item.Opacity2 == Opacity2 &&
                     item.OpacityAnm == OpacityAnm &&
                     item.SpeedRate == SpeedRate &&
                     item.TimelineY == TimelineY &&
                     item.Volume == Volume &&
                     item.Volume2 == Volume2 &&
                     item.VolumeAnm == VolumeAnm && 
                     item.Zoom == Zoom &&
                     item.Zoom2 == Zoom2 && 
                     item.ZoomAnm == ZoomAnm && 
                     item.RotationAngle == RotationAngle &&
                     item.RotationAngle2 == RotationAngle2 &&
                     item.RotationAngleAnm == RotationAngleAnm && 
                     item.IsReversed == IsReversed && 
                     item.FadeIn == FadeIn &&
                     item.FadeOut == FadeOut &&
                     item.FPS == FPS &&
                     item.IsLocked == IsLocked && 
                     item.IsShownOver == IsShownOver && 
                     item.OverThan == OverThan
                     )
                    return true;
                else 
                    return false;
            }
            else
                return base.DeepEquals(obj);
        }

        /// <summary>
        /// The hash stays the base one and ignores the settings compared in DeepEquals.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
