/*
 * Represents a subtitle item that wraps a JimakuSetting, relays that setting's change
 * notifications as its own, and derives its header and tooltip from the setting's text. Replacing
 * the setting goes through PropertySetter. Cloning copies the setting through its own GetClone,
 * and DeepEquals compares item fields plus the setting's own DeepEquals.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 字幕アイテム
    /// </summary>
    public class JimakuItem : CommonItem
    {
        /// <summary>
        /// 字幕設定
        /// </summary>
        public JimakuSetting JimakuSetting
        {
            get { return jimakuSetting; }
            set
            {
                if (jimakuSetting != value)
                {
                    // The lambda detaches the handler from the old setting before attaching it to
                    // the new one, so a replaced setting stops raising this item's notifications.
                    PropertySetter<JimakuSetting>((x) =>
                    {
                        if (jimakuSetting != null)
                            jimakuSetting.PropertyChanged -= JimakuSetting_PropertyChanged;
                        jimakuSetting = x;
                        x.PropertyChanged += JimakuSetting_PropertyChanged;
                        OnPropertyChanged("JimakuSetting");
                    }, jimakuSetting, value, "JimakuSetting");
                }
            }
        }

        JimakuSetting jimakuSetting = new JimakuSetting();

        public JimakuItem() : base()
        {
            // The field initializer bypasses the property setter, so the initial setting must be
            // subscribed here.
            JimakuSetting.PropertyChanged += JimakuSetting_PropertyChanged;
        }

        private void JimakuSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Position, opacity, rotation, fade and zoom changes are reported as
            // "JimakuSetting_NotImage", and any other property name as "JimakuSetting".
            if (e.PropertyName == "DrawX" ||
                e.PropertyName == "DrawY" ||
                e.PropertyName == "Opacity" ||
                e.PropertyName == "RotationAngle" ||
                e.PropertyName == "FadeIn" ||
                e.PropertyName == "FadeOut" ||
                e.PropertyName == "Zoom")
            {
                OnPropertyChanged("JimakuSetting_NotImage");
            }
            else
            {
                OnPropertyChanged("JimakuSetting");
            }
            // Header and ToolTip are raised for every setting change because both are derived from
            // the setting's text.
            OnPropertyChanged("Header");
            OnPropertyChanged("ToolTip");
        }
        /// <summary>
        /// クローンを生成する
        /// </summary>
        public override CommonItem GetClone()
        {
            var item = new JimakuItem();
            CopyToClone(item);
            return item;
        }
        /// <summary>
        /// クローンにパラメータをコピーする
        /// </summary>
        protected override void CopyToClone(CommonItem clone)
        {
            base.CopyToClone(clone);
            var item = (JimakuItem)clone;
            // Assigning through the property makes the clone subscribe to its own setting copy.
            item.JimakuSetting = jimakuSetting.GetClone();
        }
        /// <summary>
        /// パラメータが等しいかどうか取得する
        /// </summary>
        public override bool DeepEquals(object obj)
        {
            JimakuItem o = obj as JimakuItem;
            if (o != null)
            {
                // Any single differing field makes the items unequal, and the setting is compared
                // with its own DeepEquals.
                if (o.DoubleItemEnd != DoubleItemEnd
                    || o.DoubleItemOffset != DoubleItemOffset
                    || o.DoubleTimelineX != DoubleTimelineX
                    || o.FootColor != FootColor
                    || o.HeadColor != HeadColor
                    || o.Header != Header
                    || o.JimakuSetting.DeepEquals(JimakuSetting) != true
                    || o.SpeedRate != SpeedRate
                    || o.TimelineY != TimelineY
                    || o.IsLocked != IsLocked
                    || o.IsShownOver != IsShownOver
                    || o.OverThan != OverThan
                )
                {
                    return false;
                }

                return true;
            }
            else
            {
                // An object that is not a JimakuItem falls back to base.Equals.
                return base.Equals(obj);
            }
        }

        /// <summary>
        /// ハッシュコードを取得する
        /// </summary>
        public override int GetHashCode()
        {
            // The hash comes from the base class, not from the fields that DeepEquals compares.
            return base.GetHashCode();
        }

        /// <summary>
        /// アイテムのヘッダを取得する。
        /// ItemControlで表示される名前になる
        /// </summary>
        public override string Header
        {
            get
            {
                // A null or empty text gives the fixed default label.
                if (JimakuSetting.Text == null || JimakuSetting.Text == "")
                {
                    return "字幕アイテム";
                }
                // Both CRLF and LF breaks are removed, so "A\r\nB" becomes "AB".
                return Regex.Replace(JimakuSetting.Text, @"\r?\n", "");
            }
        }
        /// <summary>
        /// アイテムのツールチップを取得する。
        /// ItemControlで表示される説明になる
        /// </summary>
        public override string ToolTip
        {
            get
            {
                // For example, text "Hi" gives "字幕 / Hi".
                return "字幕 / " + Header;
            }
        }
    }
}
