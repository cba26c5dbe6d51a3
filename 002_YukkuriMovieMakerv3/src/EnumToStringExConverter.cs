using System;
using System.Globalization;
using System.Windows.Data;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 列挙値をEnumEx.ToStringExの表示名にするコンバーター
    /// </summary>
    public class EnumToStringExConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value)
            {
                case TextStyle e: return e.ToStringEx();
                case PosBase e: return e.ToStringEx();
                case ShapeType e: return e.ToStringEx();
                case OverThan e: return e.ToStringEx();
                case AutoResize e: return e.ToStringEx();
                case UseJimakuSetting e: return e.ToStringEx();
            }
            return value?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
