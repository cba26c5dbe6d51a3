using System;
using System.Globalization;
using System.Windows.Data;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 列挙値をEnumEx.ToStringExの表示名にするコンバーター。
    /// 列挙型のTypeを渡すと、その型の値の一覧を返す。
    /// </summary>
    public class EnumToStringExConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var type = value as Type;
            if (type != null)
            {
                return Enum.GetValues(type);
            }
            // 表示名の無い値（選択が無いときの空文字や数値など）は文字列にして返す
            var method = value == null ? null : typeof(EnumEx).GetMethod("ToStringEx", new[] { value.GetType() });
            return method == null ? value?.ToString() : method.Invoke(null, new[] { value });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
