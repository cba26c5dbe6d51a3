/*
 * Shows a bug-report window: either an empty report template or a report built from an exception,
 * with buttons to close the dialog, copy the text, save the current project and open support
 * pages. The exception constructor builds the text through CreateExceptionMessage and shows it.
 * When two settings allow it, the constructor also sends the same text to the update server as a
 * GET request whose failure is ignored. The empty template and CreateExceptionMessage share the
 * same header lines, with the version, runtime version and an OS description produced by
 * OS2String. The project passed to either constructor is kept only so it can be saved from the
 * dialog.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// ExceptionMessage.xaml の相互作用ロジック
    /// </summary>
    public partial class ExceptionMessage : Window
    {
        /// <summary>
        /// Stays null when no project was passed; the save button then shows a message instead of a
        /// file dialog.
        /// </summary>
        YukkuriMovieMakerProject project = null;
        /// <summary>
        /// Used for a user-started report: no exception details, the error icon hidden, and the
        /// freeze and reproducibility fields left for the user to fill in.
        /// </summary>
        public ExceptionMessage(YukkuriMovieMakerProject prj)
        {
            this.InitializeComponent();
            this.project = prj;
            this.Title = "不具合報告テンプレート";
            this.Message.Text = "不具合報告テンプレート";
            errorIcon.Visibility = System.Windows.Visibility.Collapsed;

            this.ExMessage.Text =
                " 【ソフト】ゆっくりMovieMaker" + "\r\n"
                + " 【バージョン】" + AppSetting.Version + "\r\n"
                + " 【.NET Framework】" + System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion() + "\r\n"
                + " 【使用OS】" + OS2String(System.Environment.OSVersion) + "\r\n"
                + " 【フリーズの有無】有/無\r\n"
                + " 【再現性の有無】\u3000有/無\r\n"
                + " 【発生した問題】\r\n"
                + " どのような問題が発生したが、具体的にお願いします。\r\n\r\n"
                + " 【問題が起こる以前に最後にやった作業】\r\n"
                + " どのような作業をしている途中に不具合が起きたかを、"
                + "なるべく具体的にお願いします。\r\n\r\n"
                + "【エラーメッセージ】\r\n"
                + " エラーメッセージが表示された場合、ココに貼り付けてください。\r\n"
                ;
        }

        /// <summary>
        /// isCatched chooses between a recoverable error and a fatal one. A recoverable error hides
        /// the icon and does not mention shutdown. A fatal error shows the icon and says the
        /// software will close. The same flag is sent as catch=1 or catch=0.
        /// </summary>
        public ExceptionMessage(Exception ex, YukkuriMovieMakerProject prj, bool isCatched)
        {
            this.InitializeComponent();
            this.project = prj;
            if (isCatched)
            {
                this.Title = "エラーが発生しました。";
                errorIcon.Visibility = System.Windows.Visibility.Collapsed;
                this.Message.Text = "アプリケーション実行中に予期せぬ例外が発生しました。\r\n不具合修正のため、以下の情報をアプリケーションの作成者に連絡してください。\r\n※不具合の原因特定が難しくなるため、以下のテキストを削らないでください。";
            }
            else
            {
                this.Title = "深刻なエラーが発生しました。";
                errorIcon.Visibility = System.Windows.Visibility.Visible;
                this.Message.Text = "アプリケーション実行中に予期せぬ例外が発生しました。ソフトウェアを終了します。\r\n不具合修正のため、以下の情報をアプリケーションの作成者に連絡してください。\r\n※不具合の原因特定が難しくなるため、以下のテキストを削らないでください。";
            }

            // Built once, so the shown text and the sent text are identical.
            string errMsg = CreateExceptionMessage(ex);

            this.ExMessage.Text = errMsg;
            //バグ報告の自動でサーバー送信
            try
            {
                // Sending requires both the debug-template permission and the update check to be
                // enabled; with either off, no request is made.
                if (AppSetting.GetInstance().AllowSendDebugTemplate && AppSetting.GetInstance().IsCheckUpdate)
                {
                    // The returned bytes are not used, and any exception from building the URL or
                    // from the request is swallowed by the catch below.
                    WebClient wc = new WebClient();
                    // The whole report goes in the query string. The message is escaped with
                    // EscapeDataString, so characters such as &, # or + inside it stay in msg.
                    wc.DownloadData(AppSetting.GetInstance().UpdateBaseURL + "debug.php?v=" + Uri.EscapeUriString(AppSetting.Version.ToString(4)) + "&msg=" + Uri.EscapeDataString(errMsg) + "&catch=" + (isCatched ? "1" : "0"));
                }
            }
            catch
            {
                //送れなくてもすぐ落ちるし諦め
            }
        }

        /// <summary>
        /// Builds the report text from the fixed header, then the exception's type name, message,
        /// target site and stack trace. The same four items follow for at most two levels of inner
        /// exceptions, so deeper inner exceptions are not included. It is static, so the text can
        /// be produced without creating the window.
        /// </summary>
        public static string CreateExceptionMessage(Exception ex)
        {
            // The freeze field is filled with a marker saying the text came from the application's
            // own error message, unlike the blank 有/無 choice in the manual template.
            string errMsg =
             " 【ソフト】ゆっくりMovieMaker" + "\r\n"
                + " 【バージョン】" + AppSetting.Version + "\r\n"
                + " 【.NET Framework】" + System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion() + "\r\n"
                + " 【使用OS】" + OS2String(System.Environment.OSVersion) + "\r\n"
                + " 【フリーズの有無】ゆっくりMovieMaker製エラーメッセージ\r\n"
                + " 【再現性の有無】\u3000有/無\r\n"
                + " 【発生した問題】\r\n"
                + " どのような問題が発生したが、具体的にお願いします。\r\n\r\n"
                + " 【問題が起こる以前に最後にやった作業】\r\n"
                + " どのような作業をしている途中に不具合が起きたかを、"
                + "なるべく具体的にお願いします。\r\n\r\n"
                + " 【エラーメッセージ】\r\n"
                + ex.GetType().FullName + "\r\n"
                + ex.Message + "\r\n"
                + "\r\n 【ターゲットサイト】\r\n"
                + ex.TargetSite + "\r\n"
                + "\r\n 【スタックトレース】\r\n"
                + ex.StackTrace + "\r\n"
                ;
            if (ex.InnerException != null)
            {
                errMsg += "\r\n 【インナーエラーメッセージ1】\r\n"
                + ex.InnerException.GetType().FullName + "\r\n"
                + ex.InnerException.Message + "\r\n"
                + "\r\n 【インナーターゲットサイト1】\r\n"
                + ex.InnerException.TargetSite + "\r\n"
                + "\r\n 【インナースタックトレース1】\r\n"
                + ex.InnerException.StackTrace + "\r\n"
                ;
                if (ex.InnerException.InnerException != null)
                {
                    errMsg += "\r\n 【インナーエラーメッセージ2】\r\n"
                + ex.InnerException.InnerException.GetType().FullName + "\r\n"
                + ex.InnerException.InnerException.Message + "\r\n"
                + "\r\n 【インナーターゲットサイト2】\r\n"
                + ex.InnerException.InnerException.TargetSite + "\r\n"
                + "\r\n 【インナースタックトレース2】\r\n"
                + ex.InnerException.InnerException.StackTrace + "\r\n"
                ;
                }
            }
            return errMsg;
        }

        /// <summary>
        /// Describes the OS as a name chosen from the platform and the major and minor version,
        /// then appends the bitness, the service pack and the raw version string. An unmatched
        /// version keeps the broader label set before each switch. An unknown platform keeps the
        /// request to fill the field in by hand.
        /// </summary>
        private static string OS2String(OperatingSystem os)
        {
            string info = "（自動判別に失敗。手動で記入してください。）";
            switch (os.Platform)
            {
                case PlatformID.Win32Windows:
                    //Windows 95 以降が対象
                    info = "Windows 95 以降";
                    // Only major version 4 and above refine the label, and only for minor numbers
                    // 0, 10 or 90.
                    if (os.Version.Major >= 4)
                    {
                        switch (os.Version.Minor)
                        {
                            case 0:
                                info = "Windows 95";
                                break;
                            case 10:
                                info = "Windows 98";
                                break;
                            case 90:
                                info = "Windows Me";
                                break;
                        }
                    }
                    break;
                case PlatformID.Win32NT:
                    //Windows NT 以降が対象
                    info = "Windows NT 以降";
                    // Example: Win32NT 6.1 yields the Windows 7 / Server 2008 R2 label. A major or
                    // minor outside these cases, such as 10.0, keeps "Windows NT 以降".
                    switch (os.Version.Major)
                    {
                        case 3:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    info = "Windows NT 3";
                                    break;
                                case 1:
                                    info = "Windows NT 3.1";
                                    break;
                                case 5:
                                    info = "Windows NT 3.5";
                                    break;
                                case 51:
                                    info = "Windows NT 3.51";
                                    break;
                            }
                            break;
                        case 4:
                            if (os.Version.Minor == 0)
                            {
                                info = "Windows NT 4.0";
                            }
                            break;
                        case 5:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    info = "Windows 2000";
                                    break;
                                case 1:
                                    info = "Windows XP";
                                    break;
                                case 2:
                                    info = "Windows Server 2003";
                                    break;
                            }
                            break;
                        case 6:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    info = "Windows Vista";
                                    info += " または Windows Server 2008";
                                    break;
                                case 1:
                                    info = "Windows 7";
                                    info += " または Windows Server 2008 R2";
                                    break;
                                case 2:
                                    info = "Windows8";
                                    info += " または Windows Server 2012";
                                    break;
                                case 3:
                                    info = "Windows8.1";
                                    break;
                            }
                            break;
                    }
                    break;
                case PlatformID.Win32S:
                    info = "Win32s";
                    break;
                case PlatformID.WinCE:
                    info = "Windows CE";
                    break;
                case PlatformID.Unix:
                    info = "Unix";
                    break;
                case PlatformID.Xbox:
                    info = "Xbox 360";
                    break;
                case PlatformID.MacOSX:
                    info = "Macintosh";
                    break;
                default:
                    break;
            }
            // Example: a 64-bit Windows 7 with Service Pack 1 gets " / 64bit / Service Pack 1（"
            // plus VersionString and a closing parenthesis appended after its label.
            if (System.Environment.Is64BitOperatingSystem)
            {
                info += " / 64bit";
            }
            else
            {
                info += " / 32bit";
            }
            info += " / " + os.ServicePack + "（" + os.VersionString + "）";
            return info;
        }

        /// <summary>
        /// 再起動する
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and returns true to the caller of ShowDialog;
            // it throws if the window was opened with Show instead.
            this.DialogResult = true;
        }

        /// <summary>
        /// エラーメッセージをコピークリップボードにコピーする
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(this.ExMessage.Text);
        }

        /// <summary>
        /// エラー内容保存
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            if (this.project != null)
            {
                System.Windows.Forms.SaveFileDialog saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();

                //[ファイルの種類] ボックスに表示される選択肢を指定する
                saveFileDialog1.Filter = "ゆっくりMovieMakerプロジェクトファイル|*.ymmp";

                // Cancelling the dialog saves nothing, and the .ymmp filter is the only file type
                // offered.
                if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    YukkuriMovieMakerProject.SaveProject(saveFileDialog1.FileName, this.project, true);
                }
            }
            else
            {
                MessageBox.Show("保存可能なプロジェクトがありません。");
            }
        }

        /// <summary>
        /// 問い合わせページを開く
        /// </summary>
        private void EtcContactButton_Click(object sender, RoutedEventArgs e)
        {
            openURL("http://support.example/address.php");
        }

        /// <summary>
        /// URLを開く
        /// </summary>
        /// <param name="url"></param>
        private void openURL(string url)
        {
            // Opens the URL with the shell's default handler. If that throws, it retries with a
            // named browser executable, and a second failure is ignored, so the button click does
            // not raise an error here.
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

        /// <summary>
        /// 議論所を開く
        /// </summary>
        private void AccessSupBBSButton_Click(object sender, RoutedEventArgs e)
        {
            openURL("http://support.example/bbs/");
        }
    }
}
