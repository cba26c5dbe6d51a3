/*
 * Turns an item's TimelinePosition into a Thickness whose left and top place it on the timeline,
 * using static sizes shared by every binding of this converter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// アイテムの位置(TLPos)からタイムライン上の余白へのコンバーター
    /// </summary>
    public class ItemToMargin : IMultiValueConverter
    {
        public static double ItemHeight { get; set; } = 24;
        public static double LayerHeight { get; set; } = 28;
        /// <summary>
        /// 1ミリ秒あたりのピクセル数
        /// </summary>
        public static double SizeRate { get; set; } = 0.1;

        /// <summary>
        /// values[0] は TimelinePosition。parameter があるとき(キャラクタートラック)はレイヤーを使わず上端に置く。
        /// アイテムはレイヤーの中で上下に (LayerHeight - ItemHeight) / 2 ずつ空ける。
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var pos = values[0] as TimelinePosition;
            if (pos == null) return new Thickness();
            double top = parameter == null ? pos.TimelineY * LayerHeight : 0;
            // With LayerHeight 28 and ItemHeight 24 the item is inset 2 px, so an item on layer 3
            // at 5000 ms gets left 500 and top 86, or top 2 when parameter is set.
            return new Thickness(pos.TimelineX.TotalMilliseconds * SizeRate, top + (LayerHeight - ItemHeight) / 2, 0, 0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
