/*
 * Places timeline items on the preview canvas for the current playback position and drives play,
 * pause and stop. For subtitle images, picture files, shapes and videos, each setter evaluates the
 * item's animated values (zoom, offset, rotation, opacity) at the item-relative time. It then
 * builds a scale-then-rotate render transform, sets Canvas.Left/Top and ZIndex, and hides the
 * control when the values it checks are not finite. Subtitle and picture setters open their bitmap
 * through a FileStream that stays attached to the image and is disposed when the image is next
 * reloaded. getItemOpacity supplies the fade envelope used both for opacity and for video volume.
 * Play, Pause and Stop set flags and status, while pauseProcess and stopProcess pause or release
 * the per-item media players.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Speech.Synthesis;
using System.Windows.Media.Imaging;
using System.IO;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// タイムライン描画
    /// </summary>
    public partial class YMMTimelinePlayer : TimelinePlayer
    {
        /// <summary>
        /// Positions a subtitle whose rendered text is read from TmpPath + ID + ".png". A zero
        /// length or position means "not given" and is replaced by the item's Length and by the
        /// playhead's offset into the item, so an explicit zero position is treated the same way.
        /// doLoad forces the bitmap to be reopened even when one is already shown; otherwise the
        /// existing Source is reused and only layout, transform and opacity are recomputed.
        /// </summary>
        private void setJimakuControl(CommonItem key, JimakuSetting setting, Image ic, bool doLoad, TimeSpan length = new TimeSpan(), TimeSpan position = new TimeSpan(), int hoseiY = 0)
        {
            // Without the rendered file the control is blanked and nothing else is updated: no
            // transform, position or opacity change happens on this path.
            if (!File.Exists(AppSetting.GetInstance().TmpPath + (key.ID) + ".png"))
            {
                ic.Source = null; return;
            }
            if (length.TotalMilliseconds == 0)
            {
                length = key.Length;
            }
            if (position.TotalMilliseconds == 0)
            {
                position = this.Position - key.TimelineX;
            }
            if ((ic.Source == null) || (doLoad))
            {
                // The old bitmap still holds its FileStream open, so that stream is disposed here
                // before a new one is opened on the same file.
                if (ic.Source != null)
                {
                    if (ic.Source is BitmapImage)
                    {
                        var oldImage = (BitmapImage)ic.Source;
                        if (oldImage.StreamSource != null && oldImage.StreamSource is FileStream)
                        {
                            ((FileStream)oldImage.StreamSource).Dispose();
                        }
                    }
                }

                BitmapImage image = new BitmapImage();
                FileStream fs = null;
                try
                {
                    // BeginInit must be paired with EndInit, so EndInit sits in finally; if the
                    // stream cannot be opened, EndInit still runs and the exception reaches the
                    // outer catch.
                    image.BeginInit();
                    try
                    {
                        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        // The stream is not closed here: it stays referenced through StreamSource
                        // and is disposed by the reload branch above. FileShare.ReadWrite lets
                        // other code keep opening the file for reading and writing meanwhile.
                        fs = new FileStream(AppSetting.GetInstance().TmpPath + (key.ID) + ".png", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        image.StreamSource = fs;

                    }
                    finally
                    {
                        image.EndInit();
                    }
                    ic.Source = image;
                    //縦と横のサイズを取得
                    ic.Width = image.PixelWidth;
                    // These are the unscaled pixel sizes; zoom is applied by the render transform,
                    // and the anchor offsets below multiply these sizes by zoom themselves.
                    ic.Height = image.PixelHeight;
                    // Soft shadow styles become a zero-depth drop shadow, which draws as a glow
                    // around the text. Example: Size 40 gives a blur radius of 10 * 1.7 = 17 for
                    // SoftShadow and SoftShadowDark, and 5 * 1.7 = 8.5 for SoftShadowLight.
                    if (setting.Style == TextStyle.SoftShadow || setting.Style == TextStyle.SoftShadowDark)
                    {
                        ic.Effect = new DropShadowEffect
                        {
                            Color = setting.StyleColor,
                            BlurRadius = (setting.Size / 4) * 1.7,
                            ShadowDepth = 0,
                            Direction = 0,
                            Opacity = 1,
                        };
                    }
                    else if (setting.Style == TextStyle.SoftShadowLight)
                    {
                        ic.Effect = new DropShadowEffect
                        {
                            Color = setting.StyleColor,
                            BlurRadius = (setting.Size / 8) * 1.7,
                            ShadowDepth = 0,
                            Direction = 0,
                            Opacity = 1,
                        };
                    }
                    else
                    {
                        // Other styles clear any shadow left on the control from an earlier style.
                        ic.Effect = null;
                    }
                }
                catch
                {
                    // On any failure the control is cleared and its size zeroed, so the anchor
                    // offsets computed below become 0 instead of using a stale size.
                    fs?.Dispose();
                    ic.Source = null;
                    ic.Effect = null;
                    ic.Width = 0;
                    ic.Height = 0;
                }

            }

            // dx and dy move the top-left corner so that the chosen anchor of the scaled image
            // lands on the drawing point; a PosBase value not listed in a switch leaves that
            // offset at 0, which is top or left anchoring.
            double dx = 0;
            double dy = 0;
            //拡大率
            double zoom = TimelineUtil.GetAnimationValue(
                                TimelineUtil.GetJimakuZoom(this.VideoWidth, this.VideoHeight, AppSetting.GetInstance().TmpPath + (key.ID) + ".png", setting),
                                setting.Zoom2, position, length, VideoFPS, setting.ZoomAnm);

            // Horizontal anchor. Example: an image 400 px wide at zoom 1.5 is 600 px wide on
            // screen, so centre anchors give dx = -300 and right anchors dx = -600. The V-prefixed
            // values are grouped with the matching left, centre or right values.
            switch (setting.PosBase)
            {
                case PosBase.CenterTop:
                case PosBase.CenterCenter:
                case PosBase.CenterBottom:
                case PosBase.VTopCenter:
                case PosBase.VCenterCenter:
                case PosBase.VBottomCenter:
                    dx = -ic.Width * zoom / 2;

                    break;
                case PosBase.LeftTop:
                case PosBase.LeftCenter:
                case PosBase.LeftBottom:
                case PosBase.VTopLeft:
                case PosBase.VCenterLeft:
                case PosBase.VBottomLeft:
                    dx = 0;
                    break;
                case PosBase.RightTop:
                case PosBase.RightCenter:
                case PosBase.RightBottom:
                case PosBase.VTopRight:
                case PosBase.VCenterRight:
                case PosBase.VBottomRight:
                    dx = -ic.Width * zoom;
                    break;
                default:
                    break;
            }

            // Vertical anchor, chosen the same way: bottom anchors lift the image by its full
            // scaled height, centre anchors by half of it, top anchors not at all.
            switch (setting.PosBase)
            {
                case PosBase.LeftBottom:
                case PosBase.CenterBottom:
                case PosBase.RightBottom:
                case PosBase.VBottomRight:
                case PosBase.VBottomCenter:
                case PosBase.VBottomLeft:
                    dy = -ic.Height * zoom;
                    break;
                case PosBase.LeftCenter:
                case PosBase.CenterCenter:
                case PosBase.RightCenter:
                case PosBase.VCenterRight:
                case PosBase.VCenterCenter:
                case PosBase.VCenterLeft:
                    dy = -ic.Height * zoom / 2;
                    break;
                case PosBase.LeftTop:
                case PosBase.CenterTop:
                case PosBase.RightTop:
                case PosBase.VTopRight:
                case PosBase.VTopCenter:
                case PosBase.VTopLeft:
                    dy = 0;
                    break;
                default:
                    break;
            }
            #region XY座標
            // The drawing point is the frame centre plus the animated offset, so DrawX/DrawY of 0
            // puts the anchor at the centre. Example: on a 1920-wide frame with dx = -300 and
            // DrawX 0, x = 960 - 300 = 660.
            double x = (VideoWidth / 2) + dx + TimelineUtil.GetAnimationValue(setting.DrawX, setting.DrawX2, position, length, VideoFPS, setting.DrawAnm); ;
            double y = (VideoHeight / 2) + dy + TimelineUtil.GetAnimationValue(setting.DrawY, setting.DrawY2, position, length, VideoFPS, setting.DrawAnm); ;
            #endregion
            // Scale is added first, so the rotation centre (-dx, -dy) is in scaled coordinates and
            // is the anchor point itself; the subtitle turns around the same point it is
            // positioned by.
            ic.RenderTransform = (new TransformGroup()).Also(group => {

                group.Children.Add((new ScaleTransform(zoom, zoom)));
                group.Children.Add((new RotateTransform(TimelineUtil.GetAnimationValue(setting.RotationAngle, setting.RotationAngle2, position, length, VideoFPS, setting.RotationAngleAnm), -dx, -dy)));
            });
            // A NaN or infinite coordinate hides the control and disables hit testing, but leaves
            // its previous Canvas position and ZIndex in place.
            if (!double.IsNaN(x) && !double.IsNaN(y) && !double.IsInfinity(x) && !double.IsInfinity(y))
            {
                // Stacking order is the item's timeline row plus hoseiY, so for equal hoseiY a
                // higher TimelineY draws on top.
                ic.SetValue(Panel.ZIndexProperty, key.TimelineY + hoseiY);
                ic.SetValue(Canvas.LeftProperty, x);
                ic.SetValue(Canvas.TopProperty, y);
                // The animated base opacity is scaled by the fade envelope computed in
                // getItemOpacity.
                ic.Opacity = getItemOpacity(setting.FadeIn, setting.FadeOut, position, length,
                    TimelineUtil.GetAnimationValue(setting.Opacity, setting.Opacity2, position, length, VideoFPS, setting.OpacityAnm));

                // Locked items get no mouse hit testing on the preview.
                ic.IsHitTestVisible = key.IsLocked ? false : true;
            }
            else
            {
                ic.Opacity = 0;
                ic.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// Positions a picture item loaded from item.FilePath, always anchored at its centre.
        /// Length and position follow the same zero-means-absent rule as setJimakuControl, but here
        /// they are resolved before the file check.
        /// </summary>
        private void setImageControl(ImageItem item, Image ic, TimeSpan length = new TimeSpan(), TimeSpan position = new TimeSpan(), int hoseiY = 0)
        {
            if (length.TotalMilliseconds == 0)
            {
                length = item.Length;
            }
            if (position.TotalMilliseconds == 0)
            {
                position = this.Position - item.TimelineX;
            }
            // A missing file blanks the control and skips all layout.
            if (!File.Exists(item.FilePath))
            {
                ic.Source = null; return;
            }
            // The bitmap is reopened only when none is shown or the open stream's file name
            // differs from FilePath, so an unchanged path reuses the loaded image on every call.
            if (ic.Source == null || ((FileStream)((BitmapImage)ic.Source).StreamSource).Name != item.FilePath)
            {
                if (ic.Source != null)
                {
                    if (ic.Source is BitmapImage)
                    {
                        var oldImage = (BitmapImage)ic.Source;
                        if (oldImage.StreamSource != null && oldImage.StreamSource is FileStream)
                        {
                            ((FileStream)oldImage.StreamSource).Dispose();
                        }
                    }
                }
                // Same load pattern as the subtitle: EndInit in finally, the stream kept open as
                // the image source, and on failure an empty control of zero size.
                FileStream fs = null;
                try
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    try
                    {
                        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        image.StreamSource = fs = new FileStream(item.FilePath, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite);
                    }
                    finally
                    {
                        image.EndInit();
                    }
                    ic.Source = image;
                    ic.Width = image.PixelWidth;
                    ic.Height = image.PixelHeight;
                }
                catch
                {
                    fs?.Dispose();
                    ic.Source = null;
                    ic.Width = 0;
                    ic.Height = 0;
                }
            }

            double dx = 0;
            double dy = 0;
            //拡大率
            double zoom = TimelineUtil.GetAnimationValue(item.Zoom, item.Zoom2, position, length, VideoFPS, item.ZoomAnm);
            // Rotation is reduced modulo 360; the C# remainder keeps the sign, so -370 becomes
            // -10.
            var rotation = TimelineUtil.GetAnimationValue(item.RotationAngle, item.RotationAngle2, position, length, VideoFPS, item.RotationAngleAnm) % 360;

            // Unlike subtitles, pictures have no anchor choice and are centred on the drawing
            // point.
            dx = -ic.Width * zoom / 2;
            dy = -ic.Height * zoom / 2;
            ic.RenderTransform = new TransformGroup().Also(group =>
            {
                group.Children.Add((new ScaleTransform(zoom, zoom)));
                // Mirroring is added after zoom and centred on the scaled image, so the flipped
                // picture occupies the same box instead of flipping across its left edge.
                if (item.IsReversed)
                {
                    group.Children.Add((new ScaleTransform(-1, 1, (ic.Width * zoom) / 2, (ic.Height * zoom) / 2)));
                }
                // The rotation centre is the scaled image's centre, which equals (-dx, -dy).
                group.Children.Add((new RotateTransform(rotation, (ic.Width * zoom) / 2, (ic.Height * zoom) / 2)));
                });
            #region XY座標
            double x = (VideoWidth / 2) + TimelineUtil.GetAnimationValue(item.DrawX, item.DrawX2, position, length, VideoFPS, item.DrawAnm) + dx;
            double y = (VideoHeight / 2) + TimelineUtil.GetAnimationValue(item.DrawY, item.DrawY2, position, length, VideoFPS, item.DrawAnm) + dy;
            #endregion
            // Same non-finite guard and property updates as for subtitles.
            if (!double.IsInfinity(x) && !double.IsInfinity(y) && !double.IsNaN(x) && !double.IsNaN(y))
            {
                ic.SetValue(Panel.ZIndexProperty, item.TimelineY + hoseiY);
                ic.SetValue(Canvas.LeftProperty, x);
                ic.SetValue(Canvas.TopProperty, y);
                ic.Opacity = getItemOpacity(item.FadeIn, item.FadeOut, position, length, TimelineUtil.GetAnimationValue(item.Opacity, item.Opacity2, position, length, VideoFPS, item.OpacityAnm));

                ic.IsHitTestVisible = item.IsLocked ? false : true;
            }
            else
            {
                ic.Opacity = 0;
                ic.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// Lays out a ShapePlayer from the item's animated size, aspect, stroke and rotation; a
        /// null player is ignored. The player receives these values and the frame size, while the
        /// width and height computed here are used only to centre the player and to place its
        /// rotation centre.
        /// </summary>
        private void setShapeControl(ShapeItem item, ShapePlayer player, TimeSpan length = new TimeSpan(), TimeSpan position = new TimeSpan(), int hoseiY = 0)
        {
            if (player != null)
            {
                if (length.TotalMilliseconds == 0)
                {
                    length = item.Length;
                }
                if (position.TotalMilliseconds == 0)
                {
                    position = this.Position - item.TimelineX;
                }
                // Size and aspect are evaluated at the item-relative time, passed to the player,
                // and reused below for the box size.
                var size = TimelineUtil.GetAnimationValue(item.Size, item.Size2, position, length, VideoFPS, item.SizeAnm);
                var aspect = TimelineUtil.GetAnimationValue(item.Aspect, item.Aspect2, position, length, VideoFPS, item.AspectAnm);
                player.Size = size;
                player.Aspect = aspect;
                player.StrokeThickness = TimelineUtil.GetAnimationValue(item.StrokeThickness, item.StrokeThickness2, position, length, VideoFPS, item.StrokeThicknessAnm);
                player.Stroke = item.Stroke;
                player.ShapeType = item.ShapeType;
                player.VideoWidth = VideoWidth;
                player.VideoHeight = VideoHeight;
                double width = 0;
                double height = 0;
                // For the Background type the animated aspect is snapped to three cases: above 99
                // becomes 100, below -99 becomes -100, anything else 0, and the box is based on
                // the frame size instead of Size. Example: aspect 100 gives width VideoWidth * (1
                // - 1) = 0 and full height; aspect 0 gives the full frame. player.Aspect keeps the
                // unsnapped value set above.
                if (item.ShapeType == ShapeType.Background)
                {
                    if (aspect > 99)
                    {
                        aspect = 100;
                    }else if (aspect < -99)
                    {
                        aspect = -100;
                    }
                    else
                    {
                        aspect = 0;
                    }
                    width = VideoWidth * (aspect > 0 ? (1 - aspect / 100) : 1);
                    height = VideoHeight * ( aspect < 0 ? (1 + aspect / 100) : 1);
                }
                else
                {
                    // Positive aspect narrows the width, negative aspect narrows the height, and
                    // the other side stays at Size.
                    width = size * (aspect > 0 ? (1 - aspect / 100) : 1);
                    height = size * (aspect < 0 ? (1 + aspect / 100) : 1);
                }
                // Rotation is the only render transform; size reaches the shape through the
                // player's properties rather than by scaling.
                var rotation = TimelineUtil.GetAnimationValue(item.RotationAngle, item.RotationAngle2, position, length, VideoFPS, item.RotationAngleAnm) % 360;
                player.RenderTransform = new TransformGroup().Also(group =>
                {
                    group.Children.Add((new RotateTransform(rotation, width / 2, height / 2)));
                });

                // Shapes are centred on the drawing point, like pictures.
                double dx = -width / 2;
                double dy = - height / 2;
               

                #region XY座標
                double x = (VideoWidth / 2) + TimelineUtil.GetAnimationValue(item.DrawX, item.DrawX2, position, length, VideoFPS, item.DrawAnm) + dx;
                double y = (VideoHeight / 2) + TimelineUtil.GetAnimationValue(item.DrawY, item.DrawY2, position, length, VideoFPS, item.DrawAnm) + dy;
                #endregion
                if (!double.IsInfinity(x) && !double.IsInfinity(y) && !double.IsNaN(x) && !double.IsNaN(y))
                {
                    player.SetValue(Panel.ZIndexProperty, item.TimelineY + hoseiY);
                    player.SetValue(Canvas.LeftProperty, x);
                    player.SetValue(Canvas.TopProperty, y);
                    player.Opacity = getItemOpacity(item.FadeIn, item.FadeOut, position, length, TimelineUtil.GetAnimationValue(item.Opacity, item.Opacity2, position, length, VideoFPS, item.OpacityAnm));

                    player.IsHitTestVisible = item.IsLocked ? false : true;
                }
                else
                {
                    player.Opacity = 0;
                    player.IsHitTestVisible = false;
                }
            }
        }
        /// <summary>
        /// Lays out a video player at the playhead. Unlike the other setters it takes no length or
        /// position overrides and always uses item.Length and Position - TimelineX. The player's
        /// size is reset to its original size on every call, and zoom is left to the render
        /// transform.
        /// </summary>
        private void setVideoControl(VideoItem item, MoviePlayer player, int hoseiY)
        {
            player.Width = player.OriginalWidth;
            player.Height = player.OriginalHeight;
            double dx = 0;
            double dy = 0;
            //拡大率
            double zoom = TimelineUtil.GetAnimationValue(item.Zoom, item.Zoom2, this.Position - item.TimelineX, item.Length, VideoFPS, item.ZoomAnm);
            double drawX = TimelineUtil.GetAnimationValue(item.DrawX, item.DrawX2, this.Position - item.TimelineX, item.Length, VideoFPS, item.DrawAnm);
            double drawY = TimelineUtil.GetAnimationValue(item.DrawY, item.DrawY2, this.Position - item.TimelineX, item.Length, VideoFPS, item.DrawAnm);
            var rotation = TimelineUtil.GetAnimationValue(item.RotationAngle, item.RotationAngle2, this.Position - item.TimelineX, item.Length, VideoFPS, item.RotationAngleAnm);

            dx = -player.OriginalWidth * zoom / 2;
            dy = -player.OriginalHeight * zoom / 2;
            player.RenderTransform = (new TransformGroup()).Also(group =>
            {

                group.Children.Add((new ScaleTransform(zoom, zoom)));
                if (item.IsReversed)
                {
                    group.Children.Add((new System.Windows.Media.ScaleTransform(-1, 1, (player.OriginalWidth * zoom) / 2, (player.OriginalHeight * zoom) / 2)));
                }
                group.Children.Add((new RotateTransform(rotation, (player.OriginalWidth * zoom) / 2, (player.OriginalHeight * zoom) / 2)));
            });
            // The fade envelope from getItemOpacity is reused for audio: the item's animated
            // volume, faded in and out like opacity, times the player-wide Volume. Example: item
            // volume 0.8 halfway through a 2 s fade-in with Volume 1 gives 0.4.
            player.Volume = getItemOpacity(item.FadeIn, item.FadeOut, this.Position - item.TimelineX, item.Length, TimelineUtil.GetAnimationValue(item.Volume, item.Volume2, this.Position - item.TimelineX, item.Length, VideoFPS, item.VolumeAnm)) * Volume;
            #region XY座標
            double x = (VideoWidth / 2) + drawX + dx;
            double y = (VideoHeight / 2) + drawY + dy;
            #endregion
            // To be shown, the video needs finite animated offsets and a playhead at or past the
            // item's start; otherwise it is hidden and gets no hit testing.
            if (!double.IsInfinity(drawX) && !double.IsInfinity(drawY) && !double.IsNaN(drawX) && !double.IsNaN(drawY))
            {
                player.SetValue(Panel.ZIndexProperty, item.TimelineY + hoseiY);
                player.SetValue(Canvas.LeftProperty, x);
                player.SetValue(Canvas.TopProperty, y);
                // Before the item starts, the video keeps its layout but stays transparent.
                if (this.Position >= item.TimelineX)
                {
                    player.Opacity = getItemOpacity(item.FadeIn, item.FadeOut, this.Position - item.TimelineX, item.Length, TimelineUtil.GetAnimationValue(item.Opacity, item.Opacity2, this.Position - item.TimelineX, item.Length, VideoFPS, item.OpacityAnm));

                    player.IsHitTestVisible = item.IsLocked ? false : true;
                }
                else
                {
                    player.Opacity = 0;
                    player.IsHitTestVisible = false;
                }
            }
            else
            {
                player.Opacity = 0;
                player.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// フェードイン・フェードアウトのオパシティを計算
        /// </summary>
        /// <param name="fadein">フェードイン秒数</param>
        /// <param name="fadeout">フェードアウト秒数</param>
        /// <param name="position">開始位置時間</param>
        /// <param name="length">オブジェクトの長さ</param>
        /// <param name="baseOpacity">基本オパシティ</param>
        /// <returns>オパシティ</returns>
        public double getItemOpacity(double fadein, double fadeout, TimeSpan position, TimeSpan length, double baseOpacity)
        {
            double opacity = baseOpacity;
            // With neither fade set, the base opacity is returned unchanged.
            if (fadein > 0 || fadeout > 0)
            {
                // When the two fades together are longer than the item, the item is split in
                // proportion to them: it fades in up to length * fadein / (fadein + fadeout) and
                // fades out after that. Example: fadein 1 s, fadeout 1 s, length 1.5 s splits at
                // 0.75 s; at 0.5 s opacity is base * 0.5, at 1.2 s it is base * 0.3, so the peak
                // stays below base.
                if (fadein + fadeout > length.TotalSeconds)
                {
                    if (position.TotalSeconds < length.TotalSeconds * fadein / (fadein + fadeout))
                    {
                        var rate = position.TotalSeconds / fadein;
                        opacity = baseOpacity * rate;
                    }
                    else
                    {
                        var rate = (length - position).TotalSeconds / fadeout;
                        opacity = baseOpacity * rate;
                    }
                }
                else
                {
                    // Otherwise the fade-in ramp covers the first fadein seconds and the fade-out
                    // ramp the last fadeout seconds, with base opacity in between. Example: length
                    // 10 s, fadein 2 s, position 1 s gives base * 0.5; position 9.5 s with fadeout
                    // 1 s gives base * 0.5.
                    if (position.TotalSeconds < fadein)
                    {
                        var rate = position.TotalSeconds / fadein;
                        opacity = baseOpacity * rate;
                    }
                    else if ((length - position).TotalSeconds < fadeout)
                    {
                        var rate = (length - position).TotalSeconds / fadeout;
                        opacity = baseOpacity * rate;
                    }
                }
            }
            // Dividing by a zero fade duration yields infinity or NaN, which is returned as 0.
            if (double.IsInfinity(opacity) || double.IsNaN(opacity))
            {
                opacity = 0;
            }
            return opacity;
        }

        /// <summary>
        /// Returns the ZIndex base for an item drawn above other groups: 20000, 50000 or 80000 for
        /// OverThan None, CharacterSozai and Jimaku, and 0 when IsShownOver is false or OverThan
        /// holds any other value.
        /// </summary>
        private int getBaseLayer(CommonItem item)
        {
            int result = 0;
            if (item.IsShownOver)
            {
                if (item.OverThan == OverThan.None)
                {
                    result = 20000;
                }
                if (item.OverThan == OverThan.CharacterSozai)
                {
                    result = 50000;
                }
                if (item.OverThan == OverThan.Jimaku)
                {
                    result = 80000;
                }
            }
            return result;
        }

        /// <summary>
        /// Starts playback from the current Position: clears both request flags, records the start
        /// point in startedPosition, and starts the timer and the stopwatch.
        /// </summary>
        public override void Play()
        {
            this.playTimerStopFlag = false;
            this.playTimerPauseFlag = false;
            this.startedPosition = Position;
            this.playTimer.Start();
            this.stopWatch.Start();
            Status = PlayStatus.Play;
        }

        /// <summary>
        /// Only raises a request flag; players are paused and Status is set by pauseProcess, not
        /// here.
        /// </summary>
        public override void Pause()
        {
            this.playTimerPauseFlag = true;

        }

        /// <summary>
        /// Raises the stop flag and, unlike Pause, zeroes Position and sets Status to Stop at once;
        /// players are released by stopProcess.
        /// </summary>
        public override void Stop()
        {
            this.playTimerStopFlag = true;
            this.Position = new TimeSpan();
            Status = PlayStatus.Stop;
        }
        /// <summary>
        /// ポーズする
        /// </summary>
        private void pauseProcess()
        {
            // Reset stops the stopwatch and zeroes its elapsed time; Play records startedPosition
            // and starts it again.
            this.stopWatch.Reset();
            // Each timeline item is looked up in the voice, sound and movie dictionaries in that
            // order, and only the first match is acted on.
            foreach (var key in project.TimelineItems)
            {
                if (playingYukkuriVoicePlayers.ContainsKey(key))
                {
                    // Voice players are stopped, closed and removed instead of paused, so after a
                    // pause a voice starts again from the beginning when playback resumes. Sounds
                    // and clips keep their player and resume where they were paused.
                    playingYukkuriVoicePlayers[key].Stop();
                    playingYukkuriVoicePlayers[key].Close();
                    playingYukkuriVoicePlayers.Remove(key);
                }
                else if (playingSoundPlayers.ContainsKey(key))
                {
                    playingSoundPlayers[key].Pause();
                }
                else if (playingMoviePlayers.ContainsKey(key))
                {
                    playingMoviePlayers[key].Pause();
                }
                
            }
            // Status changes only after the players are handled, and onPositionChanged is then
            // called with the unchanged Position.
            Status = PlayStatus.Pause;
            this.onPositionChanged(this.Position);
        }
        /// <summary>
        /// ストップする
        /// </summary>
        private void stopProcess()
        {
            // Same stopwatch reset as in pauseProcess.
            this.stopWatch.Reset();

            // Voice and sound players are stopped, closed and removed from their dictionaries;
            // movie players are only stopped and stay registered.
            foreach (var key in project.TimelineItems)
            {
                if (playingYukkuriVoicePlayers.ContainsKey(key))
                {
                    playingYukkuriVoicePlayers[key].Stop();
                    playingYukkuriVoicePlayers[key].Close();
                    playingYukkuriVoicePlayers.Remove(key);
                }
                else if (playingSoundPlayers.ContainsKey(key))
                {
                    playingSoundPlayers[key].Stop();
                    playingSoundPlayers[key].Close();
                    playingSoundPlayers.Remove(key);
                }
                else if (playingMoviePlayers.ContainsKey(key))
                {
                    playingMoviePlayers[key].Stop();
                }
                
            }

            // Position is set back to zero here as well as in Stop.
            this.Position = new TimeSpan();
            Status = PlayStatus.Stop;
            this.onPositionChanged(this.Position);
        }


        /// <summary>
        /// Export is not supported by this player; both output methods only show a message box.
        /// </summary>
        public override void OutputAviFile()
        {
            MessageBox.Show("非対応です");
        }

        public override void OutputXmlFile()
        {
            MessageBox.Show("非対応です");
        }

        private partial class CharacterObjectPlayerAndStatus
        {
            /// <summary>
            /// Pairs a character's CharacterObjectPlayer, created together with this object, with
            /// the character item it belongs to, a face item and two playback offsets. The
            /// constructor sets only Owner.
            /// </summary>
            public CharacterObjectPlayer Player = new CharacterObjectPlayer();
            private CharacterBaseItem _owner;
            private CommonItem _ownerFaceItem;
            public CharacterBaseItem Owner
            {
                get { return _owner; }
                set { _owner = value; }
            }
            public CommonItem OwnerFaceItem
            {
                get { return _ownerFaceItem; }
                set { _ownerFaceItem = value; }
            }
            public TimeSpan BasePosition { get; set; }
            public TimeSpan FacePosition { get; set; }

            public CharacterObjectPlayerAndStatus(CharacterBaseItem owner)
            {
                Owner = owner;
            }
        }
    }
}
