/*
 * Reports how long an audio file plays and keeps each found length in a static cache keyed by the
 * path string. GetStatus first asks the Windows MCI string interface for the length in
 * milliseconds; if that reply does not parse as an integer, it opens the file in a WPF MediaPlayer
 * and polls for its natural duration. Width, Heignt and FPS are always zero. RefreshStatus drops a
 * cached entry so the next GetStatus call probes the file again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Media;

namespace YukkuriMovieMaker_v3
{
    public static class AudioStatusManager
    {
        /// <summary>
        /// Holds only lengths that one of the two probes actually found, so a failed probe is
        /// retried on the next call.
        /// </summary>
        static Dictionary<string, VideoStatus> staticDic = new Dictionary<string, VideoStatus>();

        public static VideoStatus GetStatus(string filePath)
        {
            if(System.IO.File.Exists(filePath))
            {
                if (staticDic.ContainsKey(filePath))
                    return staticDic[filePath];

                VideoStatus status = new VideoStatus();
                status.Width = 0;
                status.Heignt = 0;
                status.FPS = 0;
                status.Length = new TimeSpan();

                // Waveファイルの再生時間の取得
                var sb = new StringBuilder(32);
                // The commands must run in this order on the shared alias "wave": open, switch the
                // time format to milliseconds, read the length into sb, then close so the alias is
                // free for the next call.
                mciSendString($"open \"{filePath}\" alias wave", null, 0, IntPtr.Zero);
                mciSendString("status wave time format milliseconds", sb, sb.Capacity, IntPtr.Zero);
                mciSendString("status wave length", sb, sb.Capacity, IntPtr.Zero);
                mciSendString("close wave", null, 0, IntPtr.Zero);

                int durationMilliseconds = 0;
                // If the open failed, sb holds no number, the parse fails and the slower
                // MediaPlayer path is used instead.
                if (int.TryParse(sb.ToString(), out durationMilliseconds))
                {
                    status.Length = TimeSpan.FromMilliseconds(durationMilliseconds);

                    staticDic.Add(filePath, status);

                    return status;
                }
                else
                {
                    // 再生ライブラリの取得(MediaPlayerは再生環境がないといけないため初手にはこれを使わない)
                    MediaPlayer mediaPlayer = new MediaPlayer();
                    mediaPlayer.Open(new Uri(filePath));

                    // Polls 100 times at 100 ms, so this waits at most about 10 seconds for
                    // NaturalDuration to appear.
                    bool fail = true;
                    for (int i = 0; i < 100; i++)//10秒まで待つ
                    {
                        var duration = mediaPlayer.NaturalDuration;
                        if (duration.HasTimeSpan)
                        {
                            // 再生時間を取得して値をstatusに入れる
                            status.Length = mediaPlayer.NaturalDuration.TimeSpan;
                            fail = false;
                            break;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                    mediaPlayer.Close();

                    // A timed-out probe is returned with a zero Length but is not cached.
                    if (!fail)
                        staticDic.Add(filePath, status);

                    return status;
                }
            }
            else
            {
                // A missing file gets a fresh zeroed status and is never cached.
                return new VideoStatus()
                {
                    Width = 0,
                    Heignt = 0,
                    FPS = 0,
                    Length = new TimeSpan(),
                };
            }
        }

        public static void RefreshStatus(string filePath)
        {
            if (staticDic.ContainsKey(filePath))
            {
                staticDic.Remove(filePath);
            }
        }

        // mciSendStringのための関数宣言
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint mciSendString(
            string command, StringBuilder returnValue,
            int returnLength, IntPtr winHandle);
    }

    public class UndoPointCreatedArgs : EventArgs
    {
        public IUndoRedoCommand Command { get; set; }
    }
}
