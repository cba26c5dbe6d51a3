/*
 * Runs the timeline view: scrolling and zoom, seeking on the meter, one selection across the main
 * list and the character track lists, mouse drags that move or resize items, and adding items from
 * buttons, the context menu, the voice box and file drops. The project in DataContext is the
 * shared state, and its TimelineViewOffset stores the horizontal scroll. A drag starts with mouse
 * capture, edits only after the system drag distance, and ends on LostMouseCapture, which also
 * releases the undo reservation. Additions go through addItem or URManager so they can be undone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// TimelineControl.xaml の相互作用ロジック
    /// </summary>
    public partial class TimelineControl : UserControl
    {
        /// <summary>
        /// Only project_PropertyChanged reads this; it follows the playhead while the value is
        /// Play.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(PlayStatus), typeof(TimelineControl), new PropertyMetadata(PlayStatus.Stop));
        public PlayStatus Status { get => (PlayStatus)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }

        /// <summary>
        /// The change callback passes the old zoom, which onZoomChanged needs to keep the playhead
        /// fixed on screen.
        /// </summary>
        public static readonly DependencyProperty TimelineZoomProperty = DependencyProperty.Register(nameof(TimelineZoom), typeof(double), typeof(TimelineControl), new PropertyMetadata(10.0, (d, e) => ((TimelineControl)d).onZoomChanged((double)e.OldValue)));
        public double TimelineZoom { get => (double)GetValue(TimelineZoomProperty); set => SetValue(TimelineZoomProperty, value); }

        /// <summary>
        /// Height changes call onZoomChanged with the current zoom as the old one, so the zoom
        /// difference term there is zero.
        /// </summary>
        public static readonly DependencyProperty LayerHeightProperty = DependencyProperty.Register(nameof(LayerHeight), typeof(double), typeof(TimelineControl), new PropertyMetadata(28.0, (d, e) => ((TimelineControl)d).onZoomChanged(((TimelineControl)d).TimelineZoom)));
        public double LayerHeight { get => (double)GetValue(LayerHeightProperty); set => SetValue(LayerHeightProperty, value); }

        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register(nameof(ItemHeight), typeof(double), typeof(TimelineControl), new PropertyMetadata(24.0, (d, e) => ((TimelineControl)d).onZoomChanged(((TimelineControl)d).TimelineZoom)));
        public double ItemHeight { get => (double)GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }

        /// <summary>
        /// Set by the owner; EditControl, EditWindow and CEWindow are null-checked before use.
        /// </summary>
        public ItemEditor EditControl { get; set; }
        public Window EditWindow { get; set; }
        public Window CEWindow { get; set; }
        public UndoRedoManager URManager { get; set; }
        public TimelinePlayer TLManager { get; set; }

        /// <summary>
        /// true の間は選択が変わってもアイテム編集に渡さない
        /// </summary>
        public bool IsSelectionSkipping { get; set; }

        /// <summary>
        /// 追加ボタンの名前ごとの読み込めるファイルの拡張子
        /// </summary>
        private static readonly Dictionary<string, string[]> fileExtensions = new Dictionary<string, string[]>
        {
            { "AddVideoButton", new[] { ".avi", ".mp4", ".wmv", ".mpg", ".mpeg" } },
            { "AddImageButton", new[] { ".bmp", ".jpg", ".jpeg", ".png" } },
            { "AddAudioButton", new[] { ".mp3", ".wav" } },
        };

        // ドラッグ中のアイテムとその一覧、掴んだ位置、ドラッグ開始時の位置
        private CommonItem dragItem;
        private ListBox dragList;
        private DragMode dragMode;
        private Point dragStart;
        /// <summary>
        /// Stays null until the pointer passes the drag threshold. While it is null, a mouse-up
        /// counts as a click and LostMouseCapture leaves the undo reservation alone.
        /// </summary>
        private Dictionary<CommonItem, TimelinePosition> dragOrigins;
        /// <summary>
        /// The grabbed item's ItemOffset and ItemEnd at drag start; resizing always works from
        /// these, not from the live values.
        /// </summary>
        private TimeSpan dragOffset;
        private TimeSpan dragEnd;
        // Ctrl を押さずに押したか(動かさずに離したときに押したアイテムだけを選ぶ)
        private bool dragIsPlainClick;

        // 右クリックした位置(コンテキストメニューからの追加先)
        private Point menuPoint;

        public TimelineControl()
        {
            InitializeComponent();

            // レイヤーごとのミュート
            for (int i = 0; i < 80; i++)
            {
                // Creates 80 buttons labelled 1 to 80, each bound to Filter.LayerFilter at its
                // zero-based index on the project and sized to this control's LayerHeight.
                var button = new ToggleButton() { Content = (i + 1).ToString(), ToolTip = "ミュート" };
                button.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Filter.LayerFilter[" + i + "]"));
                button.SetBinding(HeightProperty, new Binding("LayerHeight") { Source = this });
                LayerPanel.Children.Add(button);
            }
        }

        private void this_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var old = e.OldValue as YukkuriMovieMakerProject;
            // Detaching from the old project stops it from scrolling this control after a switch.
            if (old != null) old.PropertyChanged -= project_PropertyChanged;
            var project = e.NewValue as YukkuriMovieMakerProject;
            if (project == null) return;
            project.PropertyChanged += project_PropertyChanged;
            ModeChangeButton.Content = EnumEx.ToStringEx(AppSetting.GetInstance().AddMode);
            // 保存されていた表示位置を復元する
            var offset = project.TimelineViewOffset.TotalMilliseconds * TimelineZoom / 100;
            project.TimelineZoomChanged(TimelineZoom);
            TimelineScroll.ScrollToHorizontalOffset(offset);
        }

        /// <summary>
        /// ズーム倍率や行の高さが変わったときに描き直し、AppSetting.ZoomChangedAction に従って
        /// 再生位置か表示位置が画面上で動かないようにスクロールする
        /// </summary>
        private void onZoomChanged(double oldZoom)
        {
            var project = DataContext as YukkuriMovieMakerProject;
            if (project == null) return;
            // KeepCurrentPosition shifts the offset by how far the playhead moved. With offset
            // 1000 px, playhead 20000 ms and zoom going from 10 to 12.5, the result is 1000 +
            // 20000 * 2.5 / 100 = 1500, so the playhead stays 1000 px from the left edge.
            // Otherwise the saved view start is rescaled to the new zoom.
            double offset = AppSetting.GetInstance().ZoomChangedAction == TimelineZoomChangedAction.KeepCurrentPosition
                ? TimelineScroll.HorizontalOffset + project.CurrentPosition.TotalMilliseconds * (TimelineZoom - oldZoom) / 100
                : project.TimelineViewOffset.TotalMilliseconds * TimelineZoom / 100;
            project.TimelineZoomChanged(TimelineZoom);
            TimelineScroll.ScrollToHorizontalOffset(offset);
        }

        /// <summary>
        /// 再生中は再生位置が見える範囲にスクロールする
        /// </summary>
        private void project_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CurrentPosition" || Status != PlayStatus.Play) return;
            double x = ((YukkuriMovieMakerProject)sender).CurrentPosition.TotalMilliseconds * TimespanToDoubleConverter.SizeRate;
            // When the playhead leaves the viewport on either side, it is scrolled to the left
            // edge.
            if (x < TimelineScroll.HorizontalOffset || x > TimelineScroll.HorizontalOffset + TimelineScroll.ViewportWidth)
                TimelineScroll.ScrollToHorizontalOffset(x);
        }

        private void TimelineScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Keeps the layer buttons level with the rows and saves the view start as time, so
            // with SizeRate 0.1, 500 px is stored as 5000 ms.
            LayerScroll.ScrollToVerticalOffset(e.VerticalOffset);
            var project = DataContext as YukkuriMovieMakerProject;
            if (project != null) project.TimelineViewOffset = TimeSpan.FromMilliseconds(e.HorizontalOffset / TimespanToDoubleConverter.SizeRate);
        }

        /// <summary>
        /// レイヤーの列の上のホイールはタイムラインをスクロールし、レイヤーのボタンを行にそろえたままにする
        /// </summary>
        private void LayerScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Handled stops the layer column from scrolling on its own; the copy raised on
            // TimelineScroll scrolls the timeline, and TimelineScroll_ScrollChanged then aligns
            // the layer column.
            e.Handled = true;
            TimelineScroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent });
        }

        private void TimelineScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only Ctrl alone zooms; Ctrl with Shift, or no modifier, scrolls as usual.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            // Each notch multiplies the zoom by 1.25 or 0.8, so 10 becomes 12.5 and then goes back
            // to 10. SetCurrentValue keeps any binding on TimelineZoom.
            SetCurrentValue(TimelineZoomProperty, TimelineZoom * (e.Delta > 0 ? 1.25 : 0.8));
            e.Handled = true;
        }

        #region 目盛り(クリックで再生位置を移動)
        private void Meter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing keeps seeking while the pointer is dragged outside the meter, until the
            // button is released.
            Meter.CaptureMouse();
            seek(e);
        }

        private void Meter_MouseMove(object sender, MouseEventArgs e)
        {
            if (Meter.IsMouseCaptured) seek(e);
        }

        private void Meter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Meter.ReleaseMouseCapture();
        }

        private void seek(MouseEventArgs e)
        {
            var project = DataContext as YukkuriMovieMakerProject;
            if (project == null) return;
            // The click x is turned into time and added to the view start; with SizeRate 0.1, 300
            // px after a 10000 ms view start seeks to 13000 ms. Results before zero are clamped to
            // zero.
            var position = project.TimelineViewOffset + TimeSpan.FromMilliseconds(e.GetPosition(Meter).X / TimespanToDoubleConverter.SizeRate);
            project.CurrentPosition = position < TimeSpan.Zero ? TimeSpan.Zero : position;
        }
        #endregion

        #region 選択・ミュート・キャラクター
        private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When several items are added at once, the last one goes to the editor.
            if (e.AddedItems.Count > 0) showInEditor(e.AddedItems[e.AddedItems.Count - 1]);
        }

        private void showInEditor(object item)
        {
            // When EditWindow is set, it is shown each time an item is passed to the editor.
            if (IsSelectionSkipping || EditControl == null) return;
            EditControl.DataContext = item;
            if (EditWindow != null) EditWindow.Show();
        }

        private void CharacterMuteButton_Click(object sender, RoutedEventArgs e)
        {
            var project = DataContext as YukkuriMovieMakerProject;
            var button = (ToggleButton)sender;
            // The button's Tag must be a CharacterSetting; its checked state is stored as that
            // character's mute flag.
            if (project != null) project.Filter.CharacterFilter[(CharacterSetting)button.Tag] = button.IsChecked == true;
        }

        /// <summary>
        /// トラックが作り直されたときも、ボタンにフィルターのミュートを出す
        /// </summary>
        private void CharacterMuteButton_Loaded(object sender, RoutedEventArgs e)
        {
            var project = DataContext as YukkuriMovieMakerProject;
            var button = (ToggleButton)sender;
            var character = button.Tag as CharacterSetting;
            // A character with no entry in CharacterFilter shows as not muted.
            button.IsChecked = project != null && character != null && project.Filter.CharacterFilter.ContainsKey(character) && project.Filter.CharacterFilter[character];
        }

        /// <summary>
        /// キャラクタートラックの一覧(COBaseTimelineTrackListBox)
        /// </summary>
        internal IEnumerable<ListBox> TrackLists()
        {
            // Walks the character rows and yields the track ListBox of each realized container;
            // rows without a generated container or template part are skipped.
            for (int i = 0; i < COBaseTimeline.Items.Count; i++)
            {
                var container = COBaseTimeline.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                var presenter = container == null ? null : ControlUtil.FindVisualChild<ContentPresenter>(container);
                var list = presenter == null ? null : COBaseTimeline.ItemTemplate.FindName("COBaseTimelineTrackListBox", presenter) as ListBox;
                if (list != null) yield return list;
            }
        }

        /// <summary>
        /// 選んでいるキャラクターをキャラクター編集ウインドウで開く
        /// </summary>
        private void CharacterEditButton_Click(object sender, RoutedEventArgs e)
        {
            if (CEWindow == null) return;
            // Moves the current item of the default collection view over the window's DataContext
            // to the selected character before showing the window.
            if (CEWindow.DataContext != null && CharactersCB.SelectedItem != null)
                CollectionViewSource.GetDefaultView(CEWindow.DataContext).MoveCurrentTo(CharactersCB.SelectedItem);
            CEWindow.Show();
            CEWindow.Activate();
        }
        #endregion

        #region ドラッグ(移動・長さの変更)
        private void Item_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var container = (ListBoxItem)sender;
            var list = (ListBox)ItemsControl.ItemsControlFromItemContainer(container);
            // 選択はここで行い、ListBox のドラッグによる範囲選択を起こさない
            if (Keyboard.Modifiers == ModifierKeys.Control) container.IsSelected = !container.IsSelected;
            else
            {
                // 本体と全トラックを通して一つの選択にする。選択中のアイテムを押したときは、まとめて動かせるよう
                // その一覧の選択を残し、動かさずに離したときに押したアイテムだけにする
                foreach (var other in TrackLists().Concat(new[] { Body }).Where(x => x != list)) other.UnselectAll();
                if (!container.IsSelected) list.SelectedItem = container.DataContext;
                else showInEditor(container.DataContext);
            }
            e.Handled = true;
            container.Focus();
            // A Ctrl-click that just deselected the item does not start a drag.
            if (!container.IsSelected) return;

            dragItem = (CommonItem)container.DataContext;
            dragList = list;
            dragIsPlainClick = Keyboard.Modifiers != ModifierKeys.Control;
            var edge = e.OriginalSource as FrameworkElement;
            // Resize grips are recognised by a DragMode in the Tag of the element hit; anything
            // else moves the item.
            dragMode = edge != null && edge.Tag is DragMode ? (DragMode)edge.Tag : DragMode.Normal;
            dragStart = e.GetPosition(this);
            dragOrigins = null;
            // Capture keeps MouseMove and MouseLeftButtonUp on this container, and losing it in
            // any way ends the drag in Item_LostMouseCapture.
            container.CaptureMouse();
        }

        private void Item_MouseMove(object sender, MouseEventArgs e)
        {
            var project = DataContext as YukkuriMovieMakerProject;
            // Moves without the left button, a project or URManager are ignored.
            if (dragItem == null || project == null || URManager == null || e.LeftButton != MouseButtonState.Pressed) return;
            Vector d = e.GetPosition(this) - dragStart;
            if (dragOrigins == null)
            {
                // Movement under the system drag distance on both axes is still treated as a
                // click.
                if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // ドラッグ全体で一回のアンドゥにする
                URManager.IsReserving = true;
                // Snapshots the start positions of every item selected in the grabbed list, so all
                // of them move together and each step is measured from the start.
                dragOrigins = dragList.SelectedItems.Cast<CommonItem>().ToDictionary(x => x, x => x.TLPos);
                dragOffset = dragItem.ItemOffset;
                dragEnd = dragItem.ItemEnd;
            }
            var timeline = (ObservableCollection<CommonItem>)dragList.ItemsSource;
            // A drag inside a character track also snaps against the main timeline items.
            var snapTargets = timeline == project.TimelineItems ? new[] { timeline } : new[] { timeline, project.TimelineItems };
            var origin = dragOrigins[dragItem];
            // Horizontal pointer movement as time: with SizeRate 0.1, 50 px is 500 ms.
            var time = TimeSpan.FromMilliseconds(d.X / TimespanToDoubleConverter.SizeRate);

            if (dragMode == DragMode.Normal)
            {
                // 開始時の位置からの移動量を、今の位置からの移動量に直す
                var dragTime = origin.TimelineX + time - dragItem.TimelineX;
                // Only the main timeline changes layers; with LayerHeight 28, a 40 px vertical
                // move rounds to one layer below the start layer.
                int layerDelta = timeline == project.TimelineItems ? origin.TimelineY + (int)Math.Round(d.Y / LayerHeight) - dragItem.TimelineY : 0;
                // 他のアイテムと重なるときは動かさない
                if (!TimelineUtil.CheckAndSnapTimelineItemCompete(snapTargets, dragOrigins.Keys, project.CurrentPosition, TimelineZoom, ref layerDelta, ref dragTime)) return;
                // 結モードでは、同じレイヤーでつながったボイスとの境目も動かしてつなげたままにする
                // (動かすボイスの前のボイスの終わりは dragTime 伸ばし、後ろにつながる動かすボイスの終わりは dragTime 縮める)
                var joins = new List<KeyValuePair<CommonItem, TimeSpan>>();
                // Joins are collected only when the move stays on the same layer and AddMode is
                // Renketsu; a zero dragTime is applied by neither loop below.
                if (layerDelta == 0 && AppSetting.GetInstance().AddMode == VoiceAddMode.Renketsu)
                    foreach (var voice in dragOrigins.Keys.OfType<VoiceItem>())
                        foreach (var other in timeline.OfType<VoiceItem>().Where(x => !dragOrigins.ContainsKey(x) && x.TimelineY == voice.TimelineY))
                        {
                            if (other.TimelineX + other.Length == voice.TimelineX) joins.Add(new KeyValuePair<CommonItem, TimeSpan>(other, dragTime));
                            if (voice.TimelineX + voice.Length == other.TimelineX) joins.Add(new KeyValuePair<CommonItem, TimeSpan>(voice, -dragTime));
                        }
                // 長さを変えると重なりで別のレイヤーへ移るので、縮めるのは動かす前、伸ばすのは動かした後にする
                foreach (var join in joins.Where(x => x.Value < TimeSpan.Zero)) join.Key.ItemEnd += join.Value;
                // 移動先を空けておくため、動かす向きの先にあるアイテムから動かす
                var items = layerDelta > 0 ? dragOrigins.Keys.OrderByDescending(x => x.TimelineY) : dragOrigins.Keys.OrderBy(x => x.TimelineY);
                // ToList fixes the order before TimelineY starts changing.
                foreach (var item in items.ToList())
                {
                    item.TimelineX += dragTime;
                    item.TimelineY += layerDelta;
                }
                foreach (var join in joins.Where(x => x.Value > TimeSpan.Zero)) join.Key.ItemEnd += join.Value;
                return;
            }

            // A SpeedRate of 0 is treated as 1. Timeline length is the source span divided by
            // speed, so 4000 ms of source at speed 2 is 2000 ms.
            double speed = dragItem.SpeedRate == 0 ? 1 : dragItem.SpeedRate;
            var length = TimeSpan.FromMilliseconds((dragEnd - dragOffset).TotalMilliseconds / speed);
            if (dragMode == DragMode.Right)
            {
                // ボイスは声の終わりにもスナップする
                var snapPositions = new List<TimeSpan>();
                // A negative SnapLength adds no extra snap point.
                if (dragItem.SnapLength >= TimeSpan.Zero) snapPositions.Add(origin.TimelineX + dragItem.SnapLength);
                var delta = TimelineUtil.GetSnappedTimeForChangeTimelineItemsSize(snapTargets, dragItem, origin.TimelineX + length, time, snapPositions, TimelineZoom, project.CurrentPosition);
                // The snapped timeline delta is scaled back to source time, so 300 ms at speed 2
                // extends ItemEnd by 600 ms.
                dragItem.ItemEnd = dragEnd + TimeSpan.FromMilliseconds(delta.TotalMilliseconds * speed);
            }
            else
            {
                var delta = TimelineUtil.GetSnappedTimeForChangeTimelineItemsSize(snapTargets, dragItem, origin.TimelineX, time, new List<TimeSpan>(), TimelineZoom, project.CurrentPosition);
                // Clamped so the start never passes the end and never goes before zero.
                if (delta > length) delta = length;
                if (origin.TimelineX + delta < TimeSpan.Zero) delta = -origin.TimelineX;
                // 素材の先頭より前まで伸ばすときは、その分を終わりの側で伸ばす
                var offset = dragOffset + TimeSpan.FromMilliseconds(delta.TotalMilliseconds * speed);
                // 長さを変えるときに空きレイヤーを探すので、先に開始位置を動かしておく
                dragItem.TimelineX = origin.TimelineX + delta;
                // At speed 1, ItemOffset 500 and a delta of -1000 give an offset of -500.
                // ItemOffset then becomes 0 and ItemEnd grows by 500, so the item becomes 1000 ms
                // longer as its start moves 1000 ms earlier.
                dragItem.ItemEnd = offset < TimeSpan.Zero ? dragEnd - offset : dragEnd;
                dragItem.ItemOffset = offset < TimeSpan.Zero ? TimeSpan.Zero : offset;
            }
        }

        private void Item_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A plain click on one item of a multi-selection, without dragging, narrows the
            // selection to that item.
            if (dragItem != null && dragOrigins == null && dragIsPlainClick && dragList.SelectedItems.Count > 1)
            {
                dragList.UnselectAll();
                dragList.SelectedItem = dragItem;
            }
            ((ListBoxItem)sender).ReleaseMouseCapture();
        }

        private void Item_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Only a drag that passed the threshold holds the undo reservation, so only then is it
            // released.
            if (dragOrigins != null)
            {
                URManager.IsReserving = false;
                // 移動先のレイヤーのミュートを反映する
                (DataContext as YukkuriMovieMakerProject)?.FilterUpdate(null, null);
            }
            // Cleared on any loss of capture, so the next press starts fresh.
            dragItem = null;
            dragOrigins = null;
        }
        #endregion

        #region アイテムの追加
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Name selects the item kind; -1 for both values means the default layer
            // and the current position.
            AddItemButton(((FrameworkElement)sender).Name, -1, -1);
        }

        private void SerihuTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter adds a voice the same way as the voice button.
            if (e.Key == Key.Enter) AddItemButton("AddVoiceButton", -1, -1);
        }

        private void TimelineArea_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembered so that AddMenu_Click can place the item where the menu was opened.
            menuPoint = e.GetPosition(TimelineArea);
        }

        private void AddMenu_Click(object sender, RoutedEventArgs e)
        {
            // The point becomes a layer and milliseconds by truncation: y 70 with LayerHeight 28
            // is layer 2, and x 1234 with SizeRate 0.1 is 12340 ms. A non-negative position also
            // turns off the voice add mode.
            AddItemButton((string)((MenuItem)sender).Tag, (int)(menuPoint.Y / LayerHeight), (int)(menuPoint.X / TimespanToDoubleConverter.SizeRate));
        }

        private void TimelineArea_Drop(object sender, DragEventArgs e)
        {
            // Drops other than files are ignored.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            var point = e.GetPosition(TimelineArea);
            if (files != null) AddFileToTimeline(files, TimeSpan.FromMilliseconds(point.X / TimespanToDoubleConverter.SizeRate), (int)(point.Y / LayerHeight));
        }

        /// <summary>
        /// 追加ボタンの名前のアイテムを追加する。
        /// layer が -1 なら種類ごとの既定のレイヤー、position(ミリ秒)が -1 なら再生位置(ボイスは追加モードに従う)に置く。
        /// </summary>
        public void AddItemButton(string buttonName, int layer, int position)
        {
            var project = DataContext as YukkuriMovieMakerProject;
            if (project == null || URManager == null) return;
            var setting = AppSetting.GetInstance();
            var time = position < 0 ? project.CurrentPosition : TimeSpan.FromMilliseconds(position);
            int defaultLayer;
            if (buttonName == "AddVoiceButton")
            {
                // The add mode applies only when no explicit position was given, so voices added
                // from the context menu stay where clicked.
                addVoice(project, layer, time, position < 0);
            }
            else if (fileExtensions.ContainsKey(buttonName))
            {
                string[] files = null;
                // The default file for the kind is used as the dialog's initial name, or added
                // directly when no dialog is shown.
                string defaultFile = buttonName == "AddVideoButton" ? setting.VideoDefault.FilePath : buttonName == "AddImageButton" ? setting.ImageDefault.FilePath : setting.AudioDefault.FilePath;
                if (setting.IsShowDialogWhenAddItem)
                {
                    var dialog = new OpenFileDialog() { Multiselect = true, FileName = defaultFile, Filter = "対応ファイル|*" + string.Join(";*", fileExtensions[buttonName]) };
                    // Cancelling the dialog adds nothing, not even an empty-file item.
                    if (dialog.ShowDialog() != true) return;
                    files = dialog.FileNames;
                }
                else if (!string.IsNullOrEmpty(defaultFile))
                {
                    files = new[] { defaultFile };
                }
                // ダイアログを出さず既定のファイルも無いときは、許可されていればファイルの無いアイテムにする
                if (files != null)
                    AddFileToTimeline(files, time, layer);
                else if (setting.AllowEmptyFileItem)
                    addItem(project, createItem(buttonName, "", out defaultLayer), time, layer < 0 ? defaultLayer : layer);
            }
            else
            {
                // Other kinds, such as AddShapeButton and AddJimakuButton, get an item with no
                // file; an unknown name gives null and nothing is added.
                var item = createItem(buttonName, "", out defaultLayer);
                if (item != null) addItem(project, item, time, layer < 0 ? defaultLayer : layer);
            }
        }

        /// <summary>
        /// 動画・画像・音声ファイルを拡張子で見分けて追加する。layer が -1 なら種類ごとの既定のレイヤーに置く。
        /// </summary>
        public void AddFileToTimeline(string[] files, TimeSpan position, int layer)
        {
            var project = DataContext as YukkuriMovieMakerProject;
            if (project == null || URManager == null) return;
            var setting = AppSetting.GetInstance();
            foreach (string file in files)
            {
                // Extensions are compared lowercased, so File.PNG counts as an image; files with
                // no listed extension are skipped.
                string kind = fileExtensions.FirstOrDefault(x => x.Value.Contains(Path.GetExtension(file).ToLower())).Key;
                if (kind == null) continue;
                int defaultLayer;
                // Every file is given the same requested position and layer;
                // TimelineUtil.GetTimelineY in addItem picks the final layer.
                addItem(project, createItem(kind, file, out defaultLayer), position, layer < 0 ? defaultLayer : layer);
                // Each added file is recorded as recent and, when the matching setting allows,
                // becomes the default item's file for later additions.
                setting.AddRecentFile(file);
                // 既定のアイテムのファイル名を読み込んだファイルにする
                if (kind == "AddVideoButton" && setting.IsReadFileNameByDefaultVideoItem) setting.VideoDefault.FilePath = file;
                if (kind == "AddImageButton" && setting.IsReadFileNameByDefault) setting.ImageDefault.FilePath = file;
                if (kind == "AddAudioButton" && setting.IsReadFileNameByDefaultAudioItem) setting.AudioDefault.FilePath = file;
            }
        }

        /// <summary>
        /// 種類ごとの既定のアイテム・色・長さで新しいアイテムを作る。layer にはその種類の既定のレイヤーを返す。
        /// </summary>
        private CommonItem createItem(string buttonName, string file, out int layer)
        {
            var setting = AppSetting.GetInstance();
            CommonItem item;
            TimeSpan length;
            switch (buttonName)
            {
                case "AddVideoButton":
                    // Each kind starts from a clone of its configured default item, then takes its
                    // file and the configured head and foot colors.
                    var video = (VideoItem)setting.VideoDefault.GetClone();
                    video.FilePath = file;
                    video.HeadColor = setting.VideoHeadColor;
                    video.FootColor = setting.VideoFootColor;
                    // A reported length of zero falls back to the configured video length; audio
                    // below does the same.
                    length = VideoStatusManager.GetStatus(file).Length;
                    if (length == TimeSpan.Zero) length = setting.VideoLength;
                    layer = setting.VideoLayer;
                    item = video;
                    break;
                case "AddAudioButton":
                    var audio = (AudioItem)setting.AudioDefault.GetClone();
                    audio.FilePath = file;
                    audio.HeadColor = setting.AudioHeadColor;
                    audio.FootColor = setting.AudioFootColor;
                    length = AudioStatusManager.GetStatus(file).Length;
                    if (length == TimeSpan.Zero) length = setting.AudioLength;
                    layer = setting.AudioLayer;
                    item = audio;
                    break;
                case "AddImageButton":
                    var image = (ImageItem)setting.ImageDefault.GetClone();
                    image.FilePath = file;
                    image.HeadColor = setting.ImageHeadColor;
                    image.FootColor = setting.ImageFootColor;
                    length = setting.ImageLength;
                    layer = setting.ImageLayer;
                    item = image;
                    break;
                case "AddShapeButton":
                    item = setting.ShapeDefault.GetClone();
                    item.HeadColor = setting.ShapeHeadColor;
                    item.FootColor = setting.ShapeFootColor;
                    length = setting.ShapeLength;
                    layer = setting.ShapeLayer;
                    break;
                case "AddJimakuButton":
                    item = setting.JimakuDefaultItem.GetClone();
                    item.HeadColor = setting.JimakuHeadColor;
                    item.FootColor = setting.JimakuFootColor;
                    length = setting.JimakuLength;
                    layer = setting.JimakuLayer;
                    break;
                case "AddFaceSetButton":
                    // 色はキャラクターのもの
                    item = new FaceSetItem() { Character = CharactersCB.SelectedItem as CharacterSetting };
                    length = setting.FaceLength;
                    layer = setting.FaceLayer;
                    break;
                default:
                    // Unknown kinds return null with layer 0.
                    layer = 0;
                    return null;
            }
            // ItemEnd is set relative to the clone's ItemOffset, so the span between them equals
            // length.
            item.ItemEnd = item.ItemOffset + length;
            return item;
        }

        /// <summary>
        /// 選んでいるキャラクターのボイスを、入力欄のセリフで追加する
        /// </summary>
        private void addVoice(YukkuriMovieMakerProject project, int layer, TimeSpan time, bool useAddMode)
        {
            var setting = AppSetting.GetInstance();
            var character = CharactersCB.SelectedItem as CharacterSetting;
            if (character == null) return;
            string text = SerihuTextBox.Text;
            // Both ASCII and full-width commas are replaced when IsRemoveComma is set.
            if (setting.IsRemoveComma) text = text.Replace(",", "、").Replace("，", "、");

            // 追：最後のボイスの後ろ、結：再生位置より前のボイスの後ろにつなげる
            var voiceEnds = project.TimelineItems.OfType<VoiceItem>().Select(x => x.TimelineX + x.Length);
            if (useAddMode && setting.AddMode == VoiceAddMode.Add)
                time = voiceEnds.DefaultIfEmpty(time).Max();
            if (useAddMode && setting.AddMode == VoiceAddMode.Renketsu)
                time = voiceEnds.Where(x => x <= time).DefaultIfEmpty(time).Max();

            // Serihu and Hatsuon both start as the typed text.
            var item = new VoiceItem() { VoiceInterval = setting.VoiceInterval, Character = character, Serihu = text, Hatsuon = text };
            // 声が無いときは既定の長さにする
            if (item.VoiceSpan == TimeSpan.Zero) item.ItemEnd = setting.VoiceLength;
            addItem(project, item, time, layer < 0 ? setting.VoiceLayer : layer);
            // The input box is cleared so the next line can be typed at once.
            SerihuTextBox.Clear();

            // 追・結・連は次のセリフが続くように再生位置を終わりへ進める
            if (useAddMode && (setting.AddMode == VoiceAddMode.Add || setting.AddMode == VoiceAddMode.Renketsu || setting.AddMode == VoiceAddMode.Ren))
                project.CurrentPosition = item.TimelineX + item.Length;

            // キャラクターのC.O.ベースアイテムが無い位置なら自動で追加する
            if (setting.IsAddCOBaseItemAutomatically && character.UseCharacterObject && project.COBaseItems.ContainsKey(character)
                && !project.COBaseItems[character].Any(x => x.TimelineX <= item.TimelineX && item.TimelineX < x.TimelineX + x.Length))
            {
                // The new base item starts with the voice and lasts COBaseLength.
                var baseItem = new CharacterBaseItem() { Character = character, TimelineX = item.TimelineX };
                baseItem.ItemEnd = setting.COBaseLength;
                URManager.Add(baseItem, project.COBaseItems[character]);
            }
        }

        /// <summary>
        /// 空いているレイヤーに置き、アンドゥ管理を通してタイムラインに加える
        /// </summary>
        private void addItem(YukkuriMovieMakerProject project, CommonItem item, TimeSpan time, int layer)
        {
            item.TimelineX = time;
            // The layer comes from TimelineUtil.GetTimelineY, given the requested layer and the
            // time just set.
            item.TimelineY = TimelineUtil.GetTimelineY(project.TimelineItems, item, layer, time);
            // Added through URManager so it can be undone.
            URManager.Add(item, project.TimelineItems);
            // ミュートしているレイヤーに置いたときはミュートする
            project.FilterUpdate(null, null);
            // Selecting it in Body raises SelectionChanged, which passes it to the editor.
            if (AppSetting.GetInstance().IsShowEditWindowWhenAddItem) Body.SelectedItem = item;
        }
        #endregion
    }
}
