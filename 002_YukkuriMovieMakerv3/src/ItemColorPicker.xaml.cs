/*
 * Lets the user choose a head colour and a foot colour by clicking a swatch rectangle. The click
 * opens a Windows Forms colour dialog and stores the result in the matching dependency property.
 * Both properties default to white and bind two-way, so a bound source receives the picked colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// ItemColorPicker の相互作用ロジック
    /// </summary>
    public partial class ItemColorPicker : UserControl
    {
        public ItemColorPicker()
        {
            InitializeComponent();
        }

        public Color HeadColor
        {
            get { return (Color)GetValue(HeadColorProperty); }
            set { SetValue(HeadColorProperty, value); }
        }
        public static readonly DependencyProperty HeadColorProperty =
            DependencyProperty.Register("HeadColor", typeof(Color), typeof(ItemColorPicker), new FrameworkPropertyMetadata(Colors.White) { BindsTwoWayByDefault = true });

        public Color FootColor
        {
            get { return (Color)GetValue(FootColorProperty); }
            set { SetValue(FootColorProperty, value); }
        }
        public static readonly DependencyProperty FootColorProperty =
            DependencyProperty.Register("FootColor", typeof(Color), typeof(ItemColorPicker), new FrameworkPropertyMetadata(Colors.White) { BindsTwoWayByDefault = true });

        /// <summary>
        /// Runs on mouse-up over a swatch and ignores any sender that is not a Rectangle;
        /// cancelling the dialog leaves both colours unchanged.
        /// </summary>
        private void ColorPickerRectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var rectangle = sender as Rectangle;
            if (rectangle != null)
            {
                // The using block disposes the dialog whether the user confirms or cancels.
                using (var colorDiag = new System.Windows.Forms.ColorDialog())
                {
                    if (colorDiag.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // FromRgb always yields an opaque colour with alpha 255. For example, a picked
                        // R=10, G=20, B=30 becomes #FF0A141E. The swatch shows it through its binding.
                        var color = Color.FromRgb(colorDiag.Color.R, colorDiag.Color.G, colorDiag.Color.B);
                        // Any rectangle other than HeadColorRec updates FootColor.
                        if (rectangle == HeadColorRec) HeadColor = color; else FootColor = color;
                    }
                }
            }
        }
    }
}
