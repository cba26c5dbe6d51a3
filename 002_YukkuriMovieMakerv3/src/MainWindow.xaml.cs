using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// コマンド引数
        /// </summary>
        private string[] startupArgs = null;

        /// <summary>
        /// 異常終了したかどうかのフラグ
        /// </summary>
        private bool isAbnormalEndFlag = false;

        // タイムライン
        private TimelineControl TLControl = new TimelineControl();

        // アイテムエディタ
        private ItemEditor EditControl = new ItemEditor();

        // キャラクター編集
        private CharacterEditor CharacterEditControl = new CharacterEditor();

        // バージョン情報
        private VersionInfo VersionInfo = new VersionInfo();

        // 更新チェック
        private UpdateManageControl UMControl = new UpdateManageControl();

        //辞書
        private DictionaryEditControl DEControl = new DictionaryEditControl();

        // タイムラインウインドウ
        private Window TLWindow = new Window();

        // アイテムエディタウインドウ
        private Window EditWindow = new Window();

        // キャラクター編集ウインドウ
        private Window CEWindow = new Window();

        // バージョン情報ウインドウ
        private Window VIWindow = new Window();

        // 更新チェック
        private Window UMWindow = new Window();

        //辞書ウインドウ
        private Window DEWindow = new Window();

        // キャラクターオブジェクト管理ウインドウ
        private CharacterObjectManager COMWindow = new CharacterObjectManager();

        // ViewModel（プロジェクトデータ）
        private YukkuriMovieMakerProject ViewModel;

        // キャラクターリスト
        private ObservableCollection<CharacterSetting> CharacterList;

        // アンドゥ/やり直し管理
        private UndoRedoManager URManager;

        // タイムラインプレイヤー
        private TimelinePlayer TLManager;

        // プロジェクトファイルロードのタスクマネージャー
        private Task<YukkuriMovieMakerProject> loadProjectTask;

        // 発音再成性タスクマネージャー
        private Task regenerateHatsuonTask;

        // アップデートマネージャー
        private YMM3UpdateManager updateManager = new YMM3UpdateManager();

        // バックアップ生成用のタイマー
        private System.Windows.Threading.DispatcherTimer backupTimer = new System.Windows.Threading.DispatcherTimer();

        // エディタウインドウのリサイズが実行中かどうかのフラグ
        private bool EditWindowResizeFlag = false;

        // ドラッグ＆ドロップでシークした時に自動停止する経験をしたかどうかのフラグ
        private bool isSeekingWithPlay = false;

        // 再起動フラグ
        private bool isRestart = false;

        /// <summary>
        /// プレイ一時停止ボタンバインディング用コマンド
        /// </summary>
        private DelegateCommand PlayPauseCommand
        {
            // The command properties below all follow this pattern: the value lives in a
            // dependency property registered on MainWindow, loadProject assigns a new
            // DelegateCommand to each one on every project load, and the KeyBinding objects it
            // creates hold those instances.
            get { return (DelegateCommand)GetValue(PlayPauseCommandProperty); }
            set { SetValue(PlayPauseCommandProperty, value); }
        }
        /// <summary>
        /// プレイ一時停止ボタンバインディング用コマンドプロパティ
        /// </summary>
        private DependencyProperty PlayPauseCommandProperty = DependencyProperty.Register("PlayPauseCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// プレイ一時停止ボタンバインディング用コマンドプロパティ（2）
        /// </summary>
        private DependencyProperty PlayPauseCommand2Property = DependencyProperty.Register("PlayPauseCommand2", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// アンドゥコマンド
        /// </summary>
        private DelegateCommand UndoCommand
        {
            get { return (DelegateCommand)GetValue(UndoCommandProperty); }
            set { SetValue(UndoCommandProperty, value); }
        }
        /// <summary>
        /// アンドゥコマンドプロパティ
        /// </summary>
        private DependencyProperty UndoCommandProperty = DependencyProperty.Register("UndoCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// やり直しコマンド
        /// </summary>
        private DelegateCommand RedoCommand
        {
            get { return (DelegateCommand)GetValue(RedoCommandProperty); }
            set { SetValue(RedoCommandProperty, value); }
        }
        /// <summary>
        /// やり直しコマンドプロパティ
        /// </summary>
        private DependencyProperty RedoCommandProperty = DependencyProperty.Register("RedoCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 削除コマンド
        /// </summary>
        private DelegateCommand DeleteCommand
        {
            get { return (DelegateCommand)GetValue(DeleteCommandProperty); }
            set { SetValue(DeleteCommandProperty, value); }
        }
        /// <summary>
        /// 削除コマンドプロパティ
        /// </summary>
        private DependencyProperty DeleteCommandProperty = DependencyProperty.Register("DeleteCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// プロジェクト保存コマンド
        /// </summary>
        private DelegateCommand SaveProjectCommand
        {
            get { return (DelegateCommand)GetValue(SaveProjectCommandProperty); }
            set { SetValue(SaveProjectCommandProperty, value); }
        }
        /// <summary>
        /// プロジェクト保存コマンドプロパティ
        /// </summary>
        private DependencyProperty SaveProjectCommandProperty = DependencyProperty.Register("SaveProjectCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// プロジェクト上書き保存コマンド
        /// </summary>
        private DelegateCommand SaveOverwriteCommand
        {
            get { return (DelegateCommand)GetValue(SaveOverwriteCommandProperty); }
            set { SetValue(SaveOverwriteCommandProperty, value); }
        }
        /// <summary>
        /// プロジェクト上書き保存コマンドプロパティ
        /// </summary>
        private DependencyProperty SaveOverwriteCommandProperty = DependencyProperty.Register("SaveOverwriteCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// プロジェクト読込コマンド
        /// </summary>
        private DelegateCommand LoadProjectCommand
        {
            get { return (DelegateCommand)GetValue(LoadProjectCommandProperty); }
            set { SetValue(LoadProjectCommandProperty, value); }
        }
        /// <summary>
        /// プロジェクト読込コマンドプロパティ
        /// </summary>
        private DependencyProperty LoadProjectCommandProperty = DependencyProperty.Register("LoadProjectCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 出力ファイル生成コマンド
        /// </summary>
        private DelegateCommand OutputExoCommand
        {
            get { return (DelegateCommand)GetValue(OutputExoCommandProperty); }
            set { SetValue(OutputExoCommandProperty, value); }
        }
        /// <summary>
        /// 出力ファイル生成コマンドプロパティ
        /// </summary>
        private DependencyProperty OutputExoCommandProperty = DependencyProperty.Register("OutputExoCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// キャラクター選択項目変更（下へ）コマンド
        /// </summary>
        private DelegateCommand SelectCharacterDownCommand
        {
            get { return (DelegateCommand)GetValue(SelectCharacterDownCommandProperty); }
            set { SetValue(SelectCharacterDownCommandProperty, value); }
        }
        /// <summary>
        /// キャラクター選択項目変更（下へ）コマンドプロパティ
        /// </summary>
        private DependencyProperty SelectCharacterDownCommandProperty = DependencyProperty.Register("SelectCharacterDownCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// キャラクター選択項目変更（上へ）コマンド
        /// </summary>
        private DelegateCommand SelectCharacterUpCommand
        {
            get { return (DelegateCommand)GetValue(SelectCharacterUpCommandProperty); }
            set { SetValue(SelectCharacterUpCommandProperty, value); }
        }
        /// <summary>
        /// キャラクター選択項目変更（上へ）コマンドプロパティ
        /// </summary>
        private DependencyProperty SelectCharacterUpCommandProperty = DependencyProperty.Register("SelectCharacterUpCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// キャラクター変更コマンド
        /// </summary>
        private DelegateCommand ChangeCharacterCommand
        {
            get { return (DelegateCommand)GetValue(ChangeCharacterCommandProperty); }
            set { SetValue(ChangeCharacterCommandProperty, value); }
        }
        /// <summary>
        /// キャラクター変更コマンドプロパティ
        /// </summary>
        private DependencyProperty ChangeCharacterCommandProperty = DependencyProperty.Register("ChangeCharacterCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 挿入モード変更コマンド
        /// </summary>
        private DelegateCommand ChangeAddModeCommand
        {
            get { return (DelegateCommand)GetValue(ChangeAddModeCommandProperty); }
            set { SetValue(ChangeAddModeCommandProperty, value); }
        }
        /// <summary>
        /// 挿入モード変更コマンドプロパティ
        /// </summary>
        private DependencyProperty ChangeAddModeCommandProperty = DependencyProperty.Register("ChangeAddModeCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 音声アイテム挿入コマンド
        /// </summary>
        private DelegateCommand AddVoiceItemCommand
        {
            get { return (DelegateCommand)GetValue(AddVoiceItemCommandProperty); }
            set { SetValue(AddVoiceItemCommandProperty, value); }
        }
        /// <summary>
        /// 音声アイテム挿入コマンドプロパティ
        /// </summary>
        private DependencyProperty AddVoiceItemCommandProperty = DependencyProperty.Register("AddVoiceItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 動画アイテム挿入コマンド
        /// </summary>
        private DelegateCommand AddVideoItemCommand
        {
            get { return (DelegateCommand)GetValue(AddVideoItemCommandProperty); }
            set { SetValue(AddVideoItemCommandProperty, value); }
        }
        /// <summary>
        /// 動画アイテム挿入コマンドプロパティ
        /// </summary>
        private DependencyProperty AddVideoItemCommandProperty = DependencyProperty.Register("AddVideoItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 字幕アイテム挿入コマンド
        /// </summary>
        private DelegateCommand AddJimakuItemCommand
        {
            get { return (DelegateCommand)GetValue(AddJimakuItemCommandProperty); }
            set { SetValue(AddJimakuItemCommandProperty, value); }
        }
        /// <summary>
        /// 字幕アイテム挿入コマンドプロパティ
        /// </summary>
        private DependencyProperty AddJimakuItemCommandProperty = DependencyProperty.Register("AddJimakuItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 表情差分アイテム挿入コマンド
        /// </summary>
        private DelegateCommand AddFaceSetItemCommand
        {
            get { return (DelegateCommand)GetValue(AddFaceSetItemCommandProperty); }
            set { SetValue(AddFaceSetItemCommandProperty, value); }
        }
        /// <summary>
        /// 表情差分アイテム挿入コマンドプロパティ
        /// </summary>
        private DependencyProperty AddFaceSetItemCommandProperty = DependencyProperty.Register("AddFaceSetItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 音声ファイルアイテム挿入コマンド
        /// </summary>
        private DelegateCommand AddAudioItemCommand
        {
            get { return (DelegateCommand)GetValue(AddAudioItemCommandProperty); }
            set { SetValue(AddAudioItemCommandProperty, value); }
        }
        /// <summary>
        /// 音声ファイルアイテム挿入コマンドプロパティ
        /// </summary>
        private DependencyProperty AddAudioItemCommandProperty = DependencyProperty.Register("AddAudioItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 画像アイテム挿入コマンド
        /// </summary>
        private DelegateCommand AddImageItemCommand
        {
            get { return (DelegateCommand)GetValue(AddImageItemCommandProperty); }
            set { SetValue(AddImageItemCommandProperty, value); }
        }
        /// <summary>
        /// 画像アイテム挿入コマンドプロパティ
        /// </summary>
        private DependencyProperty AddImageItemCommandProperty = DependencyProperty.Register("AddImageItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 図形アイテム挿入コマンド
        /// </summary>
        private DelegateCommand AddShapeItemCommand
        {
            get { return (DelegateCommand)GetValue(AddShapeItemCommandProperty); }
            set { SetValue(AddShapeItemCommandProperty, value); }
        }
        /// <summary>
        /// 図形アイテム挿入コマンドプロパティ
        /// </summary>
        private DependencyProperty AddShapeItemCommandProperty = DependencyProperty.Register("AddShapeItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// アイテムのコピーコマンド
        /// </summary>
        private DelegateCommand CopyItemCommand
        {
            get { return (DelegateCommand)GetValue(CopyItemCommandProperty); }
            set { SetValue(CopyItemCommandProperty, value); }
        }
        /// <summary>
        /// アイテムのコピーコマンドプロパティ
        /// </summary>
        private DependencyProperty CopyItemCommandProperty = DependencyProperty.Register("CopyItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// アイテムの貼り付けコマンド
        /// </summary>
        private DelegateCommand PasteItemCommand
        {
            get { return (DelegateCommand)GetValue(PasteItemCommandProperty); }
            set { SetValue(PasteItemCommandProperty, value); }
        }
        /// <summary>
        /// アイテムの貼り付けコマンドプロパティ
        /// </summary>
        private DependencyProperty PasteItemCommandProperty = DependencyProperty.Register("PasteItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// アイテムの切り取りコマンド
        /// </summary>
        private DelegateCommand CutItemCommand
        {
            get { return (DelegateCommand)GetValue(CutItemCommandProperty); }
            set { SetValue(CutItemCommandProperty, value); }
        }
        /// <summary>
        /// アイテムの切り取りコマンドプロパティ
        /// </summary>
        private DependencyProperty CutItemCommandProperty = DependencyProperty.Register("CutItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// 全アイテム選択コマンド
        /// </summary>
        private DelegateCommand SelectAllItemCommand
        {
            get { return (DelegateCommand)GetValue(SelectAllItemCommandProperty); }
            set { SetValue(SelectAllItemCommandProperty, value); }
        }
        /// <summary>
        /// 全アイテム選択コマンドプロパティ
        /// </summary>
        private DependencyProperty SelectAllItemCommandProperty = DependencyProperty.Register("SelectAllItemCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// ウインドウ切り替えコマンド
        /// </summary>
        private DelegateCommand ChangeWindowCommand
        {
            get { return (DelegateCommand)GetValue(ChangeWindowCommandProperty); }
            set { SetValue(ChangeWindowCommandProperty, value); }
        }
        /// <summary>
        /// ウインドウ切り替えコマンドプロパティ
        /// </summary>
        private DependencyProperty ChangeWindowCommandProperty = DependencyProperty.Register("ChangeWindowCommand", typeof(DelegateCommand), typeof(MainWindow));

        /// <summary>
        /// ウインドウ位置初期化コマンド
        /// </summary>
        private DelegateCommand ResetWindowPositionCommand
        {
            get { return (DelegateCommand)GetValue(ResetWindowPositionCommandProperty); }
            set { SetValue(ResetWindowPositionCommandProperty, value); }
        }
        /// <summary>
        /// ウインドウ位置初期化コマンドプロパティ
        /// </summary>
        private DependencyProperty ResetWindowPositionCommandProperty = DependencyProperty.Register("ResetWindowPositionCommand", typeof(DelegateCommand), typeof(MainWindow));

        

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="args">コマンド引数</param>
        public MainWindow(string[] args)
        {
            // WPF関連の例外をキャッチするためのイベントハンドラを登録
            System.Windows.Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);

            // 非WPF関連の致命的な例外をキャッチするためのイベントハンドラを登録
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // Both unhandled-exception handlers are attached before the XAML tree is built; each
            // writes an emergency backup of ViewModel and normally ends the application, though
            // the dispatcher handler can also swallow an exception and keep running.
            InitializeComponent();
            // The arguments are only stored here; Window_Loaded reads startupArgs[0] after the
            // default empty project exists, so a project named on the command line replaces that
            // default.
            startupArgs = args;
        }
        /// <summary>
        /// 致命的な例外が発生した場合
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This event can be raised on any thread, so all dialog and file work is marshalled
            // onto the UI thread with a blocking Invoke; the flag and Shutdown below run only
            // after that work has returned.
            this.Dispatcher.Invoke(new Action(() =>
            {
                bool isBackupCreated = false;
                // The backup name embeds a 16-digit timestamp (year through hundredths of a
                // second), so backup names sort in time order as plain strings; Window_Loaded,
                // backupTimer_Tick and loadBackupFilesMenu rely on the same format.
                string fileName = AppSetting.GetInstance().BackupPath + "\\YMMBackup_" + DateTime.Now.ToString("yyyyMMddHHmmssff") + ".ymmp";
                try
                {
                    // The save attempt has its own empty catch so that an exception while saving
                    // cannot stop the exception window and notices that follow.
                    try
                    {
                        // バックアップの作成
                        if (Directory.Exists(AppSetting.GetInstance().BackupPath) && !File.Exists(fileName))
                        {
                            // Emergency and timed backups pass false as the third argument to
                            // SaveProject, while every save started by the user passes true.
                            YukkuriMovieMakerProject.SaveProject(fileName, this.ViewModel, false);
                            isBackupCreated = true;
                        }
                    }
                    catch { }
                    // COM, out-of-memory and access-violation exceptions skip the exception window
                    // entirely; for them only the backup notice, if a backup was written, is shown
                    // before shutdown.
                    if (!(e.ExceptionObject is COMException) && !(e.ExceptionObject is OutOfMemoryException) && !(e.ExceptionObject is AccessViolationException))
                    {
                        // 例外出力ウインドウの表示
                        ExceptionMessage win = new ExceptionMessage((Exception)e.ExceptionObject, this.ViewModel, false);
                        win.ShowDialog();
                    }
                }
                catch(Exception ex)
                {
                    try
                    {
                        // If showing the exception window itself throws, a plain message box
                        // reports that secondary error; this box is guarded too, so nothing thrown
                        // here leaves the handler.
                        MessageBox.Show(this, "深刻なエラーが発生しました。ゆっくりMovieMakerを終了します。\n" + ex.Message);
                    }
                    catch { }
                } 
                // バックアップの完了通知
                try
                {
                    // isBackupCreated is true only when the target file did not exist beforehand
                    // and SaveProject returned without throwing, so the path shown always names a
                    // file written in this handler.
                    if (isBackupCreated)
                    {
                        MessageBox.Show(this, "プロジェクトのバックアップが作成されました。\n以下のファイルからプロジェクトの復旧が可能です。\n\n" + fileName);
                    }
                }
                catch{ }
            }));

            // Keeping this true means Window_Closed never writes false into the settings for this
            // run, so the flag set to true at startup survives and the next start treats this run
            // as abnormal.
            isAbnormalEndFlag = true;

            // ゆっくりMovieMakerを終了
            System.Windows.Application.Current.Shutdown();
        }
        /// <summary>
        /// 例外が発生した場合
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {

            // This handler runs on the UI thread for exceptions thrown from dispatcher work;
            // unlike the domain handler it can mark the exception as handled and let the
            // application carry on.
            bool isBackupCreated = false;
            string fileName = AppSetting.GetInstance().BackupPath + "\\YMMBackup_" + DateTime.Now.ToString("yyyyMMddHHmmssff") + ".ymmp";
            try
            {
                // The backup is written before the decision on whether the exception is fatal, so
                // an exception that is then ignored can still leave a backup file behind, and no
                // notice is shown for it because of the early return.
                try
                {
                    // バックアップの作成
                    if (Directory.Exists(AppSetting.GetInstance().BackupPath) && !File.Exists(fileName))
                    {
                        YukkuriMovieMakerProject.SaveProject(fileName, this.ViewModel, false);
                        isBackupCreated = true;
                    }
                }
                catch { }
                // Worked case: a stack trace containing no frame from the YukkuriMovieMaker_v3
                // namespace, for an exception that is neither out-of-memory nor an access
                // violation, is marked handled and the application keeps running; a stack trace
                // naming the namespace, or either of those two types, continues on to the shutdown
                // path.
                if (!System.Text.RegularExpressions.Regex.IsMatch(e.Exception.StackTrace, "YukkuriMovieMaker_v3") && !(e.Exception is OutOfMemoryException) && !(e.Exception is AccessViolationException))
                {
                    // ゆっくりMovieMaker自身と無関係な例外は
                    // 異常終了させずに、例外処理を続行する。
                    e.Handled = true;
                    return;
                }
                // Here only COM and out-of-memory exceptions skip the exception window, so an
                // access violation that reaches this point still gets it.
                if (!(e.Exception is COMException) && !(e.Exception is OutOfMemoryException))
                {
                    // 例外出力ウインドウの表示
                    ExceptionMessage win = new ExceptionMessage(e.Exception, this.ViewModel, false);
                    win.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show(this, "深刻なエラーが発生しました。ゆっくりMovieMakerを終了します。\n" + ex.Message);
                }
                catch { }
            } 
            // バックアップの完了通知
            try
            {
                if (isBackupCreated)
                {
                    MessageBox.Show(this, "プロジェクトのバックアップが作成されました。\n以下のファイルからプロジェクトの復旧が可能です。\n\n" + fileName);
                }
            }
            catch { }
            // Setting the flag before Shutdown keeps the startup value of true in the settings, as
            // in the domain handler; Handled stops the dispatcher from treating the exception as
            // unhandled, and Shutdown is guarded against a null Application.Current.
            isAbnormalEndFlag = true;

            // 例外を処理済に変更
            e.Handled = true;

            // ゆっくりMovieMakerを終了
            if(System.Windows.Application.Current != null) System.Windows.Application.Current.Shutdown();
        }
        /// <summary>
        /// 実行ファイルからの相対パスでファイルの存在確認する。
        /// 存在しない場合はエラーメッセージを追記する。
        /// </summary>
        /// <param name="path">相対パス</param>
        /// <param name="message">エラーメッセージ</param>
        private bool checkFile(string path, ref string message)
        {
            // Runs of backslashes collapse to one before the check, so a path such as
            // C:\app\\Resources\a.ps built by joining ExeDirectory with "\\Resources\\..." is
            // tested as C:\app\Resources\a.ps.
            if (!File.Exists(System.Text.RegularExpressions.Regex.Replace(path, @"\\+", @"\")))
            {
                // Each missing path is appended on its own line, so the caller can collect every
                // missing file into one message instead of stopping at the first.
                message += System.Text.RegularExpressions.Regex.Replace(path, @"\\+", @"\") + "\n";
                return false;
            }
            return true;
        }
        /// <summary>
        /// ゆっくりMovieMaker読み込み完了
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Every resource is checked even after one is missing, with aborted only ever turned
            // on, so the single dialog below lists all missing files at once.
            bool aborted = false;
            string abortedMessage = "ゆっくりMovieMakerが正常に配置されていません。\n" +
                "zipファイルを解凍してからゆっくりMovieMakerを起動してください。\n\n" +
                "ファイルの解凍方法がわからない場合、自己解凍形式のファイルをご利用ください。\n\n" +
                "以下のファイルが見つかりません。\n";
            if (!checkFile(AppSetting.ExeDirectory + "\\Resources\\rotation.cur", ref abortedMessage))
            {
                aborted = true;
            }
            if (!checkFile(AppSetting.ExeDirectory + "\\Resources\\@キャラ素材.anm", ref abortedMessage))
            {
                aborted = true;
            }
            if (!checkFile(AppSetting.ExeDirectory + "\\Resources\\grayscale.ps", ref abortedMessage))
            {
                aborted = true;
            }
            if (!checkFile(AppSetting.ExeDirectory + "\\Resources\\multiplyBlend.ps", ref abortedMessage))
            {
                aborted = true;
            }
            if (!checkFile(AppSetting.ExeDirectory + "\\Resources\\shadow.ps", ref abortedMessage))
            {
                aborted = true;
            }
            if (!checkFile(AppSetting.ExeDirectory + "\\Resources\\shikisouConverter.ps", ref abortedMessage))
            {
                aborted = true;
            }
            if (!checkFile(AppSetting.ExeDirectory + "\\Resources\\through.ps", ref abortedMessage))
            {
                aborted = true;
            }
            if (aborted)
            {
                MessageBox.Show(this, abortedMessage);
                // Environment.Exit ends the process at once, so none of this window's Closing or
                // Closed handlers run and no settings or character file are written for an aborted
                // start.
                Environment.Exit(0);
                return;
            }

            // 旧更新先を現在の更新先に切り替える。
            if (AppSetting.GetInstance().UpdateBaseURL == "http://ymm-old.example/Install/YukkuriMovieMaker_v3/")
            {
                // When the stored update base address equals one fixed older value it is rewritten
                // to the current one before the update manager is started below.
                AppSetting.GetInstance().UpdateBaseURL = "http://ymm-site.example/Install/YukkuriMovieMaker_v3/";
            }

            // 更新チェック
            updateManager.FoundUpdate += new EventHandler(updateManager_FoundUpdate);
            updateManager.UpdateFilesDownloaded += new EventHandler(updateManager_UpdateFilesDownloaded);
            updateManager.PushRestart += new EventHandler(updateManager_PushRestart);
            // The three handlers are attached before CheckUpdate is called so that any event the
            // check raises reaches them; the help menu calls CheckUpdate again with a different
            // argument.
            updateManager.CheckUpdate(0);

            // 異常動作防止のため処理メソッドを切り替える。
            if (AppSetting.GetInstance().ProjectPreview == ProjectPreview.DirectShowDES)
            {
                // A stored DirectShowDES preview method is replaced with UIPreviewDS_VMR9 on every
                // start, so the player created by loadProject at startup never uses DirectShowDES
                // from this setting.
                AppSetting.GetInstance().ProjectPreview = ProjectPreview.UIPreviewDS_VMR9;
            }

            // 読み変換用の辞書が無ければ、IMEに切り替える。
            if ( ( AppSetting.GetInstance().SpeakableTextConverter == SpeakableTextConverter.Mecab
                && !File.Exists(AppSetting.ExeDirectory+"\\dic\\ipadic\\sys.dic") )
                ||
                ( AppSetting.GetInstance().SpeakableTextConverter == SpeakableTextConverter.Mecab_Unidic
                && !File.Exists(AppSetting.ExeDirectory + "\\dic\\unidic\\sys.dic") ))
            {
                AppSetting.GetInstance().SpeakableTextConverter = SpeakableTextConverter.IME;
            }

            // 素材フォルダの古い仕様を使っている場合はフォルダをリネームして実装通りの配置にしなおす。
            if (TimelineUtil.IsPath(AppSetting.GetInstance().CharacterSozaiPath) 
                && Path.IsPathRooted(AppSetting.GetInstance().CharacterSozaiPath)
                && Directory.Exists(AppSetting.GetInstance().CharacterSozaiPath) ) 
            {
                // The character material folder is only reorganised when the setting is a path, is
                // rooted and exists; relative or missing paths are left alone. The settings dialog
                // handler repeats the same check after the user may have changed the path.
                TimelineUtil.RenameOldCharacterSozai( AppSetting.GetInstance().CharacterSozaiPath + Path.DirectorySeparatorChar );
            }

            // 初回起動時は操作説明。アップデート直後はリリースノートを開く。
            if (AppSetting.GetInstance().LastVersion == "0.0.0.0")
            {
                openTextFile(AppSetting.ExeDirectory + "\\Readme.txt");
            }
            if (AppSetting.GetInstance().LastVersion != AppSetting.Version.ToString())
            {
                openTextFile(AppSetting.ExeDirectory + "\\ChangeLog.txt");
                // Storing the running version means the release notes open once per new version;
                // the value is written to disk by AppSetting.Save at the end of this method.
                AppSetting.GetInstance().LastVersion = AppSetting.Version.ToString();
            }



            // isLoadedCharacter together with the null and empty tests below decides whether the
            // saved character list is used or replaced by defaults.
            bool isLoadedCharacter = false;

            // キャラクター情報初期化
            CharacterSetting.SetCharacterList(new ObservableCollection<CharacterSetting>());

            // キャラクター設定読み込み
            if (File.Exists(AppSetting.ExeDirectory + "characters.xml"))
            {
                try
                {
                    // characters.xml is read from ExeDirectory with the same serializer type that
                    // Window_Closed uses to write it.
                    using (FileStream fs = new FileStream(AppSetting.ExeDirectory + "characters.xml", FileMode.Open))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(Array<CharacterSetting>));
                        // The deserialized Array<CharacterSetting> is cast to
                        // ObservableCollection<CharacterSetting>; a failed cast or malformed XML
                        // lands in the catch below and counts as no saved list.
                        CharacterList = (ObservableCollection<CharacterSetting>)serializer.Deserialize(fs);
                        isLoadedCharacter = true;
                    }
                }
                catch
                {
                    isLoadedCharacter = false;
                }
            }
            // Defaults are built when the file is absent, unreadable, deserializes to null or
            // holds zero characters, so CharacterList always has at least five entries after this
            // block.
            if (!isLoadedCharacter || CharacterList == null || CharacterList.Count == 0)
            {
                // ロードに失敗した場合はニコ動ゆっくり達の初期値を読み込む
                CharacterList = new ObservableCollection<CharacterSetting>();
                // The first five defaults take their voices by position in ControlUtil.VoiceList,
                // so that list must hold at least three entries; fields not set here keep
                // CharacterSetting's own defaults.
                CharacterList.Add(new CharacterSetting()
                {
                    Name = "ゆっくり霊夢",
                    Voice = ControlUtil.VoiceList[0],
                });
                CharacterList.Add(new CharacterSetting()
                {
                    Name = "ゆっくり魔理沙",
                    Voice = ControlUtil.VoiceList[1],
                    HeadColor = Color.FromRgb(128, 64, 0),
                    FootColor = Color.FromRgb(255, 255, 0),
                });
                CharacterList.Add(new CharacterSetting()
                {
                    Name = "ゆっくり妖夢",
                    Voice = ControlUtil.VoiceList[0],
                    Rate = 130,
                    Speed = 76,
                    HeadColor = Color.FromRgb(128, 128, 128),
                    FootColor = Color.FromRgb(192, 192, 192),
                });
                CharacterList.Add(new CharacterSetting()
                {
                    Name = "きめぇ丸",
                    Voice = ControlUtil.VoiceList[2],
                    Rate = 140,
                    Speed = 71,
                    HeadColor = Color.FromRgb(0, 0, 0),
                    FootColor = Color.FromRgb(128, 128, 128),
                });
                CharacterList.Add(new CharacterSetting()
                {
                    Name = "ゆっくり早苗",
                    Voice = ControlUtil.VoiceList[1],
                    Rate = 135,
                    Speed = 73,
                    HeadColor = Color.FromRgb(0, 64, 0),
                    FootColor = Color.FromRgb(128, 255, 0),
                });
                
                // Two further defaults are added only when a voice with the matching Name is
                // present in VoiceList; each match adds one character, so with neither voice
                // present the list keeps five entries.
                foreach (VoiceSetting v in ControlUtil.VoiceList)
                {
                    if (v.Name == "aq_defo1")
                    {
                        CharacterList.Add(new CharacterSetting()
                        {
                            Name = "デフォ子",
                            Voice = v,
                            Speed = 102,
                            HeadColor = Color.FromRgb(64, 0, 64),
                            FootColor = Color.FromRgb(128, 128, 192),
                        });
                    }
                    else if (v.Name == "aq_teto1")
                    {
                        CharacterList.Add(new CharacterSetting()
                        {
                            Name = "テト",
                            Voice = v,
                            Speed = 93,
                            HeadColor = Color.FromRgb(128, 0, 0),
                            FootColor = Color.FromRgb(255, 128, 128),
                        });
                    }
                };
                
                
                
            }
            YukkuriMovieMakerProject project = new YukkuriMovieMakerProject();
            // A zero in any of these defaults means the setting is unset and the new project keeps
            // its own initial value; Window_Closing_1 stores the last project's FPS, size and Hz
            // here so the next start reuses them.
            if (AppSetting.GetInstance().DefaultVideoFPS != 0) { project.FPS = AppSetting.GetInstance().DefaultVideoFPS; }
            if (AppSetting.GetInstance().DefaultVideoHeight != 0) { project.Height = AppSetting.GetInstance().DefaultVideoHeight; }
            if (AppSetting.GetInstance().DefaultVideoHz != 0) { project.Hz = AppSetting.GetInstance().DefaultVideoHz; }
            if (AppSetting.GetInstance().DefaultVideoWidth != 0) { project.Width = AppSetting.GetInstance().DefaultVideoWidth; }
            try
            {
                // loadProject creates TLManager, so it must run before the player is used below;
                // an IOException here is treated as a broken installation and ends the process
                // after the message.
                loadProject(project);
            }
            catch (IOException ex)
            {
                MessageBox.Show(this, "ゆっくりMovieMakerの起動に失敗しました。ソフトを終了します。\n" + ex.Message + "\n\n以下の理由が考えられます：\n・zipファイルを解凍せずにYukkuriMovieMaker_v3.exeを実行した。\n・ゆっくりMovieMakerを「C:\\Program Files」に配置した。");
                Environment.Exit(0);
                return;
            }
            // Rendering is started separately after loadProject, in the same order as the
            // new-project menu and the background file load use.
            TLManager.LoadProject();

            AppSetting.GetInstance().CharacterDefault.COBaseSetting.Initialize();
            if (CharacterList.Count > 0)
            {
                // The dictionary editor's preview volume is the player volume times the first
                // character's volume; the fallback of the player volume times 50 matches the
                // settings dialog and VolumeSlider_ValueChanged.
                DEControl.Volume = TLManager.Volume * CharacterList[0].Volume;
            }
            else
            {
                DEControl.Volume = TLManager.Volume * 50;
            }

            {
                // The tool windows get this window as Owner, and the saved layout is applied, only
                // when this window is found in Application.Current.Windows; otherwise they stay
                // unowned and the layout block below is skipped.
                bool isInApplicationWindows = false;
                foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
                {
                    if (w == this)
                    {
                        isInApplicationWindows = true;
                        break;
                    }
                }

                // 各ウインドウの初期化
                // タイムラインウインドウ
                TLWindow.Content = TLControl;
                if (isInApplicationWindows) TLWindow.Owner = this;
                TLWindow.ShowInTaskbar = false;
                TLWindow.WindowStyle = WindowStyle.ToolWindow;
                TLWindow.Width = 700;
                TLWindow.Height = 300;
                // Closing on every tool window is routed to Window_Closing, which hides it
                // instead, so the same Window object can be shown again from the View menu for the
                // whole session.
                TLWindow.Closing += new CancelEventHandler(Window_Closing);
                TLControl.EditControl = EditControl;
                TLControl.EditWindow = EditWindow;
                TLControl.CEWindow = CEWindow;
                TLControl.LayerHeight = AppSetting.GetInstance().LayerHeight;
                // Items are drawn 4 units shorter than their layer height; the settings dialog
                // handler reapplies the same pair after the setting changes.
                TLControl.ItemHeight = AppSetting.GetInstance().LayerHeight - 4;

                // アイテム編集ウインドウ
                EditWindow.Content = EditControl;
                EditWindow.Title = "アイテム編集";
                if (isInApplicationWindows) EditWindow.Owner = this;
                EditWindow.ShowInTaskbar = false;
                EditWindow.WindowStyle = WindowStyle.ToolWindow;
                EditWindow.Width = 530;
                // With IsFixItemEditor on, the editor's height follows its content while its width
                // stays at the 530 set above.
                if (AppSetting.GetInstance().IsFixItemEditor) EditWindow.SizeToContent = SizeToContent.Height;
                EditWindow.Closing += new CancelEventHandler(Window_Closing);
                // When the item editor loses activation and an item is being edited, keyboard
                // focus is moved back to the editor body.
                EditWindow.Deactivated += (s, a) =>
                {
                    if (EditControl.DataContext != null && EditControl != null && EditControl.body != null)
                        EditControl.body.Focus();
                };
                // A manual resize turns SizeToContent to Manual in WPF; with IsFixItemEditor on
                // this queues one restore of SizeToContent.Height at ApplicationIdle priority, and
                // EditWindowResizeFlag stops further SizeChanged events from queueing more until
                // that restore has run.
                EditWindow.SizeChanged += (s, a) =>
                {
                    if (AppSetting.GetInstance().IsFixItemEditor && !EditWindowResizeFlag)
                    {
                        EditWindowResizeFlag = true;
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            EditWindow.SizeToContent = SizeToContent.Height;
                            EditWindowResizeFlag = false;
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                };
                // Key presses in the item editor also pass through this_PreviewKeyDown, so Space
                // toggles playback there unless a TextBox has focus.
                EditWindow.PreviewKeyDown += this_PreviewKeyDown;
                EditControl.DEWindow = DEWindow;
                EditControl.DEControl = DEControl;
                EditControl.CharacterSozaiPath = AppSetting.GetInstance().CharacterSozaiPath;
                // The preview visibility follows the UseCharacterObjectPoreview setting; the
                // settings dialog handler reapplies it after a change.
                EditControl.CharacterObjectPreviewVisibility = AppSetting.GetInstance().UseCharacterObjectPoreview ? Visibility.Visible : Visibility.Collapsed;

                // キャラクター編集ウインドウ
                CEWindow.Content = CharacterEditControl;
                CEWindow.Title = "キャラクター編集";
                if (isInApplicationWindows) CEWindow.Owner = this;
                CEWindow.ShowInTaskbar = false;
                CEWindow.WindowStyle = WindowStyle.ToolWindow;
                CEWindow.Width = 640;
                CEWindow.Height = 360;
                CEWindow.Closing += new CancelEventHandler(Window_Closing);
                // As with the item editor, losing activation moves focus back to the character
                // editor body while a character list is bound.
                CEWindow.Deactivated += (s, a) =>
                {
                    if (CharacterEditControl.DataContext != null)
                        CharacterEditControl.body.Focus();
                };
                // The character editor's material path comes from the same setting as the item
                // editor's and is also refreshed after the settings dialog closes.
                CharacterEditControl.singleCharacterEditor.CharacterSozaiPath = AppSetting.GetInstance().CharacterSozaiPath;

                // バージョン情報ウインドウ
                VIWindow.Content = VersionInfo;
                VIWindow.Title = "バージョン情報";
                if (isInApplicationWindows) VIWindow.Owner = this;
                VIWindow.ShowInTaskbar = false;
                VIWindow.WindowStyle = WindowStyle.ToolWindow;
                VIWindow.Width = 500;
                VIWindow.Height = 300;
                VIWindow.Closing += new CancelEventHandler(Window_Closing);

                // 更新確認
                UMWindow.Content = UMControl;
                // The update window's DataContext is the same updateManager whose events this
                // window handles, so its contents follow that shared object.
                UMWindow.DataContext = updateManager;
                UMWindow.Title = "更新確認";
                if (isInApplicationWindows) UMWindow.Owner = this;
                UMWindow.ShowInTaskbar = false;
                UMWindow.WindowStyle = WindowStyle.ToolWindow;
                UMWindow.Width = 300;
                UMWindow.SizeToContent = SizeToContent.Height;
                // The update window has a fixed 300 width and no resizing; its height follows
                // content, and the width is forced again after a saved layout is restored.
                UMWindow.ResizeMode = ResizeMode.NoResize;
                UMWindow.Closing += new CancelEventHandler(Window_Closing);

                // 辞書編集ウインドウ
                DEWindow.Content = DEControl;
                // The dictionary editor is given the settings' Dictionary object when the window
                // is set up.
                DEControl.WordDic = AppSetting.GetInstance().Dictionary;
                DEWindow.Title = "辞書";
                if (isInApplicationWindows) DEWindow.Owner = this;
                DEWindow.ShowInTaskbar = false;
                DEWindow.WindowStyle = WindowStyle.ToolWindow;
                DEWindow.Width = 480;
                DEWindow.Height = 320;
                DEWindow.Closing += new CancelEventHandler(Window_Closing);

                //キャラクターオブジェクト管理ウインドウ
                if (isInApplicationWindows) COMWindow.Owner = this;
                COMWindow.ShowInTaskbar = false;
                COMWindow.WindowStyle = WindowStyle.ToolWindow;
                // The character-object manager window is reused through hide-on-close like the
                // other tool windows.
                COMWindow.Closing += new CancelEventHandler(Window_Closing);

                // データの反映
                if (isInApplicationWindows)
                {
                    // ウインドウの大きさと初期座標を前回終了時のものに復元
                    if (AppSetting.GetInstance().WindowStatus.ContainsKey("MainWindow"))
                    {
                        // Each window with a saved entry gets its state back through GetStatus; a
                        // window without one, as on a first start, is shown instead, so every tool
                        // window appears at least once before any layout is stored.
                        AppSetting.GetInstance().WindowStatus["MainWindow"].GetStatus(this);
                    }

                    if (AppSetting.GetInstance().WindowStatus.ContainsKey("TLWindow"))
                    {
                        AppSetting.GetInstance().WindowStatus["TLWindow"].GetStatus(TLWindow);
                    }
                    else
                    {
                        TLWindow.Show();
                    }
                    // The character-object timeline row height is restored from settings;
                    // Window_Closing_1 writes the current height back.
                    TLControl.COBaseTimelineRow.Height = new GridLength(AppSetting.GetInstance().COBaseTimelineHeight);
                    if (AppSetting.GetInstance().WindowStatus.ContainsKey("EditWindow"))
                    {
                        AppSetting.GetInstance().WindowStatus["EditWindow"].GetStatus(EditWindow);
                    }
                    else
                    {
                        EditWindow.Show();
                    }
                    if (AppSetting.GetInstance().WindowStatus.ContainsKey("CEWindow"))
                    {
                        AppSetting.GetInstance().WindowStatus["CEWindow"].GetStatus(CEWindow);
                    }
                    else
                    {
                        CEWindow.Show();
                    }
                    if (AppSetting.GetInstance().WindowStatus.ContainsKey("VIWindow"))
                    {
                        AppSetting.GetInstance().WindowStatus["VIWindow"].GetStatus(VIWindow);
                    }
                    else
                    {
                        VIWindow.Show();
                    }
                    if (AppSetting.GetInstance().WindowStatus.ContainsKey("UMWindow"))
                    {
                        AppSetting.GetInstance().WindowStatus["UMWindow"].GetStatus(UMWindow);
                        // The width is forced back to 300 after restoring, so a stored width
                        // cannot change the fixed-width update window.
                        UMWindow.Width = 300;
                    }
                    else
                    {
                        UMWindow.Show();
                    }
                    if (AppSetting.GetInstance().WindowStatus.ContainsKey("DEWindow"))
                    {
                        AppSetting.GetInstance().WindowStatus["DEWindow"].GetStatus(DEWindow);
                    }
                    else
                    {
                        DEWindow.Show();
                    }
                    if (AppSetting.GetInstance().WindowStatus.ContainsKey("COMWindow"))
                    {
                        AppSetting.GetInstance().WindowStatus["COMWindow"].GetStatus(COMWindow);
                    }
                    else
                    {
                        COMWindow.Show();
                    }
                }

                // バックアップタイマーのイベントハンドラ登録
                backupTimer.Tick += new EventHandler(backupTimer_Tick);
                // BackupSpan is in minutes; backupTimer_Tick rereads it on every tick, so a
                // changed span takes effect from the tick after the change.
                backupTimer.Interval = TimeSpan.FromMinutes(AppSetting.GetInstance().BackupSpan);
                backupTimer.Start();

                // コマンド引数(プロジェクトファイル名があれば読み込む)
                if (startupArgs != null && startupArgs.Length > 0 && File.Exists(startupArgs[0]) && Path.GetExtension(startupArgs[0]) == ".ymmp")
                {
                    // A first argument is opened only if the file exists and its extension is
                    // exactly ".ymmp" (an ordinal, case-sensitive comparison, so ".YMMP" is not
                    // accepted); a valid argument takes priority over the crash-restore prompt.
                    loadProjectFile(startupArgs[0]);
                }
                else if (AppSetting.GetInstance().IsBackupEnabled && AppSetting.GetInstance().IsAbnormalEndFlag)
                {
                    // バックアップ自動保存が有効
                    // 前回の起動時に異常終了フラグが立っている場合は、バックアップファイルをロードしようかと尋ねるw
                    RememberMessageBox confirmDialog = new RememberMessageBox(this, 7, AppSetting.GetInstance().RememberDialog, "確認", "ソフトウェアの異常終了を検知しました。\n保存済みのバックアップファイルをロードしますか？", new string[] { "はい", "いいえ" });
                    // Only the first button (index 0) starts the restore search; any other answer
                    // keeps the empty default project.
                    if (confirmDialog.ShowRememberDialog() == 0)
                    {
                        // バックアップと保存済みプロジェクトファイル履歴から、日付時刻順に並べて最新のものをロードする
                        string[] files = Directory.GetFiles(AppSetting.GetInstance().BackupPath, "YMMBackup_*.ymmp");
                        // Candidates must be newer than LastLaunchTime, the start time saved by
                        // the previous run; it is read here before this run overwrites it at the
                        // end of the method.
                        List<string> recent = AppSetting.GetInstance().RecentProjects;
                        DateTime lastLaunch = DateTime.ParseExact(AppSetting.GetInstance().LastLaunchTime, "yyyyMMddHHmmssff", null);
                        string loadFilename = "";
                        // lastWriteTime starts at DateTime's minimum value, so it acts as a
                        // running maximum shared by the backup and recent-project loops.
                        DateTime lastWriteTime = new DateTime();
                        bool isBackupFlag = true;

                        foreach (string file in files)
                        {
                            try
                            {
                                // Backup times are taken from the file name, not from file system
                                // times; a name whose digits do not parse in the 16-digit format
                                // is skipped by the catch.
                                string key = System.Text.RegularExpressions.Regex.Match(file, "(?<=YMMBackup_)[0-9]+(?=.ymmp)").Value;
                                DateTime time = DateTime.ParseExact(key, "yyyyMMddHHmmssff", null);

                                // 前回の起動時刻より後のファイルを選定
                                if (time > lastLaunch && time > lastWriteTime)
                                {
                                    loadFilename = file;
                                    lastWriteTime = time;
                                }
                            }
                            catch { }
                        }

                        // Recent projects compete against the same running maximum after all
                        // backups, using last write time; e.g. with last launch 10:00, a backup
                        // named 10:30 and a project saved at 10:45, the project wins and
                        // isBackupFlag becomes false, while a project saved at 10:20 would leave
                        // the backup chosen.
                        foreach (string file in recent)
                        {
                            try
                            {
                                if (!File.Exists(file)) continue;
                                DateTime time = File.GetLastWriteTime(file);

                                // 前回の起動時刻よりバックアップが新しく、バックアップより新しい保存ファイルなら採用
                                if (time > lastLaunch && time > lastWriteTime)
                                {
                                    loadFilename = file;
                                    lastWriteTime = time;
                                    isBackupFlag = false;
                                }
                            }
                            catch {}
                        }

                        // The load continues in the background, so the notice below is shown as
                        // soon as loading has started, not when it has finished.
                        if (loadFilename != "" && File.Exists(loadFilename))
                        {
                            loadProjectFile(loadFilename, isBackupFlag);
                            if (isBackupFlag)
                            {
                                MessageBox.Show("バックアップから復元しました。");
                            }
                            else
                            {
                                MessageBox.Show("最後に保存プロジェクトから復元しました。");
                            }
                        }
                        else
                        {
                            MessageBox.Show("バックアップが見つかりませんでした。");
                        }
                    }
                }

                // The abnormal-end flag is set true and saved immediately for this run; only
                // Window_Closed writes the run's own flag back, so a crash or a killed process
                // leaves true for the next start.
                AppSetting.GetInstance().IsAbnormalEndFlag = true;
                AppSetting.GetInstance().LastLaunchTime = DateTime.Now.ToString("yyyyMMddHHmmssff");
                AppSetting.Save();
            }
        }
        /// <summary>
        /// バックアップ・タイマー
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void backupTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The tick body runs on the UI thread, since backupTimer is a DispatcherTimer.
                AppSetting setting = AppSetting.GetInstance();
                // The interval is reread on every tick, which is how a BackupSpan changed in the
                // settings dialog reaches the running timer.
                backupTimer.Interval = TimeSpan.FromMinutes(setting.BackupSpan);

                // A backup is written only when backups are enabled and the project's
                // IsBackupCreated is false; it is set to true right after the save, so further
                // ticks write nothing until that flag is cleared again.
                if (setting.IsBackupEnabled && !ViewModel.IsBackupCreated)
                {
                    if(!Directory.Exists(setting.BackupPath)) 
                    {
                        // The backup folder is created on demand, so a configured but missing
                        // folder does not stop backups.
                        Directory.CreateDirectory(setting.BackupPath);
                    }
                    // 重複を防ぐため、ファイル名の年月日時秒を16桁まで表示する
                    // 最大保存バックアップ数の設定を行う
                    string[] files = Directory.GetFiles(setting.BackupPath, "YMMBackup_*.ymmp");
                    // Sorting by name puts the oldest backup first, because every name shares the
                    // prefix and a fixed-width timestamp.
                    files = files.OrderBy(x => x).ToArray();
                    // Before saving, the oldest files are deleted down to BackupCount - 1 so the
                    // new file brings the count to BackupCount; e.g. 7 files with BackupCount 5
                    // gives i = 7 + 1 - 5 = 3, deleting files[0] to files[2] and leaving 4 before
                    // the save.
                    if (files.Length > 0 && files.Length >= setting.BackupCount )
                    {
                        for(int i= files.Length + 1 - setting.BackupCount,j=0;j< i; j++)
                        {
                            try
                            {
                                // A file that cannot be deleted is skipped, so the folder can
                                // briefly hold more than BackupCount files.
                                File.Delete(files[j]);
                            }
                            catch { }
                        }
                    }
                    // The backup name uses the same 16-digit timestamp format as the crash
                    // handlers, which Window_Loaded and loadBackupFilesMenu parse back.
                    YukkuriMovieMakerProject.SaveProject(setting.BackupPath + "\\YMMBackup_" + DateTime.Now.ToString("yyyyMMddHHmmssff") + ".ymmp", this.ViewModel, false);
                    ViewModel.IsBackupCreated = true;
                }
                // Settings are saved on every tick whether or not a backup was written; any
                // exception in the tick is swallowed so it never reaches the dispatcher exception
                // handler.
                AppSetting.Save();
            }
            catch { }
        }
        /// <summary>
        /// アップデート処理に進む機会を得た
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        void updateManager_PushRestart(object sender, EventArgs e)
        {
            // isRestart makes MainWindow_Closed pass "restart" to the updater; Close still runs
            // Window_Closing_1, so the unsaved-project prompt can cancel the close and leave the
            // application open with isRestart set.
            isRestart = true;
            this.Close();
        }
        /// <summary>
        /// 更新チェックでアップデートを発見
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        void updateManager_UpdateFilesDownloaded(object sender, EventArgs e)
        {
            // MainWindow_Closed, which starts the updater, is attached only here once update files
            // have been downloaded; a close without a prior download starts no updater.
            this.Closed += new EventHandler(MainWindow_Closed);
            try
            {
                // A failure to show the update window is ignored and focusing it is still
                // attempted.
                UMWindow.Show();
            }
            catch { }
            UMWindow.Focus();
        }
        /// <summary>
        /// アップデート自動インストーラの起動
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // The updater is launched from ExeDirectory after this window has closed, with the
                // "restart" argument only when the close came from updateManager_PushRestart.
                if (isRestart)
                {
                    Process.Start(AppSetting.ExeDirectory + "\\updater.exe", "restart");
                }
                else
                {
                    Process.Start(AppSetting.ExeDirectory + "\\updater.exe");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "再起動に失敗しました。\n" + ex.Message);
            }
        }
        /// <summary>
        /// アップデートチェックでアップデートを発見
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        void updateManager_FoundUpdate(object sender, EventArgs e)
        {
            // IsCheckUpdate is tested before ShowRememberDialog, so with update checks turned off
            // no question is asked and nothing is downloaded; only the first button (index 0)
            // starts Update.
            RememberMessageBox confirmDialog = new RememberMessageBox(this, 4, AppSetting.GetInstance().RememberDialog, "確認", "利用可能な更新が見つかりました。\nダウンロードしますか？", new string[] { "はい", "いいえ" });
            if (AppSetting.GetInstance().IsCheckUpdate && confirmDialog.ShowRememberDialog() == 0)
            {
                updateManager.Update();
            }
        }
        /// <summary>
        /// ウインドウが閉じられる時に非表示に変更（閉じる）
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ((Window)sender).Hide();
            // Cancelling after Hide keeps the Window instance usable, since a closed WPF window
            // cannot be shown again; the View menu relies on this to toggle windows with Show and
            // Hide.
            e.Cancel = true;
        }
        /// <summary>
        /// ウインドウが閉じ始めた時の処理
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // On a normal close isAbnormalEndFlag is still false, which clears the true written at
            // startup; the crash handlers set it to true first so the stored value stays true.
            AppSetting.GetInstance().IsAbnormalEndFlag = isAbnormalEndFlag;
            AppSetting.Save();

            // キャラクター設定保存
            try
            {
                // The list is copied into an Array<CharacterSetting> so it is written with the
                // same type Window_Loaded deserializes; a failure is reported and closing
                // continues.
                using (FileStream fs = new FileStream(AppSetting.ExeDirectory + "characters.xml", FileMode.Create))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Array<CharacterSetting>));
                    Array<CharacterSetting> charlist = new Array<CharacterSetting>();
                    foreach (CharacterSetting cs in CharacterList)
                    {
                        charlist.Add(cs);
                    }
                    serializer.Serialize(fs, charlist);
                    fs.Flush();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "キャラクター設定の保存に失敗しました。\r\n" + ex.Message);
            }

            // 作業用ファイルの削除
            string[] files = Directory.GetFiles(AppSetting.GetInstance().TmpPath);
            foreach (string file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch { }
            }
        }
        /// <summary>
        /// プロジェクトプレイヤーの一時停止機能ボタンのClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles between Pause and Play using the player's current status, the
            // same logic as PlayPauseCommand.
            if (TLManager != null)
            {
                if (TLManager.Status == PlayStatus.Play)
                {
                    TLManager.Pause();
                }
                else
                {
                    TLManager.Play();
                }
            }
        }
        /// <summary>
        /// プロジェクトプレイヤーの停止ボタンのClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (TLManager != null)
            {
                // Stop is sent only when a player exists; loadProject creates it.
                TLManager.Stop();
            }
        }
        /// <summary>
        /// プロジェクトファイルのセーブ状況を確認して未保存なら保存を促す
        /// </summary>
        private bool checkProjectSaved(){
            // Returns true when nothing needs asking (the check is off, there is no project, or it
            // is already saved), after a successful save, or when the user answers No; only Cancel
            // returns false, and callers then abort what they were doing.
            if (AppSetting.GetInstance().IsCheckProjectSaved && ViewModel != null && !ViewModel.IsSaved)
            {
                MessageBoxResult result;
                // Answering Yes and then cancelling the file dialog leaves the loop running and
                // asks again; Yes followed by OK saves, records the recent project, updates
                // ProjectPath and IsSaved, and leaves the loop.
                do
                {
                    result = MessageBox.Show(this, "プロジェクトが保存されていません。\n保存しますか？", "確認", MessageBoxButton.YesNoCancel);
                    if (result == MessageBoxResult.Yes)
                    {
                        System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();
                        dialog.Filter = "ゆっくりMovieMakerプロジェクトファイル|*.ymmp";
                        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            addRecentProject(dialog.FileName);
                            YukkuriMovieMakerProject.SaveProject(dialog.FileName, this.ViewModel, true);
                            this.ViewModel.ProjectPath = dialog.FileName;
                            this.ViewModel.IsSaved = true;
                            break;
                        }
                    }
                    else if (result == MessageBoxResult.Cancel)
                    {
                        return false;
                    }
                    else
                    {
                        break;
                    }
                } while (true);
            }
            return true;
        }
        /// <summary>
        /// アプリケーションが終了しようとした時にウインドウや設定を保存
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void Window_Closing_1(object sender, CancelEventArgs e)
        {
            // Playback is paused before the save prompt so the preview is not running while the
            // user answers.
            if (TLManager != null)
            {
                TLManager.Pause();
            }
            if (!checkProjectSaved())
            {
                // Cancelling here keeps the application open, which also stops a restart requested
                // through updateManager_PushRestart.
                e.Cancel = true;
                return;
            }

            // ウインドウの大きさとを前回終了時のものに更新
            if (AppSetting.GetInstance().IsRememberWindowStatus)
            {
                // Each window's layout entry is updated in place or created on first use, and only
                // when IsRememberWindowStatus is on; the keys match the ones Window_Loaded looks
                // up.
                if (AppSetting.GetInstance().WindowStatus.ContainsKey("MainWindow"))
                {
                    AppSetting.GetInstance().WindowStatus["MainWindow"].SetStatus(this);
                }
                else
                {
                    CustomWindowState c = new CustomWindowState();
                    c.SetStatus(this);
                    AppSetting.GetInstance().WindowStatus.Add("MainWindow", c);
                }
                if (AppSetting.GetInstance().WindowStatus.ContainsKey("TLWindow"))
                {
                    AppSetting.GetInstance().WindowStatus["TLWindow"].SetStatus(TLWindow);
                }
                else
                {
                    CustomWindowState c = new CustomWindowState();
                    c.SetStatus(TLWindow);
                    AppSetting.GetInstance().WindowStatus.Add("TLWindow", c);
                }
                // The character-object timeline row height is stored with the layout so
                // Window_Loaded can restore it.
                AppSetting.GetInstance().COBaseTimelineHeight = TLControl.COBaseTimelineRow.Height.Value;
                if (AppSetting.GetInstance().WindowStatus.ContainsKey("EditWindow"))
                {
                    AppSetting.GetInstance().WindowStatus["EditWindow"].SetStatus(EditWindow);
                }
                else
                {
                    CustomWindowState c = new CustomWindowState();
                    c.SetStatus(EditWindow);
                    AppSetting.GetInstance().WindowStatus.Add("EditWindow", c);
                }
                if (AppSetting.GetInstance().WindowStatus.ContainsKey("CEWindow"))
                {
                    AppSetting.GetInstance().WindowStatus["CEWindow"].SetStatus(CEWindow);
                }
                else
                {
                    CustomWindowState c = new CustomWindowState();
                    c.SetStatus(CEWindow);
                    AppSetting.GetInstance().WindowStatus.Add("CEWindow", c);
                }
                if (AppSetting.GetInstance().WindowStatus.ContainsKey("VIWindow"))
                {
                    AppSetting.GetInstance().WindowStatus["VIWindow"].SetStatus(VIWindow);
                }
                else
                {
                    CustomWindowState c = new CustomWindowState();
                    c.SetStatus(VIWindow);
                    AppSetting.GetInstance().WindowStatus.Add("VIWindow", c);
                }
                if (AppSetting.GetInstance().WindowStatus.ContainsKey("UMWindow"))
                {
                    AppSetting.GetInstance().WindowStatus["UMWindow"].SetStatus(UMWindow);
                }
                else
                {
                    CustomWindowState c = new CustomWindowState();
                    c.SetStatus(UMWindow);
                    AppSetting.GetInstance().WindowStatus.Add("UMWindow", c);
                }
                if (AppSetting.GetInstance().WindowStatus.ContainsKey("DEWindow"))
                {
                    AppSetting.GetInstance().WindowStatus["DEWindow"].SetStatus(DEWindow);
                }
                else
                {
                    CustomWindowState c = new CustomWindowState();
                    c.SetStatus(DEWindow);
                    AppSetting.GetInstance().WindowStatus.Add("DEWindow", c);
                }
                if (AppSetting.GetInstance().WindowStatus.ContainsKey("COMWindow"))
                {
                    AppSetting.GetInstance().WindowStatus["COMWindow"].SetStatus(COMWindow);
                }
                else
                {
                    CustomWindowState c = new CustomWindowState();
                    c.SetStatus(COMWindow);
                    AppSetting.GetInstance().WindowStatus.Add("COMWindow", c);
                }
            }
            // The project's FPS, size and Hz become the defaults for the next start regardless of
            // the layout setting; they are written to disk by AppSetting.Save in Window_Closed.
            AppSetting setting = AppSetting.GetInstance();
            if (ViewModel != null)
            {
                setting.DefaultVideoFPS = ViewModel.FPS;
                setting.DefaultVideoHeight = ViewModel.Height;
                setting.DefaultVideoHz = ViewModel.Hz;
                setting.DefaultVideoWidth = ViewModel.Width;
            }
        }
        /// <summary>
        /// メニューバーの表示メニュー項目を開こうとした時にウインドウの存在を確認して、メニューを更新する。
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // The check marks are recomputed on every open, because a tool window's close button
            // hides it through Window_Closing without touching the menu.
            if (TLWindow.IsVisible)
            {
                ViewMenuTimeline.IsChecked = true;
            }
            else
            {
                ViewMenuTimeline.IsChecked = false;
            }
            if (EditWindow.IsVisible)
            {
                ViewMenuEditor.IsChecked = true;
            }
            else
            {
                ViewMenuEditor.IsChecked = false;
            }
            if (CEWindow.IsVisible)
            {
                ViewMenuCEditor.IsChecked = true;
            }
            else
            {
                ViewMenuCEditor.IsChecked = false;
            }
            if (UMWindow.IsVisible)
            {
                ViewMenuUMWindow.IsChecked = true;
            }
            else
            {
                ViewMenuUMWindow.IsChecked = false;
            }
            if (DEWindow.IsVisible)
            {
                ViewMenuDEditor.IsChecked = true;
            }
            else
            {
                ViewMenuDEditor.IsChecked = false;
            }
            if (COMWindow.IsVisible)
            {
                ViewMenuCOMWindow.IsChecked = true;
            }
            else
            {
                ViewMenuCOMWindow.IsChecked = false;
            }
        }
        /// <summary>
        /// 表示メニュー項目のClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ViewMenu_Click(object sender, RoutedEventArgs e)
        {
            // The View menu items toggle their window; any other sender, including null, resets
            // all window positions instead.
            Window window = null;

            // 操作したメニュー項目によって、再表示するウインドウを切り換える
            if (sender == ViewMenuTimeline)
            {
                window = TLWindow;
            }
            else if (sender == ViewMenuEditor)
            {
                window = EditWindow;
            }
            else if (sender == ViewMenuUMWindow)
            {
                window = UMWindow;
            }
            else if (sender == ViewMenuCEditor)
            {
                window = CEWindow;
            }
            else if (sender == ViewMenuDEditor)
            {
                window = DEWindow;
            }
            else if (sender == ViewMenuCOMWindow)
            {
                window = COMWindow;
            }
            else
            {
                // The reset branch moves all eight windows, visible or not, to position 0,0 and
                // sets them to Normal state; ResetWindowPositionCommand reaches it by passing a
                // null sender.
                List<Window> list = new List<Window>() { this, TLWindow, EditWindow, UMWindow
                , CEWindow, DEWindow, VIWindow, COMWindow };
                foreach (Window w in list)
                {
                    if (w != null)
                    {
                        w.Left = 0;
                        w.Top = 0;
                        w.WindowState = System.Windows.WindowState.Normal;
                    }
                }
                return;
            }

            // A hidden window is shown and a visible one hidden, so each View item works as a
            // toggle.
            if (window != null)
            {
                if (!window.IsVisible)
                {
                    window.Show();
                }
                else
                {
                    window.Hide();
                }
            }
        }
        /// <summary>
        /// ゆっくりMovieMakerを終了させるメニュー項目のClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {

            // ウインドウを閉じて終了（Window_Closingイベント起動）
            this.Close();
        }
        /// <summary>
        /// 設定画面を表示させるメニュー項目のClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            // 設定画面を表示する
            SettingWindow swin = new SettingWindow(AppSetting.GetInstance());

            // このウインドウの子ウインドウとして表示させて見た目をわかりやすくする
            swin.Owner = this;
            // The settings dialog receives the project's size and a preview volume equal to the
            // player volume times the selected character's volume, or times 50 when no character
            // is selected.
            swin.ShowInTaskbar = false;
            swin.VideoWidth = this.ViewModel.Width;
            swin.VideoHeight = this.ViewModel.Height;
            if (TLControl != null && TLControl.CharactersCB.SelectedValue != null)
            {
                swin.Volume = TLManager.Volume * ((CharacterSetting)TLControl.CharactersCB.SelectedValue).Volume;
            }
            else
            {
                swin.Volume = TLManager.Volume * 50;
            }
            // ShowDialog blocks until the dialog closes; every value it may have changed is then
            // reapplied to the live controls, since they only read the settings when assigned.
            swin.ShowDialog();
            TLControl.ItemHeight = AppSetting.GetInstance().LayerHeight - 4;
            TLControl.LayerHeight = AppSetting.GetInstance().LayerHeight;
            // The undo capacity is updated only when an undo manager exists; loadProject applies
            // the same setting to each new one.
            if (URManager != null) URManager.UndoRedoCapacity = AppSetting.GetInstance().UndoRedoMaximum;
            if (AppSetting.GetInstance().IsFixItemEditor) EditWindow.SizeToContent = SizeToContent.Height;
            EditControl.CharacterSozaiPath = AppSetting.GetInstance().CharacterSozaiPath;
            EditControl.CharacterObjectPreviewVisibility = AppSetting.GetInstance().UseCharacterObjectPoreview ? Visibility.Visible : Visibility.Collapsed;
            CharacterEditControl.singleCharacterEditor.CharacterSozaiPath = AppSetting.GetInstance().CharacterSozaiPath;

            // 素材フォルダの古い仕様を使っている場合はフォルダをリネームして実装通りの配置にしなおす。
            if (TimelineUtil.IsPath(AppSetting.GetInstance().CharacterSozaiPath) 
                && Path.IsPathRooted(AppSetting.GetInstance().CharacterSozaiPath)
                && Directory.Exists(AppSetting.GetInstance().CharacterSozaiPath) ) 
            {
                TimelineUtil.RenameOldCharacterSozai( AppSetting.GetInstance().CharacterSozaiPath + Path.DirectorySeparatorChar );
            }

            // Settings are saved after every use of the dialog, whatever the user did in it.
            AppSetting.Save();
        }
        private void TLManager_ZoomChanged(object sender, System.EventArgs e)
        {
            // A zoom change on the player refreshes the title, which shows the zoom factor.
            updateTitle();
        }
        private void updateTitle()
        {
            // タイトルバーにアプリ名を表示
            if (TLManager != null) 
            {
                // The zoom is shown with two decimals, e.g. a zoom of 1.5 gives "(x1.50)" after
                // the version.
                Title = "ゆっくりMovieMaker v" + AppSetting.Version + " (x" + TLManager.Zoom.ToString("F2") + ")";
            }
            else
            {
                Title = "ゆっくりMovieMaker v" + AppSetting.Version;
            }
        }
        /// <summary>
        /// 「名前を付けて保存」メニュー選択時のイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click_4(object sender, RoutedEventArgs e)
        {
            // 空白ダイアログの作成
            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();

            // 保存ファイルの指定子コンテキストを登録
            dialog.Filter = "ゆっくりMovieMakerプロジェクトファイル|*.ymmp";

            // ダイアログの出力＆ファイルの保存
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                //ファイルの保存
                addRecentProject(dialog.FileName);
                // The file is added to recent projects and then saved; ProjectPath and IsSaved are
                // updated only after SaveProject returns without throwing.
                YukkuriMovieMakerProject.SaveProject(dialog.FileName, this.ViewModel, true);
                this.ViewModel.ProjectPath = dialog.FileName;
                this.ViewModel.IsSaved = true;
            }
            // Settings are saved even when the dialog was cancelled, which persists the
            // recent-projects list when a file was saved.
            AppSetting.Save();
        }
        /// <summary>
        /// 「上書き保存」メニュー選択時のイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click_5(object sender, RoutedEventArgs e)
        {
            // 空白ダイアログの作成
            if (this.ViewModel.ProjectPath == null || this.ViewModel.ProjectPath == "")
            {
                // A project with no path yet behaves like Save As, so Ctrl+S on a new or
                // restored-backup project asks for a file name.
                System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();

                // 保存ファイルの指定子コンテキストを登録
                dialog.Filter = "ゆっくりMovieMakerプロジェクトファイル|*.ymmp";

                // ダイアログの出力＆ファイルの保存
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    //ファイルの保存
                    addRecentProject(dialog.FileName);
                    YukkuriMovieMakerProject.SaveProject(dialog.FileName, this.ViewModel, true);
                    this.ViewModel.ProjectPath = dialog.FileName;
                    this.ViewModel.IsSaved = true;
                }
            }
            else
            {
                // 上書き保存
                addRecentProject(this.ViewModel.ProjectPath);
                // Overwriting reuses ProjectPath and still refreshes its place in the
                // recent-projects list.
                YukkuriMovieMakerProject.SaveProject(this.ViewModel.ProjectPath, this.ViewModel, true);
                this.ViewModel.IsSaved = true;
            }
            AppSetting.Save();
        }
        /// <summary>
        /// 「ファイルを開く」メニュー選択時のイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click_6(object sender, RoutedEventArgs e)
        {
            // ファイルを開く前にプロジェクトが保存されているか確認する
            if (!checkProjectSaved()) return;

            // 開くダイアログの作成
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();

            // 開くファイルの拡張子を登録
            dialog.Filter = "ゆっくりMovieMakerプロジェクトファイル|*.ymmp";

            // ダイアログ出力＆ファイルの出力
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                //ファイルの読込
                loadProjectFile(dialog.FileName);
            }
            // The load itself runs in the background, so this save happens while the project may
            // still be loading.
            AppSetting.Save();
        }
        /// <summary>
        /// 最近使ったファイルに追加する。
        /// </summary>
        /// <param name="path">追加するファイルのフルパス</param>
        private void addRecentProject(string path)
        {
            // All recent-project bookkeeping goes through AppSetting.AddRecentProject; the menus
            // read the same list.
            AppSetting.GetInstance().AddRecentProject(path);
        }
        /// <summary>
        /// プロジェクトファイルを開く
        /// </summary>
        /// <param name="path">プロジェクトファイルのパス</param>
        /// <param name="isBackup">A restored backup gets an empty path, so a later save asks for
        /// a file name instead of overwriting the backup, and it is not added to the recent
        /// projects.</param>
        private void loadProjectFile(string path, bool isBackup = false)
        {
            // A missing file, or another load still running (loadProjectTask is non-null), makes
            // the call do nothing and show no message.
            if (File.Exists(path) && loadProjectTask == null)
            {
                // IsLocked stays off until the file's characters are merged, and
                // TargetTimelineItems stays null until loadProject sets it to the new project's
                // items or a failed load restores the current ones.
                CharacterSetting.IsLocked = false;
                CommonItem.TargetTimelineItems = null;

                // Backups are kept out of recent projects so they do not appear in the project
                // history menu.
                if (!isBackup) addRecentProject(path);

                // ロードの開始
                disableUI();
                // The task is created unstarted and only started at the end of this method, after
                // the progress timer and continuation are attached; its body detects the file
                // format and calls the matching loader on a thread pool thread.
                loadProjectTask = new Task<YukkuriMovieMakerProject>(() =>
                {

                    // ロードするプロジェクトファイルのバージョンを判別する

                    int version = -1;

                    using (XmlReader xml = XmlReader.Create(path)) 
                    {
                        int count = 0;
                        bool isVer3 = false;

                        try
                        {
                            // Format detection reads elements until a decision is made: a root
                            // named YukkuriMovieMakerProject sets isVer3, and a later
                            // TimelineItems element gives 3 or a Header element gives 2; a root
                            // named Project gives 1; any other first element gives 0, as does
                            // malformed XML.
                            while (xml.Read())
                            {
                                if (xml.NodeType == XmlNodeType.Element)
                                {
                                    string nodeName = xml.Name;

                                    if (nodeName == "YukkuriMovieMakerProject")
                                    {
                                        isVer3 = true;
                                    }
                                    else if (isVer3 && nodeName == "TimelineItems")
                                    {
                                        version = 3;
                                    }
                                    else if (isVer3 && nodeName == "Header")
                                    {
                                        version = 2;
                                    }
                                    else if (nodeName == "Project")
                                    {
                                        version = 1;
                                    }
                                    else if (!isVer3)
                                    {
                                        // Once isVer3 is set, elements other than TimelineItems,
                                        // Header or Project leave version at -1 and reading
                                        // continues.
                                        version = 0;
                                    }
                                }

                                if (version != -1)
                                    break;
                                count++;

                            }
                        }
                        catch
                        {
                            version = 0;
                        }
                    }


                    // Formats 0 and -1 (no decision before the end of the document) match no
                    // loader, so null is returned and the continuation reports a possibly damaged
                    // file.
                    YukkuriMovieMakerProject project = null;
                    if (version == 3)
                    {
                        project = YukkuriMovieMakerProject.LoadProject(path);
                    }
                    else if (version == 2)
                    {
                        project = YukkuriMovieMakerProject.LoadProject_old2(path);
                    }
                    else if (version == 1)
                    {
                        project = YukkuriMovieMakerProject.LoadProject_old1(path);
                    }

                    return project;
                });
                // IssuedID and the temp file count are snapshotted so the progress message counts
                // only the items and files created by this load.
                int baseID = CommonItem.IssuedID;
                int baseFileCount = Directory.GetFiles(AppSetting.GetInstance().TmpPath).Length;
                bool isCompleted = false;
                // System.Timers.Timer raises Elapsed on thread pool threads every 100
                // milliseconds, so the message update is marshalled through Dispatcher.Invoke; the
                // timer stops itself on the first tick after isCompleted is set or loadProjectTask
                // is cleared.
                System.Timers.Timer timer = new System.Timers.Timer(100);
                int timercount = 1;
                timer.Elapsed += new System.Timers.ElapsedEventHandler((object sender, System.Timers.ElapsedEventArgs arg) =>
                {
                    if (this.loadProjectTask != null && !isCompleted)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            string timercountasterisk = "";
                            // timercount starts at 1 and grows each tick, so the message shows 1,
                            // 2 and so on up to 15 dots; after the 15-dot tick it becomes 16 and
                            // is reset to 1.
                            for (int i = 0; i < timercount; i++) { timercountasterisk += "・"; }
                            timercount++;
                            if (timercount > 15) { timercount = 1; }
                            loadingMessage.Content = "プロジェクトをロード中・・・。\n" + (CommonItem.IssuedID - baseID).ToString() + "個のアイテムをロードしました。\n" + (Directory.GetFiles(AppSetting.GetInstance().TmpPath).Length - baseFileCount).ToString() + "個のファイルを生成しました。\n\nLoading" + timercountasterisk + "。";
                        }));
                    }
                    else
                    {
                        timer.Stop();
                    }
                });
                timer.Start();
                // The continuation runs on a thread pool thread because no scheduler is given; UI
                // and CharacterList changes go through Dispatcher.Invoke, while the character
                // replacement and layer checks work on the loaded project, which no control is
                // bound to yet.
                loadProjectTask.ContinueWith((task) =>
                {
                    //処理の終了
                    YukkuriMovieMakerProject project = new YukkuriMovieMakerProject();

                    //タスクの状況を確認
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // IO and access errors get a short message with the exception text; the
                        // return leaves only this Invoke lambda, so the failure block further down
                        // still runs and unlocks the UI.
                        if (task.IsFaulted)
                        {
                            if ((task.Exception.InnerException ?? task.Exception) is IOException ||
                                (task.Exception.InnerException ?? task.Exception) is UnauthorizedAccessException)
                            {
                                MessageBox.Show(this, "プロジェクトのロードに失敗しました。\n" + task.Exception.Message);
                                return;
                            }
                        }
                        // Any other fault shows a generic message plus the exception window
                        // without a project; a null result, reached only when the task did not
                        // fault, means the format was not recognised.
                        if (task.IsFaulted)
                        {
                            MessageBox.Show(this, "プロジェクトのロードに失敗しました。");
                            ExceptionMessage err = new ExceptionMessage(task.Exception.InnerException ?? task.Exception, null, true);
                            err.ShowDialog();
                        }
                        else if (task.Result == null)
                        {
                            MessageBox.Show(this, "プロジェクトのロードに失敗しました。\r\nファイルが破損している可能性があります。");
                        }
                    }));

                    // ロードに失敗した場合はUIロックを解除して終了
                    if (task.IsFaulted || task.Result == null)
                    {
                        // On failure the previous project stays active: TargetTimelineItems points
                        // back at the current ViewModel's items, the busy marker is cleared so
                        // another load can start, and the progress timer stops on its next tick.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            CommonItem.TargetTimelineItems = ViewModel != null ? ViewModel.TimelineItems : null;
                            loadProjectTask = null;
                            enableUI();
                            isCompleted = true;
                        }));
                        return;
                    }

                    // task.Result is read only after the failure check, so it is never read on a
                    // faulted task here.
                    project = task.Result;
                    
                    //キャラクターリストの値を保護
                    CharacterSetting.IsLocked = true;

                    // 使用したキャラクターがキャラクターリストになければ設定内容を確認して追記
                    if (project.UsedCharacters != null)
                    {
                        // Each character used by the project is matched by name against
                        // CharacterList, taking the first entry with that name.
                        foreach (CharacterSetting c in project.UsedCharacters)
                        {
                            bool isExist = false;
                            CharacterSetting hittedCharacter = null;
                            foreach (CharacterSetting c2 in CharacterList)
                            {
                                if (c.Name == c2.Name)
                                {
                                    isExist = true;
                                    hittedCharacter = c2;
                                    break;
                                }
                            }
                            // A same-named entry whose settings are DeepEquals-equal is reused
                            // silently; when the settings differ the user chooses between keeping
                            // the list entry, taking the file's settings, or adding the file's
                            // character under a new name.
                            if (isExist)
                            {
                                // 同名のキャラクターがリストにあった場合
                                if (c.DeepEquals(hittedCharacter))
                                {
                                    // 同じ設定なら既存のキャラクター設定として割り当て
                                    replaceCharacterFromProject(project, c, hittedCharacter);
                                }
                                else
                                {
                                    // 設定が違ったら別人の可能性もあるのでユーザーに何かさせる
                                    int result = -1;
                                    // The dialog must be shown on the UI thread; Invoke blocks
                                    // this background thread until the user answers, so result is
                                    // set before the switch. An answer outside 0 to 2 leaves
                                    // result at -1 and changes nothing for this character.
                                    Dispatcher.Invoke(new Action(() =>
                                    {
                                        RememberMessageBox confirmDialog = new RememberMessageBox(this, 3, AppSetting.GetInstance().RememberDialog, "キャラクターの上書き確認", "設定の違う同名キャラクターが存在します。（" + c.Name + "）", new string[] { "現在のキャラクター設定を優先する", "プロジェクトファイルのキャラクター設定で上書き", "プロジェクトファイルのキャラクターを別名で追加する" });
                                        result = confirmDialog.ShowRememberDialog();
                                    }));

                                    switch (result)
                                    {
                                        case 0:
                                            // 現在のキャラクター設定を優先する
                                            replaceCharacterFromProject(project, c, hittedCharacter);
                                            break;
                                        case 1:
                                            // プロジェクトファイルのキャラクター設定で上書き
                                            replaceCharacterFromProject(project, hittedCharacter, c);
                                            Dispatcher.Invoke(new Action(() =>
                                            {
                                                int index = CharacterList.IndexOf(hittedCharacter);
                                                CharacterList.Remove(hittedCharacter);
                                                CharacterList.Insert(index, c);
                                            }));
                                            break;
                                        case 2:
                                            // プロジェクトファイルのキャラクターを別名で保存
                                            replaceCharacterFromProject(project, c, c);
                                            Dispatcher.Invoke(new Action(() =>
                                            {
                                                // The new name strips any trailing " (digits)" and
                                                // tries " (2)", " (3)" and so on until unused; e.g.
                                                // an incoming "A (2)" that clashed with an existing
                                                // "A (2)" is stripped to "A", "A (2)" is taken, so
                                                // it becomes "A (3)".
                                                string name = "";
                                                int i = 2;
                                                while (true)
                                                {
                                                    bool isDuplicated = false;
                                                    name = System.Text.RegularExpressions.Regex.Replace(c.Name, " \\([0-9]*\\)$", "") + " (" + i + ")";
                                                    foreach (CharacterSetting c3 in CharacterList)
                                                    {
                                                        if (c3.Name == name)
                                                        {
                                                            isDuplicated = true;
                                                            break;
                                                        }
                                                    }
                                                    if (!isDuplicated)
                                                    {
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        i += 1;
                                                    }
                                                }
                                                c.Name = name;
                                                CharacterList.Add(c);
                                            }));
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                // リストにない場合
                                replaceCharacterFromProject(project, c, c);
                                // A character missing from the list is kept as loaded, its items
                                // are pointed at it, and it is appended to CharacterList on the UI
                                // thread.
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    CharacterList.Add(c);
                                }));
                            }
                        }
                    }

                    // Y軸位置の妥当性を確認
                    foreach (CommonItem item in project.TimelineItems)
                    {
                        // Every item's TimelineY is recomputed by TimelineUtil.GetTimelineY from
                        // its current layer, position and length before the project is shown.
                        item.TimelineY = TimelineUtil.GetTimelineY(project.TimelineItems, item, item.TimelineY, item.TimelineX, item.Length, false);
                    }

                    // A restored backup gets an empty ProjectPath; any other file keeps the path
                    // it was loaded from.
                    project.ProjectPath = isBackup ? "" : path;
                    // loadProject runs synchronously on the UI thread, so the new TLManager exists
                    // before rendering is started after this call.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        //プロジェクトのロード
                        loadProject(project);
                    }));
                    // プロジェクトの描画
                    TLManager.LoadProject();
                    //UIロック解除
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // After rendering has been started, the busy marker is cleared, the UI
                        // unlocked and isCompleted set so the progress timer stops on its next
                        // tick.
                        loadProjectTask = null;
                        enableUI();
                        isCompleted = true;
                    }));
                });
                // Starting the task last means the progress timer and continuation are already in
                // place when the loader begins.
                loadProjectTask.Start();
            }
        }
        /// <summary>
        /// アプリケーションのロード完了時にUI操作を操作可能にする
        /// </summary>
        private void enableUI()
        {
            // The loading message is hidden through Opacity only, so it keeps its place in the
            // layout; the controls enabled here are the same set disableUI turns off.
            loadingMessage.Opacity = 0;
            menuBar.IsEnabled = true;
            controlBar.IsEnabled = true;
            PreviewArea.IsEnabled = true;
            TLWindow.IsEnabled = true;
            EditWindow.IsEnabled = true;
            CEWindow.IsEnabled = true;
            UMWindow.IsEnabled = true;
            VIWindow.IsEnabled = true;
            DEWindow.IsEnabled = true;
            COMWindow.IsEnabled = true;
        }
        /// <summary>
        /// アプリケーションのロード中はUI操作を操作不能にする
        /// </summary>
        private void disableUI()
        {
            // The same controls as enableUI are turned off, including every tool window, so no
            // edit can reach the project while it is being replaced.
            loadingMessage.Opacity = 1;
            menuBar.IsEnabled = false;
            controlBar.IsEnabled = false;
            PreviewArea.IsEnabled = false;
            TLWindow.IsEnabled = false;
            EditWindow.IsEnabled = false;
            CEWindow.IsEnabled = false;
            UMWindow.IsEnabled = false;
            VIWindow.IsEnabled = false;
            DEWindow.IsEnabled = false;
            COMWindow.IsEnabled = false;
        }
        /// <summary>
        /// 新規登録するキャラクターと置き換えなければならないキャラクターを渡すと、新規登録するキャラクター設定内容でプロジェクト内のキャラクター設定を一新する関数
        /// </summary>
        private static void replaceCharacterFromProject(YukkuriMovieMakerProject project, CharacterSetting from, CharacterSetting to)
        {
            // Timeline items are matched by CharacterName, not by object, and only VoiceItem and
            // FaceSetItem are updated; other item types keep whatever character they had.
            foreach (CommonItem item in project.TimelineItems)
            {
                VoiceItem vItem = item as VoiceItem;
                FaceSetItem fItem = item as FaceSetItem;
                if (vItem != null)
                {
                    if (vItem.CharacterName == from.Name)
                    {
                        vItem.Character = to;
                    }
                }
                else if(fItem != null){
                    if (fItem.CharacterName == from.Name)
                    {
                        fItem.Character = to;
                    }
                }
            }
            // When from is not itself a key, the first key with the same name is used instead,
            // which covers a from taken from CharacterList while the dictionary is keyed by the
            // file's own character objects.
            if (!project.COBaseItems.ContainsKey(from))
            {
                foreach (KeyValuePair<CharacterSetting, ObservableCollection<CommonItem>> pair in project.COBaseItems)
                {
                    if (pair.Key.Name == from.Name)
                    {
                        from = pair.Key;
                        break;
                    }
                }
            }
            // The base item list is moved under to and each CharacterBaseItem in it is pointed at
            // to; when from and to are the same object this removes and re-adds the same key, and
            // when no key matches by object or name the dictionary is left unchanged.
            if (project.COBaseItems.ContainsKey(from))
            {
                ObservableCollection<CommonItem> list = project.COBaseItems[from];
                project.COBaseItems.Remove(from);
                project.COBaseItems.Add(to, list);
                foreach (CommonItem item in list)
                {
                    CharacterBaseItem cbItem = item as CharacterBaseItem;
                    if (cbItem != null)
                    {
                        cbItem.Character = to;
                    }
                }
            }
        }
        /// <summary>
        /// プロジェクトファイルをロードする関数
        /// スレッド処理を加味していないので、スレッド内で実行すること
        /// </summary>
        /// <param name="project">開きたいプロジェクトファイルの格納されたYukkuriMovieMakerProject型変数</param>
        private void loadProject(YukkuriMovieMakerProject project)
        {

            // 各コントロールにデータを反映
            if (ViewModel != null)
            {
                // The copied items are carried from the old project to the new one, so the
                // clipboard survives loading or creating a project.
                project.CopyedItems = ViewModel.CopyedItems;
            }

            // ViewModel is replaced first; the backup timer, crash handlers and commands read
            // ViewModel when they run, so from here on they act on the new project.
            ViewModel = project;

            // The project receives the shared CharacterList, the same collection the editors and
            // undo manager are given below.
            project.SetCharacters(CharacterList);

            EditControl.Characters = CharacterList;

            // A new undo manager is created per project, so undo history does not carry over
            // between projects.
            URManager = new UndoRedoManager(project); //アンドゥ/やり直し管理クラスのインスタンス作成、管理対象宣言
            URManager.UndoRedoCapacity = AppSetting.GetInstance().UndoRedoMaximum;

            // The old player is removed from PreviewArea before the new one is created and added,
            // so the area holds only the current project's player.
            if (TLManager != null && PreviewArea.Children.Contains(TLManager))
            {
                PreviewArea.Children.Remove(TLManager);
            }
            // TimelinePlayerCreater picks the player type from the ProjectPreview setting, so a
            // changed preview setting takes effect on the next project load.
            TLManager = TimelinePlayerCreater.Create(AppSetting.GetInstance().ProjectPreview, ViewModel); //項目再生用コントロールにデータソースを登録、インスタンス生成
            TLManager.ZoomChanged += new EventHandler(TLManager_ZoomChanged);
            TLManager.URManager = URManager; //再生コントロールにアンドゥ/やり直し管理クラスを登録
            PreviewArea.Children.Add(TLManager);

            // アンドゥ/やり直し管理クラスにデータソースを登録
            foreach (CharacterSetting c in CharacterList)
            {
                // Characters, timeline items and then every character's base items are registered
                // with the undo manager before any editor receives it.
                URManager.RegisterCharacter(c);
            }
            foreach (CommonItem c in project.TimelineItems)
            {
                URManager.RegisterItem(c);
            }
            foreach (KeyValuePair<CharacterSetting, ObservableCollection<CommonItem>> pair in project.COBaseItems)
            {
                foreach (CommonItem c in pair.Value)
                {
                    URManager.RegisterItem(c);
                }
            }
            // The shared CharacterList and the new project's items are registered globally only
            // after the undo manager and player are in place.
            CharacterSetting.SetCharacterList(CharacterList);
            CommonItem.TargetTimelineItems = project.TimelineItems;

            // The timeline window's DataContext is set here, before the title MultiBinding further
            // down, whose bindings have no Source and resolve against this DataContext.
            TLWindow.DataContext = ViewModel;

            //キャラクターオブジェクト管理ウインドウにキャラクターリストのデータソースを登録
            COMWindow.Characters = ViewModel.Characters;
            
            //タイムラインにコンポーネントを登録
            TLControl.URManager = URManager;
            TLControl.TLManager = TLManager;

            foreach (CharacterSetting cs in CharacterList)
            {
                // Every character's base setting is initialised again on each load, not only for
                // characters added by this project.
                cs.COBaseSetting.Initialize();
            }

            // The first character is selected when none is, so the character commands and volume
            // calculations have a selection to work with.
            if (TLControl.CharactersCB.SelectedValue == null && TLControl.CharactersCB.Items.Count > 0)
            {
                TLControl.CharactersCB.SelectedIndex = 0;
            }

            // アイテム編集エディタ
            EditControl.URManager = URManager;
            // The item editor is cleared so no item from the previous project stays bound to it.
            EditControl.DataContext = null; //初期化

            // キャラクター編集エディタ
            CEWindow.DataContext = CharacterList;   //キャラクター追加
            CharacterEditControl.TimelineItems = project.TimelineItems; //タイムラインアイテムを登録
            CharacterEditControl.COBaseTimeline = project.COBaseItems;
            CharacterEditControl.URManager = URManager; //アンドゥ・やり直し管理オブジェクトを登録

            // ビューモデルとプレイヤーにバインド
            Binding b1 = new Binding("CurrentPosition");
            // CurrentPosition flows two-way between ViewModel, the seek slider (through
            // TimeSpanToMillisecondsConverter) and the player (b2), so dragging the slider moves
            // the player and playback moves the slider, both through ViewModel.
            b1.Source = ViewModel;
            b1.Mode = BindingMode.TwoWay;
            b1.Converter = new TimeSpanToMillisecondsConverter();
            SeekSlider.SetBinding(Slider.ValueProperty, b1);

            Binding b2 = new Binding("CurrentPosition");
            b2.Source = ViewModel;
            b2.Mode = BindingMode.TwoWay;
            TLManager.SetBinding(TimelinePlayer.PositionProperty, b2);

            Binding b3 = new Binding("TimelineLength");
            b3.Source = ViewModel;
            b3.Converter = new TimeSpanToMillisecondsConverter();
            // The slider's maximum follows TimelineLength through the same converter as its value,
            // so value and maximum stay in the same unit.
            SeekSlider.SetBinding(Slider.MaximumProperty, b3);

            Binding b4 = new Binding("TimelineLength");
            b4.Source = ViewModel;
            b4.Mode = BindingMode.TwoWay;
            TLManager.SetBinding(TimelinePlayer.MaxLengthProperty, b4);

            Binding b5 = new Binding("Status");
            b5.Source = ViewModel;
            b5.Converter = new PlayStatusToContents();
            // The play button's content follows Status through PlayStatusToContents, while b6
            // binds Status two-way to both the player and the timeline control.
            PlayPauseButton.SetBinding(ContentControl.ContentProperty, b5);
            Binding b6 = new Binding("Status");
            b6.Source = ViewModel;
            b6.Mode = BindingMode.TwoWay;
            TLManager.SetBinding(TimelinePlayer.StatusProperty, b6);
            TLControl.SetBinding(TimelineControl.StatusProperty, b6);

            Binding b7 = new Binding("Volume");
            // The volume source is the AppSetting instance, so the main slider, player and both
            // editors share one value that survives project loads.
            b7.Source = AppSetting.GetInstance();
            b7.Mode = BindingMode.TwoWay;
            VolumeSlider.SetBinding(Slider.ValueProperty, b7);
            TLManager.SetBinding(TimelinePlayer.VolumeProperty, b7);
            EditControl.SetBinding(ItemEditor.VolumeProperty, b7);
            CharacterEditControl.SetBinding(CharacterEditor.VolumeProperty, b7);

            Binding b8 = new Binding("Volume");
            b8.Source = AppSetting.GetInstance();
            b8.Mode = BindingMode.OneWay;
            b8.Converter = new VolumeConverter();
            VolumeSlider.AutoToolTipPlacement = AutoToolTipPlacement.BottomRight;
            VolumeSlider.AutoToolTipPrecision = 2;
            // The volume tooltip is a one-way view of the same setting through VolumeConverter.
            VolumeSlider.SetBinding(Slider.ToolTipProperty, b8);

            MultiBinding mb = new MultiBinding();
            mb.Bindings.Add(new Binding("CurrentPosition") { Source = ViewModel });
            mb.Bindings.Add(new Binding("TimelineLength") { Source = ViewModel });
            mb.Converter = new TimelinePositionToToolTipMultiValueConverter();
            // The seek tooltip is recomputed whenever either the position or the timeline length
            // changes.
            SeekSlider.SetBinding(Slider.ToolTipProperty, mb);

            Binding b9 = new Binding("Width");
            b9.Source = ViewModel;
            b9.Mode = BindingMode.TwoWay;
            // Width and Height are bound two-way to the player and both editors, so a size change
            // from any of them reaches ViewModel and the others.
            TLManager.SetBinding(TimelinePlayer.VideoWidthProperty, b9);
            EditControl.SetBinding(ItemEditor.VideoWidthProperty, b9);
            CharacterEditControl.SetBinding(CharacterEditor.VideoWidthProperty, b9);

            Binding b10 = new Binding("Height");
            b10.Source = ViewModel;
            b10.Mode = BindingMode.TwoWay;
            TLManager.SetBinding(TimelinePlayer.VideoHeightProperty, b10);
            EditControl.SetBinding(ItemEditor.VideoHeightProperty, b10);
            CharacterEditControl.SetBinding(CharacterEditor.VideoHeightProperty, b10);

            Binding b13 = new Binding("FPS");
            b13.Source = ViewModel;
            b13.Mode = BindingMode.TwoWay;
            // FPS and Hz are bound only to the player; the editors do not receive them.
            TLManager.SetBinding(TimelinePlayer.VideoFPSProperty, b13);

            Binding b14 = new Binding("Hz");
            b14.Source = ViewModel;
            b14.Mode = BindingMode.TwoWay;
            TLManager.SetBinding(TimelinePlayer.VideoHzProperty, b14);

            Binding b12 = new Binding("TimelineZoom");
            b12.Source = AppSetting.GetInstance();
            b12.Mode = BindingMode.TwoWay;
            // Timeline zoom is stored in AppSetting, not in the project, so it is kept across
            // project loads.
            TLControl.SetBinding(TimelineControl.TimelineZoomProperty, b12);

            MultiBinding mb2 = new MultiBinding();
            mb2.Bindings.Add(new Binding("CurrentPosition") { });
            mb2.Bindings.Add(new Binding("TimelineLength") { });
            mb2.Bindings.Add(new Binding("Width") { });
            mb2.Bindings.Add(new Binding("Height") { });
            mb2.Bindings.Add(new Binding("FPS") { });
            mb2.Bindings.Add(new Binding("Hz") { });
            mb2.Bindings.Add(new Binding("IsSaved") { });
            mb2.Bindings.Add(new Binding("ProjectPath") { });
            mb2.Bindings.Add(new Binding("IsExoSaved") { });
            mb2.Bindings.Add(new Binding("ExoPath") { });
            mb2.Converter = new YukkuriMovieMakerProjectToTLWindowTitleConverter();
            // The timeline window title is rebuilt from ten project properties, so it changes when
            // the position, size, rate, save state or paths change.
            TLWindow.SetBinding(Window.TitleProperty, mb2);

            // キー入力処理を登録
            InputBindings.Clear();
            // Every load clears the input bindings of this window and all tool windows before
            // adding new ones, so bindings to the previous load's command instances are dropped
            // rather than left alongside the new ones.
            TLControl.InputBindings.Clear();
            EditWindow.InputBindings.Clear();
            DEWindow.InputBindings.Clear();
            CEWindow.InputBindings.Clear();
            UMWindow.InputBindings.Clear();
            COMWindow.InputBindings.Clear();
            VIWindow.InputBindings.Clear();
            // The commands are recreated on each load; Paste, Cut and SelectAll capture this
            // call's project argument, while the others read TLManager, URManager and ViewModel
            // when they run.
            PlayPauseCommand = new DelegateCommand(() =>
            {
                if (TLManager != null)
                {
                    if (TLManager.Status == PlayStatus.Play)
                    {
                        TLManager.Pause();
                    }
                    else
                    {
                        TLManager.Play();
                    }
                }
            });
            UndoCommand = new DelegateCommand(() =>
            {
                // Undo and redo are no-ops when there is no manager or nothing to undo or redo.
                if (URManager != null && URManager.IsUndoable)
                {
                    URManager.Undo();
                }
            });
            RedoCommand = new DelegateCommand(() =>
            {
                if (URManager != null && URManager.IsRedoable)
                {
                    URManager.Redo();
                }
            });
            DeleteCommand = new DelegateCommand(() =>
            {
                // The timeline selection is copied into a list first, because each
                // URManager.Remove changes the collection the live selection belongs to.
                if (TLControl.Body.SelectedItems != null)
                {
                    List<CommonItem> selected = new List<CommonItem>();

                    //タイムライン
                    foreach (CommonItem c in TLControl.Body.SelectedItems)
                    {
                        selected.Add(c);
                    }
                    foreach (CommonItem c in selected)
                    {
                        URManager.Remove(c, ViewModel.TimelineItems);
                    }
                    selected.Clear();

                    // キャラクタートラック
                    foreach (ListBox cobParentListBox in TLControl.TrackLists())
                    {
                        // For each character track, the selection is gathered and then removed
                        // from the COBaseItems collection that is the same object as the list's
                        // ItemsSource; a list with no matching collection has its selection
                        // ignored.
                        foreach (CommonItem c2 in cobParentListBox.SelectedItems)
                        {
                            selected.Add(c2);
                        }
                        foreach (KeyValuePair<CharacterSetting, ObservableCollection<CommonItem>> p in ViewModel.COBaseItems)
                        {
                            if (p.Value == cobParentListBox.ItemsSource)
                            {
                                foreach (CommonItem c2 in selected)
                                {
                                    URManager.Remove(c2, cobParentListBox.ItemsSource as ObservableCollection<CommonItem>);
                                }
                                break;
                            }
                        }
                        selected.Clear();
                    }

                    // The item editor is cleared after deletion so it does not keep showing a
                    // removed item.
                    EditControl.DataContext = null;
                }
            });
            SaveProjectCommand = new DelegateCommand(() => {
                // The save, load and export commands reuse the menu handlers with null sender and
                // arguments, which those handlers never read.
                MenuItem_Click_4(null, null);  //プロジェクトを名前をつけて保存する
            });
            SaveOverwriteCommand = new DelegateCommand(() => {
                MenuItem_Click_5(null, null);  //上書き保存する
            });
            LoadProjectCommand = new DelegateCommand(() => {
                MenuItem_Click_6(null, null);  //プロジェクトファイルをロードする
            });
            OutputExoCommand = new DelegateCommand(() => {
                MenuItem_Click_7(null, null);  //ExoプロジェクトExo拡張形式の結果を作成する
            });
            SelectCharacterDownCommand = new DelegateCommand(() =>
            {
                // Up and down stop at the ends of the list; ChangeCharacterCommand below wraps
                // instead, e.g. with three characters index 2 goes to 0.
                if (TLControl.CharactersCB.SelectedIndex + 1 < TLControl.CharactersCB.Items.Count)
                {
                    TLControl.CharactersCB.SelectedIndex += 1;
                }
            });
            SelectCharacterUpCommand = new DelegateCommand(() =>
            {
                if (TLControl.CharactersCB.SelectedIndex > 0)
                {
                    TLControl.CharactersCB.SelectedIndex -= 1;
                }
            });
            ChangeCharacterCommand = new DelegateCommand(() =>
            {
                if (TLControl.CharactersCB.Items.Count != 0)
                {
                    if (TLControl.CharactersCB.SelectedIndex + 1 < TLControl.CharactersCB.Items.Count)
                    {
                        TLControl.CharactersCB.SelectedIndex += 1;
                    }
                    else
                    {
                        TLControl.CharactersCB.SelectedIndex = 0;
                    }
                }
            });
            ChangeAddModeCommand = new DelegateCommand(() =>
            {
                VoiceAddMode addMode = AppSetting.GetInstance().AddMode;
                // AddMode cycles through the enum and wraps from Tan back to None.
                if (addMode < VoiceAddMode.Tan)
                {
                    AppSetting.GetInstance().AddMode += 1;
                }
                else
                {
                    AppSetting.GetInstance().AddMode = VoiceAddMode.None;
                }
                // The mode button's label is refreshed from the new mode through
                // EnumEx.ToStringEx.
                TLControl.ModeChangeButton.Content = EnumEx.ToStringEx(AppSetting.GetInstance().AddMode);

            });
            AddVoiceItemCommand = new DelegateCommand(() =>
            {
                // Each insert command passes a fixed button name and -1, -1 to
                // TLControl.AddItemButton.
                TLControl.AddItemButton("AddVoiceButton", -1, -1);
            });
            AddVideoItemCommand = new DelegateCommand(() =>
            {
                TLControl.AddItemButton("AddVideoButton", -1, -1);
            });
            AddImageItemCommand = new DelegateCommand(() =>
            {
                TLControl.AddItemButton("AddImageButton", -1, -1);
            });
            AddShapeItemCommand = new DelegateCommand(() =>
            {
                TLControl.AddItemButton("AddShapeButton", -1, -1);
            });
            AddJimakuItemCommand = new DelegateCommand(() =>
            {
                TLControl.AddItemButton("AddJimakuButton", -1, -1);
            });
            AddFaceSetItemCommand = new DelegateCommand(() =>
            {
                TLControl.AddItemButton("AddFaceSetButton", -1, -1);
            });
            AddAudioItemCommand = new DelegateCommand(() =>
            {
                TLControl.AddItemButton("AddAudioButton", -1, -1);
            });
            CopyItemCommand = new DelegateCommand(() =>
            {
                if (TLControl != null)
                {
                    // The clipboard is replaced only when something is selected, so copying with
                    // an empty selection keeps the previous copies; it stores GetClone results,
                    // not the selected objects.
                    IList selected = TLControl.Body.SelectedItems;
                    if (selected.Count > 0)
                    {
                        ViewModel.CopyedItems = new List<CommonItem>();
                        foreach (object item in selected)
                        {
                            CommonItem cItem = item as CommonItem;
                            if (cItem != null)
                            {
                                ViewModel.CopyedItems.Add(cItem.GetClone());
                            }
                        }
                    }
                }
            });
            PasteItemCommand = new DelegateCommand(() =>
            {
                // project here is the loadProject argument captured by this lambda, which is
                // ViewModel for as long as that project is loaded.
                List<CommonItem> copies = ViewModel.CopyedItems;
                if (project != null && URManager != null && TLControl != null && copies != null && copies.Count > 0)
                {
                    int clipY = -1;
                    // IsReserving is raised before the batch of additions and lowered after the
                    // last one.
                    URManager.IsReserving = true;
                    List<CommonItem> addedList = new List<CommonItem>();
                    foreach (CommonItem copy in copies)
                    {
                        CommonItem c = copy.GetClone();
                        // Items keep their spacing relative to the first copied item; e.g. copies
                        // at X 100 and 150 pasted at position 500 land at 500 and 550.
                        c.TimelineX = project.CurrentPosition + c.TimelineX - copies[0].TimelineX;
                        // The first item goes to the layer GetTimelineY returns starting from
                        // layer 0; later items ask for their original offset from the first copy
                        // added to that layer, e.g. copies on layers 2 and 3 with the first placed
                        // on 1 ask for layer 2.
                        if (clipY == -1)
                        {
                            c.TimelineY = TimelineUtil.GetTimelineY(project.TimelineItems, c, 0, c.TimelineX, false);
                            clipY = c.TimelineY;
                        }
                        else
                        {
                            c.TimelineY = TimelineUtil.GetTimelineY(project.TimelineItems, c, c.TimelineY - copies[0].TimelineY + clipY, c.TimelineX, false);
                        }
                        addedList.Add(c);
                        URManager.Add(c, project.TimelineItems);
                    }
                    URManager.IsReserving = false;
                    // The pasted items replace the current selection.
                    TLControl.Body.SelectedItems.Clear();
                    foreach (CommonItem c in addedList)
                    {
                        TLControl.Body.SelectedItems.Add(c);
                    }
                    
                }
            });
            CutItemCommand = new DelegateCommand(() =>
            {
                if (TLControl != null && URManager != null && project != null)
                {
                    IList selected = TLControl.Body.SelectedItems;
                    if (selected.Count > 0)
                    {
                        // The clipboard is replaced with clones, and the originals are collected
                        // into a separate list before removal, since removal changes the live
                        // selection.
                        ViewModel.CopyedItems = new List<CommonItem>();
                        List<CommonItem> deleteList = new List<CommonItem>();
                        URManager.IsReserving = true;
                        foreach (object item in selected)
                        {
                            CommonItem cItem = item as CommonItem;
                            if (cItem != null)
                            {
                                ViewModel.CopyedItems.Add(cItem.GetClone());
                                deleteList.Add(cItem);
                            }
                        }
                        foreach (CommonItem c in deleteList)
                        {
                            URManager.Remove(c, project.TimelineItems);
                        }
                        URManager.IsReserving = false;
                    }
                }
            });
            SelectAllItemCommand = new DelegateCommand(() =>
            {
                if (TLControl != null && project != null)
                {
                    // IsSelectionSkipping is on while every item is added; the current
                    // SelectedItem is then removed and re-added after skipping is turned off, so
                    // that final addition is processed normally.
                    TLControl.Body.SelectedItems.Clear();
                    TLControl.IsSelectionSkipping = true;
                    foreach (CommonItem c in project.TimelineItems)
                    {
                        TLControl.Body.SelectedItems.Add(c);
                    }
                    CommonItem cTarget = TLControl.Body.SelectedItem as CommonItem;
                    if (cTarget != null)
                    {
                        TLControl.Body.SelectedItems.Remove(cTarget);
                    }
                    TLControl.IsSelectionSkipping = false;
                    if (cTarget != null)
                    {
                        TLControl.Body.SelectedItems.Add(cTarget);
                    }
                }
            });
            ChangeWindowCommand = new DelegateCommand(() => {
                // Activation moves from the active window to the next visible one in this fixed
                // order, wrapping at the end; e.g. with the timeline active, the item editor
                // hidden and the dictionary visible, the dictionary is activated. The search
                // always ends because the active window itself is visible, and nothing happens
                // when none of them is active.
                Window[] windows = new Window[]{ this, TLWindow, EditWindow, DEWindow, CEWindow, UMWindow, COMWindow, VIWindow};
                for (int i = 0; i < windows.Length; i++)
                {
                    if (windows[i].IsActive)
                    {
                        i = (i + 1) % windows.Length;
                        while (!windows[i].IsVisible)
                        {
                            i += 1;
                            if (i >= windows.Length)
                            {
                                i = 0;
                            }
                        }
                        windows[i].Activate();
                        break;
                    }
                }
            });
            ResetWindowPositionCommand = new DelegateCommand(() => {
                // Resetting window positions reuses the fallback branch of ViewMenu_Click by
                // passing a null sender.
                ViewMenu_Click(null, null);
            });

            // Ctrl+S overwrites and Ctrl+Shift+S saves under a new name; Ctrl+Z undoes and
            // Ctrl+Shift+Z redoes.
            KeyBinding ib1 = new KeyBinding(PlayPauseCommand, new KeyGesture(Key.Space));
            KeyBinding ib2 = new KeyBinding(SaveProjectCommand, Key.S, ModifierKeys.Control | ModifierKeys.Shift);
            KeyBinding ib3 = new KeyBinding(SaveOverwriteCommand, Key.S, ModifierKeys.Control);
            KeyBinding ib4 = new KeyBinding(LoadProjectCommand, Key.O, ModifierKeys.Control);
            KeyBinding ib5 = new KeyBinding(OutputExoCommand, Key.E, ModifierKeys.Control);
            KeyBinding ib6 = new KeyBinding(UndoCommand, Key.Z, ModifierKeys.Control);
            KeyBinding ib7 = new KeyBinding(RedoCommand, Key.Z, ModifierKeys.Control | ModifierKeys.Shift);
            KeyBinding ib8 = new KeyBinding(DeleteCommand, new KeyGesture(Key.Delete));
            KeyBinding ib9 = new KeyBinding(SelectCharacterDownCommand, Key.Down, ModifierKeys.Control);
            KeyBinding ib10 = new KeyBinding(SelectCharacterUpCommand, Key.Up, ModifierKeys.Control);
            KeyBinding ib11 = new KeyBinding(ChangeCharacterCommand, Key.D, ModifierKeys.Control);
            KeyBinding ib12 = new KeyBinding(ChangeAddModeCommand, Key.M, ModifierKeys.Control);
            KeyBinding ib13 = new KeyBinding(CopyItemCommand, Key.C, ModifierKeys.Control);
            KeyBinding ib14 = new KeyBinding(PasteItemCommand, Key.V, ModifierKeys.Control);
            KeyBinding ib15 = new KeyBinding(CutItemCommand, Key.X, ModifierKeys.Control);
            KeyBinding ib16 = new KeyBinding(SelectAllItemCommand, Key.A, ModifierKeys.Control);
            KeyBinding ib17 = new KeyBinding(ChangeWindowCommand, Key.Tab, ModifierKeys.Control);
            KeyBinding ib18 = new KeyBinding(ResetWindowPositionCommand, Key.R, ModifierKeys.Control);

            // The main window gets playback, file, character, add-mode, undo/redo, window
            // switching and reset, but not delete, copy, cut, paste or select-all.
            this.InputBindings.Add(ib1);
            this.InputBindings.Add(ib2);
            this.InputBindings.Add(ib3);
            this.InputBindings.Add(ib4);
            this.InputBindings.Add(ib5);
            this.InputBindings.Add(ib9);
            this.InputBindings.Add(ib10);
            this.InputBindings.Add(ib11);
            this.InputBindings.Add(ib12);
            this.InputBindings.Add(ib6);
            this.InputBindings.Add(ib7);
            this.InputBindings.Add(ib17);
            this.InputBindings.Add(ib18);
            // Delete, cut, paste, copy and select-all are bound only on the timeline control, so
            // these keys act on timeline items only while focus is inside it; the character
            // up/down keys are not bound here.
            TLControl.InputBindings.Add(ib1);
            TLControl.InputBindings.Add(ib2);
            TLControl.InputBindings.Add(ib3);
            TLControl.InputBindings.Add(ib4);
            TLControl.InputBindings.Add(ib5);
            TLControl.InputBindings.Add(ib11);
            TLControl.InputBindings.Add(ib12);
            TLControl.InputBindings.Add(ib6);
            TLControl.InputBindings.Add(ib7);
            TLControl.InputBindings.Add(ib8);
            // The timeline buttons share the same command instances as the keys, so both do
            // exactly the same thing.
            TLControl.DeleteButton.Command = DeleteCommand; //ボタンからも使えるように
            TLControl.SaveProjectButton.Command = SaveOverwriteCommand;
            TLControl.OutputExoButton.Command = OutputExoCommand;
            TLControl.ModeChangeButton.Command = ChangeAddModeCommand;
            TLControl.InputBindings.Add(ib15);
            TLControl.InputBindings.Add(ib14);
            TLControl.InputBindings.Add(ib13);
            TLControl.InputBindings.Add(ib16);
            TLWindow.InputBindings.Add(ib17);
            TLWindow.InputBindings.Add(ib18);
            // The item editor gets playback, file and undo/redo keys plus window switching and
            // reset, but no item-editing keys.
            EditWindow.InputBindings.Add(ib1);
            EditWindow.InputBindings.Add(ib2);
            EditWindow.InputBindings.Add(ib3);
            EditWindow.InputBindings.Add(ib4);
            EditWindow.InputBindings.Add(ib5);
            EditWindow.InputBindings.Add(ib6);
            EditWindow.InputBindings.Add(ib7);
            EditWindow.InputBindings.Add(ib17);
            EditWindow.InputBindings.Add(ib18);
            // The remaining tool windows only get window switching and reset.
            DEWindow.InputBindings.Add(ib17);
            CEWindow.InputBindings.Add(ib17);
            UMWindow.InputBindings.Add(ib17);
            COMWindow.InputBindings.Add(ib17);
            VIWindow.InputBindings.Add(ib17);
            DEWindow.InputBindings.Add(ib18);
            CEWindow.InputBindings.Add(ib18);
            UMWindow.InputBindings.Add(ib18);
            COMWindow.InputBindings.Add(ib18);
            VIWindow.InputBindings.Add(ib18);

            // IsSaved is set last so a freshly created or freshly loaded project starts as
            // unmodified.
            ViewModel.IsSaved = true;
        }
        /// <summary>
        /// Exo拡張形式でエクスポートするメニュー項目を選択
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click_7(object sender, RoutedEventArgs e)
        {
            // The default export name comes from the project file name with .exo, and a previous
            // export path, when present, takes over both folder and file name.
            var dialog = new System.Windows.Forms.SaveFileDialog();

            // 保存ファイルの指定子を登録
            dialog.Filter = "AviUtl互換形式|*.exo";

            if (ViewModel != null && ViewModel.ProjectPath != null && ViewModel.ProjectPath != "")
            {
                string exofilename = Path.GetFileNameWithoutExtension(ViewModel.ProjectPath);
                dialog.FileName = exofilename + ".exo";
            }

            
            if (ViewModel != null && ViewModel.ExoPath != null && ViewModel.ExoPath != "")
            {
                dialog.InitialDirectory = Path.GetDirectoryName(ViewModel.ExoPath);
                dialog.FileName = Path.GetFileName(ViewModel.ExoPath);
            }


            // ダイアログの出力＆ファイルの保存
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                //ファイルの保存
                TLManager.OutputExoFile(dialog.FileName);

                // The export path and IsExoSaved are stored on the project only after
                // OutputExoFile returns without throwing; they appear in the timeline window
                // title.
                ViewModel.ExoPath = dialog.FileName;
                ViewModel.IsExoSaved = true;
            }
        }
        /// <summary>
        /// バージョン情報のメニュー項目を開く
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click_8(object sender, RoutedEventArgs e)
        {
            // バージョン情報を表示させる
            VIWindow.Show();
        }
        /// <summary>
        /// プレビュータイムラインを初期化するメニュー項目を選択した時の動作
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click_9(object sender, RoutedEventArgs e)
        {
            // 新規作成する前にプロジェクトが保存されているか確認する
            if (checkProjectSaved())
            {
                // 幅高さ縦横解像度FPSは初期化せずに保持する
                YukkuriMovieMakerProject project = new YukkuriMovieMakerProject();
                // The new project keeps the current width, height, Hz and FPS and goes straight
                // through loadProject, not through the background loader.
                project.Width = ViewModel.Width;
                project.Height = ViewModel.Height;
                project.Hz = ViewModel.Hz;
                project.FPS = ViewModel.FPS;
                loadProject(project);
                // Rendering is started after loadProject, as at startup.
                TLManager.LoadProject();
            }
        }
        /// <summary>
        /// ファイルがゆっくりMovieMakerの窓へドロップされた時の処理
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void this_Drop(object sender, DragEventArgs e)
        {
            if (e.Data != null)
            {
                // Only the first dropped file is looked at; its extension must be exactly ".ymmp",
                // and anything else gets a message pointing to the timeline.
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0)
                {
                    if (Path.GetExtension(files[0]) == ".ymmp")
                    {
                        // The unsaved-project prompt runs before loading, and cancelling it leaves
                        // the current project untouched.
                        if (!checkProjectSaved()) return;
                        loadProjectFile(files[0]);
                    }
                    else
                    {
                        MessageBox.Show(this, ".ymmpファイル以外はタイムラインへD&Dしてください。");
                    }
                }
            }
        }
        /// <summary>
        /// ヘルプメニュー > 操作説明Clickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowReadmeMenu_Click(object sender, RoutedEventArgs e)
        {
            // The help menu checks that the file exists before opening, unlike the startup path,
            // which calls openTextFile directly.
            showTextFile(AppSetting.ExeDirectory + "Readme.txt");
        }
        /// <summary>
        /// ヘルプメニュー > リリースノートClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowChangeLogMenu_Click(object sender, RoutedEventArgs e)
        {
            showTextFile(AppSetting.ExeDirectory + "ChangeLog.txt");
        }
        /// <summary>
        /// テキストファイルを表示する（ファイルマッピングはnotepad依存）
        /// </summary>
        private void showTextFile(string path)
        {
            // A missing file gets an error message naming the path; an existing one is opened
            // through openTextFile with its fallback.
            if (File.Exists(path))
            {
                openTextFile(path);
            }
            else
            {
                MessageBox.Show(this, "エラー：" + path + "が見つかりません。");
            }
        }
        /// <summary>
        /// ヘルプメニュー > 更新確認Clickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ConfirmUpdateMenu_Click(object sender, RoutedEventArgs e)
        {
            // アップデートタブを表示してアクティブにさせ、更新チェック実施
            UMWindow.Show();
            // The update window is shown and activated before the check starts, so its progress is
            // visible.
            UMWindow.Activate();

            updateManager.CheckUpdate(1);
        }
        /// <summary>
        /// ヘルプメニュー > インストールフォルダClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowInstallDirMenu_Click(object sender, RoutedEventArgs e)
        {
            // Each folder menu item shows an error naming the path when the folder is missing
            // instead of trying to open it.
            if (Directory.Exists(AppSetting.ExeDirectory))
            {
                openDirectory(AppSetting.ExeDirectory);
            }
            else
            {
                MessageBox.Show(this, "エラー：" + AppSetting.ExeDirectory + "が見つかりません。");
            }
        }
        /// <summary>
        /// ヘルプメニュー > バックアップフォルダClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowBackupDirMenu_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(AppSetting.GetInstance().BackupPath))
            {
                openDirectory(AppSetting.GetInstance().BackupPath);
            }
            else
            {
                MessageBox.Show(this, "エラー：" + AppSetting.GetInstance().BackupPath + "が見つかりません。\n削除されているか、パスが設定されていあせん。");
            }
        }
        /// <summary>
        /// ヘルプメニュー > 素材フォルダClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowCharasozaiDirMenu_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(AppSetting.GetInstance().CharacterSozaiPath))
            {
                openDirectory(AppSetting.GetInstance().CharacterSozaiPath);
            }
            else
            {
                MessageBox.Show(this, "エラー：" + AppSetting.GetInstance().CharacterSozaiPath + "が見つかりません。\n削除されているか、パスが設定されていあせん。");
            }
        }
        /// <summary>
        /// ヘルプメニュー > ゆっくりMovieMakerページClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowOfficialPageMenu_Click(object sender, RoutedEventArgs e)
        {
            // Each web link in the help menu goes through openURL and its fallback.
            openURL("http://ymm-site.example/");
        }
        /// <summary>
        /// ヘルプメニュー > ゆっくりMovieMakerダウンロードページClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowDistributePageMenu_Click(object sender, RoutedEventArgs e)
        {
            openURL("http://ymm-site.example/YukkuriMovieMaker.php");
        }
        /// <summary>
        /// ヘルプメニュー > オンラインヘルプClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowOnlineHelpMenu_Click(object sender, RoutedEventArgs e)
        {
            openURL("http://ymm-site.example/YMM3_Help.php");
        }
        /// <summary>
        /// ヘルプメニュー > 掲示板Clickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowSupportBBSMenu_Click(object sender, RoutedEventArgs e)
        {
            openURL("http://ymm-site.example/bbs/support/");
        }
        /// <summary>
        /// ヘルプメニュー > バグ報告・感想Clickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowBugReportBBSMenu_Click(object sender, RoutedEventArgs e)
        {
            openURL("http://ymm-site.example/bbs/bugreport/");
        }
        /// <summary>
        /// ヘルプメニュー> Twitterアカウント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowOfficialTwitterMenu_Click(object sender, RoutedEventArgs e)
        {
            openURL("http://twitter.com/#!/ymm_author_example");
        }
        /// <summary>
        /// ヘルプメニュー> チラシの裏
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowOfficialBlogMenu_Click(object sender, RoutedEventArgs e)
        {
            openURL("http://ymm-blog.example/");
        }
        /// <summary>
        /// ヘルプメニュー >制作者連絡先Clickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowContactPageMenu_Click(object sender, RoutedEventArgs e)
        {
            openURL("http://ymm-site.example/address.php");
        }
        /// <summary>
        /// URLをブラウザで表示する
        /// </summary>
        /// <param name="url">開きたいURL</param>
        private void openURL(string url)
        {
            try
            {
                // Process.Start with a URL hands it to the shell's default handler; if that
                // throws, a second attempt goes through IEXPLORE.EXE, and a second failure is
                // ignored.
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                try
                {
                    System.Diagnostics.Process.Start("IEXPLORE.EXE", url);
                }
                catch { }
            }
        }
        /// <summary>
        /// パスを開く
        /// </summary>
        /// <param name="path">開きたいフォルダのパス</param>
        private void openDirectory(string path)
        {
            try
            {
                // The folder is first opened through the shell, then through explorer; a second
                // failure is ignored.
                System.Diagnostics.Process.Start(path);
            }
            catch
            {
                try
                {
                    System.Diagnostics.Process.Start("explorer", path);
                }
                catch { }
            }
        }
        /// <summary>
        /// テキストファイルを開く
        /// </summary>
        /// <param name="path">開きたいファイルのパス</param>
        private void openTextFile(string path)
        {
            try
            {
                // The file is first opened with its associated program, then with Notepad; a
                // second failure is ignored.
                System.Diagnostics.Process.Start(path);
            }
            catch
            {
                try
                {
                    System.Diagnostics.Process.Start("Notepad", path);
                }
                catch { }
            }
        }
        /// <summary>
        /// ローカルファイルを開く
        /// </summary>
        /// <param name="path">開きたいファイルのパス</param>
        private void openLocalFile(string path)
        {
            try
            {
                // Unlike the other openers this one has no fallback program; a failure is ignored.
                System.Diagnostics.Process.Start(path);
            }
            catch { }
        }

        /// <summary>
        /// ヘルプメニュー > ヘルプClickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowHelpMenu_Click(object sender, RoutedEventArgs e)
        {
            // オフラインヘルプを開く
            if (File.Exists(AppSetting.ExeDirectory + "YMM3_Help.chm"))
            {
                try
                {
                    // The help file is opened from ExeDirectory; a missing file and a failed start
                    // each get their own message.
                    System.Diagnostics.Process.Start(AppSetting.ExeDirectory + "YMM3_Help.chm");
                }
                catch
                {
                    MessageBox.Show(this, "YMM3_Help.chmのオープンに失敗しました。");
                }
            }
            else
            {
                MessageBox.Show(this, "エラー：YMM3_Help.chmが見つかりませんでした。");
            }
        }
        /// <summary>
        /// ヘルプメニュー > テンプレート整備作業Clickイベント
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void ShowTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            // The exception window is opened with only the current project, without an exception.
            ExceptionMessage win = new ExceptionMessage(ViewModel);
            win.ShowDialog();
        }
        /// <summary>
        /// ゆっくりMovieMakerのウインドウでキーが押された時の設定
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void this_PreviewKeyDown(object sender, KeyEventArgs e)
        {

            // Only key presses without modifiers are considered here.
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                // When an IME processes a key, WPF reports Key as ImeProcessed and puts the real
                // key in ImeProcessedKey, so this handles a Space that the Space key binding does
                // not receive while an IME is active.
                if (e.ImeProcessedKey == Key.Space)
                {
                    // Space typed into a TextBox is left alone so text can still be entered.
                    if (System.Windows.Input.Keyboard.FocusedElement != null && System.Windows.Input.Keyboard.FocusedElement is TextBox)
                    {
                        // なにもしない。テキストボックスの入力中。
                    }
                    else
                    {
                        PlayPauseCommand.Execute(null);
                    }
                }
            }
        }
        /// <summary>
        /// 一時読み上げ（設定ウインドウで聞くやつ）機能の音量スライダー値更新
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void VolumeSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // The dictionary editor's preview volume follows the slider as the player volume times
            // the selected character's volume, or times 50 with no selection, the same rule used
            // at startup.
            if (DEControl != null && TLManager != null)
            {
                if (TLControl != null && TLControl.CharactersCB.SelectedValue != null)
                {
                    DEControl.Volume = TLManager.Volume * ((CharacterSetting)TLControl.CharactersCB.SelectedValue).Volume;
                }
                else
                {
                    DEControl.Volume = TLManager.Volume * 50;
                }
            }
        }
        /// <summary>
        /// シークスライダーのドラッグ終了時に自動停止していれば自動再開させる処理
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void SeekSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Playback resumes on mouse up only when a drag paused it and the player is not
            // already playing.
            if (isSeekingWithPlay && TLManager != null && TLManager.Status != PlayStatus.Play)
            {
                isSeekingWithPlay = false;
                TLManager.Play();
            }
        }
        /// <summary>
        /// シークスライダーのドラッグ開始時に自動停止する設定
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void SeekSlider_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moving over the slider with the left button down during playback pauses it and
            // remembers that, so SeekSlider_PreviewMouseUp can resume.
            Slider slider = sender as Slider;
            if (slider != null)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (TLManager != null && TLManager.Status == PlayStatus.Play)
                    {
                        isSeekingWithPlay = true;
                        TLManager.Pause();
                    }
                }
                else
                {
                    // Moving without the button pressed clears the flag, so a later mouse up does
                    // not start playback.
                    isSeekingWithPlay = false;
                }
            }
        }
        /// <summary>
        /// キャラクターオブジェクト管理のメニュー項目を開く
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            // This opens a new modal CharacterObjectManager, separate from the COMWindow tool
            // window kept by this class.
            CharacterObjectManager win = new CharacterObjectManager();
            win.ShowDialog();
        }

        /// <summary>
        /// プロジェクトプロパティ
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click_3(object sender, RoutedEventArgs e)
        {
            YukkuriMovieMakerProject project = ViewModel;

            if (project != null)
            {
                ProfileEditor win = new ProfileEditor(project);

                // Only an OK result from the dialog refreshes every timeline item; a cancelled
                // dialog refreshes nothing.
                bool? result = win.ShowDialog();
                if (result.GetValueOrDefault() && result.HasValue)
                {
                    foreach (CommonItem item in project.TimelineItems)
                    {
                        item.Refresh();
                    }
                }
            }
        }
        /// <summary>
        /// ゆっくりボイスの再生成
        /// </summary>
        /// <param name="sender">イベントの送信者</param>
        /// <param name="e">イベント引数</param>
        private void MenuItem_Click_10(object sender, RoutedEventArgs e)
        {
            // Regeneration runs only with a project and items; the UI stays locked until the
            // background task finishes.
            if (ViewModel != null && ViewModel.TimelineItems != null)
            {
                // ロードの開始
                disableUI();

                // The counter starts at 0 of the total item count, which includes items that are
                // not voices.
                loadingMessage.Content = "ゆっくりボイスを再生成中。。。(0/" + ViewModel.TimelineItems.Count + ")";

                regenerateHatsuonTask = new Task(() =>
                {
                    foreach (CommonItem item in ViewModel.TimelineItems)
                    {
                        VoiceItem voice = item as VoiceItem;
                        if (voice != null)
                        {
                            string fileName = voice.Hatsuon;
                            // A voice is regenerated when its file is missing or its extension is
                            // neither .wav nor .mp3, e.g. an existing a.ogg is regenerated, while
                            // an existing a.wav is kept.
                            if (!File.Exists(fileName) || !(Path.GetExtension(fileName) == ".wav" || Path.GetExtension(fileName) == ".mp3"))
                            {
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    // Speech generation runs on the UI thread through Invoke,
                                    // using the character's voice API and argument, the IsYokuyou
                                    // setting and the selected text converter.
                                    voice.Hatsuon = VoiceCreatorCreater.Create(voice.Character.Voice.API).ConvertText(voice.Serihu, voice.Character.Voice.Arg, AppSetting.GetInstance().IsYokuyou, SpeakableTextConverterCreater.Create(AppSetting.GetInstance().SpeakableTextConverter));
                                }));
                            }
                            Dispatcher.Invoke(new Action(()=>
                            {
                                // Progress shows the voice item's index among all timeline items,
                                // so the count also steps over non-voice items.
                                loadingMessage.Content = "ゆっくりボイスを再生成中。。。(" + ViewModel.TimelineItems.IndexOf(voice) + "/" + ViewModel.TimelineItems.Count + ")";
                            }));
                        }
                    }
                    // The UI is unlocked from the task after the last item; the task object is
                    // kept in regenerateHatsuonTask but never awaited.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        enableUI();
                    }));
                });
                regenerateHatsuonTask.Start();
            }
        }

        /// <summary>
        /// ファイル履歴メニュー表示モーション時
        /// </summary>
        private void MenuItem_SubmenuOpened_1(object sender, RoutedEventArgs e)
        {
            // 履歴とバックアップのメニュー更新
            loadRecentFilesMenu();
            // All three history submenus are rebuilt each time the file menu opens, so they
            // reflect files created or deleted since.
            loadRecentProjectFilesMenu();
            loadBackupFilesMenu();
        }

        /// <summary>
        /// バックアップリストメニュー項目更新
        /// </summary>
        private void loadBackupFilesMenu()
        {
            // 過去に開いたファイル名を列挙する
            BackupedProjectFilesMenu.Items.Clear();
            try
            {
                // Any failure listing the backup folder leaves the list empty, and the finally
                // block still adds the placeholder and folder item.
                string[] files = Directory.GetFiles(AppSetting.GetInstance().BackupPath, "YMMBackup_*.ymmp");
                // Names sort in time order, so descending order puts the newest backup first.
                foreach (string file in files.OrderByDescending(x => x))
                {
                    try
                    {
                        MenuItem item = new MenuItem();
                        // Each header shows the name's timestamp to the minute; a name that does
                        // not parse is skipped by the inner catch.
                        string timestamp = System.Text.RegularExpressions.Regex.Match(file, @"(?<=YMMBackup_)[0-9]+(?=.ymmp)").Value;
                        DateTime time = DateTime.ParseExact(timestamp, "yyyyMMddHHmmssff", null);
                        item.Header = time.ToString("yyyy/MM/dd HH:mm");
                        item.Click += (s, a) =>
                        {
                            // Backups are loaded with isBackup set, so they get an empty path and
                            // stay out of recent projects.
                            loadProjectFile(file, true);
                        };
                        BackupedProjectFilesMenu.Items.Add(item);
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                // The finally block always ends the menu with either a disabled placeholder or a
                // separator, followed by an item that opens the backup folder.
                if(BackupedProjectFilesMenu.Items.Count == 0)
                {
                    MenuItem nothing = new MenuItem();
                    nothing.Header = "バックアップが見つかりません。";
                    nothing.IsEnabled = false;
                    BackupedProjectFilesMenu.Items.Add(nothing);
                }
                else{
                    BackupedProjectFilesMenu.Items.Add(new Separator());
                }
                MenuItem openFolderItem = new MenuItem();
                openFolderItem.Header = "バックアップフォルダを開く";
                openFolderItem.Click += (s, a) =>
                {
                    openDirectory(AppSetting.GetInstance().BackupPath);
                };
                BackupedProjectFilesMenu.Items.Add(openFolderItem);
            }
        }

        /// <summary>
        /// ファイル履歴リストメニュー項目更新
        /// </summary>
        private void loadRecentFilesMenu()
        {
            // 過去に開いたファイル名を列挙する
            RecentFilesMenu.Items.Clear();
            // Recent files are listed from the end of the list to the start, and entries whose
            // file no longer exists are skipped.
            List<string> files = AppSetting.GetInstance().RecentFiles;

            for (int i = files.Count; i > 0; i--)
            {
                string file = files[i-1];
                if (File.Exists(file))
                {
                    MenuItem item = new MenuItem();
                    item.Header = Path.GetFileName(file);

                    // 拡張子を見てアイコンを表示する
                    string ext = Path.GetExtension(file);
                    // The icon is chosen from the extension ignoring case; an extension matching
                    // none of the three patterns gets no icon.
                    if (System.Text.RegularExpressions.Regex.IsMatch(ext, @"^\.(avi|mp4|wmv|mpg|mpeg)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) item.Icon = new Image{ Source = new BitmapImage(new Uri("pack://application:,,,/YukkuriMovieMaker_v3;component/Resources/video.png"))};
                    if (System.Text.RegularExpressions.Regex.IsMatch(ext, @"^\.(mp3|wav)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) item.Icon = new Image{ Source = new BitmapImage(new Uri("pack://application:,,,/YukkuriMovieMaker_v3;component/Resources/audio.ico"))};
                    if (System.Text.RegularExpressions.Regex.IsMatch(ext, @"^\.(bmp|jpg|jpeg|png)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) item.Icon = new Image{ Source = new BitmapImage(new Uri("pack://application:,,,/YukkuriMovieMaker_v3;component/Resources/image.ico"))};

                    item.Click += (s, a) =>
                    {
                        // Choosing an entry adds that file to the timeline at the current playback
                        // position.
                        TLControl.AddFileToTimeline(new string[] { file }, ViewModel.CurrentPosition, 0);
                    };
                    RecentFilesMenu.Items.Add(item);
                }
            }
            // A disabled placeholder is shown when no listed file exists.
            if (RecentFilesMenu.Items.Count == 0)
            {
                MenuItem nothing = new MenuItem();
                nothing.IsEnabled = false;
                nothing.Header = "履歴が存在しません。";
                RecentFilesMenu.Items.Add(nothing);
            }
        }

        /// <summary>
        /// プロジェクト履歴リストメニュー項目更新
        /// </summary>
        private void loadRecentProjectFilesMenu()
        {
            // 過去に開いたファイル名を列挙する
            RecentProjectFilesMenu.Items.Clear();
            List<string> files = AppSetting.GetInstance().RecentProjects;

            // Recent projects are also listed from the end of the list to the start, with missing
            // files skipped.
            for (int i = files.Count; i > 0; i--)
            {
                string file = files[i - 1];
                if (File.Exists(file))
                {
                    MenuItem item = new MenuItem();
                    item.Header = Path.GetFileName(file);
                    item.Click += (s, a) =>
                    {
                        // Choosing an entry loads through loadProjectFile, which records the file
                        // in recent projects again.
                        loadProjectFile(file);
                    };
                    RecentProjectFilesMenu.Items.Add(item);
                }
            }
            if (RecentProjectFilesMenu.Items.Count == 0)
            {
                MenuItem nothing = new MenuItem();
                nothing.IsEnabled = false;
                nothing.Header = "履歴が存在しません。";
                RecentProjectFilesMenu.Items.Add(nothing);
            }
        }

        /// <summary>
        /// キャラクター編集ウインドウ
        /// </summary>
        private void MenuItem_Click_11(object sender, RoutedEventArgs e)
        {
            if (CEWindow != null)
            {
                // The character editor window is reused, so this only shows and activates it.
                CEWindow.Show();
                CEWindow.Activate();
            }
        }
    }
}
