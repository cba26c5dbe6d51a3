/*
 * A user control with a string MyContent dependency property that defaults to empty, and which
 * collapses itself when the element wired to kirikae_MouseUp gets a mouse-up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// KirikaeLabel.xaml の相互作用ロジック
    /// </summary>
    public partial class KirikaeLabel : UserControl
    {
        public string MyContent
        {
            get { return (string)GetValue(MyContentProperty); }
            set { SetValue(MyContentProperty, value); }
        }
        public static readonly DependencyProperty MyContentProperty =
            DependencyProperty.Register
            (
                "MyContent",
                typeof(string),
                typeof(KirikaeLabel),
                new PropertyMetadata("")
            );
        public KirikaeLabel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Collapsed rather than Hidden, so the control also gives up its layout space.
        /// </summary>
        private void kirikae_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }
    }
}
