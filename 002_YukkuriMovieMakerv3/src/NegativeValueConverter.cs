/*
 * Negates a numeric binding value as a double, so a width of 1920 becomes -1920 for a coordinate
 * minimum; ConvertBack is unsupported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 動画の幅や高さから座標の最小値（符号を反転した値）を作るコンバーター
    /// </summary>
    public class NegativeValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return -System.Convert.ToDouble(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
