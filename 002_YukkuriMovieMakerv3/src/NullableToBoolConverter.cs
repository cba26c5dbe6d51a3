/*
 * Maps whether the second bound value is set to a checked state and back, remembering the first
 * bound value as the default. ConvertBack relies on Convert having run first on the same instance
 * to fill that remembered default.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// null と Not nullのBool値へのコンバーター
    /// </summary>
    public class NullableToBoolConverter : IMultiValueConverter
    {
        private object defValue = null;
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 2)
            {
                defValue = values[0];
                return values[1] != null ? true : false;
            }
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            var isChecked = value as bool?;
            //value as bool にするとnullを投げてしまうので、1回のnullチェックが挟まっている。
            if (isChecked ?? false)
            {
                // Checking copies the remembered default into both targets, while unchecking
                // clears the second target to null.
                return new object[2] { defValue, defValue };
            }
            else
            {
                return new object[2] { defValue, null };
            }
        }
    }
}
