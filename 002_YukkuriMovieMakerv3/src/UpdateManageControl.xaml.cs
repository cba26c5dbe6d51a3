/*
 * Code-behind for the update panel. Each handler casts the DataContext to YMM3UpdateManager and,
 * when the cast succeeds, forwards the action to it, so the view keeps no update state of its own.
 * A hidden gesture on the progress bar writes an update manifest for the local install. A separate
 * button opens the change log in a browser.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Windows.Input;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// UpdateManageControl.xaml の相互作用ロジック
    /// </summary>
    public partial class UpdateManageControl : UserControl
    {

        public UpdateManageControl()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            YMM3UpdateManager ym = this.DataContext as YMM3UpdateManager;
            if (ym != null)
            {
                // A wait of 1.0 makes the checker pause one second after the check and sends f=0
                // in the request query.
                ym.CheckUpdate(1.0);
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            YMM3UpdateManager ym = this.DataContext as YMM3UpdateManager;
            if (ym != null)
            {
                ym.Update();
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            YMM3UpdateManager ym = this.DataContext as YMM3UpdateManager;
            if (ym != null)
            {
                ym.OnPushRestart();
            }
        }

        private void ProgressBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            YMM3UpdateManager ym = this.DataContext as YMM3UpdateManager;
            if (ym != null)
            {
                // The manifest is written only when Ctrl, Shift and Alt are all held and the left
                // and right mouse buttons are both down.
                if (Keyboard.Modifiers == (ModifierKeys.Shift | ModifierKeys.Alt | ModifierKeys.Control) && e.LeftButton == MouseButtonState.Pressed && e.RightButton == MouseButtonState.Pressed)
                {
                    ym.CreateUpdateFile();
                    MessageBox.Show("ok");
                }
            }
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            openURL("http://tools.example/ymm/ChangeLog.txt");
        }
        /// <summary>
        /// Tries the shell's default handler first, then a named browser executable; if both throw,
        /// the error is dropped and nothing opens.
        /// </summary>
        void openURL(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                try
                {
                    System.Diagnostics.Process.Start("IEXPLORE.EXE", url);
                }
                catch
                {
                }
            }
        }

    }
}
