using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// Plays audio through MCI command strings addressed by an alias derived from the file path;
    /// every command after Open relies on that alias.
    /// </summary>
    public class MCISoundPlayer : ISoundPlayer
    {
        public event EventHandler MediaOpened;
        [DllImport("winmm.dll")]
        private static extern int mciSendString(string command, System.Text.StringBuilder buffer, int bufferSize, IntPtr hwndCallback);
        [DllImport("winmm.dll")]
        private static extern int mciGetErrorString(int errorCode, System.Text.StringBuilder buffer, int bufferSize);


        string name = null;
        bool isPlaying;

        /// <summary>
        /// Start offset in milliseconds for the next Play; Play resets it to zero.
        /// </summary>
        int pos = 0;
        double inputvol = 0;
        double inputPan;

        public TimeSpan Position
        {
            get
            {
                int p = 0;
                // While playing, the position is queried from MCI; otherwise the stored start
                // offset is returned. If the reply does not parse, the result is zero.
                if (isPlaying)
                {
                    StringBuilder result = new StringBuilder(32);
                    mciSendString("status " + this.name + " position", result, result.Capacity, IntPtr.Zero);
                    int.TryParse(result.ToString(), out p);
                }
                else
                {
                    p = pos;
                }
                return TimeSpan.FromMilliseconds(p);
            }
            set
            {
                pos = (int)value.TotalMilliseconds;
            }
        }

        public double Volume
        {
            get
            {
                return inputvol;
            }
            set
            {
                inputvol = value;
                // Scaled by ten, so a volume of 100 becomes 1000 in the MCI command.
                string command = "setaudio " + this.name + " volume to " + (int)(value * 10);
                mciSendString(command, null, 0, IntPtr.Zero);

            }
        }
        public double Pan
        {
            get
            {
                return inputPan;
            }
            set
            {
                inputPan = value;
                // Positive pan lowers the left channel and negative pan lowers the right, as the
                // MediaPlayer's Balance does; the other channel stays at the current volume. With
                // volume 100 and pan 20, left is 80 and right is 100, sent as 800 and 1000.
                double l = inputvol * (100.0 - (value > 0 ? value : 0)) / 100.0;
                double r = inputvol * (100.0 + (value < 0 ? value : 0)) / 100.0;

                string command = "";
                command = "setaudio " + this.name + " left volume to " + (int)(l * 10);
                mciSendString(command, null, 0, IntPtr.Zero);
                command = "setaudio " + this.name + " right volume to " + (int)(r * 10);
                mciSendString(command, null, 0, IntPtr.Zero);
            }
        }

        internal string FilePath { get; set; }
        internal string FileName { get; set; }

        internal MCISoundPlayer()
        {

        }

        public void Open(string FullPath)
        {
            isPlaying = false;
            FilePath = FullPath;
            // With an empty or null path nothing is opened and MediaOpened is not raised, and the
            // previous alias stays in use. If all three opens below fail, MediaOpened is not
            // raised either.
            if (FilePath == "" || FilePath == null)
                return;
            FileName = System.Text.RegularExpressions.Regex.Replace(FilePath, @"^.*\\", "");

            name = System.Text.RegularExpressions.Regex.Replace(FilePath, @"\\", "@");
            name = System.Text.RegularExpressions.Regex.Replace(name, @" ", "@");

            string param = "";
            string command = "";
            param = " type mpegvideo2";
            command = "open \"" + this.FilePath + "\"" + param + " alias " + this.name;
            // The opens are tried in order: "mpegvideo2", then "mpegvideo", then the type MCI
            // chooses; each is tried only if the one before returned nonzero.
            if (mciSendString(command, null, 0, IntPtr.Zero) != 0)
            {
                param = " type mpegvideo";
                command = "open \"" + this.FilePath + "\"" + param + " alias " + this.name;
                if (mciSendString(command, null, 0, IntPtr.Zero) != 0)
                {
                    param = "";
                    command = "open \"" + this.FilePath + "\"" + param + " alias " + this.name;
                    if (mciSendString(command, null, 0, IntPtr.Zero) != 0)
                        return;
                }
            }
            // Milliseconds must be set so that "status position" and "play from" agree with
            // TimeSpan.FromMilliseconds.
            command = "set " + this.name + " time format milliseconds";
            mciSendString(command, null, 0, IntPtr.Zero);

            if (this.MediaOpened != null)
                this.MediaOpened(this, new EventArgs());
        }

        public void Play()
        {
            if (isPlaying == false)
            {
                // Once playback starts, the pending offset is consumed; a later Play starts from
                // zero unless Position is set again or Pause has kept the paused point.
                string command = "play " + name + " from " + pos;
                mciSendString(command, null, 0, IntPtr.Zero);
                pos = 0;
                isPlaying = true;
            }
        }
        public void Pause()
        {
            // Keeps the paused point, so Position reports it and the next Play resumes there.
            pos = (int)Position.TotalMilliseconds;
            string command = "pause " + name;
            mciSendString(command, null, 0, IntPtr.Zero);
            isPlaying = false;
        }
        public void Stop()
        {
            string command = "stop " + name;
            mciSendString(command, null, 0, IntPtr.Zero);
            isPlaying = false;
        }
        public void Close()
        {
            string command = "close " + name;
            mciSendString(command, null, 0, IntPtr.Zero);
            isPlaying = false;
        }

    }
}
