/*
 * Converts between a TimeSpan and a horizontal pixel length on the timeline by scaling
 * milliseconds with the shared static SizeRate, so every binding that uses it follows one zoom
 * setting.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 時間からタイムライン上の幅(ピクセル)へのコンバーター
    /// </summary>
    public class TimespanToDoubleConverter : IValueConverter
    {
        /// <summary>
        /// 1ミリ秒あたりのピクセル数。YukkuriMovieMakerProject.TimelineZoomChanged が設定する。
        /// </summary>
        public static double SizeRate { get; set; } = 0.1;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a TimeSpan, including null, yields 0. At the default rate, 2.5
            // s becomes 2500 × 0.1 = 250 pixels, and ConvertBack maps 250 back to 2500 ms.
            return value is TimeSpan ? ((TimeSpan)value).TotalMilliseconds * SizeRate : 0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return TimeSpan.FromMilliseconds(System.Convert.ToDouble(value) / SizeRate);
        }
    }
}
