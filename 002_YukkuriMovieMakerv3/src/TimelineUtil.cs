/*
 * Static helpers for a timeline editor. They cover caption zoom that fits the video frame,
 * choosing a free layer for an item, snapping dragged or resized items, rendering caption text to
 * image files, time and frame conversions, voice file names and parameters, and character script
 * files built from templates under the startup folder's Resources directory. JimakuSizes is the
 * shared state: CreateJimakuImage and CreateJimakuImage2 write the pixel size of each image they
 * save, keyed by file path, and GetJimakuZoom reads it back by the same path. A caption image must
 * therefore be rendered to a path before auto-resize can take effect for that path. The snapping
 * and script code read their switches and folders from the AppSetting singleton on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Documents.Serialization;
using System.Windows;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// All members are static, so the class holds no per-instance state; the only shared data are
    /// the two static fields below.
    /// </summary>
    public class TimelineUtil
    {
        /// <summary>
        /// One generator shared by every call, used only by the ランダム移動 mode of GetAnimationValue.
        /// Each call draws a new value, so repeated calls for the same frame give different
        /// results.
        /// </summary>
        static Random rnd = new Random();

        /// <summary>
        /// Maps an output image path to a Rect at 0,0 with the pixel width and height of the image
        /// last saved to that path. Writes happen only after a successful save in CreateJimakuImage
        /// or CreateJimakuImage2. Reads happen in GetJimakuZoom.
        /// </summary>
        public static Dictionary<string, Rect> JimakuSizes = new Dictionary<string, Rect>();

        /// <summary>
        /// Returns one zoom factor for a caption, starting from JimakuSetting.Zoom. When
        /// auto-resize is on and a rendered size for filePath is cached, it may lower the zoom per
        /// axis so the rotated image fits the room left in the video. The smaller of the two axis
        /// zooms is returned, so the aspect ratio is kept while both axes fit. The result is never
        /// below 0.001.
        /// </summary>
        public static double GetJimakuZoom(double VideoWidth, double VideoHeight, string filePath, JimakuSetting JimakuSetting)
        {
            // Both axes start at the configured zoom, so an axis that auto-resize does not cover
            // keeps Zoom unchanged.
            double widthZoom = JimakuSetting.Zoom;
            double heightZoom = JimakuSetting.Zoom;

            // With no cached size for this path (nothing rendered there yet), auto-resize is
            // skipped entirely and Zoom is used as is.
            if (JimakuSetting.AutoResize != AutoResize.None && JimakuSizes.ContainsKey(filePath))
            {
                Rect jimakuSize = JimakuSizes[filePath];
                if (JimakuSetting.AutoResize == AutoResize.Both || JimakuSetting.AutoResize == AutoResize.WidthOnly)
                {
                    // Available width depends on the horizontal anchor. Example with VideoWidth
                    // 1280, DrawX -400 and AutoResizeMargin 20: a left anchor gives 640 + 400 - 20
                    // = 1020, and a right anchor gives 640 - 400 - 20 = 220.
                    double lessVideoWidth = VideoWidth;
                    switch (JimakuSetting.PosBase)
                    {
                        case PosBase.LeftTop:
                        case PosBase.LeftCenter:
                        case PosBase.LeftBottom:
                        case PosBase.VTopLeft:
                        case PosBase.VCenterLeft:
                        case PosBase.VBottomLeft:
                            lessVideoWidth = lessVideoWidth / 2 - JimakuSetting.DrawX;
                            lessVideoWidth -= JimakuSetting.AutoResizeMargin;
                            break;
                        case PosBase.RightTop:
                        case PosBase.RightCenter:
                        case PosBase.RightBottom:
                        case PosBase.VTopRight:
                        case PosBase.VCenterRight:
                        case PosBase.VBottomRight:
                            lessVideoWidth = lessVideoWidth / 2 + JimakuSetting.DrawX;
                            lessVideoWidth -= JimakuSetting.AutoResizeMargin;
                            break;
                        default:
                            // Centre anchors use the full width, reduced symmetrically by twice
                            // the offset and twice the margin. With 1280, DrawX 100 and margin 20
                            // this gives 1280 - 200 - 40 = 1040.
                            lessVideoWidth -= Math.Abs(JimakuSetting.DrawX) * 2;
                            lessVideoWidth -= JimakuSetting.AutoResizeMargin * 2;
                            break;
                    }
                    // The denominator is the width of the image's bounding box after rotation:
                    // w·|cos θ| + h·|sin θ|, with θ converted from degrees to radians. A 400×100
                    // image at 0° needs 400, and at 90° needs 100. So with 1040 available, the
                    // zoom is 2.6 at 0° and 10.4 at 90°. A margin larger than the room gives a
                    // negative newZoom, which the clamp below raises to 0.001.
                    double newZoom = lessVideoWidth / (jimakuSize.Width * Math.Abs(Math.Cos(JimakuSetting.RotationAngle / 180 * Math.PI)) + jimakuSize.Height * Math.Abs(Math.Sin(JimakuSetting.RotationAngle / 180 * Math.PI)));
                     // Only reduces: auto-resize shrinks a caption that would overflow but never
                     // enlarges one beyond the configured Zoom.
                     if (JimakuSetting.Zoom > newZoom)
                        widthZoom = newZoom;
                }
                if (JimakuSetting.AutoResize == AutoResize.Both || JimakuSetting.AutoResize == AutoResize.HeightOnly)
                {
                    // Same scheme vertically. With VideoHeight 720, DrawY 200 and margin 10:
                    // bottom anchors get 360 + 200 - 10 = 550, and top anchors get 360 - 200 - 10
                    // = 150.
                    double lessVideoHeight = VideoHeight;
                    switch (JimakuSetting.PosBase)
                    {
                        case PosBase.LeftBottom:
                        case PosBase.CenterBottom:
                        case PosBase.RightBottom:
                        case PosBase.VBottomRight:
                        case PosBase.VBottomCenter:
                        case PosBase.VBottomLeft:
                            lessVideoHeight = lessVideoHeight / 2 + JimakuSetting.DrawY;
                            lessVideoHeight -= JimakuSetting.AutoResizeMargin;
                            break;
                        case PosBase.LeftTop:
                        case PosBase.CenterTop:
                        case PosBase.RightTop:
                        case PosBase.VTopRight:
                        case PosBase.VTopCenter:
                        case PosBase.VTopLeft:
                            lessVideoHeight = lessVideoHeight / 2 - JimakuSetting.DrawY;
                            lessVideoHeight -= JimakuSetting.AutoResizeMargin;
                            break;
                        default:
                            // Vertically centred anchors use the full height minus twice |DrawY|
                            // and twice the margin, for example 720 - 400 - 20 = 300.
                            lessVideoHeight -= Math.Abs(JimakuSetting.DrawY) * 2;
                            lessVideoHeight -= JimakuSetting.AutoResizeMargin * 2;
                            break;
                    }

                    // Rotated bounding height is h·|cos θ| + w·|sin θ|, the counterpart of the
                    // width formula above.
                    double newZoom = lessVideoHeight / (jimakuSize.Height * Math.Abs(Math.Cos(JimakuSetting.RotationAngle / 180 * Math.PI)) + jimakuSize.Width * Math.Abs(Math.Sin(JimakuSetting.RotationAngle / 180 * Math.PI)));
                    if (JimakuSetting.Zoom > newZoom)
                        heightZoom = newZoom;
                }
            }
            // The floor keeps a negative or zero available space from producing a zero or negative
            // scale.
            if (widthZoom < 0.001) widthZoom = 0.001;
            if (heightZoom < 0.001) heightZoom = 0.001;
            // Picking the smaller zoom makes the image fit in both directions. For example, 2.6
            // for width and 1.5 for height returns 1.5.
            if(widthZoom > heightZoom)
                return heightZoom;
            return widthZoom;
        }
        /// <summary>
        /// Checks only the characters of a string, not whether anything exists on disk. It returns
        /// false for null, for empty, or when any character from Path.GetInvalidPathChars is
        /// present.
        /// </summary>
        public static bool IsPath(string path)
        {
            char[] invalidPathChars = System.IO.Path.GetInvalidPathChars();
            // The null test comes first so IndexOfAny is never called on a null string.
            if (path == null || path.IndexOfAny(invalidPathChars) >= 0)
            {
                return false;
            }
            if(path==""||path==null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the target item's own Length as the span to keep free.
        /// </summary>
        public static int GetTimelineY(IEnumerable<CommonItem> timelineItems, CommonItem targetItem, int lowY, TimeSpan timelineX, bool checkInfinity = false)
        {
            return GetTimelineY(timelineItems, targetItem, lowY, timelineX,targetItem.Length,checkInfinity);
        }
        /// <summary>
        /// Finds the lowest layer at or above lowY where no other item overlaps the span
        /// [timelineX, timelineX + length). Spans that only touch at an end do not count as
        /// overlapping. For example, target 2s–5s with other items at layers 0 and 1 covering
        /// 4s–6s, and lowY 0, returns 2.
        /// </summary>
        public static int GetTimelineY(IEnumerable<CommonItem> timelineItems, CommonItem targetItem, int lowY,TimeSpan timelineX,TimeSpan length, bool checkInfinity = false)
        {
            int currentY = lowY;
            // Normal layer range is 0..79, the same upper bound that
            // CheckAndSnapTimelineItemCompete clamps drags to. If every layer below the bound is
            // occupied, the loop exits and returns the bound itself (80), occupied or not.
            int maxHeight = 80;
            // With checkInfinity, the bound becomes one more than the larger of 80 and the highest
            // TimelineY present. Running out of occupied layers then returns a layer above every
            // existing item, which is always free. For example, items up to layer 95 give bound
            // 96.
            if (checkInfinity)
            {
                foreach (var item in timelineItems)
                    if (maxHeight < item.TimelineY) maxHeight = item.TimelineY;
                maxHeight += 1;
            }
            // A negative start is raised to 0. A lowY at or above maxHeight skips the loop and is
            // returned without any overlap check.
            if (currentY < 0) currentY = 0;
            while (currentY < maxHeight)
            {
                bool isOverlapped = false;
                foreach (var item in timelineItems)
                {
                    // targetItem is excluded so an item being repositioned never collides with
                    // itself. Overlap means the other item neither starts at or after the span's
                    // end nor ends at or before its start. So an item at 5s–7s does not block a
                    // target at 2s–5s.
                    if (item != targetItem && item.TimelineY == currentY && !(item.TimelineX >= timelineX + length) && !(item.TimelineX + item.Length <= timelineX))
                    {
                        isOverlapped = true;
                        break;
                    }
                }
                if (!isOverlapped) break;
                currentY++;
            }
            return currentY;
        }
        /// <summary>
        /// Adjusts a group drag in place and reports whether it is allowed. It clamps layerDelta
        /// and DragTime so no item leaves layers 0..79 or goes before 0s. If snapping is on, it
        /// snaps first to the cursor, else to the closest usable edge of other items. Then it
        /// returns false if any dragged item would overlap another item on its target layer within
        /// the same timeline collection. Both ref parameters are updated even when false is
        /// returned.
        /// </summary>
        public static bool CheckAndSnapTimelineItemCompete(IEnumerable<IEnumerable<CommonItem>> snapTargetTimelines , IEnumerable<CommonItem> DraggedItems, TimeSpan currentPosition, double timelineZoom, ref int layerDelta, ref TimeSpan DragTime)
        {
            // Snap tolerance in time shrinks as the timeline is zoomed in. For example, SnapSpan 5
            // at zoom 2 gives 5 × 100 / 2 = 250 ms, and at zoom 4 gives 125 ms.
            TimeSpan snapSpan = TimeSpan.FromMilliseconds((AppSetting.GetInstance().SnapSpan * 100 / timelineZoom));

            //１つでも先頭より手前に移動する場合は先頭を0秒に合わせる
            TimeSpan minDraggedItemPosition = new TimeSpan();
            // minDraggedItemPosition starts at zero and ends as the most negative new start among
            // the dragged items. Example: items at 1s and 3s dragged by -2s give -1s for the
            // first, so DragTime becomes -2 - (-1) = -1s and the earliest item lands exactly at
            // 0s.
            foreach (var draggedItem in DraggedItems)
            {
                if (draggedItem.TimelineX + DragTime < TimeSpan.FromSeconds(0))
                {
                    if (minDraggedItemPosition > draggedItem.TimelineX + DragTime) minDraggedItemPosition = draggedItem.TimelineX + DragTime;
                }
                // Each clamp only moves layerDelta toward zero. So for items that start within
                // 0..79, every dragged item stays in that range after the loop. For example, an
                // item on layer 2 with delta -5 limits the delta to -2 for the whole group.
                if (draggedItem.TimelineY + layerDelta < 0) layerDelta = -draggedItem.TimelineY;
                else if (draggedItem.TimelineY + layerDelta > 79) layerDelta = 79 - draggedItem.TimelineY;
            }
            // When no item would go below zero, the minimum stays zero and DragTime is unchanged.
            DragTime = DragTime - minDraggedItemPosition;

            //カーソル位置にスナップ
            if (AppSetting.GetInstance().IsSnap)
            {

                // Saved so a cursor snap that would push any item before 0s can be undone below.
                var tempDragTime = DragTime;
                bool snappedToCursor = false;

                //先頭或いは終端が現在時刻に一致するアイテムがあるならスナップ
                foreach (var draggedItem in DraggedItems)
                {
                    // Snapping to the cursor is tried first and stops at the first item whose
                    // start or end is within snapSpan.
                    if (currentPosition - snapSpan <= draggedItem.TimelineX + DragTime && draggedItem.TimelineX + DragTime <= currentPosition + snapSpan)
                    {
                        // Sets DragTime so this item's start lands exactly on the cursor,
                        // equivalent to currentPosition - TimelineX. Example: start 4s, DragTime
                        // 0.9s, cursor 5s, tolerance 250 ms; 4.9s is within 4.75–5.25s, so
                        // DragTime becomes 1s.
                        DragTime = DragTime - (draggedItem.TimelineX + DragTime - currentPosition);
                        snappedToCursor = true;
                        break;
                    }
                    // Same test for the item's end, so a group can snap by its end when no start
                    // snapped first.
                    if (currentPosition - snapSpan <= draggedItem.TimelineX + draggedItem.Length + DragTime && draggedItem.TimelineX + draggedItem.Length + + DragTime <= currentPosition + snapSpan)
                    {
                        DragTime = DragTime - (draggedItem.TimelineX + draggedItem.Length + DragTime - currentPosition);
                        snappedToCursor = true;
                        break;
                    }
                }

                // Any dragged item that the snap would push before 0s cancels the cursor snap,
                // restoring the saved DragTime. The edge search below then runs instead.
                if (snappedToCursor)
                {
                    //スナップした結果、0秒よりも左にアイテムが出るならスナップ取りやめ
                    foreach (var draggedItem in DraggedItems)
                    {
                        if (draggedItem.TimelineX + DragTime < TimeSpan.FromSeconds(0))
                        {
                            snappedToCursor = false;
                            DragTime = tempDragTime;
                            break;
                        }
                    }
                }

                // Searches every non-dragged item in every timeline for edges within the tolerance
                // of a dragged item's start or end. maxDeltaTime holds the candidate total offset
                // (measured from the item's original position, not from the current DragTime) with
                // the smallest magnitude. It starts at TimeSpan.MaxValue so the first candidate
                // always replaces it. A zero candidate ends all three loops early because nothing
                // smaller exists.
                if (!snappedToCursor)
                {
                    TimeSpan maxDeltaTime = TimeSpan.MaxValue;
                    bool isSnaped = false;
                    foreach (var timeline in snapTargetTimelines)
                    {
                        foreach (var item in timeline)
                        {
                            if (!DraggedItems.Contains(item))
                            {
                                foreach (var draggedItem in DraggedItems)
                                {
                                    // Only when the drag stays on the same layer, AddMode is
                                    // Renketsu and this timeline holds the dragged item. Two
                                    // VoiceItems on the same layer that butt exactly end to start
                                    // are skipped as a pair when the ItemEnd-versus-VoiceSpan
                                    // condition below holds. Such a pair then neither offers a
                                    // snap edge nor counts as a collision.
                                    if (layerDelta == 0 && AppSetting.GetInstance().AddMode == VoiceAddMode.Renketsu && timeline.Contains(draggedItem))
                                    {
                                        var voice1 = item;
                                        var voice2 = draggedItem;
                                        var voiceItem2 = voice2 as VoiceItem;
                                        var voiceItem1 = voice1 as VoiceItem;
                                        if (voice2 != voice1 && voiceItem1 != null && voiceItem2 != null && voice2.TimelineY == voice1.TimelineY &&
                                            ((voice2.TimelineX == voice1.TimelineX + voice1.Length &&voiceItem1.ItemEnd + DragTime > voiceItem1.VoiceSpan) 
                                            || (voice2.TimelineX + voice2.Length == voice1.TimelineX && voiceItem2.ItemEnd - DragTime > voiceItem2.VoiceSpan)))
                                            continue;
                                    }

                                    TimeSpan deltaTime = new TimeSpan();
                                    // Magnitude in milliseconds of the best candidate so far,
                                    // compared against each new candidate's magnitude.
                                    double maxDeltaTimeMs = maxDeltaTime > TimeSpan.Zero ? maxDeltaTime.TotalMilliseconds : maxDeltaTime.TotalMilliseconds * -1;
                                    // Four cases are tried in order per pair, and only the first
                                    // matching one is taken, even if a later case would give a
                                    // smaller offset. This first case snaps start to start.
                                    // Example: other item at 10s, dragged item at 3s, DragTime
                                    // 6.9s; 9.9s is within tolerance, so the candidate is 7s.
                                    if (item.TimelineX - snapSpan <= draggedItem.TimelineX + DragTime && draggedItem.TimelineX + DragTime <= item.TimelineX + snapSpan)
                                    {
                                        deltaTime = item.TimelineX - draggedItem.TimelineX;
                                        double deltaTimeMs = deltaTime > TimeSpan.Zero ? deltaTime.TotalMilliseconds : deltaTime.TotalMilliseconds * -1;
                                        if (maxDeltaTimeMs > deltaTimeMs)
                                        {
                                            maxDeltaTime = deltaTime;
                                        }
                                        isSnaped = true;
                                    }
                                    else if (item.TimelineX - snapSpan <= draggedItem.TimelineX + draggedItem.Length + DragTime && draggedItem.TimelineX + draggedItem.Length + + DragTime <= item.TimelineX + snapSpan)
                                    {
                                        // Dragged end onto the other item's start; the candidate
                                        // is the offset that places the end exactly at
                                        // item.TimelineX.
                                        deltaTime = item.TimelineX - (draggedItem.TimelineX + draggedItem.Length);
                                        double deltaTimeMs = deltaTime > TimeSpan.Zero ? deltaTime.TotalMilliseconds : deltaTime.TotalMilliseconds * -1;
                                        if (maxDeltaTimeMs > deltaTimeMs)
                                        {
                                            maxDeltaTime = deltaTime;
                                        }
                                        isSnaped = true;
                                    }
                                    else if (item.TimelineX + item.Length - snapSpan <= draggedItem.TimelineX + DragTime && draggedItem.TimelineX + DragTime <= item.TimelineX + item.Length + snapSpan)
                                    {
                                        // Dragged start onto the other item's end, the case used
                                        // to place an item directly after another.
                                        deltaTime = item.TimelineX + item.Length - draggedItem.TimelineX;
                                        double deltaTimeMs = deltaTime > TimeSpan.Zero ? deltaTime.TotalMilliseconds : deltaTime.TotalMilliseconds * -1;
                                        if (maxDeltaTimeMs > deltaTimeMs)
                                        {
                                            maxDeltaTime = deltaTime;
                                        }
                                        isSnaped = true;
                                    }
                                    else if (item.TimelineX + item.Length - snapSpan <= draggedItem.TimelineX + draggedItem.Length + DragTime && draggedItem.TimelineX + draggedItem.Length + DragTime <= item.TimelineX + item.Length + snapSpan)
                                    {
                                        // Dragged end onto the other item's end.
                                        deltaTime = item.TimelineX + item.Length - (draggedItem.TimelineX + draggedItem.Length);
                                        double deltaTimeMs = deltaTime > TimeSpan.Zero ? deltaTime.TotalMilliseconds : deltaTime.TotalMilliseconds * -1;
                                        if (maxDeltaTimeMs > deltaTimeMs)
                                        {
                                            maxDeltaTime = deltaTime;
                                        }
                                        isSnaped = true;
                                    }

                                    //最大でも0秒移動ならばそこで終了
                                    if (maxDeltaTime == TimeSpan.Zero) break;
                                }
                                //最大で0秒移動なら探す意味はない
                                if (maxDeltaTime == TimeSpan.Zero) break;
                            }
                        }
                        //最大で0秒移動なら探す意味はない
                        if (maxDeltaTime == TimeSpan.Zero) break;
                    }

                    //見つかったならDragTimeに反映する
                    if (isSnaped )
                    {
                        // The chosen offset replaces DragTime outright, so it is first checked
                        // that no dragged item would start before 0s with it. If one would, the
                        // DragTime from the earlier steps is kept.
                        bool noSmallOrZero = true;

                        //スナップした結果、0秒よりも左にアイテムが出るならスナップ取りやめ
                        foreach (var draggedItem in DraggedItems)
                        {
                            if (draggedItem.TimelineX + maxDeltaTime < TimeSpan.FromSeconds(0))
                            {
                                noSmallOrZero = false;
                                break;
                            }
                        }

                        if (noSmallOrZero)
                            DragTime = maxDeltaTime;
                    }
                }
            }

            // The collision check runs whether or not snapping is on, and uses the final DragTime
            // and layerDelta. Only items in the same timeline collection as the dragged item and
            // on its target layer can block. Dragged items never block each other.
            foreach (var timeline in snapTargetTimelines)
            {
                foreach (var item in timeline)
                {
                    if (!DraggedItems.Contains(item))
                    {
                        foreach (var draggedItem in DraggedItems)
                        {
                            if (layerDelta == 0 && AppSetting.GetInstance().AddMode == VoiceAddMode.Renketsu && timeline.Contains(draggedItem))
                            {
                                var voice1 = item;
                                var voice2 = draggedItem;
                                var voiceItem2 = voice2 as VoiceItem;
                                var voiceItem1 = voice1 as VoiceItem;
                                if (voice2 != voice1 && voiceItem1 != null && voiceItem2 != null && voice2.TimelineY == voice1.TimelineY &&
                                    ((voice2.TimelineX == voice1.TimelineX + voice1.Length && voiceItem1.ItemEnd + DragTime > voiceItem1.VoiceSpan)
                                    || (voice2.TimelineX + voice2.Length == voice1.TimelineX && voiceItem2.ItemEnd - DragTime > voiceItem2.VoiceSpan)))
                                    continue;
                            }

                            // Same half-open overlap rule as GetTimelineY, so items that only
                            // touch at an edge are allowed.
                            if (draggedItem.TimelineY + layerDelta == item.TimelineY && timeline.Contains(draggedItem) && !(item.TimelineX >= draggedItem.TimelineX + draggedItem.Length + DragTime) && !(item.TimelineX + item.Length <= draggedItem.TimelineX + DragTime))
                                return false;
                        }
                    }
                }
            }

            // Reached only when no dragged item overlaps anything.
            return true;
        }
        /// <summary>
        /// Returns the offset to apply to an edge at baseTime while resizing. The first target
        /// within tolerance wins, in this order: the cursor, then the start or end of other items
        /// in enumeration order (not the nearest), then each entry of snapPositions. With snapping
        /// off or no match, deltaTime is returned unchanged. Example: baseTime 5s, deltaTime 1.1s,
        /// another item starting at 6s, tolerance 250 ms; 6.1s is in range, so 1s is returned.
        /// </summary>
        public static TimeSpan GetSnappedTimeForChangeTimelineItemsSize(IEnumerable<IEnumerable<CommonItem>> snapTargetTimelines,CommonItem currentItem, TimeSpan baseTime, TimeSpan deltaTime, List<TimeSpan> snapPositions, double timelineZoom, TimeSpan currentPosition)
        {
            TimeSpan snapSpan = TimeSpan.FromMilliseconds((AppSetting.GetInstance().SnapSpan * 100 / timelineZoom));

            if (AppSetting.GetInstance().IsSnap)
            {
                //カーソル位置にスナップ
                if (currentPosition - snapSpan <= baseTime + deltaTime && baseTime + deltaTime <= currentPosition + snapSpan)
                {
                    // The returned offset puts the edge exactly on the cursor.
                    return currentPosition - baseTime;
                }

                foreach (var timeline in snapTargetTimelines)
                {
                    foreach (var item in timeline)
                    {
                        // The item being resized is skipped so its edge cannot snap to its own
                        // start or end.
                        if (item!=currentItem)
                        {
                            if (item.TimelineX - snapSpan <= baseTime + deltaTime && baseTime + deltaTime <= item.TimelineX + snapSpan)
                            {
                                return item.TimelineX - baseTime;
                            }
                            if (item.TimelineX + item.Length - snapSpan <= baseTime + deltaTime && baseTime + deltaTime <= item.TimelineX + item.Length + snapSpan)
                            {
                                return item.TimelineX + item.Length - baseTime;
                            }
                        }
                    }
                }

                // Extra positions supplied by the caller are tried last, so an item edge within
                // range takes precedence over them.
                foreach (TimeSpan position in snapPositions)
                {
                    if (position - snapSpan <= baseTime + deltaTime && baseTime + deltaTime <= position + snapSpan)
                    {
                        return position - baseTime;
                    }
                }
            }
            // Unsnapped: the caller's offset is kept as is.
            return deltaTime;
        }
      　
        /// <summary>
        /// Renders setting.Text as a BMP file.
        /// </summary>
        public static void CreateJimakuBMP(JimakuSetting setting, string filePath)
        {
            CreateJimakuBMP(setting.Text, setting, filePath);
        }
        /// <summary>
        /// A fresh encoder is created per call because each CreateJimakuImage call adds a frame to
        /// the encoder it receives and then saves it.
        /// </summary>
        public static void CreateJimakuBMP(string jimakuText,JimakuSetting setting,string filePath)
        {
            CreateJimakuImage(jimakuText, setting, filePath, new System.Windows.Media.Imaging.BmpBitmapEncoder());
        }
        /// <summary>
        /// Renders setting.Text as a PNG file.
        /// </summary>
        public static void CreateJimakuPng(JimakuSetting setting, string filePath)
        {
            CreateJimakuPng(setting.Text, setting, filePath);
        }
        /// <summary>
        /// Same as the BMP path but with a PNG encoder; the shared JimakuSizes entry is keyed by
        /// filePath either way.
        /// </summary>
        public static void CreateJimakuPng(string jimakuText, JimakuSetting setting, string filePath)
        {
            CreateJimakuImage(jimakuText, setting, filePath, new System.Windows.Media.Imaging.PngBitmapEncoder());
        }
        


        /// <summary>
        /// Renders jimakuText to a 96-DPI Pbgra32 bitmap, applying the anchor alignment, outline,
        /// shadow and glow styles from the setting. The bitmap is written to filePath with the
        /// given encoder, and its pixel size is stored in JimakuSizes. Every exception is
        /// swallowed. After a failure, JimakuSizes keeps its previous entry for the path, and the
        /// file may be missing, unchanged or partly written. The encoder must not have been saved
        /// before, since a frame is added and Save is called on it.
        /// </summary>
        public static void CreateJimakuImage(string jimakuText, JimakuSetting setting, string filePath, System.Windows.Media.Imaging.BitmapEncoder encoder)
        {
            try
            {
                List<string> jimakuList = new List<string>();
                // Every PosBase after RightBottom is treated as vertical text, as is every value
                // from VTopRight onward at the point calculation. So the V members must follow the
                // horizontal ones in the enum declaration.
                if (setting.PosBase > PosBase.RightBottom)
                {
                    //縦書きモード。この場合は適当に"\n"を"あ\n"のようにに偽装する。
                    var texts = jimakuText.Split('\n');
                    // Each input line becomes one column string with a newline after every
                    // character. For example, "ab\ncd" becomes "a\nb\n" and "c\nd\n", and each
                    // column is measured and drawn separately. An empty line gives an empty
                    // column.
                    foreach (string text in texts)
                    {
                        string resultText = "";
                        foreach (var c in text)
                        {
                            resultText += c + "\n";
                        }
                        jimakuList.Add(resultText);
                    }
                }
                else
                {
                    // Horizontal text stays a single FormattedText, which lays out embedded
                    // newlines as multiple lines itself.
                    jimakuList.Add(jimakuText);
                }


                List<System.Windows.Media.FormattedText> FormattedTextList = new List<System.Windows.Media.FormattedText>();
                List<System.Windows.Media.Pen> penList = new List<System.Windows.Media.Pen>();
                foreach (string text in jimakuList)
                {
                    // A null Font uses the fixed fallback family, and a font name the FontFamily
                    // constructor rejects falls back to the same family.
                    System.Windows.Media.FontFamily fontFamily = null;
                    try
                    {
                        fontFamily = new System.Windows.Media.FontFamily(setting.Font ?? "MS UI Gothic");
                    }
                    catch
                    {
                        fontFamily = new System.Windows.Media.FontFamily("MS UI Gothic");
                    }
                    // A negative Size is clamped to 0. The Black brush does not affect the output
                    // because only geometry from BuildGeometry is drawn, with the setting's own
                    // brushes. The fixed family passed to Typeface supplies glyphs the chosen font
                    // lacks.
                    System.Windows.Media.FormattedText formattedText = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(fontFamily, setting.IsItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal, setting.IsBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal, new System.Windows.Media.FontFamily("MS UI Gothic")), setting.Size < 0 ? 0 : setting.Size, System.Windows.Media.Brushes.Black);
                    // Centre anchors and all vertical anchors centre each line; left and right
                    // anchors align to their side. The alignment also decides the drawing origin
                    // chosen further down.
                    switch (setting.PosBase)
                    {
                        case PosBase.CenterTop:
                        case PosBase.CenterCenter:
                        case PosBase.CenterBottom:

                        case PosBase.VTopRight:
                        case PosBase.VCenterRight:
                        case PosBase.VBottomRight:
                        case PosBase.VTopCenter:
                        case PosBase.VCenterCenter:
                        case PosBase.VBottomCenter:
                        case PosBase.VTopLeft:
                        case PosBase.VCenterLeft:
                        case PosBase.VBottomLeft:

                            formattedText.TextAlignment = System.Windows.TextAlignment.Center;
                            break;
                        case PosBase.LeftTop:
                        case PosBase.LeftCenter:
                        case PosBase.LeftBottom:
                            formattedText.TextAlignment = System.Windows.TextAlignment.Left;
                            break;
                        case PosBase.RightTop:
                        case PosBase.RightCenter:
                        case PosBase.RightBottom:
                            formattedText.TextAlignment = System.Windows.TextAlignment.Right;
                            break;
                        default:
                            formattedText.TextAlignment = System.Windows.TextAlignment.Left;
                            break;
                    }

                    // The outline pen uses StyleColor. Its thickness is Size/7 for Border and
                    // Size/14 for BorderLight, and 0 for every other style, so shadow styles get a
                    // fill-only shadow. Round joins keep the stroke from forming spikes at sharp
                    // glyph corners.
                    System.Windows.Media.Pen pen = new System.Windows.Media.Pen();
                    pen.Brush = new System.Windows.Media.SolidColorBrush(setting.StyleColor);
                    if (setting.Style == TextStyle.Border)
                        pen.Thickness = setting.Size / 7.0;
                    else if (setting.Style == TextStyle.BorderLight)
                        pen.Thickness = setting.Size / 14.0;
                    else pen.Thickness = 0;
                    pen.LineJoin = System.Windows.Media.PenLineJoin.Round;

                    FormattedTextList.Add(formattedText);
                    penList.Add(pen);
                }

                // Columns sit side by side, so the canvas width is the sum of their widths and its
                // height is the tallest column. Horizontal text has one entry, so this is simply
                // its size.
                double width = 0;
                double height = 0;

                foreach (var formattedText in FormattedTextList)
                {
                    width += formattedText.Width;
                    if (height < formattedText.Height)
                        height = formattedText.Height;
                }

                // Padding on each side for the outline. A stroke is centred on the glyph edge, so
                // it reaches half its thickness outside. Example: Size 42 with Border gives a pen
                // of 6 (3 outside) and padding of 7 per side, enlarging the canvas by 14 each way.
                double style = 0;
                if (setting.Style == TextStyle.Border)
                    style = setting.Size / 6.0;
                else if (setting.Style == TextStyle.BorderLight)
                    style = setting.Size / 12.0;
                width += style * 2.0;
                height += style * 2.0;

                // Empty text or zero size still produces a file: a blank 1×1 BMP, whatever encoder
                // was passed. JimakuSizes is not updated on this path, so any earlier size cached
                // for the path stays.
                if ((int)width <= 0 || (int)height <= 0)
                {
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(1, 1, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                    var encoder2 = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                    try
                    {
                        using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
                        {
                            encoder2.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                            encoder2.Save(fs);
                        }
                    }
                    catch 
                    { 
                    }
                    return;
                }

                // At 96 DPI one device-independent unit is one pixel. The size is truncated, so a
                // 100.7-unit width becomes 100 pixels.
                var renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)width, (int)height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                var textVisual = new System.Windows.Media.DrawingVisual();
                using (var dc = textVisual.RenderOpen())
                {
                    // x starts at the right edge of the canvas, and each vertical column is placed
                    // to the left of the previous one, so the first line ends up rightmost.
                    double x = width;
                    for (int i = 0; i < FormattedTextList.Count; i++)
                    {
                        var formattedText = FormattedTextList[i];
                        var pen = penList[i];
                        System.Windows.Point p;
                        // Horizontal text: the origin x is offset by half the width for centred
                        // text and the full width for right-aligned text. Together with the
                        // alignment set above, this keeps the text's left edge at the padding.
                        if (setting.PosBase < PosBase.VTopRight)
                        {
                            if (formattedText.TextAlignment == System.Windows.TextAlignment.Center)
                                p = new Point((formattedText.Width / 2) + style, 0 + style);
                            else if (formattedText.TextAlignment == System.Windows.TextAlignment.Right)
                                p = new Point(formattedText.Width + style, 0 + style);
                            else
                                p = new Point(0 + style, 0 + style);
                        }
                        else
                        {
                            // Vertical text: x steps left by this column's width, and the origin
                            // is the column centre because vertical columns are centre-aligned.
                            x -= formattedText.Width;
                            // The anchor row aligns shorter columns within the tallest one.
                            // Example with zero padding and columns 100 and 60 high: a bottom
                            // anchor draws the 60-high column at y 40, a centre anchor at y 20 and
                            // a top anchor at y 0.
                            switch (setting.PosBase)
                            {
                                case PosBase.VBottomRight:
                                case PosBase.VBottomCenter:
                                case PosBase.VBottomLeft:
                                    p = new Point(x + formattedText.Width / 2 - style, height - formattedText.Height - style);
                                    break;
                                case PosBase.VCenterRight:
                                case PosBase.VCenterCenter:
                                case PosBase.VCenterLeft:
                                    p = new Point(x + formattedText.Width / 2 - style, (height - formattedText.Height) / 2);
                                    break;
                                case PosBase.VTopRight:
                                case PosBase.VTopCenter:
                                case PosBase.VTopLeft:
                                    p = new Point(x + formattedText.Width / 2 - style, 0 + style);
                                    break;
                                default:
                                    // Unreachable for values past RightBottom that are listed
                                    // here. Any other value throws, the outer catch swallows it,
                                    // and nothing is written.
                                    throw new Exception();
                            }
                        }
                        // Hard shadow: a copy filled with StyleColor, offset down and right by
                        // Size/24 (2 units at Size 48), drawn before the text so the text covers
                        // it.
                        if (setting.Style == TextStyle.Shadow)
                        {
                            dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(setting.StyleColor), pen, formattedText.BuildGeometry(new Point(p.X + setting.Size / 24.0, p.Y + setting.Size / 24.0)));
                        }
                        else if (setting.Style == TextStyle.ShadowLight)
                        {
                            // The same shadow with alpha forced to 128, roughly half opacity,
                            // while the RGB of StyleColor is kept.
                            var shadowColor = setting.StyleColor;
                            shadowColor.A = 128;
                            dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(shadowColor), pen, formattedText.BuildGeometry(new Point(p.X + setting.Size / 24.0, p.Y + setting.Size / 24.0)));
                        }
                        // The stroke is drawn first and the fill on top, so the fill hides the
                        // stroke's inner half and only the part outside the glyphs shows as the
                        // outline.
                        dc.DrawGeometry(null, pen, formattedText.BuildGeometry(p));
                        dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(setting.TextColor), null, formattedText.BuildGeometry(p));
                    }
                    dc.Close();
                    // The text visual is wrapped in a parent so two drop-shadow effects can stack.
                    // The inner one, on the text with blur Size/8·1.7, applies first. The outer
                    // one, on the wrapper with blur Size/16·1.7, applies to that result.
                    // ShadowDepth 0 makes each a glow around the glyphs rather than an offset
                    // shadow.
                    var blur = new System.Windows.Media.DrawingVisual();
                    blur.Children.Add(textVisual);
                    if (setting.Style == TextStyle.SoftShadowDark)
                    {
                        textVisual.Effect = new System.Windows.Media.Effects.DropShadowEffect() { Color = setting.StyleColor, BlurRadius = setting.Size / 8 * 1.7, ShadowDepth = 0, Direction = 0, Opacity = 1 };
                        blur.Effect = new System.Windows.Media.Effects.DropShadowEffect() { Color = setting.StyleColor, BlurRadius = setting.Size / 16 * 1.7, ShadowDepth = 0, Direction = 0, Opacity = 1 };
                    }
                    if (setting.Style == TextStyle.SoftShadow)
                    {
                        textVisual.Effect = new System.Windows.Media.Effects.DropShadowEffect() { Color = setting.StyleColor, BlurRadius = setting.Size / 8 * 1.7, ShadowDepth = 0, Direction = 0, Opacity = 1 };
                    }
                    if (setting.Style == TextStyle.SoftShadowLight)
                    {
                        blur.Effect = new System.Windows.Media.Effects.DropShadowEffect() { Color = setting.StyleColor, BlurRadius = setting.Size / 16 * 1.7, ShadowDepth = 0, Direction = 0, Opacity = 1 };
                    }
                    // Rendering the wrapper rather than textVisual is what includes both effects
                    // in the bitmap.
                    renderTargetBitmap.Render(blur);
                    using (System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
                    {
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTargetBitmap));
                        encoder.Save(fs);
                    }
                    // The cached size is the saved bitmap's pixel size, including padding, which
                    // GetJimakuZoom uses as the unscaled caption size.
                    JimakuSizes[filePath] = new Rect(0,0,renderTargetBitmap.PixelWidth,renderTargetBitmap.PixelHeight);
                }

            }

            catch
            {
            }
        }

        /// <summary>
        /// Same pipeline as CreateJimakuImage, writing the same JimakuSizes entry for filePath, but
        /// with a thicker outline and a different padding ratio. The comments below cover only the
        /// differing values.
        /// </summary>
        public static void CreateJimakuImage2(string jimakuText, JimakuSetting setting, string filePath, System.Windows.Media.Imaging.BitmapEncoder encoder)
        {
            try
            {
                List<string> jimakuList = new List<string>();
                if (setting.PosBase > PosBase.RightBottom)
                {
                    //縦書きモード。この場合は適当に"\n"を"あ\n"のようにに偽装する。
                    var texts = jimakuText.Split('\n');
                    foreach (string text in texts)
                    {
                        string resultText = "";
                        foreach (var c in text)
                        {
                            resultText += c + "\n";
                        }
                        jimakuList.Add(resultText);
                    }
                }
                else
                {
                    jimakuList.Add(jimakuText);
                }


                List<System.Windows.Media.FormattedText> FormattedTextList = new List<System.Windows.Media.FormattedText>();
                List<System.Windows.Media.Pen> penList = new List<System.Windows.Media.Pen>();
                foreach (string text in jimakuList)
                {
                    System.Windows.Media.FontFamily fontFamily = null;
                    try
                    {
                        fontFamily = new System.Windows.Media.FontFamily(setting.Font ?? "MS UI Gothic");
                    }
                    catch
                    {
                        fontFamily = new System.Windows.Media.FontFamily("MS UI Gothic");
                    }
                    System.Windows.Media.FormattedText formattedText = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(fontFamily, setting.IsItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal, setting.IsBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal,new System.Windows.Media.FontFamily("MS UI Gothic")), setting.Size < 0 ? 0 : setting.Size, System.Windows.Media.Brushes.Black);
                    switch (setting.PosBase)
                    {
                        case PosBase.CenterTop:
                        case PosBase.CenterCenter:
                        case PosBase.CenterBottom:
                        case PosBase.VTopRight:
                        case PosBase.VCenterRight:
                        case PosBase.VBottomRight:
                        case PosBase.VTopCenter:
                        case PosBase.VCenterCenter:
                        case PosBase.VBottomCenter:
                        case PosBase.VTopLeft:
                        case PosBase.VCenterLeft:
                        case PosBase.VBottomLeft:
                            formattedText.TextAlignment = System.Windows.TextAlignment.Center;
                            break;
                        case PosBase.LeftTop:
                        case PosBase.LeftCenter:
                        case PosBase.LeftBottom:
                            formattedText.TextAlignment = System.Windows.TextAlignment.Left;
                            break;
                        case PosBase.RightTop:
                        case PosBase.RightCenter:
                        case PosBase.RightBottom:
                            formattedText.TextAlignment = System.Windows.TextAlignment.Right;
                            break;
                        default:
                            formattedText.TextAlignment = System.Windows.TextAlignment.Left;
                            break;
                    }

                    System.Windows.Media.Pen pen = new System.Windows.Media.Pen();
                    pen.Brush = new System.Windows.Media.SolidColorBrush(setting.StyleColor);
                    // The outline is thicker here: Size/5 for Border and Size/10 for BorderLight.
                    if (setting.Style == TextStyle.Border)
                        pen.Thickness = setting.Size / 5.0;
                    else if (setting.Style == TextStyle.BorderLight)
                        pen.Thickness = setting.Size / 10.0;
                    else pen.Thickness = 0;
                    pen.LineJoin = System.Windows.Media.PenLineJoin.Round;

                    FormattedTextList.Add(formattedText);
                    penList.Add(pen);
                }

                double width = 0;
                double height = 0;

                foreach (var formattedText in FormattedTextList)
                {
                    width += formattedText.Width;
                    if (height < formattedText.Height)
                        height = formattedText.Height;
                }

                // Padding is Size/8 or Size/16. Example: Size 40 with Border gives a pen of 8, of
                // which 4 lies outside the glyphs, and padding of 5 per side.
                double style = 0;
                if (setting.Style == TextStyle.Border)
                    style = setting.Size / 8.0;
                else if (setting.Style == TextStyle.BorderLight)
                    style = setting.Size / 16.0;
                width += style * 2.0;
                height += style * 2.0;

                if ((int)width <= 0 || (int)height <= 0)
                {
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(1, 1, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                    var encoder2 = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                    try
                    {
                        using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
                        {
                            encoder2.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                            encoder2.Save(fs);
                        }
                    }
                    catch {}
                    return;
                }

                var renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)width, (int)height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                var textVisual = new System.Windows.Media.DrawingVisual();
                using(var dc = textVisual.RenderOpen())
                {
                    double x = width;
                    for (int i = 0; i < FormattedTextList.Count; i++)
                    {
                        var formattedText = FormattedTextList[i];
                        var pen = penList[i];
                        System.Windows.Point p;
                        if (setting.PosBase < PosBase.VTopRight)
                        {
                            if (formattedText.TextAlignment == System.Windows.TextAlignment.Center)
                                p = new Point((formattedText.Width / 2) + style, 0 + style);
                            else if (formattedText.TextAlignment == System.Windows.TextAlignment.Right)
                                p = new Point(formattedText.Width + style, 0 + style);
                            else
                                p = new Point(0 + style, 0 + style);
                        }else
                        {
                            x -= formattedText.Width;
                            switch (setting.PosBase)
                            {
                                case PosBase.VBottomRight:
                                case PosBase.VBottomCenter:
                                case PosBase.VBottomLeft:
                                    p = new Point(x + formattedText.Width / 2 - style, height - formattedText.Height - style);
                                    break;
                                case PosBase.VCenterRight:
                                case PosBase.VCenterCenter:
                                case PosBase.VCenterLeft:
                                    p = new Point(x + formattedText.Width / 2 - style, (height - formattedText.Height) / 2);
                                    break;
                                case PosBase.VTopRight:
                                case PosBase.VTopCenter:
                                case PosBase.VTopLeft:
                                    p = new Point(x + formattedText.Width / 2 - style, 0 + style);
                                    break;
                                default:
                                    throw new Exception();
                            }
                        }
                        if (setting.Style == TextStyle.Shadow)
                        {
                            dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(setting.StyleColor), pen, formattedText.BuildGeometry(new Point(p.X + setting.Size / 24.0, p.Y + setting.Size / 24.0)));
                        }
                        else if (setting.Style == TextStyle.ShadowLight)
                        {
                            var shadowColor = setting.StyleColor;
                            shadowColor.A = 128;
                            dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(shadowColor), pen, formattedText.BuildGeometry(new Point(p.X + setting.Size / 24.0, p.Y + setting.Size / 24.0)));
                        }
                        dc.DrawGeometry(null, pen, formattedText.BuildGeometry(p));
                        dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(setting.TextColor), null, formattedText.BuildGeometry(p));
                    }
                    dc.Close();
                    var blur = new System.Windows.Media.DrawingVisual();
                    blur.Children.Add(textVisual);
                    if (setting.Style == TextStyle.SoftShadowDark)
                    {
                        textVisual.Effect = new System.Windows.Media.Effects.DropShadowEffect() { Color = setting.StyleColor, BlurRadius = setting.Size / 8 * 1.7, ShadowDepth = 0, Direction = 0, Opacity = 1 };
                        blur.Effect = new System.Windows.Media.Effects.DropShadowEffect() { Color = setting.StyleColor, BlurRadius = setting.Size / 16 * 1.7, ShadowDepth = 0, Direction = 0, Opacity = 1 };
                    }
                    if (setting.Style == TextStyle.SoftShadow)
                    {
                        textVisual.Effect = new System.Windows.Media.Effects.DropShadowEffect() { Color = setting.StyleColor, BlurRadius = setting.Size / 8 * 1.7, ShadowDepth = 0, Direction = 0, Opacity = 1 };
                    }
                    if (setting.Style == TextStyle.SoftShadowLight)
                    {
                        blur.Effect = new System.Windows.Media.Effects.DropShadowEffect() { Color = setting.StyleColor, BlurRadius = setting.Size / 16 * 1.7, ShadowDepth = 0, Direction = 0, Opacity = 1 };
                    }
                    renderTargetBitmap.Render(blur);
                    using (System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
                    {
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTargetBitmap));
                        encoder.Save(fs);
                    }
                    JimakuSizes[filePath] = new Rect(0, 0, renderTargetBitmap.PixelWidth, renderTargetBitmap.PixelHeight);
                }

            }

            catch
            {
            }
        }

        /// <summary>
        /// TimeSpanの値をナノ秒単位のlong値に変換する
        /// </summary>
        /// <param name="from"></param>
        /// <returns></returns>
        public static long TimeSpanToNanoSeconds(TimeSpan from)
        {
            // Sub-millisecond parts are dropped before scaling. For example, 1.23456 s becomes
            // 1234 ms, then 12,340,000.
            long ticks = (long)from.TotalMilliseconds;
            ticks *= 10000;
            return ticks;
        }
        /// <summary>
        /// ナノ秒単位のlong値をTimeSpanに変換する
        /// </summary>
        /// <param name="from"></param>
        /// <returns></returns>
        public static TimeSpan NanoSecondsToTimeSpan(long from)
        {
            // Integer division drops the remainder, so 12,345,678 becomes 1234 ms. A value
            // produced by TimeSpanToNanoSeconds converts back to the same whole milliseconds.
            return TimeSpan.FromMilliseconds(from / 10000);
        }

        /// <summary>
        /// Builds the parameters for one voice item. Echo values are copied only when the item uses
        /// echo and are otherwise null. Pan, Rate, Speed and Volume take the item's own value when
        /// set, else the character's value.
        /// </summary>
        public static VoiceParameter GetVoiceParameter(VoiceItem item, CharacterSetting character)
        {
            VoiceParameter VP = new VoiceParameter();
            //エコー
            if (item.UseEcho)
            {
                // The three echo fields are set or cleared together, so a consumer sees either all
                // echo values or none.
                VP.EchoRate = item.EchoRate;
                VP.EchoSpan = item.EchoSpan;
                VP.EchoTime = item.EchoTime;
            }
            else
            {
                VP.EchoRate = null;
                VP.EchoSpan = null;
                VP.EchoTime = null;
            }
            // A null on the item means "use the character setting". An explicit item value always
            // wins, even when it equals the default.
            VP.Pan = item.Pan ?? character.Pan;
            VP.Rate = item.Rate ?? character.Rate;
            VP.Speed = item.Speed ?? character.Speed;
            VP.Volume = item.Volume ?? character.Volume;

            return VP;
        }

        /// <summary>
        /// Converts a time to a frame number at hundredth-of-a-second precision: the result is the
        /// ceiling of seconds × fps, plus one. Example at 30 fps: 1.00 s gives 3000, divisible by
        /// 100, so 31. 1.01 s gives 3030, so 30.3 + 2 = 32.3, truncated to 32. TimeSpan.Zero gives
        /// 1.
        /// </summary>
        public static int TimespanToFrame(TimeSpan from, double fps)
        {
            // Truncates to whole hundredths, so 1.019 s counts as 1.01 s.
            int tick = (int)(from.TotalSeconds * 100);
            double frame = tick * fps;
            // An exact multiple means the frame boundary falls exactly on this time and needs no
            // rounding up. Otherwise adding 2 and truncating rounds up and adds the same +1, for
            // example 29.97 + 2 = 31.97, giving 31.
            if (frame % 100 == 0)
            {
                frame /= 100;
                frame ++;
            }else
            {
                frame /= 100;
                frame += 2.0;
            }
            return (int)frame;
        }
        /// <summary>
        /// Builds the wave file name "ID - text.wav" from the item's Serihu text: line breaks
        /// removed, characters Shift-JIS cannot hold replaced, characters invalid in file names
        /// turned into "_", and the text cut to 20 characters. Example: ID 12 with "こんにちは\r\n"
        /// gives "12 - こんにちは.wav".
        /// </summary>
        public static string CreateVoicePath(VoiceItem item)
        {
            string text = item.Serihu;
            // CR and LF are removed, not replaced, so two lines run together in the name.
            text = System.Text.RegularExpressions.Regex.Replace(text, "[\r\n]", "");
            // The round trip through Shift-JIS replaces every character it cannot encode with the
            // encoding's fallback character, so the name only holds text Shift-JIS can represent.
            System.Text.Encoding utf8 = System.Text.Encoding.GetEncoding("UTF-8");
            System.Text.Encoding shiftJis = System.Text.Encoding.GetEncoding("SHIFT-JIS");
            Byte[] utf8Bytes = utf8.GetBytes(text);
            Byte[] shiftJisBytes = System.Text.Encoding.Convert(utf8, shiftJis, utf8Bytes);
            Byte[] roundTripBytes = System.Text.Encoding.Convert(shiftJis, utf8, shiftJisBytes);
            text = utf8.GetString(roundTripBytes);
            char[] invalidFileNameChars = System.IO.Path.GetInvalidFileNameChars();
            // Each invalid character is escaped before use as a pattern, so characters that are
            // special in regular expressions are matched literally.
            foreach (char c in invalidFileNameChars)
            {
                text = System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(c.ToString()), "_");
            }
            // The 20-character limit applies after replacement, so each "_" counts as one
            // character.
            if (text.Length > 20) text = text.Substring(0, 20);
            return item.ID + " - " + text + ".wav";
        }

        /// <summary>
        /// Encodes each UTF-16 code unit as four lowercase hex digits in BitConverter byte order
        /// (low byte first on little-endian machines). For example, 'A' gives "4100". Text shorter
        /// than 1024 characters is padded with "0000" to 4096 hex digits; longer text is not padded
        /// or cut.
        /// </summary>
        public static string StringToByte(string text)
        {
            string resultText = "";
            char[] chars = text.ToCharArray();
            foreach (char c in chars)
            {
                // Convert.ToString(byte, 16) omits a leading zero, so single digits are padded
                // below to keep every byte two characters wide.
                byte[] bs = System.BitConverter.GetBytes(c);
                string hex1 = System.Convert.ToString(bs[0], 16);
                string hex2 = System.Convert.ToString(bs[1], 16);
                if (hex1.Length == 1) hex1 = "0" + hex1;
                if (hex2.Length == 1) hex2 = "0" + hex2;
                resultText += hex1 + hex2;
            }
            for (int i = chars.Length; i < 1024; i++)
                resultText += "0000";
            return resultText;
        }

        /// <summary>
        /// Writes two text files named by appending to path, so path must already end with a
        /// directory separator. Each file is a Shift-JIS template from the Resources folder under
        /// the startup directory, with placeholders filled in. The second file is attempted even if
        /// the first is skipped or fails. Failures show a message box instead of throwing.
        /// </summary>
        public static void CreateCharacterObjectScriptFile(string path, IEnumerable<CharacterSetting> usedCharacters)
        {
            System.IO.FileStream fs = null;
            System.IO.Stream s = null;
            System.IO.StreamReader sr = null;
            System.IO.StreamWriter sw = null;
            try
            {
                //既に存在しているか、オーバーライドしないフラグが立っているなら無視
                // Only this file's write is skipped; the extended animation script below is still written.
                if (System.IO.File.Exists(path + "@キャラ素材.anm") && AppSetting.GetInstance().IsNOTOverwriteScript) goto ExtendedAnimationScript;

                // Creating the output truncates any existing file before the template is opened,
                // so if reading the template fails, the output is left empty.
                fs = new System.IO.FileStream(path + "@キャラ素材.anm", System.IO.FileMode.Create);

                // Templates are read from Resources under the executable's folder, not from the
                // current directory.
                string dir = System.Windows.Forms.Application.StartupPath;
                s = new System.IO.FileStream(dir + @"\Resources\@キャラ素材.anm", System.IO.FileMode.Open);
                string oldobj = path + "@キャラ素材.obj";
                // A leftover file with the same base name and .obj extension is deleted before the
                // new file is written.
                if (System.IO.File.Exists(oldobj)) System.IO.File.Delete(oldobj);

                // The template is decoded as Shift-JIS and later written back as Shift-JIS, so its
                // Japanese text survives unchanged.
                sr = new System.IO.StreamReader(s, System.Text.Encoding.GetEncoding("shift_jis"));
                string result = sr.ReadToEnd();

                // Each backslash in the folder paths is doubled and a doubled backslash is
                // appended, because the value lands inside a script string literal. For example,
                // C:\Sozai becomes C:\\Sozai\\. The video and illustration folders fall back to
                // empty when null. A null CharacterSozaiPath makes Regex.Replace throw, which the
                // catch below reports.
                result = System.Text.RegularExpressions.Regex.Replace(result, "【動画素材フォルダ】", System.Text.RegularExpressions.Regex.Replace(AppSetting.GetInstance().VideoSozaiPath ?? "", @"\\", @"\\") + @"\\");
                result = System.Text.RegularExpressions.Regex.Replace(result, "【キャラ素材フォルダ】", System.Text.RegularExpressions.Regex.Replace(AppSetting.GetInstance().CharacterSozaiPath, @"\\", @"\\") + @"\\");
                result = System.Text.RegularExpressions.Regex.Replace(result, "【挿絵フォルダ】", System.Text.RegularExpressions.Regex.Replace(AppSetting.GetInstance().SasieSozaiPath ?? "", @"\\", @"\\") + @"\\");

                // F0 rounds to a whole number and F2 keeps two decimals, for example 0.125 gives
                // "0.13".
                result = System.Text.RegularExpressions.Regex.Replace(result, "【音量ボーダー】", AppSetting.GetInstance().OnryouBorder.ToString("F0"));
                result = System.Text.RegularExpressions.Regex.Replace(result, "【目パチ時間】", AppSetting.GetInstance().MepachiTime.ToString("F2"));
                result = System.Text.RegularExpressions.Regex.Replace(result, "【口パク速度】", AppSetting.GetInstance().KuchipakuSpeed.ToString("F0"));

                // Each limit is the largest value among the used characters. With no characters,
                // those limits stay 0.
                int MaxMayu = 0;
                int MaxEye = 0;
                int MaxMouth = 0;
                int MaxBody = 0;
                int MaxEtc = 0;
                int MaxBack = 0;
                int MaxMark = 0;
                int MaxAccessory = 0;
                int MaxFace = 0;
                int MaxAll = 0;
                // This limit is fixed at 500 rather than read from any character.
                int MaxVoiceCG = 500;
                int MaxTexture = 0;
                int MaxWindow = 0;
                int MaxItem = 0;
                // ChechCharacterObjectPartsExist is called on each character's COBaseSetting
                // before its Max values are read.
                foreach (CharacterSetting cs in usedCharacters)
                {
                    cs.COBaseSetting.ChechCharacterObjectPartsExist();
                    MaxMayu = Math.Max((int)cs.COBaseSetting.MaxMayu, MaxMayu);
                    MaxEye = Math.Max((int)cs.COBaseSetting.MaxEye, MaxEye);
                    MaxMouth = Math.Max((int)cs.COBaseSetting.MaxMouth, MaxMouth);
                    MaxBody = Math.Max((int)cs.COBaseSetting.MaxBody, MaxBody);
                    MaxEtc = Math.Max((int)cs.COBaseSetting.MaxEtc, MaxEtc);
                    MaxBack = Math.Max((int)cs.COBaseSetting.MaxBack, MaxBack);
                    MaxFace = Math.Max((int)cs.COBaseSetting.MaxFace, MaxFace);
                    MaxAll = Math.Max((int)cs.COBaseSetting.MaxAll, MaxAll);
                }
                // These limits come from the shared prop folders under CharacterSozaiPath, so they
                // do not depend on which characters are used.
                MaxMark = CharacterObjectMarkMaxnum();
                MaxAccessory = CharacterObjectAccessoryMaxnum();

                MaxTexture = CharacterObjectTextureMaxnum();
                MaxWindow = CharacterObjectWindowMaxnum();
                MaxItem = CharacterObjectItemMaxnum();

                // Each placeholder is replaced everywhere it appears in the template, and a
                // placeholder missing from the template is simply left out.
                result = System.Text.RegularExpressions.Regex.Replace(result, "【眉の上限】", MaxMayu.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【目の上限】", MaxEye.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【口の上限】", MaxMouth.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【体の上限】", MaxBody.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【他の上限】", MaxEtc.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【後の上限】", MaxBack.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【アクセサリの上限】", MaxAccessory.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【顔の上限】", MaxFace.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【全の上限】", MaxAll.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【立ち絵の上限】", MaxVoiceCG.ToString());

                result = System.Text.RegularExpressions.Regex.Replace(result, "【マークの上限】", MaxMark.ToString());

                result = System.Text.RegularExpressions.Regex.Replace(result, "【テクスチャの上限】", MaxTexture.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【ウィンドウの上限】", MaxWindow.ToString());
                result = System.Text.RegularExpressions.Regex.Replace(result, "【アイテムの上限】", MaxItem.ToString());

                //エンコードを変えないと日本語が文字化けします
                sw = new System.IO.StreamWriter(fs, System.Text.Encoding.GetEncoding("shift_jis"));
                sw.Write(result);
                sw.Flush();
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("キャラ素材スクリプトの出力に失敗しました。\n" + e.Message);
            }
            finally
            {
                // Readers and writers are closed in finally so the file handles are released even
                // when an exception was reported above.
                if (sr != null) sr.Close();
                if (sw != null) sw.Close();
                if (s != null) s.Close();
                if (fs != null) fs.Close();
            }

            // Reached both by falling through after the first file and by the goto when that file
            // is kept. The second file has its own streams, existence check and error message.
            ExtendedAnimationScript:
            {
                System.IO.FileStream fs2 = null;
                System.IO.Stream s2 = null;
                System.IO.StreamReader sr2 = null;
                System.IO.StreamWriter sw2 = null;
                try
                {
                    //既に存在しているか、オーバーライドしないフラグが立っているなら無視
                    if (System.IO.File.Exists(path + "拡張アニメーション.lua") && AppSetting.GetInstance().IsNOTOverwriteScript) return;

                    // As with the first file, the output is truncated before its template is read.
                    fs2 = new System.IO.FileStream(path + "拡張アニメーション.lua", System.IO.FileMode.Create);

                    string dir = System.Windows.Forms.Application.StartupPath;
                    s2 = new System.IO.FileStream(dir + @"\Resources\拡張アニメーション.lua", System.IO.FileMode.Open);
                    sr2 = new System.IO.StreamReader(s2, System.Text.Encoding.GetEncoding("shift_jis"));

                    string result = sr2.ReadToEnd();

                    // Generated script text for every custom animation. It is built in memory and
                    // substituted for the template placeholder.
                    string anmTexts = "";
                    // Each animation first gets a commented header line chosen by its Moji code,
                    // with a generic header for unknown codes. Then a script block follows that
                    // depends on Parts. A Parts value outside the cases below gets only the header
                    // and no code.
                    foreach (CustomAnimation anm in AppSetting.GetInstance().CustomAnimations)
                    {
                        switch (anm.Moji)
                        {
                            case "km":
                                anmTexts += "\t\t-- 素材作者Aさんのゆっくり、耳アニメ";
                                break;
                            case "ke":
                                anmTexts += "\t\t-- 素材作者Aさんのゆっくり、さとりの赤玉の目アニメ";
                                break;
                            case "kp":
                                anmTexts += "\t\t-- 素材作者Aさんのゆっくり、すわこの帽子の目アニメ";
                                break;
                            case "kt":
                                anmTexts += "\t\t-- 素材作者Aさんのゆっくり、しっぽアニメ";
                                break;
                            case "kw":
                                anmTexts += "\t\t-- 素材作者Aさんのゆっくり、羽アニメ";
                                break;
                            case "wa":
                                anmTexts += "\t\t-- 素材作者Bさんのゆっくり、オーラ演出アニメ";
                                break;
                            case "ky":
                                anmTexts += "\t\t-- 素材作者Aさんのキャラ素材、耳アニメ";
                                break;
                            case "rc":
                                anmTexts += "\t\t-- 素材作者Cさんのゆっくり、魔方陣アニメ";
                                break;
                            default:
                                anmTexts += "\t\t-- カスタム拡張アニメーション";
                                break;
                        }
                        anmTexts += "（" + anm.Parts + "の定期" + anm.Type.ToStringEx() + "型）" + anm.Moji + "01～\r\n\t\t\r\n";
                        // For the four single-image parts, the generated block runs only while
                        // that part's string is still empty. So in the generated script, the first
                        // listed animation whose image exists takes the part, and later ones for
                        // the same part are skipped.
                        switch (anm.Parts)
                        {
                            case "他":
                            case "体":
                            case "眉":
                            case "顔":
                                {
                                    // Maps the part to the variable-name prefix used by the
                                    // template's script, so 体 produces KaradaString and
                                    // KaradaNumber.
                                    string PartsString = "";
                                    if (anm.Parts == "体") PartsString = "Karada";
                                    if (anm.Parts == "他") PartsString = "Hoka";
                                    if (anm.Parts == "眉") PartsString = "Mayu";
                                    if (anm.Parts == "顔") PartsString = "Kao";
                                    // The numbers are written with fixed decimals (F1, F2, F0)
                                    // because they become literals in the script. os.rename of a
                                    // path onto itself serves as the file-existence test: it
                                    // returns nil when the first frame image does not exist.
                                    anmTexts += @"
		if " + PartsString + @"String == """" then

			BANGOU = " + PartsString + @"Number  -- ベースのトラックバーの番号
			MOJI = """ + anm.Moji + @""" -- アニメーションを判別する文字列
			PARTS= """ + anm.Parts + @""" -- アニメーションするパーツ
			TYPE = """ + anm.Type + @""" -- アニメーションのタイプ（往復or片道）

			KAISHI = " + anm.Kaishi.ToString("F1") + @" -- アニメーションの開始のタイミング
			KANKAKU = " + anm.Kankaku.ToString("F1") + @" -- アニメーションの間隔
			JIKAN = " + anm.Jikan.ToString("F2") + @" -- アニメーションする時間
			CHUKAN = " + anm.Chukan.ToString("F0") + @" -- 往復アニメーションの中間の割合（例：abcde-ee-edcbaなら-ee-の部分で2）

			FilePass = CHARA_SOZAI..CharaFolder..CN..""\\""..PARTS..""\\""..string.format(""%02d"",BANGOU)..MOJI..""01.png""
			if os.rename(FilePass,FilePass) ~= nil then
				" + PartsString + @"String = TeikiAnimation(BANGOU,MOJI,PARTS,TYPE,KAISHI,KANKAKU,JIKAN,CHUKAN) -- 定期アニメーション関数を適用
			end

		end
";
                                    break;
                                }
                            // The 後 part also tries variants 1 to 9 with an m or u infix. It stops
                            // at the first number where neither variant's first image exists, so
                            // the variants must be numbered without gaps.
                            case "後":
                                anmTexts += @"
		BANGOU = KumiNumber -- ベースのトラックバーの番号
		MOJI = """ + anm.Moji + @""" -- アニメーションを判別する文字列
		PARTS= """ + anm.Parts + @""" -- アニメーションするパーツ
		TYPE = """ + anm.Type + @""" -- アニメーションのタイプ（往復or片道）

		KAISHI = " + anm.Kaishi.ToString("F1") + @" -- アニメーションの開始のタイミング
		KANKAKU = " + anm.Kankaku.ToString("F1") + @" -- アニメーションの間隔
		JIKAN = " + anm.Jikan.ToString("F2") + @" -- アニメーションする時間
		CHUKAN = " + anm.Chukan.ToString("F0") + @" -- 往復アニメーションの中間の割合（片道の場合は0）

		FilePass = CHARA_SOZAI..CharaFolder..CN..""\\""..PARTS..""\\""..string.format(""%02d"",BANGOU)..MOJI..""01.png""
		if os.rename(FilePass,FilePass) ~= nil then
			AryUshiroKumiString[0] = TeikiAnimation(BANGOU,MOJI,PARTS,TYPE,KAISHI,KANKAKU,JIKAN,CHUKAN) -- 定期アニメーション関数を適用
		end
		for Count = 1,9 do
			FilePass = CHARA_SOZAI..CharaFolder..CN..""\\""..PARTS..""\\""..string.format(""%02d"",BANGOU)..""m""..Count..MOJI..""01.png""
			MaeFlag = os.rename(FilePass,FilePass)
			if MaeFlag ~= nil then
				AryMaeKumiString[Count] = TeikiAnimation(BANGOU,MOJI,PARTS,TYPE,KAISHI,KANKAKU,JIKAN,CHUKAN) -- 定期アニメーション関数を適用
			end
			FilePass = CHARA_SOZAI..CharaFolder..CN..""\\""..PARTS..""\\""..string.format(""%02d"",BANGOU)..""u""..Count..MOJI..""01.png""
			UshiroFlag = os.rename(FilePass,FilePass)
			if UshiroFlag ~= nil then
				AryUshiroKumiString[Count] = TeikiAnimation(BANGOU,MOJI,PARTS,TYPE,KAISHI,KANKAKU,JIKAN,CHUKAN) -- 定期アニメーション関数を適用
			end
			if MaeFlag == nil and UshiroFlag == nil then break end
		end
";
                                break;
                        }
                    }

                    // The whole accumulated block replaces the placeholder in one step; with no
                    // custom animations it is replaced by an empty string.
                    result = System.Text.RegularExpressions.Regex.Replace(result, "【拡張アニメーション】", anmTexts);

                    anmTexts = "";
                    // Second pass over the same animations for the shared mark folder. Every
                    // animation gets a mark block regardless of its Parts, and only the rc code
                    // has its own header text.
                    foreach (CustomAnimation anm in AppSetting.GetInstance().CustomAnimations)
                    {
                        switch (anm.Moji)
                        {
                            case "rc":
                                anmTexts += "\t\t-- 素材作者Cさんのゆっくり、魔方陣アニメ";
                                break;
                            default:
                                anmTexts += "\t\t-- カスタム拡張アニメーション";
                                break;
                        }
                        anmTexts += "（" + anm.Parts + "の定期" + anm.Type.ToStringEx() + "型）" + anm.Moji + "01～\r\n\t\t\r\n";
                        anmTexts += @"
	if MarkString == """" then

		BANGOU = MarkNumber  -- ベースのトラックバーの番号
		MOJI = """ + anm.Moji + @""" -- アニメーションを判別する文字列
		PARTS= """ + anm.Parts + @""" -- アニメーションするパーツ
		TYPE = """ + anm.Type + @""" -- アニメーションのタイプ（往復or片道）

		KAISHI = " + anm.Kaishi.ToString("F1") + @" -- アニメーションの開始のタイミング
		KANKAKU = " + anm.Kankaku.ToString("F1") + @" -- アニメーションの間隔
		JIKAN = " + anm.Jikan.ToString("F2") + @" -- アニメーションする時間
		CHUKAN = " + anm.Chukan.ToString("F0") + @" -- 往復アニメーションの中間の割合（片道の場合は0）

		FilePass = CHARA_SOZAI..""小道具\\マーク\\""..string.format(""%02d"",BANGOU)..MOJI..""01.png""
		if os.rename(FilePass,FilePass) ~= nil then
			MarkString = TeikiAnimation(BANGOU,MOJI,PARTS,TYPE,KAISHI,KANKAKU,JIKAN,CHUKAN) -- 定期アニメーション関数を適用
		end

	end
";
                    }

                    // Both placeholders come from the same template, so the file is written only
                    // after both substitutions are done.
                    result = System.Text.RegularExpressions.Regex.Replace(result, "【拡張アニメーション（マーク）】", anmTexts);

                    //エンコードを変えないと日本語が文字化けします
                    sw2 = new System.IO.StreamWriter(fs2, System.Text.Encoding.GetEncoding("shift_jis"));
                    sw2.Write(result);
                    sw2.Flush();
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show("キャラ素材拡張アニメーションスクリプトの出力に失敗しました。\n" + e.Message);
                }
                finally
                {
                    if (sr2 != null) sr2.Close();
                    if (sw2 != null) sw2.Close();
                    if (s2 != null) s2.Close();
                    if (fs2 != null) fs2.Close();
                }
            }
        }

        /// <summary>
        /// Returns one more than the highest NN.png number found in the texture folder, tolerating
        /// gaps of up to ten missing numbers. Example: 00, 01 and 05 present keep probing until 16
        /// (since 5 + 10 &lt; 16) and return 6. An invalid, relative or missing CharacterSozaiPath,
        /// or an empty folder, returns 1.
        /// </summary>
        public static int CharacterObjectTextureMaxnum()
        {
            int maxnum = 0;
            int eMax = maxnum;
            if (IsPath(AppSetting.GetInstance().CharacterSozaiPath) && System.IO.Path.IsPathRooted(AppSetting.GetInstance().CharacterSozaiPath) && System.IO.Directory.Exists(AppSetting.GetInstance().CharacterSozaiPath))
            {
                // The loop ends only after more than ten consecutive misses past the last hit, so
                // scanning cost grows with the highest number found. Numbers of 100 and up are
                // formatted with three digits.
                while (true)
                {
                    if (System.IO.File.Exists(AppSetting.GetInstance().CharacterSozaiPath + "\\小道具\\テクスチャ\\" + maxnum.ToString("D2") + ".png"))
                    {
                        eMax = maxnum;
                    }
                    else
                    {
                        if (eMax + 10 < maxnum) break;
                    }
                    maxnum++;
                }
            }

            // eMax starts at 0 and is only raised on a hit, so 1 is returned both when only 00.png
            // exists and when nothing exists.
            return eMax + 1;
        }
        /// <summary>
        /// Same probe as CharacterObjectTextureMaxnum, but a number counts if either the
        /// variable-frame file NNa.png or the fixed-frame file NN.png exists.
        /// </summary>
        public static int CharacterObjectWindowMaxnum()
        {
            int maxnum = 0;
            int eMax = maxnum;
            if (IsPath(AppSetting.GetInstance().CharacterSozaiPath) && System.IO.Path.IsPathRooted(AppSetting.GetInstance().CharacterSozaiPath) && System.IO.Directory.Exists(AppSetting.GetInstance().CharacterSozaiPath))
            {
                while (true)
                {
                    if (System.IO.File.Exists(AppSetting.GetInstance().CharacterSozaiPath + "\\小道具\\ウィンドウ\\可変枠\\" + maxnum.ToString("D2") + "a.png") || System.IO.File.Exists(AppSetting.GetInstance().CharacterSozaiPath + "\\小道具\\ウィンドウ\\固定枠\\" + maxnum.ToString("D2") + ".png"))
                    {
                        eMax = maxnum;
                    }
                    else
                    {
                        if (eMax + 10 < maxnum) break;
                    }
                    maxnum++;
                }
            }

            return eMax + 1;
        }
        /// <summary>
        /// Same probe over NN.png in the item folder.
        /// </summary>
        public static int CharacterObjectItemMaxnum()
        {
            int maxnum = 0;
            int eMax = maxnum;
            if (IsPath(AppSetting.GetInstance().CharacterSozaiPath) && System.IO.Path.IsPathRooted(AppSetting.GetInstance().CharacterSozaiPath) && System.IO.Directory.Exists(AppSetting.GetInstance().CharacterSozaiPath))
            {
                while (true)
                {
                    if (System.IO.File.Exists(AppSetting.GetInstance().CharacterSozaiPath + "\\小道具\\アイテム\\" + maxnum.ToString("D2") + ".png"))
                    {
                        eMax = maxnum;
                    }
                    else
                    {
                        if (eMax + 10 < maxnum) break;
                    }
                    maxnum++;
                }
            }

            return eMax + 1;
        }
        /// <summary>
        /// Same probe over NN.png in the mark folder; the result becomes the mark limit in the
        /// generated script.
        /// </summary>
        public static int CharacterObjectMarkMaxnum()
        {
            int maxnum = 0;
            int eMax = maxnum;
            if (IsPath(AppSetting.GetInstance().CharacterSozaiPath) && System.IO.Path.IsPathRooted(AppSetting.GetInstance().CharacterSozaiPath) && System.IO.Directory.Exists(AppSetting.GetInstance().CharacterSozaiPath))
            {
                while (true)
                {
                    if (System.IO.File.Exists(AppSetting.GetInstance().CharacterSozaiPath + "\\小道具\\マーク\\" + maxnum.ToString("D2") + ".png"))
                    {
                        eMax = maxnum;
                    }
                    else
                    {
                        if (eMax + 10 < maxnum) break;
                    }
                    maxnum++;
                }
            }

            return eMax + 1;
        }
        /// <summary>
        /// Same probe, where a number counts if either NN.png or NNu.png exists in the accessory
        /// folder.
        /// </summary>
        public static int CharacterObjectAccessoryMaxnum()
        {
            int maxnum = 0;
            int eMax = maxnum;
            if (IsPath(AppSetting.GetInstance().CharacterSozaiPath) && System.IO.Path.IsPathRooted(AppSetting.GetInstance().CharacterSozaiPath) && System.IO.Directory.Exists(AppSetting.GetInstance().CharacterSozaiPath))
            {
                while (true)
                {
                    // Either name satisfies the check, so an accessory that has only the u image
                    // still raises the limit.
                    if (System.IO.File.Exists(AppSetting.GetInstance().CharacterSozaiPath + "\\小道具\\アクセサリ\\" + maxnum.ToString("D2") + ".png") || System.IO.File.Exists(AppSetting.GetInstance().CharacterSozaiPath + "\\小道具\\アクセサリ\\" + maxnum.ToString("D2") + "u.png"))
                    {
                        eMax = maxnum;
                    }
                    else
                    {
                        if (eMax + 10 < maxnum) break;
                    }
                    maxnum++;
                }
            }

            return eMax + 1;
        }
        /// <summary>
        /// Converts eye and mouth image numbering in each character folder under dirPath\キャラ\ and
        /// in each direct subfolder of dirPath, so dirPath must end with a separator. No exceptions
        /// are caught here, so an I/O error stops the walk partway and reaches the caller.
        /// </summary>
        public static void RenameOldCharacterSozai(string dirPath)
        {
            if (System.IO.Directory.Exists(dirPath))
            {
                if (System.IO.Directory.Exists(dirPath + @"キャラ\"))
                {
                    IEnumerable<string> folderItemNames = System.IO.Directory.EnumerateDirectories(dirPath + @"キャラ\");

                    foreach (string folderItemName in folderItemNames)
                    {
                        renameSingleOldCharacterSozai(folderItemName + "\\");
                    }
                }
                // Direct subfolders are processed too, including キャラ itself, which is converted
                // only if it has its own 目 or 口 folder.
                IEnumerable<string> folderItemNames2 = System.IO.Directory.EnumerateDirectories(dirPath);

                foreach (string folderItemName in folderItemNames2)
                {
                    renameSingleOldCharacterSozai(folderItemName + "\\");
                }
            }
        }

        /// <summary>
        /// Each folder is converted only when none of 00a–00e exist and all of 00–05 exist. A
        /// second run therefore finds the lettered files and does nothing. Files are copied, not
        /// moved, so the numbered originals stay.
        /// </summary>
        private static void renameSingleOldCharacterSozai(string sozaiDirPath)
        {
            if (IsPath(sozaiDirPath) && System.IO.Path.IsPathRooted(sozaiDirPath))
            {
                if (System.IO.Directory.Exists(sozaiDirPath + @"目\"))
                {
                    string dirName = sozaiDirPath + @"目\";
                    // This condition is the only guard: a folder with just some of 00–05 is left
                    // unchanged.
                    if (!System.IO.File.Exists(dirName + "00a.png") && !System.IO.File.Exists(dirName + "00b.png") && !System.IO.File.Exists(dirName + "00c.png") && !System.IO.File.Exists(dirName + "00d.png") && !System.IO.File.Exists(dirName + "00e.png")
                        && System.IO.File.Exists(dirName + "00.png") && System.IO.File.Exists(dirName + "01.png") && System.IO.File.Exists(dirName + "02.png") && System.IO.File.Exists(dirName + "03.png") && System.IO.File.Exists(dirName + "04.png") && System.IO.File.Exists(dirName + "05.png"))
                    {
                        // The order matters: 00.png is copied to 00e.png first, before the last
                        // copy overwrites 00.png with 05.png. The mapping is 00→00e, 01→00d,
                        // 02→00c, 03→00b, 04→00a and 05→00.
                        System.IO.File.Copy( dirName + "00.png", dirName + "00e.png", true);
                        System.IO.File.Copy(dirName + "01.png", dirName + "00d.png", true);
                        System.IO.File.Copy(dirName + "02.png", dirName + "00c.png", true);
                        System.IO.File.Copy(dirName + "03.png", dirName + "00b.png", true);
                        System.IO.File.Copy(dirName + "04.png", dirName + "00a.png", true);
                        System.IO.File.Copy(dirName + "05.png", dirName + "00.png", true);
                    }
                }
                if (System.IO.Directory.Exists(sozaiDirPath + @"口\"))
                {
                    string dirName = sozaiDirPath + @"口\";
                    if (!System.IO.File.Exists(dirName + "00a.png") && !System.IO.File.Exists(dirName + "00b.png") && !System.IO.File.Exists(dirName + "00c.png") && !System.IO.File.Exists(dirName + "00d.png") && !System.IO.File.Exists(dirName + "00e.png")
                        && System.IO.File.Exists(dirName + "00.png") && System.IO.File.Exists(dirName + "01.png") && System.IO.File.Exists(dirName + "02.png") && System.IO.File.Exists(dirName + "03.png") && System.IO.File.Exists(dirName + "04.png") && System.IO.File.Exists(dirName + "05.png"))
                    {
                        // The mouth mapping keeps 00.png and copies 01–05 in rising order to
                        // 00a–00e.
                        System.IO.File.Copy(dirName + "01.png", dirName + "00a.png", true);
                        System.IO.File.Copy(dirName + "02.png", dirName + "00b.png", true);
                        System.IO.File.Copy(dirName + "03.png", dirName + "00c.png", true);
                        System.IO.File.Copy(dirName + "04.png", dirName + "00d.png", true);
                        System.IO.File.Copy(dirName + "05.png", dirName + "00e.png", true);
                    }
                }
            }
        }

        /// <summary>
        /// Value of an animated parameter at time current, within a span of length at the given
        /// fps. With no second value, the first is returned for every mode. Modes that divide by
        /// length have no guard for a zero length.
        /// </summary>
        public static double GetAnimationValue(double value1, double? value2, TimeSpan current, TimeSpan length, double fps, AnimationMode mode)
        {
            if (value2 == null) return value1;
            double V1 = value1;
            double V2 = value2 ?? 0.0;

            switch (mode)
            {
                case AnimationMode.None:
                    return value1;
                // Uniform random value between V1 and V2, redrawn on each call from the shared
                // generator.
                case AnimationMode.ランダム移動:
                    return rnd.NextDouble() * (V2 - V1) + V1;
                // V2 is a per-frame step. Example: 2 s at 30 fps with V2 0.5 gives V1 + 30.
                case AnimationMode.移動量指定:
                    return current.TotalSeconds * fps * V2 + V1;
                case AnimationMode.加減速移動:
                    // Accelerates over the first half and decelerates over the second, reaching V2
                    // exactly at length. Example: V1 0, V2 100, length 4 s gives a = 25. At t = 1
                    // the value is 12.5, at t = 2 it is 50, at t = 3 it is 25·2·1 − 12.5 + 50 =
                    // 87.5, and at t = 4 it is 100.
                    double a = (V2 - V1) / Math.Pow(length.TotalSeconds / 2, 2);
                    // The switch between the two halves uses the fraction of length elapsed, so
                    // the halves meet at (V1 + V2) / 2.
                    if (current.TotalSeconds / length.TotalSeconds < 0.5)
                    {
                        return a * Math.Pow(current.TotalSeconds, 2) / 2 + V1;
                    }else
                    {
                        double s = current.TotalSeconds - length.TotalSeconds / 2;
                        return a * length.TotalSeconds / 2 * s - a * Math.Pow(s, 2) / 2 + (V2 - V1) / 2 + V1;
                    }
                case AnimationMode.回転:
                    // One full sine cycle over length with amplitude 2·V1·V2 and no V1 offset. It
                    // is 0 at start, middle and end. Example: V1 1 and V2 10 peak at 20 at a
                    // quarter of the length.
                    return V1 * V2 * 2 * Math.Sin((current.TotalMilliseconds / length.TotalMilliseconds) * Math.PI * 2);
                case AnimationMode.直線移動:
                    // Linear interpolation from V1 at the start to V2 at length. Past length it
                    // keeps going beyond V2.
                    return ((V2 - V1) * (current.TotalMilliseconds / length.TotalMilliseconds)) + V1;
                case AnimationMode.反復移動:
                    // Alternates by frame index: even frames give V1 and odd frames V2. For
                    // example, 0.1 s at 30 fps is frame 3, giving V2.
                    if ((int)(current.TotalSeconds * fps) % 2 != 0)
                        return V2;
                    else
                        return V1;
                // Modes not listed above keep the start value.
                default:
                    return V1;
            }
        }
    }
}
