/*
 * Edits an AppSetting in place: the window binds to the given object, so changes go straight to it
 * with no separate apply step. Path buttons fill the TextBox held in their Tag and push it to the
 * binding at once. Closing first moves focus so that any pending text is pushed. The sample button
 * plays text through SingleCharacterEditor.PlaySample with the default character.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// SettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingWindow : Window
    {
        /// <summary>
        /// 編集する設定
        /// </summary>
        private AppSetting setting;

        /// <summary>
        /// DataContext is the same object stored in setting, so SampleButton_Click reads the values
        /// being edited.
        /// </summary>
        public SettingWindow(AppSetting setting)
        {
            InitializeComponent();
            this.setting = setting;
            DataContext = setting;
        }

        /// <summary>
        /// 動画の幅。既定アイテムの横位置と図形のサイズの範囲になる
        /// </summary>
        public int VideoWidth
        {
            get { return (int)GetValue(VideoWidthProperty); }
            set { SetValue(VideoWidthProperty, value); }
        }
        public static readonly DependencyProperty VideoWidthProperty =
            DependencyProperty.Register("VideoWidth", typeof(int), typeof(SettingWindow), new FrameworkPropertyMetadata(0));

        /// <summary>
        /// 動画の高さ。既定アイテムの縦位置の範囲になる
        /// </summary>
        public int VideoHeight
        {
            get { return (int)GetValue(VideoHeightProperty); }
            set { SetValue(VideoHeightProperty, value); }
        }
        public static readonly DependencyProperty VideoHeightProperty =
            DependencyProperty.Register("VideoHeight", typeof(int), typeof(SettingWindow), new FrameworkPropertyMetadata(0));

        /// <summary>
        /// 試聴の音量
        /// </summary>
        public double Volume { get; set; }

        /// <summary>
        /// テキストボックスはフォーカスを失うときに設定へ書き戻すので、入力中のものもフォーカスを外して書き戻してから閉じる
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Focus();
        }

        /// <summary>
        /// 参照ボタンのTagにあるテキストボックスへ、選んだフォルダを入れる
        /// </summary>
        private void FolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must be a TextBox, or the cast throws.
            var box = (TextBox)((Button)sender).Tag;
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            // The dialog opens at the folder currently typed in the box.
            dialog.SelectedPath = box.Text;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                setPath(box, dialog.SelectedPath);
            }
        }

        /// <summary>
        /// 参照ボタンのTagにあるテキストボックスへ、選んだAviUtlの実行ファイルを入れる
        /// </summary>
        private void FileButton_Click(object sender, RoutedEventArgs e)
        {
            var box = (TextBox)((Button)sender).Tag;
            var dialog = new System.Windows.Forms.OpenFileDialog();
            // The first filter entry matches only that exact executable name; the second allows
            // any .exe file.
            dialog.Filter = "AviUtl|aviutl.exe|実行ファイル|*.exe";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                setPath(box, dialog.FileName);
            }
        }

        /// <summary>
        /// テキストボックスのバインディングはフォーカスを失うまで設定へ書き戻さないので、すぐに書き戻す
        /// </summary>
        private void setPath(TextBox box, string path)
        {
            box.Text = path;
            // The TextBox needs a binding on Text, or GetBindingExpression returns null.
            box.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        /// <summary>
        /// 試聴テキストを、いまの読み変換の設定で変換してデフォルトキャラクターの声で再生する
        /// </summary>
        private void SampleButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the character editor, the voice is built with a fixed volume of 100 and only
            // the player uses Volume.
            SingleCharacterEditor.PlaySample(setting.CharacterDefault, SampleText.Text, 100, Volume);
        }
    }
}
