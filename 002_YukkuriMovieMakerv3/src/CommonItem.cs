/*
 * Base for every timeline item. It keeps a process-wide ID counter, the item's place on the
 * timeline (start time and row), and the span of source media it plays (offset to end) scaled by a
 * speed rate. Setters go through PropertySetter and also raise notifications for dependent values
 * such as Length and TLPos. When the row, offset, end or speed changes, computeTimelineY asks
 * TimelineUtil for a row using the static TargetTimelineItems collection and writes it back
 * through TimelineY; while that collection is null no row is recomputed. Subclasses supply Header,
 * ToolTip, cloning and DeepEquals, and extend CopyToClone by calling the base version first.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Media;
using System.ComponentModel;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 音声や動画といった全アイテムの基底クラス
    /// </summary>
    public abstract class CommonItem : UndoRedoSettingBase
    {

        /// <summary>
        /// Shared by all subclasses and incremented once per constructed item, so the first item
        /// gets ID 1. It is private and changed only by getNewID, so IDs are not reused within the
        /// process.
        /// </summary>
        private static int issuedID = 0;
        private int id;
        private int timelineY = -1;
        private bool isMuted = false;
        private bool isLocked = false;
        private bool isShownOver = false;
        protected TimeSpan timelineX = new TimeSpan();
        protected TimeSpan itemOffset = new TimeSpan();
        protected TimeSpan itemEnd = new TimeSpan();
        protected double speedRate = 1;
        private Color headColor = Colors.Black;
        private Color footColor = Colors.LightGray;
        private OverThan overThan = OverThan.CharacterSozai;

        public CommonItem()
        {
            // Clones also come through here, so a clone carries a new ID; CopyToClone never copies
            // id.
            getNewID();
        }

        private void getNewID()
        {
            CommonItem.issuedID++;
            this.id = CommonItem.issuedID;
        }

        public void Refresh()
        {
            // Raises a notification under the name "Refresh", which names no property of this
            // class.
            OnPropertyChanged("Refresh");
        }

        public void TimelineZoomChanged()
        {
            // Zooming changes no stored value. These notifications make bindings re-read the
            // derived length, position and snap length.
            OnPropertyChanged("Length");
            OnPropertyChanged("TLPos");
            OnPropertyChanged("SnapLength");
        }

        public abstract string Header { get; }
        public abstract string ToolTip { get; }

        //フラグ等をいちいちいじる面倒を避けるためのプロパティ
        [XmlIgnore]
        public static IEnumerable<CommonItem> TargetTimelineItems { set; get; } = null;

        /// <summary>
        /// The last ID handed out, which equals the number of items constructed so far.
        /// </summary>
        public static int IssuedID
        {
            get
            {
                return CommonItem.issuedID;
            }
        }

        /// <summary>
        /// このオブジェクトの固有IDです。
        /// </summary>
        public int ID
        {
            get
            {
                return id;
            }
        }

        /// <summary>
        /// これを使うことで、中身のプロパティを使わなくてもかってに重複を防いだりとか出来るぞ！
        /// </summary>
        [XmlIgnore]
        public TimeSpan TimelineX
        {
            get { return timelineX; }
            set
            {
                if (this.timelineX == value) return;

                // Moving horizontally does not recompute the row here, unlike TimelineY,
                // ItemOffset, ItemEnd and SpeedRate.
                PropertySetter(x => { timelineX = x; OnPropertyChanged("TimelineX"); OnPropertyChanged("TLPos"); }, this.timelineX, value);
            }
        }
        /// <summary>
        /// Millisecond form of TimelineX for XML. The setter goes through TimelineX, so the
        /// equality check and notifications still apply; e.g. 1500 gives a 1.5-second start.
        /// </summary>
        [DefaultValue(0d)]
        public double DoubleTimelineX
        {
            get { return TimelineX.TotalMilliseconds; }
            set { TimelineX = TimeSpan.FromMilliseconds(value); }
        }

        public int TimelineY
        {
            get { return timelineY; }
            set
            {
                if (this.timelineY == value) return;

                // computeTimelineY runs inside the lambda and sets TimelineY again. That nested
                // set stops at the equality check once the computed row equals the stored one.
                PropertySetter(x => { timelineY = x; OnPropertyChanged("TimelineY"); OnPropertyChanged("TLPos"); computeTimelineY(); }, this.timelineY, value);
            }
        }

        /// <summary>
        /// The TimeSpan forms of offset and end are XmlIgnore; their millisecond Double*
        /// counterparts carry them in XML.
        /// </summary>
        [XmlIgnore]
        public virtual TimeSpan ItemOffset
        {
            get { return itemOffset; }
            set
            {
                if (itemOffset == value) return;
                // Keeps the offset no later than the end. A later offset is dropped silently:
                // offset 6000 ms with end 5000 ms leaves the old offset.
                if (value > itemEnd) return;

                PropertySetter(x => { itemOffset = x; OnPropertyChanged("ItemOffset"); OnPropertyChanged("Length"); computeTimelineY(); }, this.itemOffset, value);
            }
        }
        [DefaultValue(0d)]
        public double DoubleItemOffset
        {
            get { return ItemOffset.TotalMilliseconds; }
            // Writes the field directly, skipping the order check and PropertySetter, so offset
            // and end can be restored from XML in either order without one rejecting the other.
            set { itemOffset = TimeSpan.FromMilliseconds(value); computeTimelineY(); OnPropertyChanged("ItemOffset"); OnPropertyChanged("Length"); }
        }

        [XmlIgnore]
        public virtual TimeSpan ItemEnd
        {
            get { return itemEnd; }
            set
            {
                if (itemEnd == value) return;
                // Mirror of the ItemOffset rule: an end before the offset is ignored.
                if (value < itemOffset) return;

                //値変更対策
                if (TargetTimelineItems != null && speedRate != 0)
                    TimelineY = TimelineUtil.GetTimelineY(TargetTimelineItems, this, TimelineY, timelineX, TimeSpan.FromMilliseconds((value.TotalMilliseconds - itemOffset.TotalMilliseconds) / speedRate), false);

                PropertySetter(x => { itemEnd = x; OnPropertyChanged("ItemEnd"); OnPropertyChanged("Length"); computeTimelineY(); }, this.itemEnd, value);
            }
        }
        public virtual double DoubleItemEnd
        {
            get { return ItemEnd.TotalMilliseconds; }
            // Same direct write as DoubleItemOffset, with no check against the offset.
            set { itemEnd = TimeSpan.FromMilliseconds(value); computeTimelineY(); OnPropertyChanged("ItemEnd"); OnPropertyChanged("Length"); }
        }

        public virtual TimeSpan Length
        {
            get
            {
                // The source span is divided by the speed: offset 1000 ms, end 5000 ms and speed
                // 0.5 give 8000 ms on the timeline. A speed of 0 is treated like 1.
                if (speedRate == 0) return TimeSpan.FromMilliseconds(itemEnd.TotalMilliseconds - itemOffset.TotalMilliseconds);
                return TimeSpan.FromMilliseconds((itemEnd.TotalMilliseconds - itemOffset.TotalMilliseconds) / speedRate);
            }
        }
        [DefaultValue(1d)]
        public double SpeedRate
        {
            get { return speedRate; }
            set
            {
                // Only a repeated zero is filtered out; setting the same non-zero rate still
                // reaches PropertySetter.
                if (speedRate == value && value == 0) return;

                PropertySetter(x => { speedRate = x; OnPropertyChanged("SpeedRate"); OnPropertyChanged("Length"); computeTimelineY(); }, this.speedRate, value);
            }
        }

        public virtual TimeSpan SnapLength
        {
            // Minus one second is the base value; overriding classes can supply their own snap
            // length.
            get { return TimeSpan.FromSeconds(-1); }
        }

        public virtual Color HeadColor
        {
            // While muted the getter reports gray. The stored color is left untouched and is
            // returned again once IsMuted is false.
            get { if (isMuted) return Colors.Gray; return this.headColor; }
            set
            {
                if (headColor == value) return;

                PropertySetter(x => { headColor = x; OnPropertyChanged("HeadColor"); }, this.headColor, value);
            }
        }
        public virtual Color FootColor
        {
            get { if (isMuted) return Colors.LightGray; return this.footColor; }
            set
            {
                if (footColor == value) return;

                PropertySetter(x => { footColor = x; OnPropertyChanged("FootColor"); }, this.footColor, value);
            }
        }

        public TimelinePosition TLPos
        {
            // Built fresh on each read from the current start and row.
            get { return new TimelinePosition() { TimelineX = this.timelineX, TimelineY = this.timelineY }; }
        }

        [DefaultValue(false)]
        public bool IsMuted
        {
            get { return this.isMuted; }
            // Also raises HeadColor and FootColor because their getters depend on the mute flag.
            // This setter neither skips unchanged values nor uses PropertySetter.
            set { this.isMuted = value; OnPropertyChanged("IsMuted"); OnPropertyChanged("HeadColor"); OnPropertyChanged("FootColor"); }
        }

        [DefaultValue(false)]
        public bool IsLocked
        {
            get { return this.isLocked; }
            set { this.isLocked = value; OnPropertyChanged("IsLocked"); }
        }

        [DefaultValue(false)]
        public bool IsShownOver
        {
            get { return this.isShownOver; }
            set { this.isShownOver = value; OnPropertyChanged("IsShownOver"); }
        }

        [DefaultValue(OverThan.CharacterSozai)]
        public OverThan OverThan
        {
            get
            {
                return overThan;
            }
            set
            {
                // None is refused and the previous value is kept.
                if (value == OverThan.None) return;
                overThan = value;
                OnPropertyChanged("OverThan");
            }
        }

        [XmlIgnore]
        public virtual bool IsShownOverable
        {
            get { return true; }
        }

        [XmlIgnore]
        public virtual bool IsLockable
        {
            get { return true; }
        }

        public abstract CommonItem GetClone();

        public abstract bool DeepEquals(object obj);

        protected virtual void CopyToClone(CommonItem clone)
        {
            // Fields are written directly, so the clone raises no notifications and does not
            // recompute its row. Color.FromRgb makes the copied colors fully opaque. Neither id
            // nor isMuted is copied, so a clone keeps its own ID and starts unmuted.
            clone.timelineX = TimeSpan.FromMilliseconds(this.timelineX.TotalMilliseconds);
            clone.timelineY = this.timelineY;
            clone.itemOffset = TimeSpan.FromMilliseconds(this.itemOffset.TotalMilliseconds);
            clone.itemEnd = TimeSpan.FromMilliseconds(this.itemEnd.TotalMilliseconds);
            clone.speedRate = this.speedRate;
            clone.headColor = Color.FromRgb(this.headColor.R, this.headColor.G, this.headColor.B);
            clone.footColor = Color.FromRgb(this.footColor.R, this.footColor.G, this.footColor.B);
            clone.isLocked = this.isLocked;
            clone.isShownOver = this.isShownOver;
            clone.overThan = this.overThan;
        }

        protected virtual void computeTimelineY()
        {
            //多分XMLデシリアライズされたときとかに空になってる
            if (TargetTimelineItems != null)
            {
                // The current row is passed as the starting point. The result goes through
                // TimelineY, which returns at once when the row is unchanged.
                int newy = TimelineUtil.GetTimelineY(TargetTimelineItems, this, timelineY, timelineX, false);

                this.TimelineY = newy;
            }
        }
    }
}
