/*
 * A color editor in which Colors.Transparent means "no color". A check box shows whether a color
 * is set, and a swatch shows the color, or DefValue while it is unset. Both controls get two-way
 * bindings to Value through code-built converters. These bindings are rebuilt on load and again
 * whenever DefValue changes, so both converters always fall back to the current default.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// TransparentableColorPicker.xaml の相互作用ロジック
    /// </summary>
    public partial class TransparentableColorPicker : UserControl
    {
        /// <summary>
        /// Value binds two-way by default, so a host binding to it receives changes made through
        /// the check box or the swatch.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(Color), typeof(TransparentableColorPicker), new FrameworkPropertyMetadata(Colors.White, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// The converters copy the default into plain fields, not bindings. The bindings are
        /// therefore rebuilt so that the swatch is converted again with the new fallback color.
        /// </summary>
        public static readonly DependencyProperty DefValueProperty = DependencyProperty.Register(nameof(DefValue), typeof(Color), typeof(TransparentableColorPicker), new FrameworkPropertyMetadata(Colors.White, (sender, args) => { 
            var picker = (sender as TransparentableColorPicker); 
            picker.transparentableColorToBoolConverter.Default= (Color)args.NewValue; 
            picker.transparentableColorToBrushConverter.Default = (Color)args.NewValue; 
            picker.StackPanel_Loaded(null, null); 
        }));
        public Color Value { get => (Color)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public Color DefValue { get => (Color)GetValue(DefValueProperty); set => SetValue(DefValueProperty, value); }
        TransparentableColorToBrushConverter transparentableColorToBrushConverter = new TransparentableColorToBrushConverter();
        TransparentableColorToBoolConverter transparentableColorToBoolConverter = new TransparentableColorToBoolConverter();

        /// <summary>
        /// Turns an unset (transparent) Value into a brush of Default, so an unchecked picker still
        /// shows the color it would take when checked. ConvertBack passes the brush's color back to
        /// Value unchanged.
        /// </summary>
        class TransparentableColorToBrushConverter : IValueConverter
        {
            public Color Default = Colors.White;
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if ((Color)value == Colors.Transparent)
                {
                    return new SolidColorBrush(Default);
                }
                else
                {
                    return new SolidColorBrush((Color)value);
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return ((SolidColorBrush)value).Color;
            }
        }
        /// <summary>
        /// Checked means any color other than Transparent. Unchecking writes Transparent back to
        /// Value, and checking writes Default. For example, with DefValue red and Value
        /// transparent, checking the box sets Value to red.
        /// </summary>
        class TransparentableColorToBoolConverter : IValueConverter
        {
            public Color Default = Colors.White;
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if ((Color)value == Colors.Transparent)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if ((bool)value == false)
                {
                    return Colors.Transparent;
                }
                else
                {
                    return Default;
                }
            }
        }
        public TransparentableColorPicker()
        {
            
            InitializeComponent();
        }

        /// <summary>
        /// Also called directly with null arguments from the DefValue callback; the arguments are
        /// not used.
        /// </summary>
        private void StackPanel_Loaded(object sender, RoutedEventArgs e)
        {
            Binding rgb = new Binding()
            {
                ElementName="this",
                Path=new PropertyPath("Value"),
                Converter=transparentableColorToBrushConverter,
                Mode=BindingMode.TwoWay
            };
            rectangle.SetBinding(Rectangle.FillProperty, rgb);
            Binding @checked = new Binding()
            {
                ElementName = "this",
                Path = new PropertyPath("Value"),
                Converter = transparentableColorToBoolConverter,
                Mode = BindingMode.TwoWay
            };
            checkbox.SetBinding(CheckBox.IsCheckedProperty, @checked);
        }

        /// <summary>
        /// Color.FromRgb gives alpha 255, so a picked color is never Transparent and so marks the
        /// value as set. Assigning Fill on a property bound two-way pushes the brush back through
        /// ConvertBack into Value.
        /// </summary>
        private void rectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var dialog = new System.Windows.Forms.ColorDialog();
            if(dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ((Rectangle)sender).Fill = new SolidColorBrush(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
            }
        }
    }
}
