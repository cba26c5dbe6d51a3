using System.Windows;
using System.Windows.Controls;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// DictionaryEditControl.xaml の相互作用ロジック
    /// </summary>
    public partial class DictionaryEditControl : UserControl
    {
        #region Volume

        public static readonly DependencyProperty VolumeProperty =
            DependencyProperty.Register("Volume", typeof(double), typeof(DictionaryEditControl)
                , new PropertyMetadata(1d));

        public double Volume
        {
            get
            {
                return (double)this.GetValue(VolumeProperty);
            }
            set
            {
                this.SetValue(VolumeProperty, value);
            }
        }
        #endregion

        #region WordDic

        public static readonly DependencyProperty WordDicProperty =
            DependencyProperty.Register("WordDic", typeof(WordDictionary), typeof(DictionaryEditControl)
                , new PropertyMetadata(null));

        /// <summary>
        /// 辞書。四つのリストをそれぞれのSingleDictionaryEditorで編集する
        /// </summary>
        public WordDictionary WordDic
        {
            get
            {
                return (WordDictionary)this.GetValue(WordDicProperty);
            }
            set
            {
                this.SetValue(WordDicProperty, value);
            }
        }
        #endregion

        public DictionaryEditControl()
        {
            InitializeComponent();
        }
    }
}
