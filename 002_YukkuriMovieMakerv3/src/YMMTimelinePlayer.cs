/*
 * Preview-mode timeline player that shows project items on a black, clipped canvas and handles
 * mouse editing on it. The constructor builds the canvas, subscribes to project collection changes
 * and sets up a one-shot playback timer. LoadProject registers every timeline item and
 * character-object item through the application dispatcher and grows MaxLength to fit the latest
 * item end. While isLoadingProject is set, onMaxLengthChanged leaves character items alone.
 * Releasing the left button ends any drag and hides the resize marker when the release falls
 * outside its target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// プレビューモードにおけるタイムラインのプレイヤークラス
    /// </summary>
    public partial class YMMTimelinePlayer : TimelinePlayer
    {
        private Stopwatch stopWatch = new Stopwatch();
        /// <summary>
        /// Set up in the constructor with AutoReset false and a 16 ms interval, so each Start
        /// raises playTimer_Elapsed only once.
        /// </summary>
        private System.Timers.Timer playTimer = new System.Timers.Timer();
        private bool playTimerStopFlag = false;
        private bool playTimerPauseFlag = false;
        private TimeSpan startedPosition = new TimeSpan();
        private int exceptionCount;

        /// <summary>
        /// Each item kind has its own map from the owning CommonItem to the player or control built
        /// for it.
        /// </summary>
        private Dictionary<CommonItem, MoviePlayer> playingMoviePlayers = new Dictionary<CommonItem, MoviePlayer>();
        private Dictionary<CommonItem, MPSoundPlayer> playingSoundPlayers = new Dictionary<CommonItem, MPSoundPlayer>();
        private Dictionary<CommonItem, System.Windows.Controls.Image> playingImagePlayers = new Dictionary<CommonItem, System.Windows.Controls.Image>();
        private Dictionary<CommonItem, ShapePlayer> playingShapePlayers = new Dictionary<CommonItem, ShapePlayer>();
        private Dictionary<CommonItem, ISoundPlayer> playingYukkuriVoicePlayers = new Dictionary<CommonItem, ISoundPlayer>();

        /// <summary>
        /// Unlike the per-item maps, this one is keyed by CharacterSetting.
        /// </summary>
        private Dictionary<CharacterSetting, CharacterObjectPlayerAndStatus> playingCharacterObjectPlayers = new Dictionary<CharacterSetting, CharacterObjectPlayerAndStatus>();

        private Dictionary<CommonItem, AdditionalItemPlayers> playingAdditionalItemPlayers = new Dictionary<CommonItem, AdditionalItemPlayers>();

        private Canvas preview = new Canvas();

        private MoviePlayers moviePlayerType;

        private Point draggingPoint = new Point();

        private MouseMoveAction mouseMoveAction;
        private FrameworkElement draggingControl = null;
        private CommonItem draggingItem = null;

        private Cursor rotationCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/Resources/rotation.cur")).Stream);

        private UIElement wheelingControl = null;
        private CommonItem wheelingItem = null;

        /// <summary>
        /// The marker and its target control and item are set and cleared together;
        /// isResizeMarkerViewed is true while the marker is on the preview canvas.
        /// </summary>
        private ResizeMarker resizeMarker = new ResizeMarker();
        private FrameworkElement resizeMarkerTargetControl = null;
        private CommonItem resizeMarkerTargetItem = null;
        private bool isResizeMarkerViewed = false;

        /// <summary>
        /// While true, onMaxLengthChanged does not move character item ends.
        /// </summary>
        private bool isLoadingProject;

        public YMMTimelinePlayer(YukkuriMovieMakerProject _vm, MoviePlayers playerType)
        {
            this.project = _vm;

            //プロジェクトでアイテムが設定されていて、タイムラインにアイテムがない場合はこの段階でロード中と判定
            if (project.TimelineItems.Count > 0) isLoadingProject = true;
            else
                foreach (var item in project.COBaseItems)
                {
                    // One non-empty character item list is enough to mark the project as loading,
                    // so the loop stops at the first one.
                    if (item.Value.Count > 0)
                    {
                        isLoadingProject = true;
                        break;
                    }
                }

            moviePlayerType = playerType;

            this.Children.Add(preview);
            preview.PreviewMouseMove += preview_PreviewMouseMove;
            preview.PreviewMouseLeftButtonUp += preview_PreviewMouseLeftButtonUp;

            onVideoSizeChanged();
            preview.Background = new SolidColorBrush(Colors.Black);
            preview.ClipToBounds = true;

            this.ZoomChanged += YMMTimelinePlayer_ZoomChanged;
            this.SizeChanged += YMMTimelinePlayer_SizeChanged;
            project.TimelineItems.CollectionChanged += TimelineItems_CollectionChanged;
            // Removing the handler before adding it keeps this instance from holding it twice.
            project.COBaseItems.CollectionChanged -= COBaseItems_CollectionChanged;
            project.COBaseItems.CollectionChanged += COBaseItems_CollectionChanged;

            // One-shot timer that fires after 16 ms, so it does not tick again unless it is
            // restarted.
            playTimer.AutoReset = false;
            playTimer.Interval = 16;
            playTimer.Elapsed += playTimer_Elapsed;
        }

        /// <summary>
        /// プロジェクトが変更されたときに呼ばれる
        /// </summary>
        public override void LoadProject()
        {
            isLoadingProject = true;

            // The length never drops below 10 seconds. Items ending at 4 s and 7 s leave it at 10
            // s, while an item at 8 s with length 5 s raises it to 13 s.
            TimeSpan maxLength = new TimeSpan(0, 0, 10);

            //最初にすべてのアイテムを読み込み、最大の長さをもとめる
            foreach (var item in project.TimelineItems)
            {
                if (maxLength < item.TimelineX + item.Length)
                {
                    maxLength = item.TimelineX + item.Length;
                }
                // Invoke blocks until register has finished on the UI dispatcher, then the calling
                // thread sleeps 34 ms before the next item.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    register(item);
                }));
                Thread.Sleep(34);
            }

            foreach (var tis in project.COBaseItems)
            {
                // Unsubscribing first stops a repeated LoadProject from attaching the handler
                // twice to the same list.
                tis.Value.CollectionChanged -= TimelineItems_CollectionChanged;
                tis.Value.CollectionChanged += TimelineItems_CollectionChanged;
                foreach (var item in tis.Value)
                {
                    if (maxLength < item.TimelineX + item.Length)
                    {
                        maxLength = item.TimelineX + item.Length;
                    }
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        register(item);
                    }));
                    Thread.Sleep(34);
                }
            }

            //TimeSpanは、UIElementからアクセスできないので
            //オブジェクトの読み込みが終わってから書き換える
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MaxLength = maxLength;
            }));

            // The flag is cleared only after MaxLength has been assigned, so that assignment is
            // still made while loading is marked.
            isLoadingProject = false;
        }

        /// <summary>
        /// 最大の時間が変更されたときに、各アイテムをアップデート
        /// </summary>
        /// <param name="newValue"></param>
        /// <param name="oldValue"></param>
        protected override void onMaxLengthChanged(TimeSpan newValue, TimeSpan oldValue)
        {
            base.onMaxLengthChanged(newValue, oldValue);
            if (!isLoadingProject)
            {
                foreach (var tis in project.COBaseItems)
                {
                    foreach (var item in tis.Value)
                    {
                        // Only character items ending exactly at the old maximum follow it. With
                        // old 10 s, new 15 s and an item at 4 s, 4 s + 6 s = 10 s matches, so
                        // ItemEnd becomes 15 − 4 = 11 s. Items ending earlier keep their end.
                        if (item is CharacterBaseItem cItem && (cItem.TimelineX + cItem.Length) == oldValue)
                        {
                            cItem.ItemEnd = (newValue - cItem.TimelineX);
                        }
                    }
                }
            }
        }

        private void preview_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

            // Capture is released only when the dragged control still holds it. The drag state is
            // then cleared either way.
            if (draggingControl != null && draggingControl.IsMouseCaptured)
            {
                draggingControl.ReleaseMouseCapture();
            }
            draggingControl = null;
            draggingItem = null;

            if (isResizeMarkerViewed)
            {
                // The position is measured relative to the marker's target. A negative coordinate,
                // or one past Width or Height, counts as outside. For a 200×100 target, a release
                // at (250, 50) removes the marker, while (150, 50) keeps it.
                var p = e.GetPosition(resizeMarkerTargetControl);
                if (p.X < 0 || p.Y < 0 || resizeMarkerTargetControl.Width < p.X || resizeMarkerTargetControl.Height < p.Y)
                {
                    preview.Children.Remove(resizeMarker);
                    isResizeMarkerViewed = false;
                    resizeMarkerTargetControl = null;
                    resizeMarkerTargetItem = null;
                    this.Cursor = Cursors.Arrow;
                }
            }

            // Every release also clears IsReserving when a manager exists and resets the pending
            // move action, whatever drag was in progress.
            if (URManager != null) URManager.IsReserving = false;
            mouseMoveAction = MouseMoveAction.None;
        }
    }
}
