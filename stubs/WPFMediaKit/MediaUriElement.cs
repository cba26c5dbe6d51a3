// Stand-in for WPFMediaKit's MediaUriElement (WPFMediaKit.DirectShow.Controls): it hands playback on to WPF's
// own MediaElement, its only visual child, so the renderer setting is kept but has no effect.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPFMediaKit.DirectShow.MediaPlayers;
using MediaState = WPFMediaKit.DirectShow.MediaPlayers.MediaState;

namespace WPFMediaKit.DirectShow.Controls
{
    public class MediaUriElement : FrameworkElement
    {
        private readonly MediaElement media = new MediaElement();

        public MediaUriElement()
        {
            // Play, Pause and Stop are only allowed on a MediaElement in Manual mode; the loaded and
            // unloaded behaviours are applied here instead.
            media.LoadedBehavior = System.Windows.Controls.MediaState.Manual;
            media.UnloadedBehavior = System.Windows.Controls.MediaState.Manual;
            media.ScrubbingEnabled = true;
            media.MediaEnded += media_MediaEnded;
            AddVisualChild(media);
            Loaded += (sender, e) => apply(LoadedBehavior);
            Unloaded += (sender, e) => apply(UnloadedBehavior);
        }

        public event RoutedEventHandler MediaOpened
        {
            add { media.MediaOpened += value; }
            remove { media.MediaOpened -= value; }
        }

        public MediaState LoadedBehavior { get; set; }
        public MediaState UnloadedBehavior { get; set; }
        public VideoRendererType VideoRenderer { get; set; }
        public bool Loop { get; set; }

        public Stretch Stretch { get => media.Stretch; set => media.Stretch = value; }
        /// <summary>
        /// NaN (the player's log scale below zero) is taken as silence, since MediaElement throws on it.
        /// </summary>
        public double Volume { get => media.Volume; set => media.Volume = double.IsNaN(value) ? 0 : value; }
        public double SpeedRatio { get => media.SpeedRatio; set => media.SpeedRatio = value; }

        /// <summary>
        /// 100 ns units, the same as TimeSpan ticks.
        /// </summary>
        public long MediaPosition { get => media.Position.Ticks; set => media.Position = TimeSpan.FromTicks(value); }

        /// <summary>
        /// A new source opens in the loaded behaviour's state once the element is loaded.
        /// </summary>
        public Uri Source
        {
            get => media.Source;
            set
            {
                media.Source = value;
                if (IsLoaded) apply(LoadedBehavior);
            }
        }

        public void Play() => media.Play();
        public void Pause() => media.Pause();
        public void Stop() => media.Stop();
        /// <summary>
        /// The source is dropped too: a MediaElement reopens its source on the Pause that the unloaded behaviour
        /// applies when the closed player leaves the preview, while a closed WPFMediaKit player stays closed.
        /// </summary>
        public void Close()
        {
            media.Close();
            media.Source = null;
        }

        private void apply(MediaState state)
        {
            if (state == MediaState.Pause) Pause();
        }

        private void media_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (Loop)
            {
                media.Position = TimeSpan.Zero;
                media.Play();
            }
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => media;

        protected override Size MeasureOverride(Size availableSize)
        {
            media.Measure(availableSize);
            return media.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            media.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
