/*
 * Keeps the preview's live players in step with the playhead Position whenever a property of a
 * timeline item changes. It first raises MaxLength and regenerates jimaku image files when the
 * changed property affects them. It then compares Position with the item's span to create players
 * for items about to start or currently inside their span, or to pause, close and drop players for
 * items outside it. The playing* dictionaries, keyed by item or by Character, and preview.Children
 * are kept in step with each other. Finally it pushes the item's current values into whichever
 * players still exist for it, with the property name "ALL" acting as a catch-all for every
 * property-specific step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace YukkuriMovieMaker_v3
{
    //拡張したTimelinePlayerの派生クラス

    public partial class YMMTimelinePlayer : TimelinePlayer
    {
        /// <summary>
        /// Handles PropertyChanged for CommonItem senders. The sender is cast once to each concrete
        /// item type, and a failed cast leaves that variable null so the branches for that type are
        /// skipped. The three stages run in a fixed order: creation (pre-roll, then in-span),
        /// removal (the else branch), then updates. Because of that order, the update stage works
        /// on controls that were created or removed earlier in the same call.
        /// </summary>
        void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //最大の長さの再設定
            CommonItem item = sender as CommonItem;
            // This method only ever raises MaxLength and never lowers it. Example: TimelineX 30s,
            // Length 5s and MaxLength 32s give a new MaxLength of 35s. Shrinking the item
            // afterwards leaves 35s in place.
            if(item.TimelineX + item.Length > MaxLength)
            {
                MaxLength = item.TimelineX + item.Length;
            }

            JimakuItem jimakuItem = sender as JimakuItem;
            VoiceItem voiceItem = sender as VoiceItem;
            ImageItem imageItem = sender as ImageItem;
            ShapeItem shapeItem = sender as ShapeItem;
            AudioItem audioItem = sender as AudioItem;
            VideoItem videoItem = sender as VideoItem;
            CharacterBaseItem characterBaseItem = sender as CharacterBaseItem;
            FaceSetItem faceSetItem = sender as FaceSetItem;

            // A standalone jimaku item calls createJimakuFile only when JimakuSetting or ALL
            // changes, so edits such as moving or resizing the item do not regenerate the file.
            if (jimakuItem != null)
            {
                //プレビュー画像の生成
                if(e.PropertyName == "JimakuSetting" ||e.PropertyName == "ALL")
                {
                    //字幕画像生成
                    createJimakuFile(jimakuItem);
                }
            }
            // Voice items need a Character because their jimaku, volume, pan and fade settings
            // fall back to it. In the condition below, && binds tighter than ||, so it reads as
            // (UseDefault and the character's UseJimaku) or Use.
            if(voiceItem != null && voiceItem.Character != null)
            {
                //字幕アイテムを比較
                if (voiceItem.UseJimaku == UseJimakuSetting.UseDefault && voiceItem.Character.UseJimaku || voiceItem.UseJimaku == UseJimakuSetting.Use)
                {
                    // Character is listed here because in this branch the layout comes from the
                    // character's JimakuItemSetting. The UseOriginalSetting branch below uses the
                    // item's own JimakuSetting, so a character change is not in its list.
                    if (e.PropertyName == "Character" || e.PropertyName == "JimakuSetting" || e.PropertyName == "JimakuItemSetting" || e.PropertyName == "Serihu" || e.PropertyName == "UseJimaku" || e.PropertyName == "ALL")
                    {
                        createJimakuFile(voiceItem, voiceItem.Character.JimakuItemSetting);
                    }
                }
                else if (voiceItem.UseJimaku == UseJimakuSetting.UseOriginalSetting)
                {
                    if (e.PropertyName == "JimakuSetting" || e.PropertyName == "JimakuItemSetting" || e.PropertyName == "Serihu" || e.PropertyName == "UseJimaku" || e.PropertyName == "ALL")
                    {
                        createJimakuFile(voiceItem, voiceItem.JimakuSetting);
                    }
                }

                //追加素材の字幕を生成
                if(e.PropertyName == "AdditionalItems_Jimaku" ||e.PropertyName == "ALL")
                {
                    // Only the JimakuItem entries among the character's additional items get a
                    // file; any other item type in that list is skipped here.
                    if (voiceItem.Character.AdditionalItems != null)
                    {
                        foreach (CommonItem additionalItem in voiceItem.Character.AdditionalItems)
                        {
                            if (additionalItem is JimakuItem additionalJimakuItem)
                            {
                                createJimakuFile(additionalJimakuItem);
                            }
                        }
                    }
                }
            }

            //review再生位置以前なら生成する
            if (item.TimelineX - TimeSpan.FromSeconds(5) <= Position && Position < item.TimelineX )
            {
                // This is the pre-roll window: the enclosing test holds from five seconds before
                // TimelineX up to, but not including, TimelineX. Example: with TimelineX 20s and
                // Position 16s, 15s ≤ 16s < 20s is true. Only videos and voices are opened early,
                // with video tested first, and the ContainsKey guard stops a second player for the
                // same item.
                if(videoItem != null && !playingMoviePlayers.ContainsKey(videoItem))
                {
                    var player = MoviePlayerCreater.Create(moviePlayerType);
                    player.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                    player.PreviewMouseWheel += previewPlayerControl_PreviewMouseWheel;
                    player.MouseEnter += previewPlayerControl_MouseEnter;
                    player.MouseLeave += previewPlayerControl_MouseLeave;
                    // The handler reads Position when the file finishes opening, which can be
                    // later than this call. That is why it handles both a playhead still before
                    // TimelineX and one already inside the span.
                    player.MovieOpened += new System.EventHandler((s,arg)=> {
                        try
                        {
                            player.PlayBackRate = videoItem.SpeedRate;
                            player.Position = VideoStatusManager.GetStatus(videoItem.FilePath).Length;
                            if (Position - videoItem.TimelineX < TimeSpan.FromSeconds(0))
                            {
                                player.Position = videoItem.ItemOffset;
                            }
                            else
                            {
                                // Elapsed timeline time is scaled by SpeedRate and then shifted by
                                // ItemOffset. Example: Position 10s, TimelineX 8s, SpeedRate 2 and
                                // ItemOffset 1s give 2000 ms × 2 = 4000 ms, plus 1s, so the file
                                // is at 5s.
                                player.Position = TimeSpan.FromMilliseconds((Position - videoItem.TimelineX).TotalMilliseconds * videoItem.SpeedRate) + videoItem.ItemOffset;
                            }
                        }
                        catch { }
                    });
                    // The player is registered before Open, so any later event for this item finds
                    // it through ContainsKey and does not build a second one.
                    playingMoviePlayers.Add(videoItem, player);
                    preview.Children.Add(player);
                    player.Open(videoItem.FilePath);
                }
                else if(voiceItem != null && voiceItem.Character != null && !playingYukkuriVoicePlayers.ContainsKey(voiceItem))
                {
                    // The kind of voice player comes from AppSetting's YukkuriVoicePreview value.
                    // Voice players are kept only in playingYukkuriVoicePlayers and are never
                    // added to preview.Children.
                    ISoundPlayer player = SoundPlayerCreater.Create(AppSetting.GetInstance().YukkuriVoicePreview);
                    player.MediaOpened += new System.EventHandler((s, ex) =>
                    {
                        try
                        {
                            player.Position = voiceItem.ItemOffset + voiceItem.Length;

                            if (Position - voiceItem.TimelineX < TimeSpan.FromSeconds(0))
                            {
                                player.Position = voiceItem.ItemOffset;
                            }
                            else
                            {
                                // This is the same SpeedRate-scaled offset as the video path.
                                // Example: Position 10s, TimelineX 8s, SpeedRate 1.5 and
                                // ItemOffset 0 give 3s.
                                player.Position = TimeSpan.FromMilliseconds((Position - voiceItem.TimelineX).TotalMilliseconds * voiceItem.SpeedRate) + voiceItem.ItemOffset;
                            }
                            // The item's nullable value falls back to the character's value
                            // through ??. The same pattern is used for Pan, Volume, FadeIn and
                            // FadeOut throughout this method.
                            player.Pan = voiceItem.Pan ?? voiceItem.Character.Pan;
                            player.Pause();
                        }
                        catch { }
                    });
                    // The player is opened, paused and given a provisional position at ItemOffset
                    // straight away. The MediaOpened handler moves it to the real offset once the
                    // file is loaded.
                    player.Open(voiceItem.VoiceFilePath);
                    player.Pause();

                    player.Position = voiceItem.ItemOffset;
                    // The volume is the fade envelope from getItemOpacity applied to the animated
                    // volume at the current elapsed time, then multiplied by the player-wide
                    // Volume. During pre-roll the elapsed time Position − TimelineX is negative.
                    player.Volume = getItemOpacity(voiceItem.FadeIn ?? voiceItem.Character.FadeIn, voiceItem.FadeOut ?? voiceItem.Character.FadeOut, Position - voiceItem.TimelineX, voiceItem.Length, TimelineUtil.GetAnimationValue(voiceItem.Volume ?? voiceItem.Character.Volume, voiceItem.Volume2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.VolumeAnm)) * Volume;
                    player.Pan = TimelineUtil.GetAnimationValue(voiceItem.Pan ?? voiceItem.Character.Pan, voiceItem.Pan2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.PanAnm);
                    playingYukkuriVoicePlayers.Add(voiceItem, player);
                }

            }


            //再生していなかったら生成する
            if ( item.TimelineX <= Position && Position <= item.TimelineX + item.Length && !item.IsMuted)
            {
                // This branch covers an item inside its span, inclusive at both ends, that is not
                // muted. Example: with TimelineX 20s and Length 4s, Position 20s and 24s both pass
                // but 24.1s does not. Only the first else-if branch whose test succeeds runs.
                // Image, shape, video and audio branches require the control to be missing, so an
                // item whose control already exists does no creation work here.
                if(jimakuItem != null && !playingImagePlayers.ContainsKey(jimakuItem))
                {
                    Image imagePlayerControl = new Image();
                    imagePlayerControl.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                    imagePlayerControl.PreviewMouseWheel += previewPlayerControl_PreviewMouseWheel;
                    imagePlayerControl.MouseEnter += previewPlayerControl_MouseEnter;
                    imagePlayerControl.MouseLeave += previewPlayerControl_MouseLeave;
                    playingImagePlayers.Add(jimakuItem, imagePlayerControl);
                    preview.Children.Add(imagePlayerControl);
                }
                else if (voiceItem != null && voiceItem.Character != null)
                {
                    //ボイスの処理
                    if (!playingYukkuriVoicePlayers.ContainsKey(voiceItem))
                    {
                        //ソース生成に時間がかかるので先に打っておく

                        if (Position <= item.TimelineX + voiceItem.VoiceSpan - voiceItem.ItemOffset)
                        {
                            // A voice player is created only while Position ≤ TimelineX +
                            // VoiceSpan − ItemOffset, the same bound past which the update stage
                            // closes it. Example: TimelineX 10s, VoiceSpan 3s and ItemOffset 0.5s
                            // give 12.5s, and after that no player is made. The voice branch as a
                            // whole has no ContainsKey guard, so it runs on every in-span event
                            // and also keeps the jimaku image, face ownership and additional items
                            // current.
                            ISoundPlayer player = SoundPlayerCreater.Create(AppSetting.GetInstance().YukkuriVoicePreview);
                            player.MediaOpened += new System.EventHandler((s, ex) =>
                            {
                                try
                                {
                                // In this path the offset is elapsed timeline time added directly
                                // to ItemOffset, without scaling by SpeedRate. Example: Position
                                // 12s, TimelineX 10s and ItemOffset 0.5s give 2.5s.
                                if (Position - voiceItem.TimelineX < TimeSpan.FromSeconds(0))
                                    {
                                        player.Position = voiceItem.ItemOffset + voiceItem.Length;
                                        player.Position = voiceItem.ItemOffset;
                                    }
                                    else
                                    {
                                        player.Position = voiceItem.ItemOffset + voiceItem.Length;
                                        player.Position = Position - voiceItem.TimelineX + voiceItem.ItemOffset;
                                    }
                                }
                                catch { }
                            });
                            player.Open(voiceItem.VoiceFilePath);
                            player.Pause();


                            // This is a provisional position until MediaOpened fires.
                            player.Position = voiceItem.ItemOffset;

                            player.Pan = TimelineUtil.GetAnimationValue(voiceItem.Pan ?? voiceItem.Character.Pan, voiceItem.Pan2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.PanAnm);
                            // No fade envelope is applied at this point. The update stage later in
                            // this same call finds the new player and sets its volume through
                            // getItemOpacity.
                            player.Volume = TimelineUtil.GetAnimationValue(voiceItem.Volume ?? voiceItem.Character.Volume, voiceItem.Volume2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.VolumeAnm) * Volume;
                            playingYukkuriVoicePlayers.Add(voiceItem, player);
                        }
                    }


                    Image image = null;
                    // An existing image is removed when jimaku is off for this item: NotUse, or
                    // UseDefault while the character's UseJimaku is false. A missing image is
                    // created when Use, UseOriginalSetting, or UseDefault with the character's
                    // flag set applies. The control only gets its content in the update stage
                    // below.
                    if (playingImagePlayers.TryGetValue(voiceItem, out image))
                    {
                        //静止画素材を消す
                        if (voiceItem.UseJimaku == UseJimakuSetting.NotUse || (voiceItem.UseJimaku == UseJimakuSetting.UseDefault && !voiceItem.Character.UseJimaku))
                        {
                            preview.Children.Remove(image);
                            playingImagePlayers.Remove(voiceItem);
                        }
                    }
                    else
                    {
                        //静止画を生成する
                        if(voiceItem.UseJimaku == UseJimakuSetting.Use || voiceItem.UseJimaku == UseJimakuSetting.UseOriginalSetting || (voiceItem.UseJimaku == UseJimakuSetting.UseDefault && voiceItem.Character.UseJimaku))
                        {
                            Image imagePlayerControl = new Image();
                            imagePlayerControl.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                            imagePlayerControl.PreviewMouseWheel += previewPlayerControl_PreviewMouseWheel;
                            imagePlayerControl.MouseEnter += previewPlayerControl_MouseEnter;
                            imagePlayerControl.MouseLeave += previewPlayerControl_MouseLeave;
                            playingImagePlayers.Add(voiceItem, imagePlayerControl);
                            preview.Children.Add(imagePlayerControl);
                        }
                    }

                    //キャラプレイヤー
                    CharacterObjectPlayerAndStatus characterPlayer = null;
                    // A voice item only takes over a character player that a CharacterBaseItem has
                    // already created. It takes the face when there is no owner, when it already
                    // is the owner, when the owner's TimelineY is smaller than its own, or when
                    // the playhead lies outside the owner's span. FacePosition is the elapsed time
                    // into this voice item.
                    if (playingCharacterObjectPlayers.TryGetValue(voiceItem.Character,out characterPlayer))
                    {
                        if (characterPlayer.OwnerFaceItem == null || characterPlayer.OwnerFaceItem == voiceItem || characterPlayer.OwnerFaceItem.TimelineY < voiceItem.TimelineY || Position < characterPlayer.OwnerFaceItem.TimelineX || (characterPlayer.OwnerFaceItem.TimelineX + characterPlayer.OwnerFaceItem.Length) < Position )
                        {
                            characterPlayer.OwnerFaceItem = voiceItem;
                            characterPlayer.FacePosition = Position - voiceItem.TimelineX;
                            characterPlayer.RefreshPlayer(VideoWidth,VideoHeight, VideoFPS);
                        }
                    }


                    //追加コンテンツ
                    if (voiceItem.UseAdditionalItems && voiceItem.Character.AdditionalItems != null)
                    {
                        // One AdditionalItemPlayers container exists per voice item and is reused
                        // on later events.
                        if (!playingAdditionalItemPlayers.ContainsKey(voiceItem))
                        {
                            playingAdditionalItemPlayers.Add(voiceItem, new AdditionalItemPlayers());
                        }
                        AdditionalItemPlayers additionalPlayersControl = playingAdditionalItemPlayers[voiceItem];
                        foreach (CommonItem additionalItem in voiceItem.Character.AdditionalItems)
                        {
                            // JimakuItem and ImageItem entries share the ImagePlayers map, and
                            // ShapeItem entries go into ShapePlayers. Additional items of any
                            // other type get no control.
                            if (additionalItem is JimakuItem || additionalItem is ImageItem)
                            {
                                if (!additionalPlayersControl.ImagePlayers.ContainsKey(additionalItem))
                                {
                                    Image imagePlayerControl = new Image();
                                    imagePlayerControl.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                                    imagePlayerControl.PreviewMouseWheel += previewPlayerControl_PreviewMouseWheel;
                                    imagePlayerControl.MouseEnter += previewPlayerControl_MouseEnter;
                                    imagePlayerControl.MouseLeave += previewPlayerControl_MouseLeave;
                                    additionalPlayersControl.ImagePlayers.Add(additionalItem, imagePlayerControl);
                                    preview.Children.Add(imagePlayerControl);
                                }
                            }

                            if (additionalItem is ShapeItem)
                            {
                                if (!additionalPlayersControl.ShapePlayers.ContainsKey(additionalItem))
                                {
                                    ShapePlayer shapeItemPlayerControl = new ShapePlayer();
                                    shapeItemPlayerControl.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                                    shapeItemPlayerControl.PreviewMouseWheel += previewPlayerControl_PreviewMouseWheel;
                                    shapeItemPlayerControl.MouseEnter += previewPlayerControl_MouseEnter;
                                    shapeItemPlayerControl.MouseLeave += previewPlayerControl_MouseLeave;
                                    additionalPlayersControl.ShapePlayers.Add(additionalItem, shapeItemPlayerControl);
                                    preview.Children.Add(shapeItemPlayerControl);
                                }
                            }
                        }
                    }
                }
                else if (imageItem != null && !playingImagePlayers.ContainsKey(imageItem))
                {
                    // Image and shape controls are only created and registered here. Their
                    // content, placement and layer are set in the update stage through
                    // setImageControl and setShapeControl.
                    Image imagePlayerControl = new Image();
                    imagePlayerControl.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                    imagePlayerControl.PreviewMouseWheel += previewPlayerControl_PreviewMouseWheel;
                    imagePlayerControl.MouseEnter += previewPlayerControl_MouseEnter;
                    imagePlayerControl.MouseLeave += previewPlayerControl_MouseLeave;

                    playingImagePlayers.Add(imageItem, imagePlayerControl);
                    preview.Children.Add(imagePlayerControl);
                }
                else if (shapeItem != null && !playingShapePlayers.ContainsKey(shapeItem))
                {
                    ShapePlayer shapeItemPlayerControl = new ShapePlayer();
                    shapeItemPlayerControl.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                    shapeItemPlayerControl.PreviewMouseWheel += previewPlayerControl_PreviewMouseWheel;
                    shapeItemPlayerControl.MouseEnter += previewPlayerControl_MouseEnter;
                    shapeItemPlayerControl.MouseLeave += previewPlayerControl_MouseLeave;

                    playingShapePlayers.Add(shapeItem, shapeItemPlayerControl);
                    preview.Children.Add(shapeItemPlayerControl);
                }
                else if (videoItem != null && !playingMoviePlayers.ContainsKey(videoItem))
                {
                    // This covers a video whose span the playhead reached without passing through
                    // the pre-roll window, for example by jumping straight into the middle.
                    var player = MoviePlayerCreater.Create(moviePlayerType);
                    player.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                    player.PreviewMouseWheel += previewPlayerControl_PreviewMouseWheel;
                    player.MouseEnter += previewPlayerControl_MouseEnter;
                    player.MouseLeave += previewPlayerControl_MouseLeave;

                    playingMoviePlayers.Add(videoItem, player);
                    preview.Children.Add(player);
                    player.Open(videoItem.FilePath);

                    player.MovieOpened += new System.EventHandler((s, arg) =>
                    {
                        try
                        {
                            player.PlayBackRate = videoItem.SpeedRate;
                            player.Position = VideoStatusManager.GetStatus(videoItem.FilePath).Length;
                            if (Position - videoItem.TimelineX < TimeSpan.FromSeconds(0))
                            {
                                player.Position = videoItem.ItemOffset;
                            }
                            else
                            {
                                // This uses the same SpeedRate-scaled offset as the pre-roll path.
                                player.Position = TimeSpan.FromMilliseconds((Position - videoItem.TimelineX).TotalMilliseconds * videoItem.SpeedRate) + videoItem.ItemOffset;
                            }
                        }
                        catch
                        {

                        }
                    });

                }
                else if (audioItem != null && videoItem == null && !playingSoundPlayers.ContainsKey(audioItem))
                {
                    // Audio items that are also VideoItem are excluded by the videoItem == null
                    // test and go through the movie path instead. The sound player is kept only in
                    // playingSoundPlayers and is not added to preview.Children.
                    MPSoundPlayer player = new MPSoundPlayer();

                    player.MediaOpened += new System.EventHandler((s, arg) =>
                    {
                        try
                        {
                            player.Pause();
                            // Volume uses the same envelope-times-Volume formula as the voice
                            // players, evaluated when the file finishes opening.
                            player.Volume = getItemOpacity(audioItem.FadeIn, audioItem.FadeOut, Position - audioItem.TimelineX, audioItem.Length, TimelineUtil.GetAnimationValue(audioItem.Volume, audioItem.Volume2, Position - audioItem.TimelineX, audioItem.Length, VideoFPS, audioItem.VolumeAnm)) * Volume;
                            player.SpeedRate = audioItem.SpeedRate;
                            player.Position = AudioStatusManager.GetStatus(audioItem.FilePath).Length; ;
                            if (Position - audioItem.TimelineX < TimeSpan.FromSeconds(0))
                            {
                                player.Position = audioItem.ItemOffset;
                            }
                            else
                            {
                                // Example: Position 15s, TimelineX 10s, SpeedRate 0.5 and
                                // ItemOffset 2s give 5000 ms × 0.5 = 2500 ms, plus 2s, so the file
                                // is at 4.5s.
                                player.Position = TimeSpan.FromMilliseconds((Position - audioItem.TimelineX).TotalMilliseconds * audioItem.SpeedRate) + audioItem.ItemOffset;
                            }

                            player.Pause();
                        }
                        catch
                        {

                        }
                    });

                    player.Open(audioItem.FilePath);
                    playingSoundPlayers.Add(audioItem, player);
                }
                else if (characterBaseItem != null && characterBaseItem.Character != null)
                {
                    //キャラオブジェクト
                    if (!playingCharacterObjectPlayers.ContainsKey(characterBaseItem.Character))
                    {
                        // Character players are keyed by Character, so every base item of the same
                        // character shares one player. Its canvas receives the same mouse handlers
                        // as the other preview controls.
                        CharacterObjectPlayerAndStatus characterPlayer = new CharacterObjectPlayerAndStatus(characterBaseItem);
                        playingCharacterObjectPlayers.Add(characterBaseItem.Character,characterPlayer);
                        preview.Children.Add(characterPlayer.Player);

                        characterPlayer.Player.characterCanvas.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                        characterPlayer.Player.characterCanvas.PreviewMouseWheel += previewPlayerControl_PreviewMouseWheel;
                        characterPlayer.Player.characterCanvas.MouseEnter += previewPlayerControl_MouseEnter;
                        characterPlayer.Player.characterCanvas.MouseLeave += previewPlayerControl_MouseLeave;

                    }
                    else
                    {
                        // When the player already exists, the latest in-span base item becomes
                        // Owner. Removal in the else branch checks this Owner.
                        playingCharacterObjectPlayers[characterBaseItem.Character].Owner = characterBaseItem;
                    }

                    // BasePosition is the elapsed time into the owning base item. RefreshPlayer
                    // redraws with the current video size and frame rate.
                    playingCharacterObjectPlayers[characterBaseItem.Character].BasePosition = Position - characterBaseItem.TimelineX;
                    playingCharacterObjectPlayers[characterBaseItem.Character].RefreshPlayer(VideoWidth, VideoHeight, VideoFPS);

                }
                else if (faceSetItem != null && faceSetItem.Character != null)
                {
                    CharacterObjectPlayerAndStatus characterPlayer = null;
                    // A face set item never creates a character player. It uses the same takeover
                    // rules as the voice branch above.
                    if (playingCharacterObjectPlayers.TryGetValue(faceSetItem.Character, out characterPlayer))
                    {
                        if (characterPlayer.OwnerFaceItem == null || characterPlayer.OwnerFaceItem == faceSetItem || characterPlayer.OwnerFaceItem.TimelineY < faceSetItem.TimelineY || Position < characterPlayer.OwnerFaceItem.TimelineX || (characterPlayer.OwnerFaceItem.TimelineX + characterPlayer.OwnerFaceItem.Length) < Position)
                        {
                            characterPlayer.OwnerFaceItem = faceSetItem;
                            characterPlayer.FacePosition = Position - faceSetItem.TimelineX;
                            characterPlayer.RefreshPlayer(VideoWidth, VideoHeight, VideoFPS);
                        }
                    }
                }
            }
            else
            {
                Image imagePlayer = null;
                ShapePlayer shapePlayer = null;
                MPSoundPlayer soundPlayer = null;
                CharacterObjectPlayerAndStatus characterObjectPlayerAndStatus = null;
                AdditionalItemPlayers additemPlayersControl = null;
                Image jimakuImage = null;
                // This point is reached when the item is outside its span or muted. Only the first
                // matching type branch of this chain runs, while the video check after the chain
                // runs for every sender.
                if(jimakuItem != null && playingImagePlayers.TryGetValue(jimakuItem,out jimakuImage))
                {
                    preview.Children.Remove(jimakuImage);
                    playingImagePlayers.Remove(jimakuItem);
                }
                else if(voiceItem != null)
                {
                    //ボイスの消去
                    ISoundPlayer voicePlayer = null;
                    if (playingYukkuriVoicePlayers.TryGetValue(voiceItem, out voicePlayer))
                    {
                        // Within the five-second pre-roll, the voice player is only paused and
                        // kept, so it is ready when the playhead returns. Outside it, the player
                        // is stopped, closed and dropped.
                        if (item.TimelineX - TimeSpan.FromSeconds(5) > Position || Position > item.TimelineX + item.Length)
                        {
                            voicePlayer.Stop();
                            voicePlayer.Close();
                            playingYukkuriVoicePlayers.Remove(voiceItem);
                        }
                        else
                        {
                            voicePlayer.Pause();
                        }
                    }
                    // The voice jimaku image is removed as soon as the item leaves its span, even
                    // during pre-roll, where the voice player itself is only paused.
                    Image image = null;
                    if (playingImagePlayers.TryGetValue(voiceItem, out image))
                    {
                        preview.Children.Remove(image);
                        playingImagePlayers.Remove(voiceItem);
                    }

                    CharacterObjectPlayerAndStatus characterPlayer = null;
                    if (voiceItem.Character != null && playingCharacterObjectPlayers.TryGetValue(voiceItem.Character, out characterPlayer))
                    {
                        // Face ownership is released only if this voice item holds it. Another
                        // item's face is left alone, and RefreshPlayer redraws the character
                        // without an owner.
                        if (characterPlayer.OwnerFaceItem == voiceItem)
                        {
                            characterPlayer.OwnerFaceItem = null;
                            characterPlayer.RefreshPlayer(VideoWidth, VideoHeight, VideoFPS);
                        }
                    }
                    AdditionalItemPlayers additionalPlayersControl = null;
                    // Every additional control is taken out of the preview before the container is
                    // cleared and dropped. The next in-span event rebuilds them.
                    if (playingAdditionalItemPlayers.TryGetValue(voiceItem, out additionalPlayersControl))
                    {
                        foreach (KeyValuePair<CommonItem, Image> imageitems in additionalPlayersControl.ImagePlayers)
                        {
                            preview.Children.Remove(imageitems.Value);
                        }
                        foreach (KeyValuePair<CommonItem, ShapePlayer> shapeitems in additionalPlayersControl.ShapePlayers)
                        {
                            preview.Children.Remove(shapeitems.Value);
                        }
                        additionalPlayersControl.ImagePlayers.Clear();
                        additionalPlayersControl.ShapePlayers.Clear();
                        playingAdditionalItemPlayers.Remove(voiceItem);
                    }
                }
                else if (imageItem != null && playingImagePlayers.TryGetValue(imageItem, out imagePlayer))
                {
                    preview.Children.Remove(imagePlayer);
                    playingImagePlayers.Remove(imageItem);
                }
                else if (shapeItem != null && playingShapePlayers.TryGetValue(shapeItem, out shapePlayer))
                {
                    preview.Children.Remove(shapePlayer);
                    playingShapePlayers.Remove(shapeItem);
                }
                else if (audioItem != null && videoItem == null && playingSoundPlayers.TryGetValue(audioItem, out soundPlayer))
                {
                    // An audio player is kept during the pre-roll window, and also when a muted
                    // item is still inside its span, because this test is false in both cases. It
                    // is closed and dropped only outside both.
                    if (item.TimelineX - TimeSpan.FromSeconds(5) > Position || Position > item.TimelineX + item.Length)
                    {
                        soundPlayer.Close();
                        playingSoundPlayers.Remove(audioItem);
                    }
                }
                else if (characterBaseItem != null && characterBaseItem.Character != null)
                {
                    //キャラによる処理
                    if (playingCharacterObjectPlayers.TryGetValue(characterBaseItem.Character, out characterObjectPlayerAndStatus))
                    {
                        // Only the base item that currently owns the shared character player
                        // removes it. Another base item of the same character leaving its span
                        // leaves the player up.
                        if (playingCharacterObjectPlayers[characterBaseItem.Character].Owner == characterBaseItem)
                        {
                            preview.Children.Remove(characterObjectPlayerAndStatus.Player);
                            playingCharacterObjectPlayers.Remove(characterBaseItem.Character);
                        }
                    }
                }
                else if (faceSetItem != null && faceSetItem.Character != null)
                {
                    CharacterObjectPlayerAndStatus characterPlayer = null;
                    if (playingCharacterObjectPlayers.TryGetValue(faceSetItem.Character, out characterPlayer))
                    {
                        if (characterPlayer.OwnerFaceItem == faceSetItem)
                        {
                            // The face is released only when this face set item holds it.
                            characterPlayer.OwnerFaceItem = null;
                            characterPlayer.RefreshPlayer(VideoWidth, VideoHeight, VideoFPS);
                        }
                    }
                }
                MoviePlayer moviePlayer = null;
                if (videoItem != null && playingMoviePlayers.TryGetValue(videoItem, out moviePlayer))
                {
                    // The video is kept through the pre-roll window and while a muted item is
                    // inside its span. Otherwise it is stopped, closed, taken out of the preview
                    // and dropped.
                    if (item.TimelineX - TimeSpan.FromSeconds(5) > Position || Position > item.TimelineX + item.Length)
                    {
                        moviePlayer.Stop();
                        moviePlayer.Close();
                        preview.Children.Remove(moviePlayer);
                        playingMoviePlayers.Remove(videoItem);
                    }
                }
            }

            //表示物の編集
            Image imageControl = null;
            // The update stage looks each control up by item, so controls removed above are
            // skipped and controls created above receive their first settings here.
            if (playingImagePlayers.TryGetValue(item, out imageControl))
            {
                if(jimakuItem != null)
                {
                    // The boolean is true for the same property names that triggered
                    // createJimakuFile for this item. Elapsed time is Position − TimelineX, and
                    // the layer comes from getBaseLayer.
                    setJimakuControl(jimakuItem, jimakuItem.JimakuSetting, imageControl, e.PropertyName == "JimakuSetting" || e.PropertyName == "ALL", item.Length, Position - item.TimelineX, getBaseLayer(item));
                }
                else if (voiceItem != null && voiceItem.Character != null)
                {
                    //字幕表示フラグが同じならすぐ動かす
                    if (voiceItem.UseJimaku == UseJimakuSetting.Use || (voiceItem.UseJimaku == UseJimakuSetting.UseDefault && voiceItem.Character.UseJimaku))
                    {
                        // Voice jimaku uses a fixed layer of 60000 instead of getBaseLayer. The
                        // property list matches the one that regenerated the file above for the
                        // same setting.
                        setJimakuControl(voiceItem, voiceItem.Character.JimakuItemSetting, imageControl, e.PropertyName == "Character" || e.PropertyName == "JimakuSetting" || e.PropertyName == "JimakuItemSetting" || e.PropertyName == "Serihu" || e.PropertyName == "UseJimaku" || e.PropertyName == "ALL", voiceItem.Length, Position - voiceItem.TimelineX, 60000);
                    }
                    else if (voiceItem.UseJimaku == UseJimakuSetting.UseOriginalSetting)
                    {
                        setJimakuControl(voiceItem, voiceItem.JimakuSetting, imageControl, e.PropertyName == "JimakuSetting" || e.PropertyName == "JimakuItemSetting" || e.PropertyName == "Serihu" || e.PropertyName == "UseJimaku" || e.PropertyName == "ALL", voiceItem.Length, Position - voiceItem.TimelineX, 60000);
                    }
                }
                else if (imageItem != null)
                {
                    setImageControl(imageItem, imageControl, item.Length, Position - item.TimelineX, getBaseLayer(item));
                }
            }

            ShapePlayer shapeControl = null;
            if (playingShapePlayers.TryGetValue(item, out shapeControl))
            {
                if (shapeItem != null)
                {
                    // Shape content and placement are reapplied on every event for the item, not
                    // only when particular properties change.
                    setShapeControl(shapeItem, shapeControl, item.Length, Position - item.TimelineX, getBaseLayer(item));
                }
            }
            //音声の処理
            MPSoundPlayer audioPlayer = null;
            if (playingSoundPlayers.TryGetValue(item, out audioPlayer))
            {
                if (audioItem != null && videoItem == null)
                {
                    // Volume is recomputed on every event, so fade and volume edits take effect at
                    // once.
                    audioPlayer.Volume = getItemOpacity(audioItem.FadeIn, audioItem.FadeOut, Position - audioItem.TimelineX, audioItem.Length, TimelineUtil.GetAnimationValue(audioItem.Volume, audioItem.Volume2, Position - audioItem.TimelineX, audioItem.Length, VideoFPS, audioItem.VolumeAnm)) * Volume;
                    if (e.PropertyName == "FilePath")
                    {
                        // A new FilePath reopens the file in the existing player instead of
                        // building a new one.
                        audioPlayer.Open(audioItem.FilePath);
                    }

                    // Speed and position are reapplied only for properties that change the mapping
                    // from timeline time to file time, or for ALL.
                    if (e.PropertyName == "SpeedRate" || e.PropertyName == "ItemOffset" || e.PropertyName == "TimelineX" || e.PropertyName == "ALL")
                    {
                        audioPlayer.SpeedRate = audioItem.SpeedRate;
                        if (Position - audioItem.TimelineX < TimeSpan.FromSeconds(0))
                        {
                            audioPlayer.Position = audioItem.ItemOffset;
                        }
                        else
                        {
                            audioPlayer.Position = TimeSpan.FromMilliseconds((Position - audioItem.TimelineX).TotalMilliseconds * audioItem.SpeedRate) + audioItem.ItemOffset;
                        }
                    }
                }
            }

            ISoundPlayer yukkuriVoicePlayer = null;
            if (playingYukkuriVoicePlayers.TryGetValue(item, out yukkuriVoicePlayer))
            {
                if (voiceItem != null)
                {
                    // Past TimelineX + VoiceSpan − ItemOffset the player is closed and dropped.
                    // The creation branch uses the same bound, so a closed voice player is not
                    // rebuilt within the same span.
                    if (Position > voiceItem.TimelineX + voiceItem.VoiceSpan - voiceItem.ItemOffset)
                    {
                        yukkuriVoicePlayer.Stop();
                        yukkuriVoicePlayer.Close();
                        playingYukkuriVoicePlayers.Remove(voiceItem);
                    }
                    else
                    {
                        if(voiceItem.Character != null)
                        {
                            yukkuriVoicePlayer.Volume = getItemOpacity(voiceItem.FadeIn ?? voiceItem.Character.FadeIn, voiceItem.FadeOut ?? voiceItem.Character.FadeOut, Position - voiceItem.TimelineX, voiceItem.Length, TimelineUtil.GetAnimationValue(voiceItem.Volume ?? voiceItem.Character.Volume, voiceItem.Volume2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.VolumeAnm)) * Volume;
                            yukkuriVoicePlayer.Pan = TimelineUtil.GetAnimationValue(voiceItem.Pan ?? voiceItem.Character.Pan, voiceItem.Pan2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.PanAnm);
                        }
                        //位置
                        if (e.PropertyName == "ItemOffset" || e.PropertyName == "TimelineX" || e.PropertyName == "ALL")
                        {
                            // A playhead before TimelineX (pre-roll) parks the voice at
                            // ItemOffset. Inside the span the offset is unscaled elapsed time plus
                            // ItemOffset.
                            if (Position - voiceItem.TimelineX < TimeSpan.FromSeconds(0))
                            {
                                yukkuriVoicePlayer.Position = voiceItem.ItemOffset;
                            }
                            else
                            {
                                yukkuriVoicePlayer.Position = Position - voiceItem.TimelineX + voiceItem.ItemOffset;
                            }
                        }
                        if(e.PropertyName == "Character" || e.PropertyName == "Hatsuon")
                        {
                            // A new Character or Hatsuon reopens VoiceFilePath in the same player.
                            yukkuriVoicePlayer.Open(voiceItem.VoiceFilePath);
                        }
                    }
                }
            }

            AdditionalItemPlayers additionalItemPlayersControl = null;
            if (playingAdditionalItemPlayers.TryGetValue(item, out additionalItemPlayersControl))
            {
                if (voiceItem != null && voiceItem.Character != null && voiceItem.Character.AdditionalItems != null)
                {
                    // On a Character change, controls whose key is not among the new character's
                    // additional items are removed, with keys compared by reference. The keys are
                    // collected into lists first, because removing from a Dictionary while
                    // enumerating it throws InvalidOperationException.
                    if (e.PropertyName == "Character")
                    {
                        List<CommonItem> images = new List<CommonItem>();
                        List<CommonItem> shapes = new List<CommonItem>();

                        foreach (KeyValuePair<CommonItem, Image> imageitems in additionalItemPlayersControl.ImagePlayers)
                        {
                            bool found = false;

                            foreach (CommonItem additionalItem in voiceItem.Character.AdditionalItems)
                            {
                                if (imageitems.Key == additionalItem)
                                {
                                    found = true;
                                    break;
                                }
                            }


                            if (!found)
                            {
                                images.Add(imageitems.Key);
                            }
                        }

                        foreach (KeyValuePair<CommonItem, ShapePlayer> shapeitems in additionalItemPlayersControl.ShapePlayers)
                        {
                            bool found = false;
                            foreach (CommonItem additionalItem in voiceItem.Character.AdditionalItems)
                            {
                                if (shapeitems.Key == additionalItem)
                                {
                                    found = true;
                                    break;
                                }
                            }

                            if (!found)
                            {
                                shapes.Add(shapeitems.Key);
                            }
                        }

                        foreach (CommonItem ci in images)
                        {
                            preview.Children.Remove(additionalItemPlayersControl.ImagePlayers[ci]);
                            // The control is removed from the preview and its Source cleared
                            // before its entry is dropped from the map.
                            additionalItemPlayersControl.ImagePlayers[ci].Source = null;
                            additionalItemPlayersControl.ImagePlayers.Remove(ci);
                        }
                        foreach (CommonItem ci in shapes)
                        {
                            preview.Children.Remove(additionalItemPlayersControl.ShapePlayers[ci]);
                            additionalItemPlayersControl.ShapePlayers.Remove(ci);
                        }
                    }

                    if (voiceItem.UseAdditionalItems)
                    {
                        foreach (CommonItem additionalItem in voiceItem.Character.AdditionalItems)
                        {
                            // The layer is traced as follows: 10000 by default, 40000 when
                            // IsShownOver with OverThan.CharacterSozai, and 70000 when IsShownOver
                            // with OverThan.Jimaku.
                            int layer = 10000;
                            if (additionalItem.IsShownOver)
                            {
                                if (additionalItem.OverThan == OverThan.CharacterSozai)
                                {
                                    layer = 40000;
                                }
                                if (additionalItem.OverThan == OverThan.Jimaku)
                                {
                                    layer = 70000;
                                }
                            }

                            if (additionalItem is JimakuItem jimakuItem2)
                            {
                                // The indexers expect a control for each additional item of a
                                // handled type. The in-span voice branch above adds any missing
                                // ones earlier in this call.
                                setJimakuControl(jimakuItem2, jimakuItem2.JimakuSetting, additionalItemPlayersControl.ImagePlayers[additionalItem], e.PropertyName == "AdditionalItems_Jimaku" || e.PropertyName == "ALL", voiceItem.Length, Position - voiceItem.TimelineX, layer);
                            }
                            else if (additionalItem is ImageItem imageItem2)
                            {
                                setImageControl(imageItem2, additionalItemPlayersControl.ImagePlayers[additionalItem], voiceItem.Length, Position - voiceItem.TimelineX, layer);
                            }
                            else if (additionalItem is ShapeItem shapeItem2)
                            {
                                setShapeControl(shapeItem2, additionalItemPlayersControl.ShapePlayers[additionalItem], voiceItem.Length, Position - voiceItem.TimelineX, layer);
                            }
                        }
                    }
                    else
                    {
                        // With UseAdditionalItems off, all additional controls are taken out of
                        // the preview and the container is dropped. Turning it back on rebuilds
                        // them in the in-span branch.
                        foreach (KeyValuePair<CommonItem, Image> imageitems in additionalItemPlayersControl.ImagePlayers)
                        {
                            Image image = imageitems.Value;
                            preview.Children.Remove(image);
                            image.Source = null;
                        }

                        foreach (KeyValuePair<CommonItem, ShapePlayer> shapeitems in additionalItemPlayersControl.ShapePlayers)
                        {
                            ShapePlayer canvas = shapeitems.Value;
                            preview.Children.Remove(canvas);
                        }

                        additionalItemPlayersControl.ImagePlayers.Clear();
                        additionalItemPlayersControl.ShapePlayers.Clear();
                        playingAdditionalItemPlayers.Remove(item);
                    }
                }
            }

            //動画の処理
            MoviePlayer moviePlayer2 = null;
            if (playingMoviePlayers.TryGetValue(item, out moviePlayer2))
            {
                if (videoItem != null)
                {
                    if (e.PropertyName == "FilePath")
                    {
                        // A new FilePath reopens the file in the existing movie player.
                        moviePlayer2.Open(videoItem.FilePath);
                    }

                    // Playback rate and position use the SpeedRate-scaled mapping. Example:
                    // Position 10s, TimelineX 8s, SpeedRate 2 and ItemOffset 1s give 5s.
                    if (e.PropertyName == "SpeedRate" || e.PropertyName == "ItemOffset" || e.PropertyName == "TimelineX" || e.PropertyName == "ALL")
                    {
                        moviePlayer2.PlayBackRate = videoItem.SpeedRate;
                        if (Position - videoItem.TimelineX < TimeSpan.FromSeconds(0))
                        {
                            moviePlayer2.Position = videoItem.ItemOffset;
                        }
                        else
                        {
                            moviePlayer2.Position = TimeSpan.FromMilliseconds((Position - videoItem.TimelineX).TotalMilliseconds * videoItem.SpeedRate) + videoItem.ItemOffset;
                        }
                    }

                    // Placement and layer are reapplied on every event for a video that has a live
                    // player.
                    setVideoControl(videoItem, moviePlayer2, getBaseLayer(videoItem));
                }
            }
        }
    }
}
