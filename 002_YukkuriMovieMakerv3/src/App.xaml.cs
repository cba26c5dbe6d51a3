/*
 * Starts the application by showing the main window and writes any exception that reaches the WPF
 * dispatcher unhandled to a log file beside the executable.
 */
using System;
using System.IO;
using System.Windows;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var setting = AppSetting.GetInstance();

            // The command-line arguments are passed straight to the main window.
            var mw = new MainWindow(e.Args);
            mw.Show();
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Any failure while writing the log is swallowed, so the handler itself never throws.
            try
            {
                // The false argument overwrites the file, so the log holds only the most recent
                // unhandled exception.
                using (var sw = new StreamWriter(AppSetting.ExeDirectory + @"\errorLog.txt", false))
                {
                    sw.Write(" 【日付】" + DateTime.Now.ToString() + "\n" + ExceptionMessage.CreateExceptionMessage(e.Exception));
                    sw.Flush();
                }
            }
            catch { }
        }
    }
}
