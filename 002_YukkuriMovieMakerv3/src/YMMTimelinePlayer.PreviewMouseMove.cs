/*
 * Handles pointer movement over the preview. It first hides the resize marker if its target is no
 * longer shown. While an item is being dragged, it turns the pointer offset into a change of that
 * item's draw position or rotation angle. Last, it picks the cursor shown over the marker's
 * corners. The drag path reads draggingItem, draggingControl, draggingPoint and mouseMoveAction;
 * the marker path reads isResizeMarkerViewed, resizeMarkerTargetControl and
 * resizeMarkerTargetItem. Animated values are sampled at Position - TimelineX, and
 * EnumEx.IsMoveVal1/IsMoveVal2 decide whether the first value, the second value or both are
 * edited.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace YukkuriMovieMaker_v3
{
public partial class YMMTimelinePlayer : TimelinePlayer
    {

        /// <summary>
        /// Runs on every PreviewMouseMove of the preview. The order of its three stages matters:
        /// the visibility check can end the drag and return early, the drag stage edits the item,
        /// and the cursor stage reads the item's current zoom. setResizeMarkerStatus is called last
        /// on every path except the early return.
        /// </summary>
        void preview_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // The marker is dropped when its target is no longer on screen. A character item
            // counts as shown while its Character has an entry in playingCharacterObjectPlayers;
            // any other item counts as shown while its control is still a child of the preview.
            if (isResizeMarkerViewed)
            {
                if ((resizeMarkerTargetItem is CharacterBaseItem
                    && !playingCharacterObjectPlayers.ContainsKey(((CharacterBaseItem)resizeMarkerTargetItem).Character))
                    || (!(resizeMarkerTargetItem is CharacterBaseItem) && !preview.Children.Contains(resizeMarkerTargetControl)))
                {
                    // Clearing the marker also clears draggingControl and draggingItem, so a drag
                    // whose target has vanished stops editing anything on this and later moves.
                    preview.Children.Remove(resizeMarker);
                    isResizeMarkerViewed = false;
                    resizeMarkerTargetControl = null;
                    resizeMarkerTargetItem = null;
                    Cursor = Cursors.Arrow;
                    draggingControl = null;
                    draggingItem = null;
                    // Returning here skips the drag and cursor stages and setResizeMarkerStatus,
                    // because the fields they read were just set to null.
                    return;

                }
            }

            // Both fields must be set for any edit. draggingPoint is not changed in this method,
            // so each event measures its offset from that same stored point.
            if (draggingItem != null && draggingControl != null)
            {
                

                // Move mode: the pointer offset in the control's local space is turned into a
                // draw-position change, branch by item type.
                if (mouseMoveAction == MouseMoveAction.ChangeDrowPosition)
                {//Move

                    double x=0.0, y=0.0;
                    // GetPosition(draggingControl) gives the point in the same local coordinates
                    // as draggingPoint, so the subtraction below is a local offset.
                    var p = e.GetPosition(draggingControl);

                    // Example: draggingPoint (20,30) and pointer (25,28) give x = 5 and y = -2
                    // before rotation and scaling.
                    x = (p.X - draggingPoint.X);
                    y = (p.Y - draggingPoint.Y);

                    CommonItem citem = draggingItem;

                    // The type tests run in this order and only the first match is used, so an
                    // item that matches more than one of these types takes the earliest branch.
                    if (citem is JimakuItem)
                    {
                        var i = citem as JimakuItem;
                        // Samples the rotation in degrees at the current frame and converts it to
                        // radians; % 360 removes whole turns first. Example: 450 becomes 90, which
                        // gives PI/2.
                        double angle = TimelineUtil.GetAnimationValue(i.JimakuSetting.RotationAngle, i.JimakuSetting.RotationAngle2,
                            Position - i.TimelineX, i.Length, VideoFPS,
                            i.JimakuSetting.RotationAngleAnm) % 360 / 180 * Math.PI;
                        // The starting zoom comes from TimelineUtil.GetJimakuZoom, given the video
                        // size, a path built from TmpPath + ID + ".png", and the setting; Zoom2
                        // and ZoomAnm then drive the animation.
                        double zoom = TimelineUtil.GetAnimationValue(TimelineUtil.GetJimakuZoom(VideoWidth, VideoHeight, AppSetting.GetInstance().TmpPath + i.ID + ".png", i.JimakuSetting),
                            i.JimakuSetting.Zoom2, Position - i.TimelineX, i.Length, VideoFPS, i.JimakuSetting.ZoomAnm);
                        double tmpX = x;
                        double tmpY = y;
                        // Standard 2D rotation of the local offset by the item's current angle.
                        // Example: at PI/2 a local offset (10,0) becomes (0,10), because x =
                        // 10*cos - 0*sin = 0 and y = 10*sin + 0*cos = 10.
                        x = tmpX * Math.Cos(angle) - tmpY * Math.Sin(angle);
                        y = tmpX * Math.Sin(angle) + tmpY * Math.Cos(angle);

                        // The rotated offset is multiplied by zoom before it is added. Example:
                        // zoom 2 and offset 5 move DrawX by 10.
                        if (EnumEx.IsMoveVal1(i.JimakuSetting.DrawAnm))
                        {
                            i.JimakuSetting.DrawX += x * zoom;
                            i.JimakuSetting.DrawY += y * zoom;
                        }
                        // The second value is only shifted when it already exists; a null DrawX2
                        // or DrawY2 stays null, so moving never creates a second value.
                        if (EnumEx.IsMoveVal2(i.JimakuSetting.DrawAnm))
                        {
                            if (i.JimakuSetting.DrawX2 != null)
                                i.JimakuSetting.DrawX2 += x * zoom;
                            if (i.JimakuSetting.DrawY2 != null)
                                i.JimakuSetting.DrawY2 += y * zoom;
                        }
                    }
                    else if (citem is VoiceItem)
                    {
                        var i = citem as VoiceItem;
                        // Before any edit, a voice item with a character that is not on
                        // UseOriginalSetting is switched to it and given GetClone of the
                        // character's JimakuItemSetting. The position changes below are then
                        // written to the item's own JimakuSetting.
                        if (i.Character != null && i.UseJimaku != UseJimakuSetting.UseOriginalSetting)
                        {
                            i.UseJimaku = UseJimakuSetting.UseOriginalSetting;
                            i.JimakuSetting = i.Character.JimakuItemSetting.GetClone();
                        }

                        // From here the voice branch repeats the JimakuItem maths on the item's
                        // JimakuSetting: sample angle and zoom, rotate the offset, then add it
                        // scaled to DrawX/DrawY and, when present, DrawX2/DrawY2.
                        double angle = TimelineUtil.GetAnimationValue(i.JimakuSetting.RotationAngle, i.JimakuSetting.RotationAngle2,
                            Position - i.TimelineX, i.Length, VideoFPS,
                            i.JimakuSetting.RotationAngleAnm) % 360 / 180 * Math.PI;
                        double zoom = TimelineUtil.GetAnimationValue(TimelineUtil.GetJimakuZoom(VideoWidth, VideoHeight, AppSetting.GetInstance().TmpPath + i.ID + ".png", i.JimakuSetting),
                            i.JimakuSetting.Zoom2, Position - i.TimelineX, i.Length, VideoFPS, i.JimakuSetting.ZoomAnm);
                        double tmpX = x;
                        double tmpY = y;
                        x = tmpX * Math.Cos(angle) - tmpY * Math.Sin(angle);
                        y = tmpX * Math.Sin(angle) + tmpY * Math.Cos(angle);

                        if (EnumEx.IsMoveVal1(i.JimakuSetting.DrawAnm))
                        {
                            i.JimakuSetting.DrawX += x * zoom;
                            i.JimakuSetting.DrawY += y * zoom;
                        }
                        if (EnumEx.IsMoveVal2(i.JimakuSetting.DrawAnm))
                        {
                            if (i.JimakuSetting.DrawX2 != null)
                                i.JimakuSetting.DrawX2 += x * zoom;
                            if (i.JimakuSetting.DrawY2 != null)
                                i.JimakuSetting.DrawY2 += y * zoom;
                        }
                    }
                    else if (citem is ImageItem)
                    {
                        // Image items keep rotation, zoom and draw position as their own
                        // properties instead of in a settings object.
                        ImageItem i = citem as ImageItem;
                        double angle = TimelineUtil.GetAnimationValue(i.RotationAngle, i.RotationAngle2,
                            Position - i.TimelineX, i.Length, VideoFPS,
                            i.RotationAngleAnm) % 360 / 180 * Math.PI;
                        // Image zoom is sampled directly from Zoom/Zoom2/ZoomAnm, with no
                        // GetJimakuZoom step.
                        double zoom = TimelineUtil.GetAnimationValue(i.Zoom, i.Zoom2, Position - i.TimelineX, i.Length, VideoFPS, i.ZoomAnm);

                        double tmpX = x;
                        // For a mirrored image, the horizontal offset is negated before rotation.
                        // Example: an offset of (5,0) becomes (-5,0), then it is rotated.
                        if (i.IsReversed) tmpX = -tmpX;
                        double tmpY = y;
                        x = tmpX * Math.Cos(angle) - tmpY * Math.Sin(angle);
                        y = tmpX * Math.Sin(angle) + tmpY * Math.Cos(angle);

                        if (EnumEx.IsMoveVal1(i.DrawAnm))
                        {
                            i.DrawX += x * zoom;
                            i.DrawY += y * zoom;
                        }
                        if (EnumEx.IsMoveVal2(i.DrawAnm))
                        {
                            if (i.DrawX2 != null)
                                i.DrawX2 += x * zoom;
                            if (i.DrawY2 != null)
                                i.DrawY2 += y * zoom;
                        }
                    }
                    else if (citem is ShapeItem)
                    {
                        // Shape items are rotated like images, but they have no mirroring step and
                        // no zoom.
                        ShapeItem i = citem as ShapeItem;
                        double angle = TimelineUtil.GetAnimationValue(i.RotationAngle, i.RotationAngle2,
                            Position - i.TimelineX, i.Length, VideoFPS,
                            i.RotationAngleAnm) % 360 / 180 * Math.PI;
                        // With zoom fixed at 1, a shape moves by the rotated offset without
                        // scaling.
                        double zoom = 1;
                        double tmpX = x;
                        double tmpY = y;
                        x = tmpX * Math.Cos(angle) - tmpY * Math.Sin(angle);
                        y = tmpX * Math.Sin(angle) + tmpY * Math.Cos(angle);
                        if (EnumEx.IsMoveVal1(i.DrawAnm))
                        {
                            i.DrawX += x * zoom;
                            i.DrawY += y * zoom;
                        }
                        if (EnumEx.IsMoveVal2(i.DrawAnm))
                        {
                            if (i.DrawX2 != null)
                                i.DrawX2 += x * zoom;
                            if (i.DrawY2 != null)
                                i.DrawY2 += y * zoom;
                        }
                    }
                    else if (citem is VideoItem)
                    {
                        // Video items follow the same steps as image items: sampled rotation and
                        // zoom, mirroring by IsReversed, rotation, then scaled addition.
                        VideoItem i = citem as VideoItem;
                        double angle = TimelineUtil.GetAnimationValue(i.RotationAngle, i.RotationAngle2,
                            Position - i.TimelineX, i.Length, VideoFPS,
                            i.RotationAngleAnm) % 360 / 180 * Math.PI;
                        double zoom = TimelineUtil.GetAnimationValue(i.Zoom, i.Zoom2, Position - i.TimelineX, i.Length, VideoFPS, i.ZoomAnm);

                        double tmpX = x;
                        // Mirroring flips the horizontal offset before rotation, the same as for
                        // images.
                        if (i.IsReversed) tmpX = -tmpX;
                        double tmpY = y;
                        x = tmpX * Math.Cos(angle) - tmpY * Math.Sin(angle);
                        y = tmpX * Math.Sin(angle) + tmpY * Math.Cos(angle);

                        if (EnumEx.IsMoveVal1(i.DrawAnm))
                        {
                            i.DrawX += x * zoom;
                            i.DrawY += y * zoom;
                        }
                        if (EnumEx.IsMoveVal2(i.DrawAnm))
                        {
                            if (i.DrawX2 != null)
                                i.DrawX2 += x * zoom;
                            if (i.DrawY2 != null)
                                i.DrawY2 += y * zoom;
                        }
                    }
                    else if (citem is CharacterBaseItem)
                    {
                        // Character items read COBaseSetting; a null value there falls back to the
                        // character's own COBaseSetting.
                        CharacterBaseItem i = citem as CharacterBaseItem;
                        // The rotation start value falls back from the item's setting to the
                        // character's setting, then to 0 when both are null.
                        double angle = TimelineUtil.GetAnimationValue(i.COBaseSetting.RotationAngle ?? i.Character.COBaseSetting.RotationAngle ?? 0,
                            i.COBaseSetting.RotationAngle2, Position - i.TimelineX, i.Length, VideoFPS,
                            i.COBaseSetting.RotationAngleAnm) % 360 / 180 * Math.PI;
                        // Zoom falls back the same way, ending at 0 when both are null, so a fully
                        // unset zoom makes the scaled offset 0 and the drag has no effect.
                        double zoom = TimelineUtil.GetAnimationValue(i.COBaseSetting.Zoom ?? i.Character.COBaseSetting.Zoom ?? 0, i.COBaseSetting.Zoom2, Position - i.TimelineX, i.Length, VideoFPS, i.COBaseSetting.ZoomAnm);

                        // The displayed mirroring comes from the live player of this character, if
                        // one exists; with no player entry it stays false.
                        bool isReversed = false;
                        if (playingCharacterObjectPlayers.ContainsKey(i.Character))
                        {
                            // Each flag toggles the result, so the final state is the parity of
                            // the set flags. Example: IsReversed true and IsReversedBase true give
                            // false; adding an active starting effect with InReversed gives true.
                            var player = playingCharacterObjectPlayers[i.Character].Player;
                            isReversed = player.IsReversed;
                            if (player.IsReversedBase)
                                isReversed = !isReversed;
                            if (player.CurrentEffect == AnimationStatus.StartingEffect && player.InReversed)
                                isReversed = !isReversed;
                            if (player.CurrentEffect == AnimationStatus.EndingEffect && player.OutReversed)
                                isReversed = !isReversed;
                        }
                        // When mirrored, the horizontal offset is negated before rotation, as for
                        // images and videos.
                        if (isReversed) x = -x;

                        double tmpX = x;
                        double tmpY = y;
                        x = tmpX * Math.Cos(angle) - tmpY * Math.Sin(angle);
                        y = tmpX * Math.Sin(angle) + tmpY * Math.Cos(angle);

                        if (EnumEx.IsMoveVal1(i.COBaseSetting.DrawAnm))
                        {
                            // If the item's DrawX is null, the character's DrawX is used as the
                            // base, and the result is written into the item's own setting. If both
                            // are null, the nullable addition gives null and the value stays
                            // unset.
                            i.COBaseSetting.DrawX = (i.COBaseSetting.DrawX ?? i.Character.COBaseSetting.DrawX) + x * zoom;
                            i.COBaseSetting.DrawY = (i.COBaseSetting.DrawY ?? i.Character.COBaseSetting.DrawY) + y * zoom;
                        }
                        // The second position is shifted only when the item itself holds it; this
                        // path has no fallback to the character.
                        if (EnumEx.IsMoveVal2(i.COBaseSetting.DrawAnm))
                        {
                            if (i.COBaseSetting.DrawX2 != null)
                                i.COBaseSetting.DrawX2 += x * zoom;
                            if (i.COBaseSetting.DrawY2 != null)
                                i.COBaseSetting.DrawY2 += y * zoom;
                        }
                    }

                }
                else if (mouseMoveAction == MouseMoveAction.ChangeRotation)
                {//Rotation
                    // Rotate mode: the signed angle swept by the pointer since draggingPoint is
                    // added to the item's rotation values.
                    double angle = 0;
                    var p = e.GetPosition(draggingControl);
                    // The default pivot is the centre of the dragged control, taken from its Width
                    // and Height.
                    var center = new Point(draggingControl.Width / 2, draggingControl.Height / 2);
                    var sVector = new Vector(draggingPoint.X - center.X, draggingPoint.Y - center.Y);
                    var cVector = new Vector(p.X - center.X, p.Y - center.Y);
                    // Vector.AngleBetween returns signed degrees in the range -180 to 180.
                    // Example: centre (50,50), start (60,50) and pointer (50,60) give vectors
                    // (10,0) and (0,10), which is 90.
                    angle = Vector.AngleBetween(sVector, cVector);

                    // Jimaku and voice items compute their own pivot from PosBase, and that result
                    // replaces the centre-based angle.
                    if (draggingItem is JimakuItem)
                    {
                        var item = draggingItem as JimakuItem;

                        double raxisX = 0;
                        double raxisY = 0;

                        // The pivot X comes from the horizontal part of PosBase: Center gives
                        // Width/2, Left gives 0, Right gives Width. A value not listed leaves it
                        // at 0.
                        switch (item.JimakuSetting.PosBase)
                        {
                            case PosBase.CenterTop:
                            case PosBase.CenterCenter:
                            case PosBase.CenterBottom:
                            case PosBase.VTopCenter:
                            case PosBase.VCenterCenter:
                            case PosBase.VBottomCenter:
                                raxisX = draggingControl.Width / 2;
                                break;
                            case PosBase.LeftTop:
                            case PosBase.LeftCenter:
                            case PosBase.LeftBottom:
                            case PosBase.VTopLeft:
                            case PosBase.VCenterLeft:
                            case PosBase.VBottomLeft:
                                raxisX = 0;
                                break;
                            case PosBase.RightTop:
                            case PosBase.RightCenter:
                            case PosBase.RightBottom:
                            case PosBase.VTopRight:
                            case PosBase.VCenterRight:
                            case PosBase.VBottomRight:
                                raxisX = draggingControl.Width;
                                break;
                        }

                        // The pivot Y comes from the vertical part of PosBase: Bottom gives
                        // Height, Center gives Height/2, Top gives 0. Example: RightBottom on a
                        // 200x80 control gives a pivot of (200,80).
                        switch (item.JimakuSetting.PosBase)
                        {
                            case PosBase.LeftBottom:
                            case PosBase.CenterBottom:
                            case PosBase.RightBottom:
                            case PosBase.VBottomRight:
                            case PosBase.VBottomCenter:
                            case PosBase.VBottomLeft:
                                raxisY = draggingControl.Height;
                                break;
                            case PosBase.LeftCenter:
                            case PosBase.CenterCenter:
                            case PosBase.RightCenter:
                            case PosBase.VCenterRight:
                            case PosBase.VCenterCenter:
                            case PosBase.VCenterLeft:
                                raxisY = draggingControl.Height / 2;
                                break;
                            case PosBase.LeftTop:
                            case PosBase.CenterTop:
                            case PosBase.RightTop:
                            case PosBase.VTopRight:
                            case PosBase.VTopCenter:
                            case PosBase.VTopLeft:
                                raxisY = 0;
                                break;
                        }

                        // The sweep angle is measured around that pivot, from the start point to
                        // the current pointer.
                        var sAVector = new Vector(draggingPoint.X - raxisX, draggingPoint.Y - raxisY);
                        var cAVector = new Vector(p.X - raxisX, p.Y - raxisY);
                        angle = Vector.AngleBetween(sAVector, cAVector);

                        // A null RotationAngle2 counts as 0 here, but the check below keeps it
                        // from being written.
                        double rotation = item.JimakuSetting.RotationAngle + angle; double rotation2 = (item.JimakuSetting.RotationAngle2 ?? 0) + angle;
                        // Both values move by a whole turn together whenever either one leaves the
                        // range, so their difference is kept. Example: 350 + 20 = 370 becomes 10.
                        if (rotation > 360 || rotation2 > 360) { rotation -= 360; rotation2 -= 360; }
                        // The same happens on the negative side. Example: -350 - 20 = -370 becomes
                        // -10.
                        if (rotation < -360 || rotation2 < -360) { rotation += 360; rotation2 += 360; }

                        // When IsMoveVal1 holds, the first angle is written; with Shift as the
                        // only modifier, it passes through fixAngle first.
                        if (EnumEx.IsMoveVal1(item.JimakuSetting.RotationAngleAnm))
                        {
                            //Mod2修飾＝45度単位
                            if (Keyboard.Modifiers == ModifierKeys.Shift) rotation = fixAngle(rotation);
                            ((JimakuItem)draggingItem).JimakuSetting.RotationAngle = rotation;
                        }
                        // The second angle is written only if it already exists, so rotating never
                        // creates a RotationAngle2.
                        if (EnumEx.IsMoveVal2(item.JimakuSetting.RotationAngleAnm))
                        {
                            if (item.JimakuSetting.RotationAngle2 != null)
                            {
                                //Mod2修飾＝45度単位
                                if (Keyboard.Modifiers == ModifierKeys.Shift) rotation2 = fixAngle(rotation2);
                                ((JimakuItem)draggingItem).JimakuSetting.RotationAngle2 = rotation2;
                            }
                        }
                    }
                    else if (draggingItem is VoiceItem)
                    {
                        // Same switch to UseOriginalSetting with GetClone as in move mode, so the
                        // rotation lands on the voice item's own setting.
                        var item = draggingItem as VoiceItem;
                        if (item.Character != null && item.UseJimaku != UseJimakuSetting.UseOriginalSetting)
                        {
                            item.UseJimaku = UseJimakuSetting.UseOriginalSetting;
                            item.JimakuSetting = item.Character.JimakuItemSetting.GetClone();
                        }

                        // From here the voice branch uses the same PosBase pivot, sweep angle,
                        // whole-turn wrap and Shift handling as the JimakuItem branch.
                        double raxisX = 0;
                        double raxisY = 0;

                        switch (item.JimakuSetting.PosBase)
                        {
                            case PosBase.CenterTop:
                            case PosBase.CenterCenter:
                            case PosBase.CenterBottom:
                            case PosBase.VTopCenter:
                            case PosBase.VCenterCenter:
                            case PosBase.VBottomCenter:
                                raxisX = draggingControl.Width / 2;
                                break;
                            case PosBase.LeftTop:
                            case PosBase.LeftCenter:
                            case PosBase.LeftBottom:
                            case PosBase.VTopLeft:
                            case PosBase.VCenterLeft:
                            case PosBase.VBottomLeft:
                                raxisX = 0;
                                break;
                            case PosBase.RightTop:
                            case PosBase.RightCenter:
                            case PosBase.RightBottom:
                            case PosBase.VTopRight:
                            case PosBase.VCenterRight:
                            case PosBase.VBottomRight:
                                raxisX = draggingControl.Width;
                                break;
                        }

                        switch (item.JimakuSetting.PosBase)
                        {
                            case PosBase.LeftBottom:
                            case PosBase.CenterBottom:
                            case PosBase.RightBottom:
                            case PosBase.VBottomRight:
                            case PosBase.VBottomCenter:
                            case PosBase.VBottomLeft:
                                raxisY = draggingControl.Height;
                                break;
                            case PosBase.LeftCenter:
                            case PosBase.CenterCenter:
                            case PosBase.RightCenter:
                            case PosBase.VCenterRight:
                            case PosBase.VCenterCenter:
                            case PosBase.VCenterLeft:
                                raxisY = draggingControl.Height / 2;
                                break;
                            case PosBase.LeftTop:
                            case PosBase.CenterTop:
                            case PosBase.RightTop:
                            case PosBase.VTopRight:
                            case PosBase.VTopCenter:
                            case PosBase.VTopLeft:
                                raxisY = 0;
                                break;
                        }

                        var sAVector = new Vector(draggingPoint.X - raxisX, draggingPoint.Y - raxisY);
                        var cAVector = new Vector(p.X - raxisX, p.Y - raxisY);
                        angle = Vector.AngleBetween(sAVector, cAVector);

                        // The rotation values come from the setting that the item may have just
                        // been given, not from the character's.
                        double rotation = item.JimakuSetting.RotationAngle + angle; double rotation2 = (item.JimakuSetting.RotationAngle2 ?? 0) + angle;
                        if (rotation > 360 || rotation2 > 360) { rotation -= 360; rotation2 -= 360; }
                        if (rotation < -360 || rotation2 < -360) { rotation += 360; rotation2 += 360; }

                        if (EnumEx.IsMoveVal1(item.JimakuSetting.RotationAngleAnm))
                        {
                            //Mod2修飾＝45度単位
                            if (Keyboard.Modifiers == ModifierKeys.Shift) rotation = fixAngle(rotation);
                            item.JimakuSetting.RotationAngle = rotation;
                        }
                        if (EnumEx.IsMoveVal2(item.JimakuSetting.RotationAngleAnm))
                        {
                            if (item.JimakuSetting.RotationAngle2 != null)
                            {
                                //Mod2修飾＝45度単位
                                if (Keyboard.Modifiers == ModifierKeys.Shift) rotation2 = fixAngle(rotation2);
                                item.JimakuSetting.RotationAngle2 = rotation2;
                            }
                        }
                    }
                    else if (draggingItem is ImageItem)
                    {
                        // Image, shape, video and character items use the angle measured around
                        // the control's centre.
                        ImageItem item = (ImageItem)draggingItem;
                        double rotation = item.RotationAngle; double rotation2 = item.RotationAngle2 ?? 0;
                        // For a mirrored image the angle is subtracted, so the item still turns
                        // with the pointer on screen. Example: a 30 degree sweep changes a
                        // rotation of 10 to -20.
                        if (item.IsReversed)
                        {
                            rotation -= angle;
                            rotation2 -= angle;
                        }
                        else
                        {
                            rotation += angle;
                            rotation2 += angle;
                        }
                        // Same whole-turn wrap, which moves both values together.
                        if (rotation > 360 || rotation2 > 360) { rotation -= 360; rotation2 -= 360; }
                        if (rotation < -360 || rotation2 < -360) { rotation += 360; rotation2 += 360; }

                        if (EnumEx.IsMoveVal1(item.RotationAngleAnm))
                        {
                            //Mod2修飾＝45度単位
                            if (Keyboard.Modifiers == ModifierKeys.Shift) rotation = fixAngle(rotation);
                            ((ImageItem)draggingItem).RotationAngle = rotation;
                        }
                        if (EnumEx.IsMoveVal2(item.RotationAngleAnm))
                        {
                            if (item.RotationAngle2 != null)
                            {
                                //Mod2修飾＝45度単位
                                if (Keyboard.Modifiers == ModifierKeys.Shift) rotation2 = fixAngle(rotation2);
                                ((ImageItem)draggingItem).RotationAngle2 = rotation2;
                            }
                        }
                    }
                    else if (draggingItem is ShapeItem)
                    {
                        // Shapes have no mirroring, so the sweep is always added.
                        ShapeItem item = (ShapeItem)draggingItem;
                        double rotation = item.RotationAngle + angle; double rotation2 = (item.RotationAngle2 ?? 0) + angle;
                        if (rotation > 360 || rotation2 > 360) { rotation -= 360; rotation2 -= 360; }
                        if (rotation < -360 || rotation2 < -360) { rotation += 360; rotation2 += 360; }

                        if (EnumEx.IsMoveVal1(item.RotationAngleAnm))
                        {
                            //Mod2修飾＝45度単位
                            if (Keyboard.Modifiers == ModifierKeys.Shift) rotation = fixAngle(rotation);
                            ((ShapeItem)draggingItem).RotationAngle = rotation;
                        }
                        if (EnumEx.IsMoveVal2(item.RotationAngleAnm))
                        {
                            if (item.RotationAngle2 != null)
                            {
                                //Mod2修飾＝45度単位
                                if (Keyboard.Modifiers == ModifierKeys.Shift) rotation2 = fixAngle(rotation2);
                                ((ShapeItem)draggingItem).RotationAngle2 = rotation2;
                            }
                        }
                    }
                    else if (draggingItem is VideoItem)
                    {
                        // Video items follow the image rule: subtract when IsReversed, otherwise
                        // add, then wrap and write.
                        VideoItem item = (VideoItem)draggingItem;
                        double rotation = item.RotationAngle; double rotation2 = item.RotationAngle2 ?? 0;
                        if (item.IsReversed)
                        {
                            rotation -= angle;
                            rotation2 -= angle;
                        }
                        else
                        {
                            rotation += angle;
                            rotation2 += angle;
                        }
                        if (rotation > 360 || rotation2 > 360) { rotation -= 360; rotation2 -= 360; }
                        if (rotation < -360 || rotation2 < -360) { rotation += 360; rotation2 += 360; }

                        if (EnumEx.IsMoveVal1(item.RotationAngleAnm))
                        {
                            //Mod2修飾＝45度単位
                            if (Keyboard.Modifiers == ModifierKeys.Shift) rotation = fixAngle(rotation);
                            ((VideoItem)draggingItem).RotationAngle = rotation;
                        }
                        if (EnumEx.IsMoveVal2(item.RotationAngleAnm))
                        {
                            if (item.RotationAngle2 != null)
                            {
                                //Mod2修飾＝45度単位
                                if (Keyboard.Modifiers == ModifierKeys.Shift) rotation2 = fixAngle(rotation2);
                                ((VideoItem)draggingItem).RotationAngle2 = rotation2;
                            }
                        }
                    }
                    else if (draggingItem is CharacterBaseItem)
                    {
                        // The mirroring state is worked out with the same flag toggling as in move
                        // mode, from the character's live player.
                        CharacterBaseItem item = draggingItem as CharacterBaseItem;
                        bool isReversed = false;
                        if (playingCharacterObjectPlayers.ContainsKey(item.Character))
                        {
                            var player = playingCharacterObjectPlayers[item.Character].Player;
                            isReversed = player.IsReversed;
                            if (player.IsReversedBase)
                                isReversed = !isReversed;
                            if (player.CurrentEffect == AnimationStatus.StartingEffect && player.InReversed)
                                isReversed = !isReversed;
                            if (player.CurrentEffect == AnimationStatus.EndingEffect && player.OutReversed)
                                isReversed = !isReversed;
                        }
                        // The start angle falls back from the item to the character, then to 0.
                        // The result is always written into the item's own COBaseSetting, even
                        // when it came from the character.
                        double rotation = item.COBaseSetting.RotationAngle ?? item.Character.COBaseSetting.RotationAngle ?? 0; double rotation2 = item.COBaseSetting.RotationAngle2 ?? 0;
                        // When mirrored, the sweep is subtracted, as for images and videos.
                        if (isReversed)
                        {
                            rotation -= angle;
                            rotation2 -= angle;
                        }
                        else
                        {
                            rotation += angle;
                            rotation2 += angle;
                        }
                        if (rotation > 360 || rotation2 > 360) { rotation -= 360; rotation2 -= 360; }
                        if (rotation < -360 || rotation2 < -360) { rotation += 360; rotation2 += 360; }

                        if (EnumEx.IsMoveVal1(item.COBaseSetting.RotationAngleAnm))
                        {
                            //Mod2修飾＝45度単位
                            if (Keyboard.Modifiers == ModifierKeys.Shift) rotation = fixAngle(rotation);
                            ((CharacterBaseItem)draggingItem).COBaseSetting.RotationAngle = rotation;
                        }
                        if (EnumEx.IsMoveVal2(item.COBaseSetting.RotationAngleAnm))
                        {
                            if (item.COBaseSetting.RotationAngle2 != null)
                            {
                                //Mod2修飾＝45度単位
                                if (Keyboard.Modifiers == ModifierKeys.Shift) rotation2 = fixAngle(rotation2);
                                ((CharacterBaseItem)draggingItem).COBaseSetting.RotationAngle2 = rotation2;
                            }
                        }
                    }
                }

            }

            // Runs only with the left button up, so the cursor does not change during a drag. The
            // 12-unit corner zones are tested in the control's local coordinates.
            if (e.LeftButton == MouseButtonState.Released && resizeMarkerTargetControl != null && resizeMarkerTargetItem != null)
            {//リサイズつまみ上の場合にカーソルを変更
                // The pointer is taken in the marker target's local space, so the screen-size
                // corner zone is divided by the scales applied to it.
                var p = e.GetPosition(resizeMarkerTargetControl);
                // zoom ends up as 1 / (item zoom) / Zoom. It stays 1 for item types not listed
                // below.
                double zoom = 1.0;
                if (resizeMarkerTargetItem is ImageItem)
                {
                    ImageItem item = (ImageItem)resizeMarkerTargetItem;
                    double z = TimelineUtil.GetAnimationValue(item.Zoom, item.Zoom2, Position - item.TimelineX, item.Length, VideoFPS, item.ZoomAnm);
                    // A zero item zoom gives 0 instead of a division by zero; the corner zone then
                    // shrinks to the control's edges.
                    if (z == 0) zoom = 0;
                    else zoom = 1 / z;
                }
                else if (resizeMarkerTargetItem is ShapeItem)
                {
                    ShapeItem item = (ShapeItem)resizeMarkerTargetItem;
                    // Shapes have no zoom, so z is fixed at 1 and the factor stays 1.
                    double z = 1;
                    if (z == 0) zoom = 0;
                    else zoom = 1 / z;
                }
                else if (resizeMarkerTargetItem is JimakuItem)
                {
                    JimakuItem item = (JimakuItem)resizeMarkerTargetItem;
                    double z = TimelineUtil.GetAnimationValue(
                            TimelineUtil.GetJimakuZoom(VideoWidth, VideoHeight, AppSetting.GetInstance().TmpPath + item.ID + ".png", item.JimakuSetting),
                            item.JimakuSetting.Zoom2, Position - item.TimelineX, item.Length, VideoFPS, item.JimakuSetting.ZoomAnm);
                    if (z == 0) zoom = 0;
                    else zoom = 1 / z;
                }
                else if (resizeMarkerTargetItem is VoiceItem)
                {
                    // A voice item uses its own setting only on UseOriginalSetting, otherwise its
                    // character's JimakuItemSetting; if the chosen setting is null, zoom stays 1.
                    JimakuSetting jimakuSetting = null;
                    VoiceItem item = (VoiceItem)resizeMarkerTargetItem;
                    if (item.UseJimaku == UseJimakuSetting.UseOriginalSetting) jimakuSetting = item.JimakuSetting;
                    else jimakuSetting = item.Character.JimakuItemSetting;
                    if (jimakuSetting != null)
                    {
                        double z = TimelineUtil.GetAnimationValue(
                            TimelineUtil.GetJimakuZoom(VideoWidth, VideoHeight, AppSetting.GetInstance().TmpPath + item.ID + ".png", jimakuSetting),
                            jimakuSetting.Zoom2, Position - item.TimelineX, item.Length, VideoFPS, jimakuSetting.ZoomAnm);
                        if (z == 0) zoom = 0;
                        else zoom = 1 / z;
                    }
                }
                else if (resizeMarkerTargetItem is VideoItem)
                {
                    VideoItem item = (VideoItem)resizeMarkerTargetItem;
                    double z = TimelineUtil.GetAnimationValue(item.Zoom, item.Zoom2, Position - item.TimelineX, item.Length, VideoFPS, item.ZoomAnm);
                    if (z == 0) zoom = 0;
                    else zoom = 1 / z;
                }
                else if (resizeMarkerTargetItem is CharacterBaseItem)
                {
                    CharacterBaseItem item = (CharacterBaseItem)resizeMarkerTargetItem;
                    // Character zoom falls back from the item to the character, then to 1 when
                    // both are null.
                    double z = TimelineUtil.GetAnimationValue(
                        item.COBaseSetting.Zoom ?? item.Character.COBaseSetting.Zoom ?? 1, 
                        item.COBaseSetting.Zoom2, Position - item.TimelineX, item.Length, VideoFPS, 
                        item.COBaseSetting.ZoomAnm);
                    if (z == 0) zoom = 0;
                    else zoom = 1 / z;
                }

                // Divides by the player-wide Zoom. Example: item zoom 2 gives 0.5, and Zoom 0.5
                // then gives 1, so the zone is 12 local units wide.
                if (Zoom == 0) zoom = 0;
                else zoom /= Zoom;

                // Tests the top-left and bottom-right corners; the next test covers bottom-left
                // and top-right. All four corners show rotationCursor.
                if ((p.X <= 12 * zoom && p.Y <= 12 * zoom)
                    || (p.X >= resizeMarkerTargetControl.Width - 12 * zoom && p.Y >= resizeMarkerTargetControl.Height - 12 * zoom))
                {
                    Cursor = rotationCursor;
                }
                else if ((p.X <= 12 * zoom && p.Y >= resizeMarkerTargetControl.Height - 12 * zoom)
                    || (p.X >= resizeMarkerTargetControl.Width - 12 * zoom && p.Y <= 12 * zoom))
                {
                    Cursor = rotationCursor;
                }
                else
                {
                    // Anywhere away from the four corner zones, the cursor goes back to the arrow.
                    Cursor = Cursors.Arrow;
                }
            }


            // Runs after any drag edit, so it sees the item's updated values.
            setResizeMarkerStatus();
        }
    }
}
