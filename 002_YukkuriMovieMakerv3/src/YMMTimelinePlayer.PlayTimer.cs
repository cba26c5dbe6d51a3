/*
 * Drives preview playback one timer tick at a time. Each tick either runs the stop or pause
 * routine, or advances Position from the stopwatch and brings the preview into line with that
 * time. It first walks the project's character base items, then every timeline item, creating,
 * updating or removing the WPF controls and the sound or movie players kept in the playing*
 * dictionaries. Those dictionaries persist between ticks and are keyed by item or by character.
 * The code touches them and preview.Children inside Dispatcher.Invoke calls, where failures are
 * caught, carried back and rethrown wrapped. The outer handlers count them before deciding whether
 * the timer runs again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// TimelinePlayer.xaml の相互作用ロジック
    /// </summary>
    public partial class YMMTimelinePlayer : TimelinePlayer
    {
        /// <summary>
        /// プレビュー再生、タイマーイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void playTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Everything below sits in one try block. Any failure, including the wrapped ones
            // rethrown after each Dispatcher.Invoke, therefore reaches the two handlers at the
            // end, and those handlers decide whether playTimer is enabled again. Code outside the
            // Invoke calls runs on the timer's thread, not the UI thread.
            try
            {
                // These two start as empty lambdas and are replaced only in the stop or pause
                // branch. timerException is shared by every UI-thread lambda in this tick. Each
                // lambda stores its failure there instead of letting it escape the dispatcher, so
                // the timer thread can test it right after each Invoke returns.
                Action stopProcessAction = () => { };
                Action pauseProcessAction = () => { };
                Exception timerException = null;

                // currentPosition holds the play position for this whole tick. Later visibility, preload and
                // removal checks compare against it, so they agree with each other even if
                // Position changes meanwhile.
                TimeSpan currentPosition = TimeSpan.Zero, maxLength = TimeSpan.Zero;

                // The stop flag is tested before the pause flag, so when both are set only
                // stopProcess runs. Both branches return without advancing Position and without
                // reaching the exceptionCount reset. Neither of them sets playTimer.Enabled.
                if (this.playTimerStopFlag)
                {
                    stopProcessAction = () =>
                      {
                          try
                          {
                              // stopProcess must run on the UI thread because it is executed
                              // through the dispatcher. Its exception is stored rather than
                              // thrown, so the dispatcher call itself completes normally.
                              stopProcess();
                          }
                          catch (Exception ex)
                          {
                              timerException = ex;
                          }
                      };
                    // Dispatcher.Invoke is synchronous, so by the time it returns, timerException
                    // already holds any failure from stopProcess and the check below sees it.
                    this.Dispatcher.Invoke(stopProcessAction);
                    if (timerException != null)
                    {
                        // The original failure becomes the InnerException of a plain Exception.
                        // That type means the wrapper is caught by the general handler at the end,
                        // where it is counted, and not by the InvalidOperationException handler.
                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                    }
                    return;
                }
                else if (this.playTimerPauseFlag)
                {
                    pauseProcessAction = () =>
                      {
                          try
                          {
                              // pauseProcess is run on the UI thread in the same way as
                              // stopProcess above, with its failure carried back through the
                              // shared timerException.
                              pauseProcess();
                          }
                          catch (Exception ex)
                          {
                              timerException = ex;
                          }
                      };
                    this.Dispatcher.Invoke(pauseProcessAction);
                    if (timerException != null)
                    {
                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                    }
                    return;
                }
                else
                {
                    // Position is written and then read back on the UI thread. Both it and
                    // MaxLength are copied into locals, so the rest of the tick, which runs off
                    // the UI thread, works from one snapshot rather than reading dependency values
                    // across threads.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            // Playback time is the position where playback started plus the
                            // stopwatch's elapsed time, not a sum of tick intervals, so a late or
                            // slow tick does not make the preview drift. For example,
                            // startedPosition 5 s and an elapsed time of 2.5 s give 7.5 s.
                            this.Position = startedPosition + stopWatch.Elapsed;
                            currentPosition = this.Position;
                            maxLength = this.MaxLength;
                        }
                        catch (Exception ex)
                        {
                            timerException = ex;
                        }
                    }));
                    if (timerException != null)
                    {
                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                    }

                    //キャラ立ち絵のアイテムの表示
                    foreach (var item in project.COBaseItems)
                    {
                        foreach (var citem in item.Value)
                        {
                            // Only CharacterBaseItem values that have a Character are handled. Any
                            // other value in these lists, or a base item without a character, is
                            // passed over.
                            CharacterBaseItem cbi = citem as CharacterBaseItem;
                            if (cbi != null && cbi.Character != null)
                            {
                                // Both ends of the range are inclusive. For example, an item at
                                // TimelineX 10 s with Length 3 s counts as showing from 10 s
                                // through 13 s. A muted base item takes the removal branch even
                                // when the time is inside its range.
                                if (cbi.TimelineX <= currentPosition && currentPosition <= cbi.TimelineX + cbi.Length && !cbi.IsMuted)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            CharacterObjectPlayerAndStatus player = null;
                                            // There is one player per character, not one per base
                                            // item. A new player is added to preview.Children and
                                            // registered under the character. An existing player
                                            // is handed to this base item by updating Owner, so a
                                            // character moving from one base item to the next
                                            // keeps the same player and canvas.
                                            if (!playingCharacterObjectPlayers.ContainsKey(cbi.Character))
                                            {
                                                player = new CharacterObjectPlayerAndStatus(cbi);
                                                playingCharacterObjectPlayers.Add(cbi.Character, player);
                                                this.preview.Children.Add(player.Player);
                                                // The character canvas gets the same four mouse
                                                // handlers that every other preview control in this
                                                // method gets. Clicks, wheel and hover on a
                                                // character therefore reach the same
                                                // previewPlayerControl_* methods as images, shapes
                                                // and movies.
                                                player.Player.characterCanvas.PreviewMouseLeftButtonDown += this.previewPlayerControl_PreviewMouseLeftButtonDown;
                                                player.Player.characterCanvas.PreviewMouseWheel += this.previewPlayerControl_PreviewMouseWheel;
                                                player.Player.characterCanvas.MouseEnter += this.previewPlayerControl_MouseEnter;
                                                player.Player.characterCanvas.MouseLeave += this.previewPlayerControl_MouseLeave;
                                            }
                                            else
                                            {
                                                player = playingCharacterObjectPlayers[cbi.Character];
                                                player.Owner = cbi;
                                            }
                                            // BasePosition is the time since this base item
                                            // started. For example, currentPosition 12 s and TimelineX 10 s
                                            // gives 2 s.
                                            player.BasePosition = currentPosition - cbi.TimelineX;
                                            // RefreshPlayer is given the output width, height and
                                            // frame rate. It runs on every in-range tick for both
                                            // new and reused players, after BasePosition has been
                                            // updated.
                                            player.RefreshPlayer(VideoWidth, VideoHeight, VideoFPS);
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                                else
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // Removal requires Owner == cbi, so an out-of-range
                                            // base item cannot tear down a player that another
                                            // in-range base item of the same character now owns.
                                            // For example, with item A at 0–10 s and item B at
                                            // 10–20 s, at 15 s the player's Owner is B, A's check
                                            // fails and the player stays.
                                            if (this.playingCharacterObjectPlayers.ContainsKey(cbi.Character) && this.playingCharacterObjectPlayers[cbi.Character].Owner == cbi)
                                            {
                                                this.preview.Children.Remove(this.playingCharacterObjectPlayers[cbi.Character].Player);
                                                this.playingCharacterObjectPlayers.Remove(cbi.Character);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                            }
                        }
                    }

                    // Each timeline item goes through two separate checks: a preload check for
                    // items that start soon, and a range check that either shows the item or tears
                    // it down. An item inside the preload window is never in range, so it also
                    // passes through the teardown branch, which keeps the players the preload
                    // made.
                    foreach (var item in this.project.TimelineItems)
                    {
                        // Null entries in TimelineItems are skipped entirely, both for preload and
                        // for display.
                        if (item != null)
                        {
                            //5秒先までに始まるアイテムを先に読み込み
                            if (TimeSpan.FromSeconds(5) >= item.TimelineX - currentPosition && item.TimelineX - currentPosition > TimeSpan.Zero)
                            {
                                // The casts are made on the timer thread and captured by the
                                // lambda. At most one of the three branches below runs, and only
                                // when the matching dictionary has no entry yet, so each item is
                                // opened once however many ticks it spends in the window.
                                VideoItem vitem = item as VideoItem;
                                AudioItem aitem = item as AudioItem;
                                VoiceItem voiceItem = item as VoiceItem;
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    try
                                    {
                                        if ((vitem != null) && !this.playingMoviePlayers.ContainsKey(vitem))
                                        {
                                            //ムービーの表示登録と再生
                                            var player = MoviePlayerCreater.Create(this.moviePlayerType);
                                            // A preloaded movie is opened, laid out, added to
                                            // preview.Children and registered in
                                            // playingMoviePlayers, but it is not told to play
                                            // here. The in-range branch later finds it in the
                                            // dictionary and calls Play or Pause.
                                            player.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                                            player.PreviewMouseWheel += this.previewPlayerControl_PreviewMouseWheel;
                                            player.MouseEnter += this.previewPlayerControl_MouseEnter;
                                            player.MouseLeave += this.previewPlayerControl_MouseLeave;

                                            // The MovieOpened handler seeks once the file is open.
                                            // It first sets Position to the length
                                            // VideoStatusManager reports for the file, and then
                                            // overwrites it. The new value is ItemOffset while the
                                            // timeline has not yet reached the item, otherwise the
                                            // timeline distance scaled by SpeedRate plus
                                            // ItemOffset. Failures inside the handler are
                                            // swallowed and never reach timerException.
                                            player.MovieOpened += new EventHandler((s, arg) =>
                                            {
                                                try
                                                {
                                                    player.PlayBackRate = vitem.SpeedRate;
                                                    player.Position = VideoStatusManager.GetStatus(vitem.FilePath).Length;
                                                    // This reads the live Position when the movie
                                                    // finishes opening, not the tick's snapshot. For a
                                                    // preloaded item it is normally still before
                                                    // TimelineX, so the movie is parked at ItemOffset.
                                                    if (this.Position - vitem.TimelineX < TimeSpan.FromSeconds(0))
                                                    {
                                                        player.Position = vitem.ItemOffset;
                                                    }
                                                    else
                                                    {
                                                        // Example: Position 12 s, TimelineX 10 s, SpeedRate
                                                        // 1.5 and ItemOffset 1 s give 2000 ms × 1.5 = 3 s,
                                                        // plus 1 s, so the movie seeks to 4 s.
                                                        player.Position = TimeSpan.FromMilliseconds((this.Position - vitem.TimelineX).TotalMilliseconds * vitem.SpeedRate) + vitem.ItemOffset;
                                                    }
                                                }
                                                catch (Exception) { }
                                            });

                                            // The MovieOpened handler is attached before Open is
                                            // called, so it is in place whenever the movie reports
                                            // that it has opened.
                                            player.Open(vitem.FilePath);
                                            // setVideoControl receives the same getBaseLayer value
                                            // that the in-range branch later passes for this item.
                                            this.setVideoControl(vitem, player, this.getBaseLayer(vitem));

                                            this.preview.Children.Add(player);
                                            this.playingMoviePlayers.Add(vitem, player);
                                        }
                                        else if (aitem != null && vitem == null && !this.playingSoundPlayers.ContainsKey(aitem))
                                        {
                                            //音楽アイテムの音声登録と再生
                                            MPSoundPlayer player = new MPSoundPlayer();
                                            // This branch runs only when the item is not also a
                                            // VideoItem. The handler pauses the player and sets
                                            // its volume from getItemOpacity, using the fades and
                                            // the volume animated from Volume to Volume2 by
                                            // VolumeAnm, scaled by this.Volume. It applies
                                            // SpeedRate, seeks as the movie handler does, and
                                            // pauses again, so a preloaded sound stays paused
                                            // until the in-range branch calls Play.
                                            player.MediaOpened += new EventHandler((s, arg) =>
                                            {
                                                try
                                                {
                                                    player.Pause();
                                                    player.Volume = this.getItemOpacity(aitem.FadeIn, aitem.FadeOut, this.Position - aitem.TimelineX, aitem.Length, TimelineUtil.GetAnimationValue(aitem.Volume, aitem.Volume2, Position - aitem.TimelineX, aitem.Length, VideoFPS, aitem.VolumeAnm)) * this.Volume;
                                                    player.SpeedRate = aitem.SpeedRate;
                                                    // The audio seek uses the same two steps as the
                                                    // movie seek: first the length AudioStatusManager
                                                    // reports for the file, then either ItemOffset or
                                                    // the SpeedRate-scaled distance plus ItemOffset.
                                                    player.Position = AudioStatusManager.GetStatus(aitem.FilePath).Length;
                                                    if (this.Position - aitem.TimelineX < TimeSpan.FromSeconds(0))
                                                    {
                                                        player.Position = aitem.ItemOffset;
                                                    }
                                                    else
                                                    {
                                                        player.Position = TimeSpan.FromMilliseconds((this.Position - aitem.TimelineX).TotalMilliseconds * aitem.SpeedRate) + aitem.ItemOffset;
                                                    }
                                                    player.Pause();
                                                }
                                                catch (Exception)
                                                {

                                                }
                                            });

                                            // Only Open runs right away; all positioning waits for
                                            // MediaOpened. The player is registered at once, so
                                            // later ticks in the window find it and do not open
                                            // the file again. Sound players are never added to
                                            // preview.Children.
                                            player.Open(aitem.FilePath);
                                            this.playingSoundPlayers.Add(aitem, player);
                                        }
                                        else if (voiceItem != null && voiceItem.Character != null && !this.playingYukkuriVoicePlayers.ContainsKey(voiceItem))
                                        {
                                            //ソフトモデルによるボイスの登録
                                            ISoundPlayer player = SoundPlayerCreater.Create(AppSetting.GetInstance().YukkuriVoicePreview);
                                            // The player type comes from the YukkuriVoicePreview
                                            // application setting. Its MediaOpened handler pauses,
                                            // seeks (first to ItemOffset + Length, then to
                                            // ItemOffset or the SpeedRate-scaled distance plus
                                            // ItemOffset), and applies pan and volume.
                                            player.MediaOpened += (s, ex) =>
                                            {
                                                try
                                                {
                                                    player.Pause();
                                                    player.Position = voiceItem.ItemOffset + voiceItem.Length;

                                                    if (this.Position - voiceItem.TimelineX < TimeSpan.FromSeconds(0))
                                                    {
                                                        player.Position = voiceItem.ItemOffset;
                                                    }
                                                    else
                                                    {
                                                        player.Position = TimeSpan.FromMilliseconds((this.Position - voiceItem.TimelineX).TotalMilliseconds * voiceItem.SpeedRate) + voiceItem.ItemOffset;
                                                    }
                                                    // The ?? fallback lets a voice item leave Pan or
                                                    // Volume unset and inherit the character's value.
                                                    // The same pattern is used for FadeIn and FadeOut
                                                    // below.
                                                    player.Pan = voiceItem.Pan ?? voiceItem.Character.Pan;
                                                    player.Volume = (voiceItem.Volume ?? voiceItem.Character.Volume) * this.Volume;

                                                }
                                                catch (Exception) { }
                                            };

                                            // Unlike the audio branch, the voice branch also sets
                                            // its values right after Open, as well as inside
                                            // MediaOpened: pause, a seek to ItemOffset, the faded
                                            // and animated volume, and the animated pan.
                                            player.Open(voiceItem.VoiceFilePath);
                                            player.Pause();
                                            player.Position = voiceItem.ItemOffset;

                                            // Here the volume goes through getItemOpacity with the
                                            // fades and the animated volume. The MediaOpened
                                            // handler instead sets the plain Volume (or the
                                            // character's) times this.Volume. Whichever runs last
                                            // stands until the in-range branch recomputes it on
                                            // each tick.
                                            player.Volume = this.getItemOpacity(voiceItem.FadeIn ?? voiceItem.Character.FadeIn, voiceItem.FadeOut ?? voiceItem.Character.FadeOut, this.Position - voiceItem.TimelineX, voiceItem.Length, TimelineUtil.GetAnimationValue(voiceItem.Volume ?? voiceItem.Character.Volume, voiceItem.Volume2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.VolumeAnm)) * this.Volume;
                                            player.Pan = TimelineUtil.GetAnimationValue(voiceItem.Pan ?? voiceItem.Character.Pan, voiceItem.Pan2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.PanAnm);

                                            // The voice is registered under the item. The in-range
                                            // branch will find it and only adjust volume and pan
                                            // before calling Play.
                                            this.playingYukkuriVoicePlayers.Add(voiceItem, player);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        timerException = ex;
                                    }
                                }));
                                if (timerException != null)
                                {
                                    throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                }
                            }

                            //領域内のアイテムをリアルタイムに表示
                            if (item.TimelineX <= currentPosition && currentPosition <= item.TimelineX + item.Length && !item.IsMuted)
                            {
                                // Every cast is taken once. The if/else chain below picks the
                                // first match in this order: subtitle, voice, image, shape, audio,
                                // video, face. An object that matches two casts is therefore
                                // handled only by the earlier branch.
                                JimakuItem jitem = item as JimakuItem;
                                VoiceItem voiceItem = item as VoiceItem;
                                ImageItem iitem = item as ImageItem;
                                ShapeItem sitem = item as ShapeItem;
                                AudioItem aitem = item as AudioItem;
                                VideoItem vitem = item as VideoItem;
                                FaceSetItem fitem = item as FaceSetItem;

                                if (jitem != null) //字幕
                                {
                                    //字幕の表示
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // playingImagePlayers is shared by subtitle items,
                                            // image items and voice subtitles, keyed by the
                                            // timeline item. An existing Image is updated with
                                            // false as the fourth argument, and a new one with
                                            // true before it is added to preview.Children. Both
                                            // get the elapsed time Position − TimelineX and the
                                            // item's base layer.
                                            if (playingImagePlayers.ContainsKey(item))
                                            {
                                                this.setJimakuControl(jitem, jitem.JimakuSetting, this.playingImagePlayers[item], false, jitem.Length, this.Position - jitem.TimelineX, getBaseLayer(jitem));
                                            }
                                            else
                                            {
                                                // A new Image gets the four shared mouse handlers
                                                // before it is laid out. After it is registered,
                                                // later ticks take the update path above.
                                                System.Windows.Controls.Image p = new System.Windows.Controls.Image();
                                                p.PreviewMouseLeftButtonDown += this.previewPlayerControl_PreviewMouseLeftButtonDown;
                                                p.PreviewMouseWheel += this.previewPlayerControl_PreviewMouseWheel;
                                                p.MouseEnter += this.previewPlayerControl_MouseEnter;
                                                p.MouseLeave += this.previewPlayerControl_MouseLeave;

                                                setJimakuControl(jitem, jitem.JimakuSetting, p, true, jitem.Length, this.Position - jitem.TimelineX, getBaseLayer(jitem));

                                                this.preview.Children.Add(p);
                                                this.playingImagePlayers.Add(item, p);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                                else if (voiceItem != null && voiceItem.Character != null)   //キャラボイス
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // Play is called on every in-range tick for an
                                            // existing voice, after volume and pan are recomputed
                                            // for the current elapsed time. This lets fades and
                                            // the VolumeAnm and PanAnm animations follow the
                                            // timeline while the voice plays.
                                            if (this.playingYukkuriVoicePlayers.ContainsKey(voiceItem))
                                            {
                                                playingYukkuriVoicePlayers[voiceItem].Volume = this.getItemOpacity(voiceItem.FadeIn ?? voiceItem.Character.FadeIn, voiceItem.FadeOut ?? voiceItem.Character.FadeOut, this.Position - voiceItem.TimelineX, voiceItem.Length, TimelineUtil.GetAnimationValue(voiceItem.Volume ?? voiceItem.Character.Volume, voiceItem.Volume2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.VolumeAnm)) * this.Volume;
                                                playingYukkuriVoicePlayers[voiceItem].Pan = TimelineUtil.GetAnimationValue(voiceItem.Pan ?? voiceItem.Character.Pan, voiceItem.Pan2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.PanAnm);
                                                playingYukkuriVoicePlayers[voiceItem].Play();
                                            }
                                            else
                                            {
                                                // A voice that was not preloaded, for example when
                                                // playback starts partway through it, is created,
                                                // seeked, given volume and pan, played and
                                                // registered all in the same tick.
                                                ISoundPlayer player = SoundPlayerCreater.Create(AppSetting.GetInstance().YukkuriVoicePreview);
                                                player.MediaOpened += (s, ex) =>
                                                {
                                                    try
                                                    {
                                                        player.Pause();
                                                        player.Position = voiceItem.ItemOffset + voiceItem.Length;

                                                        if (Position - voiceItem.TimelineX < TimeSpan.FromSeconds(0))
                                                        {
                                                            player.Position = voiceItem.ItemOffset;
                                                        }
                                                        else
                                                        {
                                                            player.Position = TimeSpan.FromMilliseconds((Position - voiceItem.TimelineX).TotalMilliseconds * voiceItem.SpeedRate) + voiceItem.ItemOffset;
                                                        }

                                                        player.Pan = TimelineUtil.GetAnimationValue(voiceItem.Pan ?? voiceItem.Character.Pan, voiceItem.Pan2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.PanAnm);
                                                        // In this handler the volume is the plain Volume (or
                                                        // the character's) times this.Volume, without the
                                                        // fades. The value set right after Open below uses
                                                        // getItemOpacity instead.
                                                        player.Volume = (voiceItem.Volume ?? voiceItem.Character.Volume) * Volume;

                                                    }
                                                    catch (Exception) { }
                                                };
                                                player.Open(voiceItem.VoiceFilePath);
                                                // The offset into the voice here is not scaled by
                                                // SpeedRate. For example, currentPosition 12 s, TimelineX 10 s
                                                // and ItemOffset 0.5 s gives 2.5 s.
                                                player.Position = currentPosition - voiceItem.TimelineX + voiceItem.ItemOffset;
                                                player.Volume = this.getItemOpacity(voiceItem.FadeIn ?? voiceItem.Character.FadeIn, voiceItem.FadeOut ?? voiceItem.Character.FadeOut, this.Position - voiceItem.TimelineX, voiceItem.Length, TimelineUtil.GetAnimationValue(voiceItem.Volume ?? voiceItem.Character.Volume, voiceItem.Volume2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.VolumeAnm)) * this.Volume;
                                                player.Pan = TimelineUtil.GetAnimationValue(voiceItem.Pan ?? voiceItem.Character.Pan, voiceItem.Pan2, Position - voiceItem.TimelineX, voiceItem.Length, VideoFPS, voiceItem.PanAnm);
                                                player.Play();
                                                playingYukkuriVoicePlayers.Add(voiceItem, player);

                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                    // && binds tighter than ||, so this reads: NotUse, or
                                    // UseDefault while the character has subtitles turned off.
                                    if (voiceItem.UseJimaku == UseJimakuSetting.NotUse || voiceItem.UseJimaku == UseJimakuSetting.UseDefault && !voiceItem.Character.UseJimaku)
                                    {
                                        //字幕不使用なら字幕画面から削除
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            try
                                            {
                                                // Turning subtitles off removes any Image this voice
                                                // showed on earlier ticks. When none is registered,
                                                // nothing happens.
                                                if (this.playingImagePlayers.ContainsKey(voiceItem))
                                                {
                                                    this.preview.Children.Remove(this.playingImagePlayers[voiceItem]);
                                                    this.playingImagePlayers.Remove(voiceItem);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                timerException = ex;
                                            }
                                        }));
                                        if (timerException != null)
                                        {
                                            throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                        }
                                    }
                                    else
                                    {
                                        //字幕画面に字幕追加or表示
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            try
                                            {
                                                // Voice subtitles always get layer 60000, whereas
                                                // standalone subtitle, image, shape and video items
                                                // use getBaseLayer.
                                                if (this.playingImagePlayers.ContainsKey(voiceItem))
                                                {
                                                    // The character's subtitle preset is used when the
                                                    // item says Use, or UseDefault while the
                                                    // character has subtitles on. UseOriginalSetting
                                                    // uses the item's own subtitle setting instead.
                                                    if (voiceItem.UseJimaku == UseJimakuSetting.Use || (voiceItem.UseJimaku == UseJimakuSetting.UseDefault && voiceItem.Character.UseJimaku))
                                                    {
                                                        //プリセットの取り込み
                                                        this.setJimakuControl(voiceItem, voiceItem.Character.JimakuItemSetting, this.playingImagePlayers[voiceItem], false, voiceItem.Length, this.Position - voiceItem.TimelineX, 60000);
                                                    }
                                                    else if (voiceItem.UseJimaku == UseJimakuSetting.UseOriginalSetting)
                                                    {
                                                        //アイテム本体のパラメータ取得
                                                        this.setJimakuControl(voiceItem, voiceItem.JimakuSetting, this.playingImagePlayers[voiceItem], false, voiceItem.Length, this.Position - voiceItem.TimelineX, 60000);
                                                    }
                                                }
                                                else
                                                {
                                                    // A new subtitle Image for a voice is laid out with
                                                    // true as the fourth argument, as for plain subtitle
                                                    // items. It is registered under the voice item so
                                                    // that the teardown branch can find and remove it.
                                                    System.Windows.Controls.Image p = new System.Windows.Controls.Image();
                                                    p.PreviewMouseLeftButtonDown += this.previewPlayerControl_PreviewMouseLeftButtonDown;
                                                    p.PreviewMouseWheel += this.previewPlayerControl_PreviewMouseWheel;
                                                    p.MouseEnter += this.previewPlayerControl_MouseEnter;
                                                    p.MouseLeave += this.previewPlayerControl_MouseLeave;

                                                    if (voiceItem.UseJimaku == UseJimakuSetting.Use || (voiceItem.UseJimaku == UseJimakuSetting.UseDefault && voiceItem.Character.UseJimaku))
                                                    {
                                                        //プリセットの取り込み
                                                        this.setJimakuControl(voiceItem, voiceItem.Character.JimakuItemSetting, p, true, voiceItem.Length, this.Position - voiceItem.TimelineX, 60000);
                                                    }
                                                    else if (voiceItem.UseJimaku == UseJimakuSetting.UseOriginalSetting)
                                                    {
                                                        //アイテム本体のパラメータ取得
                                                        this.setJimakuControl(voiceItem, voiceItem.JimakuSetting, p, true, voiceItem.Length, this.Position - voiceItem.TimelineX, 60000);
                                                    }

                                                    this.preview.Children.Add(p);
                                                    this.playingImagePlayers.Add(voiceItem, p);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                timerException = ex;
                                            }
                                        }));
                                        if (timerException != null)
                                        {
                                            throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                        }
                                    }

                                    //キャラ立ち絵の表示
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // A face is applied only when the character already
                                            // has a player. That player exists only while one of
                                            // the character's base items is in range, so a voice
                                            // for a character with no base item in range changes
                                            // no face.
                                            if (this.playingCharacterObjectPlayers.ContainsKey(voiceItem.Character))
                                            {
                                                var pc = this.playingCharacterObjectPlayers[voiceItem.Character];


                                                // This voice takes the face when no item owns it,
                                                // when it already owns it, when the current owner
                                                // sits on a lower TimelineY, or when the current
                                                // owner is outside its own time range. For example,
                                                // against an owner on TimelineY 2, a voice on
                                                // TimelineY 3 takes over. An owner on TimelineY 4,
                                                // or on an equal TimelineY, keeps the face while it
                                                // is in range.
                                                if (pc.OwnerFaceItem == null || pc.OwnerFaceItem == voiceItem || pc.OwnerFaceItem.TimelineY < voiceItem.TimelineY || this.Position < pc.OwnerFaceItem.TimelineX || pc.OwnerFaceItem.TimelineX + pc.OwnerFaceItem.Length < this.Position)
                                                {
                                                    pc.OwnerFaceItem = voiceItem;
                                                    // FacePosition is the time since the face-owning
                                                    // item started, taken from the tick's snapshot. For
                                                    // example, 12 s − 10.5 s gives 1.5 s.
                                                    pc.FacePosition = currentPosition - voiceItem.TimelineX;
                                                    pc.RefreshPlayer(VideoWidth, VideoHeight, VideoFPS);
                                                }

                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }


                                    //付属アイテム
                                    if (voiceItem.UseAdditionalItems && voiceItem.Character.AdditionalItems != null)
                                    {
                                        //キャラ付属アイテムの表示
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            try
                                            {
                                                // Additional items are tracked per voice item, not
                                                // per character, in an AdditionalItemPlayers that
                                                // holds separate image and shape maps. Subtitle-type
                                                // additional items are kept in the image map. Each
                                                // one is laid out with the voice's Length and
                                                // elapsed time, not its own.
                                                if (this.playingAdditionalItemPlayers.ContainsKey(voiceItem))
                                                {
                                                    foreach (var additionalItem in voiceItem.Character.AdditionalItems)
                                                    {
                                                        // The layer defaults to 10000. With IsShownOver set,
                                                        // it becomes 40000 for OverThan.CharacterSozai and
                                                        // 70000 for OverThan.Jimaku. 70000 is numerically
                                                        // above the 60000 passed for voice subtitles. Any
                                                        // other OverThan value leaves 10000.
                                                        int z = 10000;
                                                        if(additionalItem.IsShownOver)
                                                        {
                                                            if (additionalItem.OverThan == OverThan.CharacterSozai)
                                                                z = 40000;
                                                            if (additionalItem.OverThan == OverThan.Jimaku)
                                                                z = 70000;
                                                        }

                                                        // On update, an additional item is refreshed only if
                                                        // a control was created for it earlier. Items added
                                                        // to the character's list after this voice's first
                                                        // in-range tick get no control until the voice
                                                        // leaves range and comes back.
                                                        if (additionalItem is ImageItem && this.playingAdditionalItemPlayers[voiceItem].ImagePlayers.ContainsKey(additionalItem))
                                                        {
                                                            ImageItem img = (ImageItem)additionalItem;
                                                            setImageControl(img, this.playingAdditionalItemPlayers[voiceItem].ImagePlayers[img], voiceItem.Length, this.Position - voiceItem.TimelineX, z);
                                                        }
                                                        else if (additionalItem is JimakuItem && this.playingAdditionalItemPlayers[voiceItem].ImagePlayers.ContainsKey(additionalItem))
                                                        {
                                                            JimakuItem jit = additionalItem as JimakuItem;
                                                            setJimakuControl(jit, jit.JimakuSetting, this.playingAdditionalItemPlayers[voiceItem].ImagePlayers[jit], false, voiceItem.Length, this.Position - voiceItem.TimelineX, z);
                                                        }
                                                        else if (additionalItem is ShapeItem && this.playingAdditionalItemPlayers[voiceItem].ShapePlayers.ContainsKey(additionalItem))
                                                        {
                                                            ShapeItem sit = additionalItem as ShapeItem;
                                                            setShapeControl(sit, this.playingAdditionalItemPlayers[voiceItem].ShapePlayers[sit], voiceItem.Length, this.Position - voiceItem.TimelineX, z);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // With an empty list, no entry is added, so this
                                                    // branch runs again on every tick and does nothing.
                                                    // With a non-empty list, the entry is added even if
                                                    // none of its items is an image, a subtitle or a
                                                    // shape.
                                                    if (voiceItem.Character.AdditionalItems.Count > 0)
                                                    {
                                                        this.playingAdditionalItemPlayers.Add(voiceItem, new AdditionalItemPlayers());
                                                    }
                                                    foreach (var additionalItem in voiceItem.Character.AdditionalItems)
                                                    {
                                                        int z = 10000;
                                                        if (additionalItem.IsShownOver)
                                                        {
                                                            if (additionalItem.OverThan == OverThan.CharacterSozai)
                                                                z = 40000;
                                                            if (additionalItem.OverThan == OverThan.Jimaku)
                                                                z = 70000;
                                                        }
                                                        // Image, subtitle and shape types each get a control
                                                        // with the shared mouse handlers, which is added to
                                                        // preview.Children and to the matching map. Other
                                                        // item types are skipped.
                                                        if (additionalItem is ImageItem)
                                                        {
                                                            System.Windows.Controls.Image p = new System.Windows.Controls.Image();
                                                            p.PreviewMouseLeftButtonDown += this.previewPlayerControl_PreviewMouseLeftButtonDown;
                                                            p.PreviewMouseWheel += this.previewPlayerControl_PreviewMouseWheel;
                                                            p.MouseEnter += this.previewPlayerControl_MouseEnter;
                                                            p.MouseLeave += this.previewPlayerControl_MouseLeave;

                                                            var img = (ImageItem)additionalItem;
                                                            setImageControl(img, p, voiceItem.Length, this.Position - voiceItem.TimelineX, z);

                                                            this.preview.Children.Add(p);
                                                            this.playingAdditionalItemPlayers[voiceItem].ImagePlayers.Add(additionalItem, p);
                                                        }
                                                        else if (additionalItem is JimakuItem)
                                                        {
                                                            System.Windows.Controls.Image p = new System.Windows.Controls.Image();
                                                            p.PreviewMouseLeftButtonDown += this.previewPlayerControl_PreviewMouseLeftButtonDown;
                                                            p.PreviewMouseWheel += this.previewPlayerControl_PreviewMouseWheel;
                                                            p.MouseEnter += this.previewPlayerControl_MouseEnter;
                                                            p.MouseLeave += this.previewPlayerControl_MouseLeave;

                                                            var jit = additionalItem as JimakuItem;
                                                            this.setJimakuControl(jit, jit.JimakuSetting, p, true, voiceItem.Length, this.Position - voiceItem.TimelineX, z);

                                                            this.preview.Children.Add(p);
                                                            this.playingAdditionalItemPlayers[voiceItem].ImagePlayers.Add(additionalItem, p);
                                                        }
                                                        else if (additionalItem is ShapeItem)
                                                        {
                                                            ShapePlayer p = new ShapePlayer();
                                                            p.PreviewMouseLeftButtonDown += this.previewPlayerControl_PreviewMouseLeftButtonDown;
                                                            p.PreviewMouseWheel += this.previewPlayerControl_PreviewMouseWheel;
                                                            p.MouseEnter += this.previewPlayerControl_MouseEnter;
                                                            p.MouseLeave += this.previewPlayerControl_MouseLeave;

                                                            var sit = additionalItem as ShapeItem;
                                                            setShapeControl(sit, p, voiceItem.Length, this.Position - voiceItem.TimelineX, z);

                                                            this.preview.Children.Add(p);
                                                            this.playingAdditionalItemPlayers[voiceItem].ShapePlayers.Add(additionalItem, p);
                                                        }
                                                    }
                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                timerException = ex;
                                            }
                                        }));
                                        if (timerException != null)
                                        {
                                            throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                        }
                                    }


                                }
                                else if (iitem != null) //画像
                                {
                                    //画像を表示
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            if (this.playingImagePlayers.ContainsKey(item))
                                            {
                                                //すでに該当の画像ビューワが存在していたら、そのビューワを更新
                                                this.setImageControl((ImageItem)item, this.playingImagePlayers[item], iitem.Length, this.Position - iitem.TimelineX, getBaseLayer(iitem));
                                            }
                                            else
                                            {
                                                // A new Image is given the shared mouse handlers and
                                                // laid out before it is added to preview.Children.
                                                // It is registered under the item so that later
                                                // ticks only update it.
                                                System.Windows.Controls.Image timg = new System.Windows.Controls.Image();
                                                timg.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                                                timg.PreviewMouseWheel += this.previewPlayerControl_PreviewMouseWheel;
                                                timg.MouseEnter += this.previewPlayerControl_MouseEnter;
                                                timg.MouseLeave += this.previewPlayerControl_MouseLeave;

                                                setImageControl(iitem, timg, iitem.Length, this.Position - iitem.TimelineX, getBaseLayer(iitem));

                                                this.preview.Children.Add(timg);
                                                this.playingImagePlayers.Add(item, timg);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                                else if (sitem != null) //図形
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            if (this.playingShapePlayers.ContainsKey(item))
                                            {
                                                //すでに図形ビューワは表示済なら、わざわざ付け替えない
                                                setShapeControl((ShapeItem)item, this.playingShapePlayers[item], sitem.Length, this.Position - sitem.TimelineX, getBaseLayer(sitem));
                                            }
                                            else
                                            {
                                                // Shapes use ShapePlayer controls tracked in
                                                // playingShapePlayers rather than
                                                // playingImagePlayers, so the teardown branch
                                                // removes them from that map.
                                                ShapePlayer tp = new ShapePlayer();
                                                tp.PreviewMouseLeftButtonDown += this.previewPlayerControl_PreviewMouseLeftButtonDown;
                                                tp.PreviewMouseWheel += this.previewPlayerControl_PreviewMouseWheel;
                                                tp.MouseEnter += this.previewPlayerControl_MouseEnter;
                                                tp.MouseLeave += this.previewPlayerControl_MouseLeave;

                                                //表示してなければ追加したうえで図形更新
                                                setShapeControl(sitem, tp, sitem.Length, this.Position - sitem.TimelineX, getBaseLayer(sitem));

                                                this.preview.Children.Add(tp);
                                                this.playingShapePlayers.Add(item, tp);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                                else if (aitem != null && vitem == null) //音声
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // An audio player that already exists, for example
                                            // from the preload, only has its volume recomputed for
                                            // the current elapsed time before Play. Play is called
                                            // on every in-range tick.
                                            if (this.playingSoundPlayers.ContainsKey(aitem))
                                            {
                                                this.playingSoundPlayers[aitem].Volume = this.getItemOpacity(aitem.FadeIn, aitem.FadeOut, this.Position - aitem.TimelineX, aitem.Length, TimelineUtil.GetAnimationValue(aitem.Volume, aitem.Volume2, Position - aitem.TimelineX, aitem.Length, VideoFPS, aitem.VolumeAnm)) * this.Volume;
                                                this.playingSoundPlayers[aitem].Play();
                                            }
                                            else
                                            {
                                                // Audio reached without a preload, such as when
                                                // playback starts inside it, is positioned right
                                                // away as well as in MediaOpened. The immediate seek
                                                // always uses the SpeedRate-scaled distance. For
                                                // example, Position 20 s, TimelineX 18 s, SpeedRate
                                                // 2 and ItemOffset 0 give 2000 ms × 2 = 4 s.
                                                MPSoundPlayer player = new MPSoundPlayer();
                                                player.MediaOpened += new EventHandler((s, arg) =>
                                                {
                                                    try
                                                    {
                                                        player.Pause();
                                                        player.Volume = this.getItemOpacity(aitem.FadeIn, aitem.FadeOut, this.Position - aitem.TimelineX, aitem.Length, TimelineUtil.GetAnimationValue(aitem.Volume, aitem.Volume2, Position - aitem.TimelineX, aitem.Length, VideoFPS, aitem.VolumeAnm)) * this.Volume;
                                                        player.SpeedRate = aitem.SpeedRate;
                                                        player.Position = AudioStatusManager.GetStatus(aitem.FilePath).Length;
                                                        if (this.Position - aitem.TimelineX < TimeSpan.FromSeconds(0))
                                                        {
                                                            player.Position = aitem.ItemOffset;
                                                        }
                                                        else
                                                        {
                                                            player.Position = TimeSpan.FromMilliseconds((this.Position - aitem.TimelineX).TotalMilliseconds * aitem.SpeedRate) + aitem.ItemOffset;
                                                        }
                                                        player.Pause();
                                                    }
                                                    catch (Exception) { }
                                                });
                                                // If MediaOpened fires after the immediate settings
                                                // below, its handler pauses the player again.
                                                // Because the player is already registered, the next
                                                // in-range tick takes the update path and calls
                                                // Play.
                                                player.Open(aitem.FilePath);
                                                this.playingSoundPlayers.Add(aitem, player);

                                                player.Volume = this.getItemOpacity(aitem.FadeIn, aitem.FadeOut, this.Position - aitem.TimelineX, aitem.Length, TimelineUtil.GetAnimationValue(aitem.Volume, aitem.Volume2, Position - aitem.TimelineX, aitem.Length, VideoFPS, aitem.VolumeAnm)) * this.Volume;
                                                player.SpeedRate = aitem.SpeedRate;
                                                player.Position = AudioStatusManager.GetStatus(aitem.FilePath).Length;
                                                player.Position = TimeSpan.FromMilliseconds((this.Position - aitem.TimelineX).TotalMilliseconds * aitem.SpeedRate) + aitem.ItemOffset;
                                                player.Play();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                                else if (vitem != null) //動画
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // An existing movie is laid out again through
                                            // setVideoControl and then played. When SpeedRate is 0
                                            // it is kept paused instead.
                                            if (this.playingMoviePlayers.ContainsKey(vitem))
                                            {
                                                //ムービーの表示更新と再生
                                                this.setVideoControl(vitem, this.playingMoviePlayers[vitem], this.getBaseLayer(vitem));
                                                if (vitem.SpeedRate != 0)
                                                    this.playingMoviePlayers[vitem].Play();
                                                else
                                                    this.playingMoviePlayers[vitem].Pause();
                                            }
                                            else
                                            {
                                                //ムービーの表示登録と再生
                                                var player = MoviePlayerCreater.Create(this.moviePlayerType);
                                                player.PreviewMouseLeftButtonDown += previewPlayerControl_PreviewMouseLeftButtonDown;
                                                player.PreviewMouseWheel += this.previewPlayerControl_PreviewMouseWheel;
                                                player.MouseEnter += this.previewPlayerControl_MouseEnter;
                                                player.MouseLeave += this.previewPlayerControl_MouseLeave;


                                                player.Open(vitem.FilePath);
                                                player.MovieOpened += new EventHandler((s, arg) =>
                                                {
                                                    try
                                                    {
                                                        player.PlayBackRate = vitem.SpeedRate;
                                                        player.Position = VideoStatusManager.GetStatus(vitem.FilePath).Length;
                                                        if (Position - vitem.TimelineX < TimeSpan.FromSeconds(0))
                                                        {
                                                            player.Position = vitem.ItemOffset;
                                                        }
                                                        else
                                                        {
                                                            player.Position = TimeSpan.FromMilliseconds((Position - vitem.TimelineX).TotalMilliseconds * vitem.SpeedRate) + vitem.ItemOffset;
                                                        }
                                                    }
                                                    catch (Exception) { }
                                                });
                                                // The new movie is laid out, registered, added to
                                                // preview.Children and played or paused, all in the
                                                // same tick. A movie entered partway through
                                                // therefore starts without waiting for another tick.
                                                this.setVideoControl(vitem, player, this.getBaseLayer(vitem));

                                                this.playingMoviePlayers.Add(vitem, player);
                                                this.preview.Children.Add(player);


                                                if (vitem.SpeedRate != 0)
                                                    player.Play();
                                                else
                                                    player.Pause();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                                else if (fitem != null && fitem.Character != null)   //キャラ立ち絵
                                {
                                    //キャラ立ち絵の表示
                                   this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // Face items follow the same ownership rule as voice
                                            // items. A face item and a voice on the same character
                                            // compete by TimelineY, and the one on the higher row
                                            // holds the face while both are in range.
                                            if (this.playingCharacterObjectPlayers.ContainsKey(fitem.Character))
                                            {
                                                var pc = this.playingCharacterObjectPlayers[fitem.Character];


                                                if (pc.OwnerFaceItem == null || pc.OwnerFaceItem == fitem || pc.OwnerFaceItem.TimelineY < fitem.TimelineY || this.Position < pc.OwnerFaceItem.TimelineX || pc.OwnerFaceItem.TimelineX + pc.OwnerFaceItem.Length < this.Position)
                                                {
                                                    pc.OwnerFaceItem = fitem;
                                                    pc.FacePosition = currentPosition - fitem.TimelineX;
                                                    pc.RefreshPlayer(VideoWidth, VideoHeight, VideoFPS);
                                                }

                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                            }
                            else //時間外のアイテムを削除する
                            {
                                // This branch runs for items that are out of range, muted, or
                                // inside the preload window. Each branch removes only what the
                                // dictionaries hold, so an item that never showed costs one lookup
                                // per tick.
                                JimakuItem jitem = item as JimakuItem;
                                VoiceItem voiceItem = item as VoiceItem;
                                ImageItem iitem = item as ImageItem;
                                ShapeItem sitem = item as ShapeItem;
                                AudioItem aitem = item as AudioItem;
                                VideoItem vitem = item as VideoItem;
                                FaceSetItem fitem = item as FaceSetItem;

                                if (jitem != null)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // A subtitle Image is removed from both
                                            // preview.Children and the dictionary. The next
                                            // in-range tick builds a fresh one.
                                            if (this.playingImagePlayers.ContainsKey(jitem))
                                            {
                                                this.preview.Children.Remove(this.playingImagePlayers[jitem]);
                                                this.playingImagePlayers.Remove(jitem);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                                else if (voiceItem != null)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            if (this.playingYukkuriVoicePlayers.ContainsKey(voiceItem))
                                            {
                                                // The voice player is kept while the item is inside
                                                // the preload window and is stopped, closed and
                                                // dropped otherwise; this condition is the exact
                                                // negation of the preload test. A muted voice that
                                                // is in range has a distance of zero or less, so it
                                                // is stopped.
                                                if (TimeSpan.FromSeconds(5) < item.TimelineX - currentPosition || item.TimelineX - currentPosition <= TimeSpan.Zero)
                                                {
                                                    this.playingYukkuriVoicePlayers[voiceItem].Stop();
                                                    this.playingYukkuriVoicePlayers[voiceItem].Close();
                                                    this.playingYukkuriVoicePlayers.Remove(voiceItem);
                                                }
                                            }
                                            // The subtitle Image is removed regardless of the
                                            // preload window, since the preload never creates
                                            // subtitle images.
                                            if (this.playingImagePlayers.ContainsKey(voiceItem))
                                            {
                                                this.preview.Children.Remove(this.playingImagePlayers[voiceItem]);
                                                this.playingImagePlayers.Remove(voiceItem);
                                            }


                                            // The face is released only when this voice is its
                                            // owner, so a face held by another item is left
                                            // untouched. RefreshPlayer is called with the owner
                                            // cleared.
                                            if (voiceItem.Character != null && this.playingCharacterObjectPlayers.ContainsKey(voiceItem.Character))
                                            {
                                                var pc = this.playingCharacterObjectPlayers[voiceItem.Character];
                                                if (pc.OwnerFaceItem == voiceItem)
                                                {
                                                    pc.OwnerFaceItem = null;
                                                    pc.RefreshPlayer(VideoWidth, VideoHeight, VideoFPS);
                                                }
                                            }

                                            // Every additional control is removed from
                                            // preview.Children before the maps are cleared and the
                                            // voice's entry is dropped. A later in-range tick
                                            // rebuilds them from the character's current list.
                                            if (voiceItem.Character != null && this.playingAdditionalItemPlayers.ContainsKey(voiceItem))
                                            {
                                                var pc = this.playingAdditionalItemPlayers[voiceItem];
                                                foreach (var imageEntry in pc.ImagePlayers)
                                                {
                                                    this.preview.Children.Remove(imageEntry.Value);
                                                }
                                                foreach (var shapeEntry in pc.ShapePlayers)
                                                {
                                                    this.preview.Children.Remove(shapeEntry.Value);
                                                }
                                                pc.ImagePlayers.Clear();
                                                pc.ShapePlayers.Clear();
                                                this.playingAdditionalItemPlayers.Remove(voiceItem);
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                                else if (iitem != null)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // Image and shape teardown has no preload exception,
                                            // because the preload never creates them.
                                            if (this.playingImagePlayers.ContainsKey(iitem))
                                            {
                                                this.preview.Children.Remove(this.playingImagePlayers[iitem]);
                                                this.playingImagePlayers.Remove(iitem);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                                else if (sitem != null)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            if (this.playingShapePlayers.ContainsKey(sitem))
                                            {
                                                this.preview.Children.Remove(this.playingShapePlayers[sitem]);
                                                this.playingShapePlayers.Remove(sitem);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null)
                                    {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                                else if (aitem != null && vitem == null)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // Audio uses the same window rule as voice. A player
                                            // preloaded for an upcoming item survives, while one
                                            // whose item has started (distance of zero or less) or
                                            // is more than 5 s away is stopped, closed and
                                            // removed. Sound players were never added to
                                            // preview.Children, so only the dictionary entry is
                                            // removed.
                                            if (this.playingSoundPlayers.ContainsKey(aitem))
                                            {
                                                if (TimeSpan.FromSeconds(5) < item.TimelineX - currentPosition || item.TimelineX - currentPosition <= TimeSpan.Zero)
                                                {
                                                    this.playingSoundPlayers[aitem].Stop();
                                                    this.playingSoundPlayers[aitem].Close();
                                                    this.playingSoundPlayers.Remove(aitem);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null) {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    
                                    }
                                }
                                else if (vitem != null) //動画
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // A movie inside the preload window stays and is laid
                                            // out again. Otherwise it is stopped, closed, removed
                                            // from preview.Children and dropped.
                                            // playingMoviePlayers[item] and
                                            // playingMoviePlayers[vitem] name the same entry,
                                            // since vitem is item cast.
                                            if (this.playingMoviePlayers.ContainsKey(vitem))
                                            {
                                                if (TimeSpan.FromSeconds(5) >= item.TimelineX - currentPosition && item.TimelineX - currentPosition > TimeSpan.Zero)
                                                {
                                                    this.setVideoControl(vitem, playingMoviePlayers[item], this.getBaseLayer(vitem));
                                                }
                                                else
                                                {
                                                    this.playingMoviePlayers[vitem].Stop();
                                                    this.playingMoviePlayers[vitem].Close();
                                                    this.preview.Children.Remove(this.playingMoviePlayers[vitem]);
                                                    this.playingMoviePlayers.Remove(vitem);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null) {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                    
                                }
                                else if (fitem != null)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            // A face item that goes out of range releases the face
                                            // only if it owns it. The character player itself
                                            // stays, because its lifetime follows the base items.
                                            if (fitem.Character != null && this.playingCharacterObjectPlayers.ContainsKey(fitem.Character))
                                            {
                                                var pc = this.playingCharacterObjectPlayers[fitem.Character];
                                                if (pc.OwnerFaceItem == fitem)
                                                {
                                                    pc.OwnerFaceItem = null;
                                                    pc.RefreshPlayer(VideoWidth, VideoHeight, VideoFPS);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            timerException = ex;
                                        }
                                    }));
                                    if (timerException != null) {
                                        throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                                    }
                                }
                            }
                        }
                    }




                    // まだ最後まで再生していないなら続行
                    if (currentPosition < maxLength)
                    {
                        // The timer is re-enabled once per tick, so ticks never overlap. It keeps
                        // going while currentPosition < maxLength.
                        playTimer.Enabled = true;
                    }
                    else
                    {
                        // Reaching the end pauses through pauseProcess on the UI thread rather
                        // than stopping, and this path does not re-enable the timer. For example,
                        // with maxLength 60 s, a tick whose snapshot is 60.02 s lands here.
                        this.Dispatcher.Invoke(new Action(() => { try { pauseProcess(); } catch (Exception ex) { timerException = ex; } }));
                        if (timerException != null)
                        {
                            throw new Exception("プレビュー再生中に例外が発生しました。", timerException);
                        }

                    }
                }

                // A tick that gets this far resets the failure counter, so only consecutive
                // failing ticks count toward the limit below. The stop and pause paths return
                // earlier and leave the counter unchanged.
                exceptionCount = 0;
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException raised directly in this method re-enables the timer
                // without touching exceptionCount. Failures captured on the UI thread never take
                // this path, because they are rethrown wrapped in a plain Exception.
                playTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                // The first three consecutive failures (exceptionCount 0, 1 and 2) are handled
                // without a dialog. An ExceptionMessage is built with the project and closed, and
                // then playback resumes if Position is still short of MaxLength, or pauses
                // otherwise. From the fourth failure on, the message is shown modally and the
                // timer is not re-enabled here.
                if (exceptionCount < 3)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        ExceptionMessage exMessage = new ExceptionMessage(ex, project, true);
                        exMessage.Close();
                        // This check reads the live Position and MaxLength on the UI thread, not
                        // the tick's snapshot.
                        if (this.Position < this.MaxLength)
                        {
                            playTimer.Enabled = true;
                        }
                        else
                        {
                            pauseProcess();
                        }
                    }));

                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        ExceptionMessage exMessage = new ExceptionMessage(ex, project, true);
                        // ShowDialog blocks the UI thread until the dialog is closed, and
                        // Dispatcher.Invoke keeps this timer thread waiting for the same time.
                        exMessage.ShowDialog();
                    }));
                }
                // The counter rises after either branch. Past three, every further failing tick
                // shows the dialog, until a tick that completes normally resets it to zero.
                exceptionCount++;
            }
        }
    }
}
