/*
 * A user control whose only code loads its XAML-defined content in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// TimelineMeterItem.xaml の相互作用ロジック
    /// </summary>
    public partial class TimelineMeterItem : UserControl
    {
        public TimelineMeterItem()
        {
            InitializeComponent();
        }
    }
}
