/*
 * Holds the WPF converters for the main window's seek bar, play button, volume tooltip, seek
 * tooltip and timeline title. Only TimeSpanToMillisecondsConverter converts both ways, turning a
 * slider value back into a TimeSpan; every other ConvertBack throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// TimeSpan とミリ秒(シークバーの値)の相互変換
    /// </summary>
    public class TimeSpanToMillisecondsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a TimeSpan, including null, shows as 0 on the seek bar.
            return value is TimeSpan ? ((TimeSpan)value).TotalMilliseconds : 0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return TimeSpan.FromMilliseconds(System.Convert.ToDouble(value));
        }
    }

    /// <summary>
    /// 再生状態から再生/一時停止ボタンの表示へ
    /// </summary>
    public class PlayStatusToContents : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a PlayStatus equal to Play shows the pause label; any other status or value
            // shows the play label.
            return value is PlayStatus && (PlayStatus)value == PlayStatus.Play ? "一時停止" : "再生";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// 音量スライダーのツールチップ
    /// </summary>
    public class VolumeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // P0 formats with the thread's current culture as a whole percent, so 0.75 becomes 75
            // percent.
            return "音量 " + System.Convert.ToDouble(value).ToString("P0");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// シークバーのツールチップ(現在位置 / タイムラインの長さ)
    /// </summary>
    public class TimelinePositionToToolTipMultiValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Falls back to an empty tooltip unless both values are TimeSpans.
            if (values.Length < 2 || !(values[0] is TimeSpan) || !(values[1] is TimeSpan)) return "";
            // hh shows only the hours part and ff truncates to hundredths, so 83.456 seconds reads
            // 00:01:23.45.
            return ((TimeSpan)values[0]).ToString(@"hh\:mm\:ss\.ff") + " / " + ((TimeSpan)values[1]).ToString(@"hh\:mm\:ss\.ff");
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// タイムラインウィンドウのタイトル。値は CurrentPosition, TimelineLength, Width, Height, FPS, Hz,
    /// IsSaved, ProjectPath, IsExoSaved, ExoPath の順。
    /// </summary>
    public class YukkuriMovieMakerProjectToTLWindowTitleConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // With fewer than ten values or non-TimeSpan positions, the plain title is shown.
            if (values.Length < 10 || !(values[0] is TimeSpan) || !(values[1] is TimeSpan)) return "タイムライン";
            string project = string.IsNullOrEmpty(values[7] as string) ? "無題" : Path.GetFileName((string)values[7]);
            // The exo part appears only when ExoPath is set, and the pending-changes note is
            // dropped only when IsExoSaved is a boxed true.
            string exo = string.IsNullOrEmpty(values[9] as string) ? "" : " exo: " + Path.GetFileName((string)values[9]) + (true.Equals(values[8]) ? "" : "(未出力の変更あり)");
            // IsSaved works the same way: anything but a boxed true, including null, adds an
            // asterisk after the project name.
            return string.Format("タイムライン - {0}{1} [{2}x{3} {4}fps {5}Hz] {6} / {7}{8}",
                project, true.Equals(values[6]) ? "" : "*", values[2], values[3], values[4], values[5],
                ((TimeSpan)values[0]).ToString(@"hh\:mm\:ss\.ff"), ((TimeSpan)values[1]).ToString(@"hh\:mm\:ss\.ff"), exo);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
