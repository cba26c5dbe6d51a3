/*
 * Defines the abstract base for a timeline player control: a WPF Grid that exposes playback
 * position, length, status, volume and video format as dependency properties so they can be bound.
 * Changes to Position, MaxLength, Volume, VideoWidth and VideoHeight go through static
 * property-changed callbacks into protected virtual hooks that do nothing here, so a derived
 * player reacts by overriding them. Zoom is a plain property that raises ZoomChanged instead.
 * Loading, transport control and the three export actions are abstract and left to the derived
 * player.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// タイムラインのプレイヤーの基底クラス
    /// </summary>
    public abstract class TimelinePlayer : Grid
    {
        /// <summary>
        /// The callback casts the sender back to TimelinePlayer and passes only the new value to
        /// onPositionChanged. WPF calls it only when the effective value changes, and the default
        /// is TimeSpan.Zero.
        /// </summary>
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(TimeSpan), typeof(TimelinePlayer), new PropertyMetadata(default(TimeSpan), (sender, arg) => ((TimelinePlayer)sender).onPositionChanged((TimeSpan)arg.NewValue)));
        public TimeSpan Position { get => (TimeSpan)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }

        /// <summary>
        /// Unlike the other hooks, onMaxLengthChanged receives both values, so an override can
        /// compare them. For example, growing from 10 s to 12 s gives newValue 00:00:12 and
        /// oldValue 00:00:10.
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty = DependencyProperty.Register(nameof(MaxLength), typeof(TimeSpan), typeof(TimelinePlayer), new PropertyMetadata(default(TimeSpan), (sender, arg) => ((TimelinePlayer)sender).onMaxLengthChanged((TimeSpan)arg.NewValue, (TimeSpan)arg.OldValue)));
        public TimeSpan MaxLength { get => (TimeSpan)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }

        /// <summary>
        /// Status, VideoHz and VideoFPS register no callback, so setting them only stores the value
        /// and notifies bindings; derived classes get no hook for them.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(PlayStatus), typeof(TimelinePlayer), new PropertyMetadata(default(PlayStatus)));
        public PlayStatus Status { get => (PlayStatus)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }

        public static readonly DependencyProperty VolumeProperty = DependencyProperty.Register(nameof(Volume), typeof(double), typeof(TimelinePlayer), new PropertyMetadata(default(double), (sender, arg) => ((TimelinePlayer)sender).onVolumeChanged((double)arg.NewValue)));
        public double Volume { get => (double)GetValue(VolumeProperty); set => SetValue(VolumeProperty, value); }

        public static readonly DependencyProperty VideoWidthProperty = DependencyProperty.Register(nameof(VideoWidth), typeof(int), typeof(TimelinePlayer), new PropertyMetadata(default(int), (sender, arg) => ((TimelinePlayer)sender).onVideoWidthChanged((int)arg.NewValue)));
        public int VideoWidth { get => (int)GetValue(VideoWidthProperty); set => SetValue(VideoWidthProperty, value); }

        public static readonly DependencyProperty VideoHeightProperty = DependencyProperty.Register(nameof(VideoHeight), typeof(int), typeof(TimelinePlayer), new PropertyMetadata(default(int), (sender, arg) => ((TimelinePlayer)sender).onVideoHeightChanged((int)arg.NewValue)));
        public int VideoHeight { get => (int)GetValue(VideoHeightProperty); set => SetValue(VideoHeightProperty, value); }

        public static readonly DependencyProperty VideoHzProperty = DependencyProperty.Register(nameof(VideoHz), typeof(int), typeof(TimelinePlayer), new PropertyMetadata(default(int)));
        public int VideoHz { get => (int)GetValue(VideoHzProperty); set => SetValue(VideoHzProperty, value); }

        public static readonly DependencyProperty VideoFPSProperty = DependencyProperty.Register(nameof(VideoFPS), typeof(double), typeof(TimelinePlayer), new PropertyMetadata(default(double)));
        public double VideoFPS { get => (double)GetValue(VideoFPSProperty); set => SetValue(VideoFPSProperty, value); }

        /// <summary>
        /// プレビューの表示倍率
        /// </summary>
        protected double zoom = 1;
        public double Zoom
        {
            get { return zoom; }
            set
            {
                // Returning early on an equal value keeps ZoomChanged from firing when the same
                // zoom is assigned again. A derived class that writes the protected zoom field
                // directly skips the event.
                if (zoom == value) return;
                zoom = value;
                ZoomChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ZoomChanged;

        /// <summary>
        /// Nothing in this base class assigns it; it is left for derived players.
        /// </summary>
        protected YukkuriMovieMakerProject project;
        public UndoRedoManager URManager { get; set; }

        public abstract void LoadProject();
        public abstract void Play();
        public abstract void Pause();
        public abstract void Stop();
        public abstract void OutputAviFile();
        public abstract void OutputXmlFile();
        /// <summary>
        /// Only the exo export takes a target path; the AVI and XML exports take no argument.
        /// </summary>
        public abstract void OutputExoFile(string path);

        protected virtual void onPositionChanged(TimeSpan value) { }
        protected virtual void onMaxLengthChanged(TimeSpan newValue, TimeSpan oldValue) { }
        protected virtual void onVolumeChanged(double value) { }
        protected virtual void onVideoWidthChanged(int value) { }
        protected virtual void onVideoHeightChanged(int value) { }
    }
}
