/*
 * Wraps an inner CheckBox in a user control whose IsChecked dependency property stays in step with
 * it in both directions, and which collapses itself when the element wired to kirikae_MouseUp gets
 * a mouse-up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// KirikaeCheckbox.xaml の相互作用ロジック
    /// </summary>
    public partial class KirikaeCheckbox : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so a plain binding writes user clicks back to the source. The
        /// callback pushes each new value into the inner checkBox.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register
            (
                "IsChecked",
                typeof(bool),
                typeof(KirikaeCheckbox),
                new FrameworkPropertyMetadata(
                       false,
                       FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                       new PropertyChangedCallback((sender, arg) => { ((KirikaeCheckbox)sender).checkBox.IsChecked = (bool)(arg.NewValue); }))
            );
        /// <summary>
        /// Has no change callback, so setting Text only updates the stored value and whatever binds
        /// to it.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register
            (
                "Text",
                typeof(string),
                typeof(KirikaeCheckbox),
                new PropertyMetadata("")
            );

        // Gets or sets an IsChecked property.
        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public KirikaeCheckbox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Collapses the whole control, not only the clicked element, so it stops taking layout
        /// space.
        /// </summary>
        private void kirikae_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Copies the inner checkbox state out to IsChecked. WPF runs the change callback only when
        /// the value really changes, so this round trip ends after one pass.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            IsChecked = true;
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            IsChecked = false;
        }
    }
}
