/*
 * Wires the timeline player's preview surface to the timeline items it shows. A wheel turn, a
 * press or a hover on a rendered control is first mapped back to its item by a reverse search of
 * the playing-player dictionaries. Wheel turns change the item's subtitle size, zoom or shape
 * size. A press decides between rotating and moving from where it lands. Hover places a resize
 * marker that mirrors the control's size, position and transform. Register and remove keep the
 * player dictionaries and preview children in step with the project's item collections, and
 * further handlers pass on master volume, fit the preview scale to the control size, write
 * subtitle PNGs and re-run item updates on seek while not playing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace YukkuriMovieMaker_v3
{
    public partial class YMMTimelinePlayer : TimelinePlayer
    {
        /// <summary>
        /// 45°単位に修正
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        private double fixAngle(double angle)
        {
            // Snaps to the nearest multiple of 45. For 100 degrees, 100/45 = 2.22 rounds to 2,
            // giving 90. Math.Round sends midpoints to the even integer, so 67.5 gives 1.5, then
            // 2, then 90, while 22.5 gives 0.5, then 0, then 0.
            double fix = angle / 45;
            fix = Math.Round(fix);
            return fix * 45;
        }

        /// <summary>
        /// Finds the timeline item that owns a preview control by scanning the playing-player
        /// dictionaries for the control as a value. It returns null for an unknown control or for a
        /// control of any other type. Each lookup is a linear search, so its cost grows with the
        /// number of playing items.
        /// </summary>
        private CommonItem getCommonItemByUIElement(UIElement from)
        {
            CommonItem item = null;
            // The type tests run in this order and only the first match is searched, so a control
            // is looked for only in the dictionaries tied to that type.
            if (from is MoviePlayer)
            {
                var control = from as MoviePlayer;
                foreach (var kv in playingMoviePlayers)
                {
                    if (kv.Value == control)
                    {
                        item = kv.Key;
                        break;
                    }
                }
            }
            else if (from is Image)
            {
                foreach (var kv in playingImagePlayers)
                {
                    if (kv.Value == from)
                    {
                        item = kv.Key;
                        break;
                    }
                }
                // Images not owned directly by an item can belong to the image players grouped
                // under a voice item. The key returned is the inner dictionary's key, not the
                // voice item.
                if (item == null)
                {
                    foreach (var kv in playingAdditionalItemPlayers)
                    {
                        // The found flag carries the inner break out to the outer loop, so the
                        // first match wins.
                        var found = false;
                        foreach (var ikv in kv.Value.ImagePlayers)
                        {
                            if (ikv.Value == from)
                            {
                                item = ikv.Key;
                                found = true;
                                break;
                            }
                        }
                        if (found)
                        {
                            break;
                        }
                    }
                }
            }
            else if (from is Canvas)
            {
                foreach (var kv in playingCharacterObjectPlayers)
                {
                    var cs = kv.Key;
                    var cap = kv.Value;
                    // The character canvas is keyed by character, not by item, so the item
                    // returned is the player's current Owner.
                    if (cap.Player.characterCanvas == from)
                    {
                        item = cap.Owner;
                        break;
                    }
                }
            }
            else if(from is ShapePlayer)
            {
                foreach (var kv in playingShapePlayers)
                {
                    if (kv.Value == from)
                    {
                        item = kv.Key;
                        break;
                    }
                }
                if (item == null)
                {
                    foreach (var kv in playingAdditionalItemPlayers)
                    {
                        var found = false;
                        foreach (var ikv in kv.Value.ShapePlayers)
                        {
                            if (ikv.Value == from)
                            {
                                item = ikv.Key;
                                found = true;
                                break;
                            }
                        }
                        if (found)
                        {
                            break;
                        }
                    }
                }
            }
            // Null when nothing matched. Callers then fall through every type branch.
            return item;
        }

        private void previewPlayerControl_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            var control = sender as UIElement;
            // The item is looked up only when the wheel moves over a different control, and the
            // result is kept in wheelingItem. A shared character canvas is looked up every time,
            // because its owning item changes with the playhead.
            if (wheelingControl != control || control is Canvas)
            {
                wheelingControl = control;
                wheelingItem = getCommonItemByUIElement(control);
            }

            CommonItem item = wheelingItem;

            if (item is JimakuItem)
            {
                var ji = (JimakuItem)item;
                // Delta is an int, so this is integer division. A standard 120 notch adds 1 to the
                // size, -120 subtracts 1, and any delta under 100 in magnitude changes nothing.
                ji.JimakuSetting.Size += e.Delta / 100;
            }else if(item is VoiceItem)
            {
                var vi = item as VoiceItem;
                if (vi.Character != null)
                {
                    // Before editing, a voice item that uses the character's subtitle setting is
                    // switched to its own clone of that setting. The wheel then changes only this
                    // item and not the character's shared setting. With no character, the item's
                    // current setting is edited as it is.
                    if(vi.UseJimaku != UseJimakuSetting.UseOriginalSetting)
                    {
                        vi.UseJimaku = UseJimakuSetting.UseOriginalSetting;
                        vi.JimakuSetting = vi.Character.JimakuItemSetting.GetClone();
                    }
                }
                vi.JimakuSetting.Size += (e.Delta / 100);
            }
            else if (item is ImageItem)
            {
                var ii = (ImageItem)item;
                // Zoom moves by Delta/10000, so one 120 notch changes the zoom by 0.012. The end
                // value starts from 0 when unset, but it is only written back below if it already
                // exists.
                var newzoom = ii.Zoom + ((e.Delta / 10000.0));
                var newzoom2 = (ii.Zoom2 == null ? 0 : ii.Zoom2.Value) + ((e.Delta / 10000.0));

                if (EnumEx.IsMoveVal1(ii.ZoomAnm))
                {
                    ii.Zoom = newzoom;
                }
                // EnumEx decides from the animation mode whether the start value, the end value or
                // both take the step. An unset Zoom2 stays unset.
                if (EnumEx.IsMoveVal2(ii.ZoomAnm))
                {
                    if (ii.Zoom2 != null)
                    {
                        ii.Zoom2 = newzoom2;
                    }
                }
            }
            else if (item is ShapeItem)
            {
                var ii = (ShapeItem)item;
                // Shape size moves by Delta/100 in floating point, so one 120 notch adds 1.2.
                var newzoom = ii.Size + ((e.Delta / 100.0));
                var newzoom2 = (ii.Size2 == null ? 0 : ii.Size2.Value) + ((e.Delta / 100.0));

                if (EnumEx.IsMoveVal1(ii.SizeAnm))
                {
                    ii.Size = newzoom;
                }
                if (EnumEx.IsMoveVal2(ii.SizeAnm))
                {
                    if (ii.Size2 != null)
                    {
                        ii.Size2 = newzoom2;
                    }
                }
            }
            else if (item is VideoItem)
            {
                var ii = (VideoItem)item;
                var newzoom = ii.Zoom + ((e.Delta / 10000.0));
                var newzoom2 = (ii.Zoom2 == null ? 0 : ii.Zoom2.Value) + ((e.Delta / 10000.0));

                if (EnumEx.IsMoveVal1(ii.ZoomAnm))
                {
                    ii.Zoom = newzoom;
                }
                if (EnumEx.IsMoveVal2(ii.ZoomAnm))
                {
                    if (ii.Zoom2 != null)
                    {
                        ii.Zoom2 = newzoom2;
                    }
                }
            }
            else if (item is CharacterBaseItem)
            {
                var ii = (item as CharacterBaseItem);
                // The item's own zoom falls back to the character's zoom. If both are null,
                // newzoom is null and the item's zoom is written back as null, so no step is
                // applied.
                var baseZoom = ii.COBaseSetting.Zoom == null ? ii.Character.COBaseSetting.Zoom : ii.COBaseSetting.Zoom.Value;
                double? newzoom = baseZoom==null?(double?)null:((double)baseZoom + ((e.Delta / 10000.0)));
                var newzoom2 = (ii.COBaseSetting.Zoom2 == null ? 0 : ii.COBaseSetting.Zoom2.Value) + ((e.Delta / 10000.0));
                if (EnumEx.IsMoveVal1(ii.COBaseSetting.ZoomAnm))
                {
                    ii.COBaseSetting.Zoom = newzoom;
                }
                if (EnumEx.IsMoveVal2(ii.COBaseSetting.ZoomAnm))
                {
                    if (ii.COBaseSetting.Zoom2 != null)
                    {
                        ii.COBaseSetting.Zoom2 = newzoom2;
                    }
                }
            }

            // Refreshes the marker even when no item matched, so it follows the size just changed.
            setResizeMarkerStatus();
        }

        /// <summary>
        /// Begins a drag on a preview control. It looks up the item, works out how large the
        /// 12-pixel corner bands are in the control's own coordinates, and picks rotation or
        /// movement for the drag that follows.
        /// </summary>
        private void previewPlayerControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (URManager != null)
            {
                URManager.IsReserving = true;
            }
            var control = sender as FrameworkElement;
            if (control != null)
            {
                // Capturing the mouse keeps mouse events coming to this control while the pointer
                // is dragged outside it.
                if (control.IsMouseCaptured == false)
                {
                    control.CaptureMouse();
                }
                CommonItem item = getCommonItemByUIElement(control);
                Point p = e.GetPosition(control);

                // miliZoom converts 12 on-screen pixels into control-local units. It becomes the
                // inverse of the item's current animated zoom, with 0 when the zoom is 0, and is
                // then divided by the preview zoom.
                double miliZoom = 1;

                if (item is ImageItem)
                {
                    var ii = (ImageItem)item;
                    // Position - TimelineX is the time into the item, so the zoom is taken from
                    // the animated value at the playhead.
                    var z = TimelineUtil.GetAnimationValue(ii.Zoom, ii.Zoom2, Position - ii.TimelineX, ii.Length, VideoFPS, ii.ZoomAnm);
                    if (z == 0)
                    {
                        miliZoom = 0;
                    }
                    else
                    {
                        miliZoom = 1 / z;
                    }
                }
                else if (item is ShapeItem)
                {
                    var ii = (ShapeItem)item;
                    // Shapes use a fixed zoom of 1, so only the preview zoom scales their corner
                    // bands.
                    var z = 1;
                    if (z == 0)
                    {
                        miliZoom = 0;
                    }
                    else
                    {
                        miliZoom = 1 / z;
                    }
                }
                else if (item is JimakuItem)
                {
                    var ii = (JimakuItem)item;
                    // The subtitle zoom is measured from the PNG at TmpPath + ID + ".png", the
                    // same path createJimakuFile writes.
                    var z = TimelineUtil.GetAnimationValue(TimelineUtil.GetJimakuZoom(VideoWidth, VideoHeight, AppSetting.GetInstance().TmpPath + ii.ID + ".png", ii.JimakuSetting), ii.JimakuSetting.Zoom2, Position - ii.TimelineX, ii.Length, VideoFPS, ii.JimakuSetting.ZoomAnm);
                    if (z == 0)
                    {
                        miliZoom = 0;
                    }
                    else
                    {
                        miliZoom = 1 / z;
                    }
                }
                else if (item is VoiceItem)
                {
                    JimakuSetting js = null;
                    var ii = (VoiceItem)item;
                    // The item's own subtitle setting is used under UseOriginalSetting. Otherwise
                    // the character's setting is used, matching what setResizeMarkerStatus picks.
                    if(ii.UseJimaku == UseJimakuSetting.UseOriginalSetting)
                    {
                        js = ii.JimakuSetting;
                    }
                    else
                    {
                        js = ii.Character.JimakuItemSetting;
                    }
                    // With no setting found, miliZoom stays 1.
                    if (js != null)
                    {
                        var z = TimelineUtil.GetAnimationValue(TimelineUtil.GetJimakuZoom(VideoWidth, VideoHeight, AppSetting.GetInstance().TmpPath + ii.ID + ".png", js), js.Zoom2, Position -
                            ii.TimelineX, ii.Length, VideoFPS, js.ZoomAnm);
                        if (z == 0)
                        {
                            miliZoom = 0;
                        }
                        else
                        {
                            miliZoom = 1 / z;
                        }
                    }
                }
                else if (item is VideoItem)
                {
                    var ii = (VideoItem)item;
                    var z = TimelineUtil.GetAnimationValue(ii.Zoom, ii.Zoom2, Position - ii.TimelineX, ii.Length, VideoFPS, ii.ZoomAnm);
                    if (z == 0)
                    {
                        miliZoom = 0;
                    }
                    else
                    {
                        miliZoom = 1 / z;
                    }
                }
                else if (item is CharacterBaseItem)
                {
                    var ii = (CharacterBaseItem)item;
                    // Falls back from the item's zoom to the character's zoom, then to 1.
                    var baseZoom = ii.COBaseSetting.Zoom == null ? (ii.Character.COBaseSetting.Zoom == null ? 1: ii.Character.COBaseSetting.Zoom.Value) : ii.COBaseSetting.Zoom.Value;
                    var z = TimelineUtil.GetAnimationValue(baseZoom, ii.COBaseSetting.Zoom2, Position - ii.TimelineX, ii.Length, VideoFPS, ii.COBaseSetting.ZoomAnm);
                    if (z == 0)
                    {
                        miliZoom = 0;
                    }
                    else
                    {
                        miliZoom = 1 / z;
                    }
                }
                // Example: an item zoom of 2 gives 0.5, and a preview Zoom of 0.5 turns that into
                // 1, so the bands are 12 local units wide. An item zoom of 0 leaves bands of width
                // 0, so only points on the control's edges count as corners.
                miliZoom /= Zoom;

                // A press within 12 screen pixels of any of the four corners starts a rotation. A
                // press anywhere else starts a move.
                if (p.X <= 12 * miliZoom &&
                    p.Y <= 12 * miliZoom ||
                    p.X <= 12 * miliZoom &&
                    p.Y >= control.Height - 12 * miliZoom ||
                    p.X >= control.Width - 12*miliZoom &&
                    p.Y <= 12 * miliZoom ||
                    p.X >= control.Width - 12 * miliZoom &&
                    p.Y >= control.Height - 12*miliZoom
                    )
                {
                    mouseMoveAction = MouseMoveAction.ChangeRotation;

                }
                else
                {
                    mouseMoveAction = MouseMoveAction.ChangeDrowPosition;
                }

                // The control, the press point in its local coordinates and the item are kept in
                // fields, so they outlive this event.
                draggingControl = control;
                draggingPoint = e.GetPosition(draggingControl);
                draggingItem = item;
            }
        }

        private void previewPlayerControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // The flag stops the marker from being added to preview twice, which WPF would reject.
            // While the marker is shown, entering another control does not move it to that
            // control.
            if (isResizeMarkerViewed == false)
            {
                FrameworkElement control = sender as FrameworkElement;
                resizeMarkerTargetControl = control;
                resizeMarkerTargetItem = getCommonItemByUIElement(control);

                preview.Children.Add(resizeMarker);
                isResizeMarkerViewed = true;
                setResizeMarkerStatus();
            }
        }
        private void previewPlayerControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // The marker stays while the left button is held, so a drag that leaves the control
            // keeps its marker. The cursor is reset once the pointer leaves with the button up.
            if (e.LeftButton == MouseButtonState.Released && isResizeMarkerViewed)
            {
                preview.Children.Remove(resizeMarker);
                isResizeMarkerViewed = false;
                resizeMarkerTargetControl = null;
                resizeMarkerTargetItem = null;
                Cursor = Cursors.Arrow;
            }
        }
        private void setResizeMarkerStatus()
        {
            if (resizeMarkerTargetControl != null)
            {
                // The marker copies the target's size, canvas position and render transform, so it
                // covers the control exactly, including its rotation and scale.
                resizeMarker.Width = resizeMarkerTargetControl.Width;
                resizeMarker.Height = resizeMarkerTargetControl.Height;
                Canvas.SetLeft(resizeMarker, Canvas.GetLeft(resizeMarkerTargetControl));
                Canvas.SetTop(resizeMarker, Canvas.GetTop(resizeMarkerTargetControl));
                resizeMarker.RenderTransform = resizeMarkerTargetControl.RenderTransform;
                // The large z-index keeps the marker above the item controls in preview.
                Panel.SetZIndex(resizeMarker, 100000);

                if (resizeMarkerTargetItem is JimakuItem || resizeMarkerTargetItem is VoiceItem)
                {
                    JimakuSetting js = null;
                    if(resizeMarkerTargetItem is JimakuItem)
                    {
                        js = ((JimakuItem)resizeMarkerTargetItem).JimakuSetting;
                    }else if(resizeMarkerTargetItem is VoiceItem)
                    {
                        var v = ((VoiceItem)resizeMarkerTargetItem);
                        if (v.UseJimaku == UseJimakuSetting.UseOriginalSetting)
                        {
                            js = v.JimakuSetting;
                        }
                        else
                        {
                            js = v.Character.JimakuItemSetting;
                        }
                    }
                    // The zoom defaults to 1, so ItemZoom becomes 1 when no subtitle setting is
                    // found.
                    var z = 1.0;
                    if (js!=null)
                    {
                        z = TimelineUtil.GetAnimationValue(TimelineUtil.GetJimakuZoom(VideoWidth, VideoHeight, AppSetting.GetInstance().TmpPath + resizeMarkerTargetItem.ID + ".png", js), js.Zoom2, Position - resizeMarkerTargetItem.TimelineX, resizeMarkerTargetItem.Length, VideoFPS, js.ZoomAnm);
                    }
                    // ItemZoom gets the inverse of the item's zoom, for example 0.8 for a zoom of
                    // 1.25. A zoom of 0 gives 0, so nothing is divided by zero.
                    if (z == 0)
                    {
                        resizeMarker.ItemZoom = 0;
                    }
                    else
                    {
                        resizeMarker.ItemZoom = 1 / z;
                    }
                }
                else if (resizeMarkerTargetItem is ImageItem)
                {
                    var ii = (ImageItem)resizeMarkerTargetItem;
                    var z = TimelineUtil.GetAnimationValue(ii.Zoom, ii.Zoom2, Position - ii.TimelineX, ii.Length, VideoFPS, ii.ZoomAnm);
                    if (z == 0)
                    {
                        resizeMarker.ItemZoom = 0;
                    }
                    else
                    {
                        resizeMarker.ItemZoom = 1 / z;
                    }
                }
                else if (resizeMarkerTargetItem is ShapeItem)
                {
                    var ii = (ShapeItem)resizeMarkerTargetItem;
                    // Shapes use a fixed zoom of 1, as in the mouse-down handler.
                    var z = 1;
                    if (z == 0)
                    {
                        resizeMarker.ItemZoom = 0;
                    }
                    else
                    {
                        resizeMarker.ItemZoom = 1 / z;
                    }
                }
                else if (resizeMarkerTargetItem is VideoItem)
                {
                    var ii = (VideoItem)resizeMarkerTargetItem;
                    var z = TimelineUtil.GetAnimationValue(ii.Zoom, ii.Zoom2, Position - ii.TimelineX, ii.Length, VideoFPS, ii.ZoomAnm);
                    if (z == 0)
                    {
                        resizeMarker.ItemZoom = 0;
                    }
                    else
                    {
                        resizeMarker.ItemZoom = 1 / z;
                    }
                }
                else if (resizeMarkerTargetItem is CharacterBaseItem)
                {
                    var ii = (CharacterBaseItem)resizeMarkerTargetItem;
                    // When neither the item nor the character sets a zoom, this falls back to 1,
                    // as the mouse-down handler does in the same case.
                    var baseZoom = ii.COBaseSetting.Zoom == null ? (ii.Character.COBaseSetting.Zoom == null ? 1 : ii.Character.COBaseSetting.Zoom.Value) : ii.COBaseSetting.Zoom.Value;
                    var zoom = TimelineUtil.GetAnimationValue(baseZoom, ii.COBaseSetting.Zoom2, Position - ii.TimelineX, ii.Length, VideoFPS, ii.COBaseSetting.ZoomAnm);

                    // Rotation falls back from the item to the character and then to 0, and is
                    // animated over the item's time like the zoom.
                    var baseRotation = ii.COBaseSetting.RotationAngle == null ? (ii.Character.COBaseSetting.RotationAngle == null ? 0 : ii.Character.COBaseSetting.RotationAngle.Value) : ii.COBaseSetting.RotationAngle.Value;
                    var rotation = TimelineUtil.GetAnimationValue(baseRotation,ii.COBaseSetting.RotationAngle2, Position - ii.TimelineX, ii.Length, VideoFPS, ii.COBaseSetting.RotationAngleAnm);

                    if (zoom == 0)
                    {
                        resizeMarker.ItemZoom = 0;
                    }
                    else
                    {
                        resizeMarker.ItemZoom = 1 / zoom;
                    }

                    // Only when the character has a live player is the marker placed again and
                    // given its own transform. Otherwise it keeps what it copied from the target
                    // control.
                    if (playingCharacterObjectPlayers.ContainsKey(ii.Character))
                    {
                        var cap = playingCharacterObjectPlayers[ii.Character];

                        // The draw offsets fall back from the item to the character and then to 0,
                        // and are animated with DrawAnm.
                        var baseX = ii.COBaseSetting.DrawX == null ? (ii.Character.COBaseSetting.DrawX == null ? 0 : ii.Character.COBaseSetting.DrawX.Value) : ii.COBaseSetting.DrawX.Value;
                        var vx = TimelineUtil.GetAnimationValue(baseX, ii.COBaseSetting.DrawX2, Position - ii.TimelineX, ii.Length, VideoFPS, ii.COBaseSetting.DrawAnm);

                        var baseY = ii.COBaseSetting.DrawY == null ? (ii.Character.COBaseSetting.DrawY == null ? 0 : ii.Character.COBaseSetting.DrawY.Value) : ii.COBaseSetting.DrawY.Value;
                        var vy = TimelineUtil.GetAnimationValue(baseY, ii.COBaseSetting.DrawY2, Position - ii.TimelineX, ii.Length, VideoFPS, ii.COBaseSetting.DrawAnm);

                        // The player is centered in the video and then offset. With VideoWidth
                        // 1920, a player width of 800, vx 100 and a control left of 0, the
                        // marker's left is 560 + 100 = 660.
                        Canvas.SetLeft(resizeMarker, (VideoWidth - cap.Player.Width) / 2 + vx + Canvas.GetLeft(resizeMarkerTargetControl));
                        Canvas.SetTop(resizeMarker, (VideoHeight - cap.Player.Height) / 2 + vy + Canvas.GetTop(resizeMarkerTargetControl));


                        // Children of a TransformGroup apply in order: the scale comes first, then
                        // the rotation about the player's center.
                        var g = new TransformGroup();
                        g.Children.Add(new ScaleTransform(zoom, zoom));
                        g.Children.Add(new RotateTransform(rotation, cap.Player.Width/2, cap.Player.Height / 2));
                        resizeMarker.RenderTransform = g;
                    }
                }
            }
        }

        private void COBaseItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {

            if (e.OldItems != null)
            {
                // Entries in COBaseItems are per-character collections. Removing an entry
                // unsubscribes it and unregisters every item in it.
                foreach (KeyValuePair<CharacterSetting, System.Collections.ObjectModel.ObservableCollection<CommonItem>> item in e.OldItems)
                {
                    item.Value.CollectionChanged -= TimelineItems_CollectionChanged;
                    foreach(var sitem in item.Value)
                    {
                        this.remove(sitem);
                    }
                }
            }
            // Each added character entry has its collection subscribed, and every item already in
            // it is registered, so items present before the entry arrived are picked up too.
            if (e.NewItems != null)
            {
                // The foreach type casts each entry, so an entry that is not this KeyValuePair
                // type throws InvalidCastException.
                foreach (KeyValuePair<CharacterSetting, System.Collections.ObjectModel.ObservableCollection<CommonItem>> item in e.NewItems)
                {
                    item.Value.CollectionChanged += TimelineItems_CollectionChanged;
                    foreach (var sitem in item.Value)
                    {
                        this.register(sitem);
                    }
                }
            }
        }

        /// <summary>
        /// Serves both the project's timeline list and every per-character list subscribed above.
        /// </summary>
        private void TimelineItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Old items are removed before new ones are registered, so a Replace notification
            // tears down and then rebuilds. A Reset notification carries no OldItems, so nothing
            // is removed for it.
            if(e.OldItems!=null)
            {
                foreach (CommonItem item in e.OldItems)
                {
                    this.remove(item);
                }
            }
            if (e.NewItems != null)
            {
                foreach (CommonItem item in e.NewItems)
                {
                    this.register(item);
                }
            }
        }

        /// <summary>
        /// Each player's volume is the item's volume times the master value. For example, an item
        /// at 0.8 with master 0.5 plays at 0.4.
        /// </summary>
        protected override void onVolumeChanged(double value)
        {
            base.onVolumeChanged(value);
            foreach (KeyValuePair<CommonItem, MoviePlayer> item in playingMoviePlayers)
            {
                VideoItem vi = item.Key as VideoItem;
                if (vi != null)
                {
                    item.Value.Volume = vi.Volume * value;
                }
            }
            foreach (KeyValuePair<CommonItem, MPSoundPlayer> item in playingSoundPlayers)
            {
                AudioItem ai = item.Key as AudioItem;
                if (ai != null)
                {
                    item.Value.Volume = ai.Volume * value;
                }
            }
            foreach (KeyValuePair<CommonItem, ISoundPlayer> item in playingYukkuriVoicePlayers)
            {
                VoiceItem vi = item.Key as VoiceItem;
                if (vi != null && vi.Character != null)
                {
                    // A voice item with no volume of its own uses the character's volume. Voice
                    // items without a character are skipped.
                    item.Value.Volume = (vi.Volume == null ? vi.Character.Volume : vi.Volume.Value) * value;
                }
            }
        }

        private void register(CommonItem item)
        {
            // Detaching before attaching means registering the same item twice still leaves a
            // single subscription. Removing a handler that is not attached does nothing.
            item.PropertyChanged -= item_PropertyChanged;
            item.PropertyChanged += item_PropertyChanged;
            // Runs the property handler at once with the name "ALL", so the item is handled when
            // it is registered rather than at its first real change.
            this.item_PropertyChanged(item, new System.ComponentModel.PropertyChangedEventArgs("ALL"));
        }
        private void remove(CommonItem item)
        {
            // Unsubscribes first, so no property change can act on the item while its players are
            // torn down.
            item.PropertyChanged -= item_PropertyChanged;

            // Every type test is checked independently, so an item that matches several casts is
            // cleaned up under each one.
            var ji = item as JimakuItem;
            var vi = item as VoiceItem;
            var ii = item as ImageItem;
            var si = item as ShapeItem;
            var ai = item as AudioItem;
            var mi = item as VideoItem;
            var faceItem = item as FaceSetItem;
            var cobaseItem = item as CharacterBaseItem;

            if (ji != null && playingImagePlayers.ContainsKey(ji))
            {
                preview.Children.Remove(playingImagePlayers[ji]);
                playingImagePlayers.Remove(ji);
            }
            if (vi != null)
            {
                if (playingImagePlayers.ContainsKey(vi))
                {
                    preview.Children.Remove(playingImagePlayers[vi]);
                    playingImagePlayers.Remove(vi);
                }
                if (playingYukkuriVoicePlayers.ContainsKey(vi))
                {
                    // The voice player is stopped, closed and then dropped from the dictionary.
                    playingYukkuriVoicePlayers[vi].Stop();
                    playingYukkuriVoicePlayers[vi].Close();
                    playingYukkuriVoicePlayers.Remove(vi);
                }
                if (vi.Character != null)
                {
                    if (playingCharacterObjectPlayers.ContainsKey(vi.Character))
                    {
                        // The character's face ownership is cleared only if this item holds it.
                        // Ownership held by another item is left alone.
                        if (playingCharacterObjectPlayers[vi.Character].OwnerFaceItem == vi)
                        {
                            playingCharacterObjectPlayers[vi.Character].OwnerFaceItem = null;
                        }
                    }
                }

                // Every image and shape player grouped under the voice item is taken off preview
                // before the group is dropped.
                if (playingAdditionalItemPlayers.ContainsKey(vi))
                {
                    foreach(var kv in playingAdditionalItemPlayers[vi].ImagePlayers)
                    {
                        preview.Children.Remove(kv.Value);
                    }
                    foreach (var kv in playingAdditionalItemPlayers[vi].ShapePlayers)
                    {
                        preview.Children.Remove(kv.Value);
                    }
                    playingAdditionalItemPlayers.Remove(vi);
                }
            }
            if (ii != null && playingImagePlayers.ContainsKey(ii))
            {
                preview.Children.Remove(playingImagePlayers[ii]);
                playingImagePlayers.Remove(ii);
            }
            if (si != null && playingShapePlayers.ContainsKey(si))
            {
                preview.Children.Remove(playingShapePlayers[si]);
                playingShapePlayers.Remove(si);
            }
            if (ai != null && playingSoundPlayers.ContainsKey(ai))
            {
                playingSoundPlayers[ai].Close();
                playingSoundPlayers.Remove(ai);
            }
            if (mi != null && playingMoviePlayers.ContainsKey(mi))
            {
                playingMoviePlayers[mi].Stop();
                playingMoviePlayers[mi].Close();
                // The movie control is removed from preview only when it is actually a child.
                if (preview.Children.Contains(playingMoviePlayers[mi]))
                {
                    preview.Children.Remove(playingMoviePlayers[mi]);
                }
                playingMoviePlayers.Remove(mi);
            }
            if (faceItem != null && faceItem.Character != null)
            {
                if (playingCharacterObjectPlayers.ContainsKey(faceItem.Character))
                {
                    if (playingCharacterObjectPlayers[faceItem.Character].OwnerFaceItem == faceItem)
                    {
                        playingCharacterObjectPlayers[faceItem.Character].OwnerFaceItem = null;
                    }
                }
            }
            if (cobaseItem != null && playingCharacterObjectPlayers.ContainsKey(cobaseItem.Character))
            {
                var cap = playingCharacterObjectPlayers[cobaseItem.Character];
                // The character player is shared by every base item of that character. It is
                // removed only when this item is the owner, so deleting a non-owning item leaves
                // it in place.
                if(cap.Owner==cobaseItem)
                {
                    preview.Children.Remove(cap.Player);
                    playingCharacterObjectPlayers.Remove(cobaseItem.Character);
                }
            }
        }


        private void YMMTimelinePlayer_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            checkZoomSize();
        }

        private void YMMTimelinePlayer_ZoomChanged(object sender, EventArgs e)
        {
            // The scale goes on LayoutTransform, so the scaled preview takes part in layout. The
            // marker gets the inverse scale.
            preview.LayoutTransform = new ScaleTransform(zoom, zoom);
            resizeMarker.Zoom = 1 / zoom;
        }

        protected override void onVideoWidthChanged(int value)
        {
            base.onVideoWidthChanged(value);
            onVideoSizeChanged();
        }

        protected override void onVideoHeightChanged(int value)
        {
            base.onVideoHeightChanged(value);
            onVideoSizeChanged();
        }

        private void onVideoSizeChanged()
        {
            // The preview canvas always has the video's pixel size. Fitting it to the control is
            // left to the zoom.
            preview.Width = VideoWidth;
            preview.Height = VideoHeight;
            checkZoomSize();
        }
        private void checkZoomSize()
        {
            double w = this.ActualWidth;
            double h = this.ActualHeight;
            double z = 1;
            // Uses the smaller of the two ratios so the whole video fits. A 960x720 control with
            // 1920x1080 video gives 0.5 against 0.667, so the zoom is 0.5.
            if ((w / VideoWidth) > (h / VideoHeight))
            {
                z = (h / VideoHeight);
            }
            else
            {
                z = (w / VideoWidth);
            }
            // Zoom is set only when it differs from the current value.
            if (Zoom != z)
            {
                Zoom = z;
            }
        }

        private void createJimakuFile(JimakuItem item)
        {
            // A subtitle item renders its own text with its own setting.
            createJimakuFile(item, item.JimakuSetting.Text, item.JimakuSetting);
        }

        private void createJimakuFile(VoiceItem item,JimakuSetting setting)
        {
            // A voice item renders its spoken line with whichever setting the caller passes.
            createJimakuFile(item, item.Serihu, setting);
        }
        private void createJimakuFile(CommonItem key,string text,JimakuSetting setting)
        {
            // Each PNG is named by item ID under TmpPath. Writing again for the same item replaces
            // the image that the zoom code reads.
            TimelineUtil.CreateJimakuPng(text, setting, AppSetting.GetInstance().TmpPath + key.ID + ".png");
        }

        protected override void onPositionChanged(TimeSpan value)
        {
            base.onPositionChanged(value);
            // While the status is anything other than Play, each character base item and timeline
            // item gets a "TimelineX" change, so the preview reflects the new position after a
            // seek. During playback this is skipped.
            if (Status != PlayStatus.Play)
            {
                foreach (KeyValuePair<CharacterSetting, System.Collections.ObjectModel.ObservableCollection<CommonItem>> item in project.COBaseItems)
                {
                    foreach (var sitem in item.Value)
                    {
                        this.item_PropertyChanged(sitem, new System.ComponentModel.PropertyChangedEventArgs("TimelineX"));
                    }
                }
                foreach (CommonItem item in project.TimelineItems)
                {
                    this.item_PropertyChanged(item, new System.ComponentModel.PropertyChangedEventArgs("TimelineX"));
                }
            }
        }
    }
}
