/*
 * Computes one uniform scale factor that fits a content size into an available size, for a
 * multi-binding that supplies four doubles. The smaller of the width and height ratios is
 * preferred so both dimensions fit. When a ratio cannot be computed, the other ratio or 1 is used
 * instead, and reverse conversion is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace YukkuriMovieMaker_v3
{
    public class AutoScaleConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other number of bound values yields 0 instead of a scale.
            if (values.Length == 4)
            {
                // A value that is not a boxed double, such as an unset binding, becomes NaN, which
                // makes its ratio NaN and shifts the choice to the other ratio.
                var parameterWidth = values[0] is double ? (double)values[0] : double.NaN;
                var parameterHeight = values[1] is double ? (double)values[1] : double.NaN;
                var actualWidth = values[2] is double ? (double)values[2] : double.NaN;
                var actualHeight = values[3] is double ? (double)values[3] : double.NaN;
                var scaleX = actualWidth / parameterWidth;
                var scaleY = actualHeight / parameterHeight;
                // Example: content 1920x1080 in 960x720 gives scaleX 0.5 and scaleY about 0.67, so
                // the else branch returns 0.5. A NaN ratio makes this comparison false, so NaN
                // cases also land in the else branch.
                if (scaleX > scaleY)
                {
                    if (!double.IsInfinity(scaleY) && !double.IsNaN(scaleY))
                    {
                        return scaleY;
                    }
                    else if (!double.IsInfinity(scaleX) && !double.IsNaN(scaleX))
                    {
                        return scaleX;
                    }
                    else
                    {
                        return 1d;
                    }
                }
                else
                {
                    if (!double.IsInfinity(scaleX) && !double.IsNaN(scaleX))
                    {
                        return scaleX;
                    }
                    else if (!double.IsInfinity(scaleY) && !double.IsNaN(scaleY))
                    {
                        return scaleY;
                    }
                    else
                    {
                        return 1d;
                    }
                }
            }

            return 0d;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
