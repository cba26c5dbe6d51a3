/*
 * Lays out a row of 100-pixel time ticks across the control's width and labels each tick with the
 * time at its left edge. A width change first adds or removes tick items, then relabels them all.
 * A change to the offset or the zoom only relabels. Meters and body.Children hold the same items
 * in the same order, so a tick's position in Meters is its position on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// TimelineMeter.xaml の相互作用ロジック
    /// </summary>
    public partial class TimelineMeter : UserControl
    {
        /// <summary>
        /// A new offset shifts every label, so all ticks are relabelled at once.
        /// </summary>
        public static readonly DependencyProperty TimelineOffsetProperty = DependencyProperty.Register(nameof(TimelineOffset), typeof(TimeSpan), typeof(TimelineMeter), new PropertyMetadata(default(TimeSpan), (sender, arg) => ((TimelineMeter)sender).MetersRefresh()));
        public TimeSpan TimelineOffset { get => (TimeSpan)GetValue(TimelineOffsetProperty); set => SetValue(TimelineOffsetProperty, value); }


        /// <summary>
        /// Zoom is the number of pixels per 100 ms: at the default of 10, one 100-pixel tick spans
        /// one second.
        /// </summary>
        public static readonly DependencyProperty TimelineZoomProperty = DependencyProperty.Register(nameof(TimelineZoom), typeof(double), typeof(TimelineMeter), new PropertyMetadata(10.0, (sender, arg) => ((TimelineMeter)sender).MetersRefresh()));
        public double TimelineZoom { get => (double)GetValue(TimelineZoomProperty); set => SetValue(TimelineZoomProperty, value); }

        List<TimelineMeterItem> Meters = new List<TimelineMeterItem>();

        public TimelineMeter()
        {
            InitializeComponent();
        }

        private void this_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The target count is the number of whole 100-pixel steps plus one, so a partly
            // visible tick at the right edge is still filled. For a width of 350 that is 3 + 1 = 4
            // ticks.
            if (((int)(this.ActualWidth / 100.0)+1) > Meters.Count)
            {
                int add = (int)(this.ActualWidth / 100.0) + 1 - Meters.Count;
                for (int i = 0; i < add; i++)
                {
                    var m = new TimelineMeterItem() { Width = 100, Height = 24 };
                    body.Children.Add(m);
                    Meters.Add(m);
                }
            }
            else if ((int)(this.ActualWidth / 100.0) + 1 < Meters.Count)
            {
                int delete = Meters.Count - ((int)(this.ActualWidth / 100.0) + 1);
                var range = Meters.GetRange(Meters.Count - 1 - delete, delete);
                foreach (var meter in range)
                {
                    body.Children.Remove(meter);
                    Meters.Remove(meter);
                }
            }
            // Relabel after either branch, because new items have no label yet.
            MetersRefresh();
        }
        private void MetersRefresh()
        {
            int cnt = 0;
            foreach (var meter in Meters)
            {
                // The tick's pixel position (cnt * 100) times 100 / zoom gives milliseconds. For
                // example, tick 2 at zoom 10 with an offset of 5 s: 2 * 100 * 100 / 10 = 2000 ms,
                // so the label reads 00:00:07.
                meter.tick.Content = TimelineOffset + TimeSpan.FromMilliseconds(cnt * 100 * 100 / TimelineZoom);
                cnt++;
            }
        }
    }
}
