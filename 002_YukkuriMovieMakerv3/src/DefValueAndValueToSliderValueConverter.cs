/*
 * Picks the value a slider shows from a default and a current value, and on write-back sends the
 * slider value only to the second binding.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace YukkuriMovieMaker_v3
{
    public class DefValueAndValueToSliderValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 2)
            {
                var def = values[0] as double?;
                var val = values[1] as double?;
                // An explicit value wins over the default; if both are null or not doubles, the
                // result is 0.
                return val ?? def ?? 0;
            }
            return 0;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return new object[2] { null, value };
        }
    }
}
