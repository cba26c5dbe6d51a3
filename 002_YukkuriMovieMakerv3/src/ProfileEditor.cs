/*
 * A dialog that edits a project's video width and height, frame rate and audio sample rate. On
 * load it fills its lists from ControlUtil and selects the entries that match the project's
 * current values. OK parses and checks the text fields, copies them into the project and closes
 * with DialogResult true. Cancel closes with false, so the project changes only when OK succeeds.
 */
using System.Windows;
using System.Windows.Controls;


namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// ProfileEditor.xaml の相互作用ロジック
    /// </summary>
    public partial class ProfileEditor : Window
    {

        private YukkuriMovieMakerProject vm;
        public ProfileEditor(YukkuriMovieMakerProject _vm)
        {
            InitializeComponent();
            vm = _vm;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SizeList.ItemsSource = ControlUtil.VideoSizeList;
            SizeList.DisplayMemberPath = "Header";
            ARList.ItemsSource = ControlUtil.AudioRateList;

            // An exact size match is selected and stops the loop. Until one is found, each entry
            // with IsVisible set is given the project's size and selected, so a size that is not
            // in the list can still be shown.
            foreach (VideoSize vs in ControlUtil.VideoSizeList)
            {
                if (vs.Width == vm.Width  && vs.Height == vm.Height)
                {
                    SizeList.SelectedValue = vs;
                    break;
                }
                else if(vs.IsVisible)
                {
                    vs.Width = vm.Width;
                    vs.Height = vm.Height;
                    SizeList.SelectedValue = vs;
                }
            }

            ProfFps.Text = vm.FPS.ToString();
            ARList.SelectedValue = vm.Hz;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            int width, height;
            double fps;
            // Any field that fails to parse shows a message and returns, which keeps the dialog
            // open with the project unchanged.
            if (!int.TryParse(ProfWidth.Text, out width) || !int.TryParse(ProfHeight.Text, out height) ||
                !double.TryParse(ProfFps.Text, out fps))
            {
                MessageBox.Show("不正な値が入力されています。");
                return;
            }

            // Only width and height are range-checked here; the frame rate is stored as parsed.
            if (width <= 0 || height <= 0)
            {
                MessageBox.Show("動画サイズは0より大きく設定する必要があります。");
                return;
            }
            vm.Width = width;
            vm.Height = height;
            vm.FPS = fps;
            // This field is assigned last, after validation has passed, so a rejected input never
            // leaves the project partly updated.
            vm.Hz = (int)ARList.SelectedValue;
            // In WPF, setting DialogResult closes the window and makes ShowDialog return this
            // value.
            this.DialogResult = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
