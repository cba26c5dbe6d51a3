/*
 * Plays audio through a WPF MediaPlayer behind ISoundPlayer, rescaling volume and pan between
 * percent-style values and the player's fractional ones, and hands MediaOpened handlers straight
 * to the player. Each control call sets Status (Play to Playing, Pause and Stop to Opened, Close
 * to None) without reading the player's real state.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;

namespace YukkuriMovieMaker_v3
{
    public class MPSoundPlayer : ISoundPlayer
    {

        public event EventHandler MediaOpened
        {
            add
            {
                _player.MediaOpened += value;
            }
            remove
            {
                _player.MediaOpened -= value;
            }
        }
        public double Volume
        {
            get
            {
                // MediaPlayer volume runs from 0 to 1, so it is shown on a 0 to 100 scale: 0.5
                // reads as 50, and setting 50 stores 0.5.
                return _player.Volume * 100d;
            }
            set
            {
                _player.Volume = value / 100d;
            }
        }
        public TimeSpan Position
        {
            get
            {
                return _player.Position;
            }
            set
            {
                // When the media length is known, a position past the end is clamped to the end:
                // with a 5 s file, setting 7 s seeks to 5 s. Before the length is known, the value
                // is passed through unchanged.
                if (_player.NaturalDuration.HasTimeSpan && _player.NaturalDuration.TimeSpan < value)
                {
                    _player.Position = _player.NaturalDuration.TimeSpan;
                }
                else
                {
                    _player.Position = value;
                }
            }
        }

        public double Pan
        {
            get
            {
                // Balance runs from -1 to 1, so Pan uses -100 to 100: Pan 20 sets Balance 0.2.
                return _player.Balance * 100d;
            }
            set
            {
                if (this._player == null)
                    return;
                this._player.Balance = value / 100d;
            }
        }
        public double SpeedRate
        {
            get
            {
                return _player.SpeedRatio;
            }
            set
            {
                if (this._player == null)
                    return;
                this._player.SpeedRatio = value;
            }
        }

        public enum PlayingStatus { None, Opened, Playing };
        public PlayingStatus Status { get; set; }

        internal string FilePath { get; set; }
        internal string FileName { get; set; }

        Dispatcher dispatcher;

        MediaPlayer _player = new MediaPlayer();

        internal MPSoundPlayer()
        {
            dispatcher = _player.Dispatcher;
            Status = PlayingStatus.None;
        }

        public void Open(string path)
        {
            // A null path is treated as empty. The player opens only an existing file, but
            // FilePath, FileName and Status change in every case. FileName keeps the text after
            // the last backslash, so "C:\v\a.wav" gives "a.wav".
            path = path ?? "";
            if (File.Exists(path))
            {
                _player.Open(new Uri(Path.GetFullPath(path)));
            }
            FilePath = path;
            FileName = System.Text.RegularExpressions.Regex.Replace(FilePath, @"^.*\\", "");
            Status = PlayingStatus.Opened;
        }
        public void Play()
        {
            {
                _player.Play();
                Status = PlayingStatus.Playing;
            }
        }
        public void Pause()
        {

            {
                _player.Pause();
                Status = PlayingStatus.Opened;
            }
        }
        public void Stop()
        {

            {

                _player.Stop();
                Status = PlayingStatus.Opened;
            }
        }
        public void Close()
        {
            {

                _player.Close();
                Status = PlayingStatus.None;
            }

        }
    }
}
