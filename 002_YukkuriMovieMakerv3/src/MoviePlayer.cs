/*
 * Puts two video back ends behind one Grid-based control: WPF's MediaElement and WPFMediaKit's
 * DirectShow MediaUriElement with a chosen renderer. MoviePlayerCreater turns the MoviePlayers
 * setting into one of these players and throws for any other value. Callers Open a file, wait for
 * MovieOpened before reading the video size, then drive playback through Play, Pause, Stop and
 * Position. Both players expose Volume on a 0–100 scale. IsPlaying is kept by the base class and
 * only changes when a command method runs.
 */
using System;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using WPFMediaKit.DirectShow.MediaPlayers;
using WPFMediaKit.DirectShow.Controls;

namespace YukkuriMovieMaker_v3
{   
    /// <summary>
    /// Maps each MoviePlayers value to a new player; the two DirectShow choices differ only in the
    /// video renderer passed in.
    /// </summary>
    static class MoviePlayerCreater    
    {
        internal static MoviePlayer Create(MoviePlayers value)
        {
            switch (value)
            {
                case MoviePlayers.MediaElement:
                    return new MEMoviePlayer();

                case MoviePlayers.DirectShowVMR9:
                    return new DirectShowMoviePlayer(VideoRendererType.VideoMixingRenderer9);

                case MoviePlayers.DirectShowEVR:
                    return new DirectShowMoviePlayer(VideoRendererType.EnhancedVideoRenderer);

                default:
                    throw new Exception("未定義のMoviePlayerが選択されました。");
            }
        }
    }


    public abstract class MoviePlayer : Grid
    {
        public abstract double OriginalWidth { get; }
        public abstract double OriginalHeight { get; }
        /// <summary>
        /// On the base class these virtual properties just store a value; both subclasses override
        /// them to forward to their media control.
        /// </summary>
        public virtual double Volume { get ; set ; }
        public virtual TimeSpan Position { get; set; }
        public abstract event EventHandler MovieOpened;
        public virtual double PlayBackRate { get; set; }

        /// <summary>
        /// Reflects the last command issued, not the media's real state; nothing in this file
        /// clears it when playback ends on its own.
        /// </summary>
        private bool isPlaying = false;
        public bool IsPlaying
        {
            get { return isPlaying; }
            set { isPlaying = value; }
        }
        
        public abstract void Play();
        public abstract void Stop();
        public abstract void Pause();
        public abstract void Open(string FullPath);
        public abstract void Close();

    }
    class MEMoviePlayer : MoviePlayer
    {
        MediaElement _player = new MediaElement();
        
        internal MEMoviePlayer()
            : base()
        {
            this.Children.Add(_player);
            _player.MediaOpened += new RoutedEventHandler(_player_MediaOpened);
            // Manual mode is what lets the Play, Pause and Stop calls below control the
            // MediaElement, instead of it starting or stopping on load and unload.
            _player.LoadedBehavior = System.Windows.Controls.MediaState.Manual;
            _player.UnloadedBehavior = System.Windows.Controls.MediaState.Manual;
            // Scrubbing makes the shown frame update when Position is set while paused, which Open
            // relies on to show the first frame.
            _player.ScrubbingEnabled = true;
            _player.HorizontalAlignment = HorizontalAlignment.Left;
            _player.VerticalAlignment = VerticalAlignment.Top;
            
        }

         public override double Volume
         {
             get
             {
                 // MediaElement uses a linear 0–1 volume, so 0.5 is reported as 50 and a setting
                 // of 50 is stored as 0.5.
                 return _player.Volume * 100;
             }

             set
             {
                 _player.Volume = value / 100.0;
             }
         }

         public override TimeSpan Position
         {
             get
             {
                 return _player.Position;
             }
             set
             {
                 _player.Position = value;
             }
         }

        public override double OriginalWidth
        {
            get 
            {
                // The natural video size is 0 until the media has opened, so read it after
                // MovieOpened.
                return _player.NaturalVideoWidth;
            }
        }

        public override double OriginalHeight
        {
            get
            {
                return _player.NaturalVideoHeight;
            }
        }

        private event EventHandler movieOpened;
        public override event EventHandler MovieOpened
        {
            // The public event forwards to a private delegate, which _player_MediaOpened raises.
            add { movieOpened += value; }
            remove { movieOpened -= value; }
        }

        public override double PlayBackRate
        {
            get
            {
                return _player.SpeedRatio;
            }
            set
            {
                _player.SpeedRatio = value;
            }
        }
        
        public override void Play()
        {
            IsPlaying = true;
            _player.Play();
        }

        public override void Stop()
        {
            IsPlaying = false;
            _player.Stop();
        }

        public override void Pause()
        {
            IsPlaying = false;
            _player.Pause();
        }

        public override void Open(string FullPath)
        {
            IsPlaying = false;

            if (File.Exists(FullPath))
            {
                _player.Source = new Uri(Path.GetFullPath(FullPath), UriKind.Absolute);
            }
            // Play followed at once by Pause, then a rewind, loads the media and leaves it paused
            // on the first frame. If the file does not exist, Source stays as it was and the old
            // media is rewound instead.
            _player.Play();
            _player.Pause();
            _player.Position = new TimeSpan(0);
        }

        private void _player_MediaOpened(object sender , RoutedEventArgs e)
        {
            // Subscribers get null for both sender and arguments, so they must not rely on either.
            if (movieOpened != null)
                movieOpened(null , null);
        }

        public override void Close()
        {
            IsPlaying = false;
            _player.Stop();
            _player.Close();

        }

        
    }
    class DirectShowMoviePlayer : MoviePlayer
    {
         /// <summary>
         /// Unlike MEMoviePlayer, this player is laid out with uniform stretch, and its size comes
         /// from VideoStatusManager rather than from the control.
         /// </summary>
         MediaUriElement _player = new MediaUriElement();
         /// <summary>
         /// Key for the VideoStatusManager lookups in OriginalWidth and OriginalHeight; it stays
         /// empty until Open is called.
         /// </summary>
         string videoPath = "";
        internal DirectShowMoviePlayer(VideoRendererType type)
            : base()
        {
            this.Children.Add(_player);
            // BeginInit/EndInit group the property settings below so they take effect together as
            // one initialization.
            _player.BeginInit();
            _player.MediaOpened += new RoutedEventHandler(_player_MediaOpened);
            _player.LoadedBehavior = WPFMediaKit.DirectShow.MediaPlayers.MediaState.Pause;
            _player.UnloadedBehavior = WPFMediaKit.DirectShow.MediaPlayers.MediaState.Pause;
            _player.Stretch = System.Windows.Media.Stretch.Uniform;
            _player.VideoRenderer = type;
            _player.Loop = false;
            _player.EndInit();
            
        }

        public override double Volume
        {
            get
            {
                if (_player != null)
                {
                    // The inverse of the setter's logarithmic mapping, so a volume of 50 reads back
                    // as 50.
                    return 100 * Math.Pow(1000, _player.Volume - 1);
                }
                return 0;
            }

            set
            {
                if (_player != null)
                {
                    // A logarithmic mapping onto the control's 0–1 range: 100 gives 1 + log1000(1)
                    // = 1, 10 gives about 0.667, and 0.1 gives 0. Each factor of 1000 below full
                    // volume takes off the whole range.
                    _player.Volume = 1 + Math.Log(value / 100.0 , 1000);
                }
            }
        }

        public override TimeSpan Position
        {
            get
            {
                if (_player != null)
                {
                    // MediaPosition counts 100-nanosecond units, so dividing by 10000 gives
                    // milliseconds: 50,000,000 becomes 5000 ms, or 5 s.
                    return TimeSpan.FromMilliseconds(_player.MediaPosition / 10000.0);
                }
                return new TimeSpan();
            }
            set
            {
                if (_player != null)
                {
                    // The reverse conversion; any fraction of a 100 ns unit is cut off by the cast
                    // to long.
                    _player.MediaPosition = (long)(value.TotalMilliseconds * 10000.0);
                }
            }
        }

        public override double OriginalWidth
        {
            get
            {
                // This returns 0 before any Open, or when VideoStatusManager has no entry for the
                // path.
                if (videoPath != "")
                {
                    VideoStatus vs = VideoStatusManager.GetStatus(videoPath);
                    if(vs != null)
                        return vs.Width;
                }
                return 0;
            }
        }

        public override double OriginalHeight
        {
            get
            {
                if (videoPath != "")
                {
                    VideoStatus vs = VideoStatusManager.GetStatus(videoPath);
                    if (vs != null)
                        return vs.Heignt;
                }
                return 0;
            }
        }

        private event EventHandler movieOpened;
        public override event EventHandler MovieOpened
        {
            add { movieOpened += value; }
            remove { movieOpened -= value; }
        }

        public override double PlayBackRate
        {
            get
            {
                if (_player != null)
                {
                    return _player.SpeedRatio;
                }
                // With no player, this reports 1, the normal playback speed.
                return 1;
            }
            set
            {
                if (_player != null)
                {
                    _player.SpeedRatio = value;
                }
            }
        }
        
        public override void Play()
        {
            if (_player != null)
            {
                IsPlaying = true;
                _player.Play();
            }
            
        }

        public override void Stop()
        {
            if (_player != null)
            {
                IsPlaying = false;
                _player.Stop();
            }
        }

        public override void Pause()
        {
            if (_player != null)
            {
                IsPlaying = false;
                _player.Pause();
            }
        }

        public override void Open(string FullPath)
        {
            // The path is stored before the existence check, so size lookups follow the new path
            // even when Source is left unchanged.
            videoPath = FullPath;
            if (_player != null)
            {
                IsPlaying = false;

                // No play-pause-rewind step is needed here, because LoadedBehavior Pause leaves
                // newly opened media paused.
                if (File.Exists(FullPath))
                {
                    _player.Source = new Uri(Path.GetFullPath(FullPath), UriKind.Absolute);
                }

            }
        }

        private void _player_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (movieOpened != null)
                movieOpened(null, null);
        }

        public override void Close()
        {
            IsPlaying = false;
            _player.Stop();
            _player.Close();

        }
    } 
}
