/*
 * Wraps font selection in a user control whose only code-behind state is the string Value
 * dependency property.
 */
using System.Windows;
using System.Windows.Controls;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// FontSelector の相互作用ロジック
    /// </summary>
    public partial class FontSelector : UserControl
    {
        public FontSelector()
        {
            InitializeComponent();
        }

        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Registered with an empty-string default and two-way binding by default, so bindings
        /// write changes back without naming a mode.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(FontSelector), new FrameworkPropertyMetadata("") { BindsTwoWayByDefault = true });
    }
}
