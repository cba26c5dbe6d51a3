/*
 * Holds the application's user settings in one lazily created object shared by the whole process,
 * persisted as XML files next to the executable. GetInstance builds it on first call from
 * setting.xml, then loads dictionary.xml into Dictionary and exAnimation.xml into
 * CustomAnimations. Anything missing or unreadable falls back to built-in defaults, and Save
 * writes the same three files back. Most properties wrap a field and raise PropertyChanged on
 * assignment so bound views can refresh; a few getters also fill in defaults, normalise paths or
 * create folders. TimeSpan settings are hidden from the serializer and stored through millisecond
 * double properties instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Collections.ObjectModel;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// These XmlInclude attributes list the closed generic dictionary and pair types behind
    /// RememberDialog and WindowStatus. The XmlSerializer built for this class then has them
    /// registered when it writes and reads setting.xml.
    /// </summary>
    [XmlInclude(typeof(YukkuriMovieMaker_v3.CustomWindowState))]
    [XmlInclude(typeof(YukkuriMovieMaker_v3.SerializableObservableDictionary<int, YukkuriMovieMaker_v3.ValuePair<string, int, string>>))]
    [XmlInclude(typeof(YukkuriMovieMaker_v3.SerializableObservableDictionary<string, YukkuriMovieMaker_v3.CustomWindowState>))]
    [XmlInclude(typeof(YukkuriMovieMaker_v3.ValuePair<string, int, string>))]
    public class AppSetting : INotifyPropertyChanged
        {
            /// <summary>
            /// The constructor is private, so outside code reaches the shared object only through
            /// GetInstance. Field initializers run for every instance, so a setting absent from
            /// setting.xml keeps the default written next to its field.
            /// </summary>
            private AppSetting() { }

            /// <summary>
            /// The single shared object. It is null until GetInstance first runs, and Save does
            /// nothing while it is null.
            /// </summary>
            private static AppSetting instance;

            /// <summary>
            /// 実行ファイルのパス
            /// </summary>
            public static string ExeDirectory
            {
                get
                {
                    // GetEntryAssembly can return null when there is no managed entry executable.
                    // In that case an empty string is returned, and every settings file name built
                    // from it resolves against the process current directory.
                    Assembly entry = Assembly.GetEntryAssembly();
                    if (entry != null)
                        return Regex.Replace(entry.Location, @"[^\\]*\.exe$", "", RegexOptions.IgnoreCase);
                    return "";
                }
            }

            /// <summary>
            /// 実行ファイルのバージョン情報
            /// </summary>
            public static Version Version
            {
                // Reads the entry assembly's version again on every access; nothing is cached.
                get { return Assembly.GetEntryAssembly().GetName().Version; }
            }

		/// <summary>
		/// 最終起動時のバージョン
		/// </summary>
		private string lastVersion = "0.0.0.0";

		/// <summary>
		/// 最終起動時のバージョン
		/// </summary>
		public string LastVersion
		{
			get { return lastVersion; }
			set
			{
				lastVersion = value;
				// Like most setters in this class, this one raises PropertyChanged on every
				// assignment, even when the new value equals the old. Only a few properties
				// further down compare values first.
				OnPropertyChanged("LastVersion");
			}
		}
		/// <summary>
		/// ダイアログ記憶のデータ
		/// </summary>
		private SerializableObservableDictionary<int, ValuePair<string,int,string> > rememberDialog = new SerializableObservableDictionary<int, ValuePair<string, int, string> >();
		/// <summary>
		/// ダイアログ記憶のデータ
		/// </summary>
		public SerializableObservableDictionary<int, ValuePair<string, int, string> > RememberDialog
		{
			get { return rememberDialog; }
			set
			{
				// Assigning a whole new dictionary notifies under the name RememberDialog. Changes
				// made inside the existing dictionary do not pass through this setter.
				rememberDialog = value;
				OnPropertyChanged("RememberDialog");
			}
		}

		/// <summary>
		/// ウィンドウ状態記憶のデータ
		/// </summary>
		private SerializableObservableDictionary<string, CustomWindowState> windowStatus = new SerializableObservableDictionary<string, CustomWindowState>();
		/// <summary>
		/// ウィンドウ状態記憶のデータ
		/// </summary>
		public SerializableObservableDictionary<string,  CustomWindowState > WindowStatus
		{
			get { return windowStatus; }
			set
			{
				// Window states are keyed by string. As with RememberDialog, only replacing the
				// whole dictionary goes through this setter and its notification.
				windowStatus = value;
				OnPropertyChanged("WindowStatus");
			}
		}

            /// <summary>
            /// テンポラリパス
            /// </summary>
            private string tmpPath;

            /// <summary>
            /// テンポラリパス
            /// </summary>
            public string TmpPath
            {
                get
                {
                    // A null or empty field falls back to a tmp folder under the executable
                    // directory, for example C:\Tools\tmp\. The getter writes that value into the
                    // field, so from then on the field is no longer null.
                    if (tmpPath == null || tmpPath == "")
                    {
                        tmpPath = AppSetting.ExeDirectory + @"tmp\";
                    }
                    // Ensures the path ends with exactly one backslash so callers can append file
                    // names. A value that already ends in a backslash is left as it is.
                    if (!Regex.IsMatch(tmpPath, @"\\$"))
                        tmpPath += @"\";
                    // The folder is created on demand. Any read of this property, including the
                    // read Save triggers when it serializes the settings, can therefore create the
                    // folder on disk.
                    if (!Directory.Exists(tmpPath))
                        Directory.CreateDirectory(tmpPath);
                    return tmpPath;
                }
                set
                {
                    // Only a directory that already exists is accepted. Any other value, including
                    // null or an empty string, is dropped without notice, and this setter never
                    // raises PropertyChanged.
                    if (Directory.Exists(value))
                    {
                        // Only the first accepted assignment, made while the field is still null,
                        // also moves the process current directory to that folder. One example is
                        // the value read from setting.xml. If the getter has already filled in its
                        // default, the field is non-null and this step is skipped.
                        if (tmpPath == null)
                            Directory.SetCurrentDirectory(value);
                        tmpPath = value;
                    }
                }
            }

            /// <summary>
            /// プロジェクトの保存を確認するか
            /// </summary>
            private bool isCheckProjectSaved = true;

            /// <summary>
            /// プロジェクトの保存を確認するか
            /// </summary>
            public bool IsCheckProjectSaved
            {
                // Boolean options take their defaults from field initializers. XmlSerializer
                // overwrites only the ones that appear in setting.xml, so an option missing from
                // an older file keeps its initializer value here, usually true.
                get { return isCheckProjectSaved; }
                set { isCheckProjectSaved = value; OnPropertyChanged("IsCheckProjectSaved"); }
            }

            /// <summary>
            /// 抑揚
            /// </summary>
            private bool isYokuyou = true;

            /// <summary>
            /// 抑揚
            /// </summary>
            public bool IsYokuyou
            {
                get { return isYokuyou; }
                set { isYokuyou = value; OnPropertyChanged("IsYokuyou"); }
            }

            /// <summary>
            /// 無声化
            /// </summary>
            private bool isMuseiKa = true;

            /// <summary>
            /// 無声化
            /// </summary>
            public bool IsMuseiKa
            {
                get { return isMuseiKa; }
                set { isMuseiKa = value; OnPropertyChanged("IsMuseiKa"); }
            }

            /// <summary>
            /// ひらがなに統一
            /// </summary>
            private bool isUnifyToHiragana = true;

            /// <summary>
            /// ひらがなに統一
            /// </summary>
            public bool IsUnifyToHiragana
            {
                get { return isUnifyToHiragana; }
                set { isUnifyToHiragana = value; OnPropertyChanged("IsUnifyToHiragana"); }
            }

            /// <summary>
            /// 大文字アルファベットをローマ字読みしない
            /// </summary>
            private bool omojiAlphabetWoRomeJiYomiShinai = true;

            /// <summary>
            /// 大文字アルファベットをローマ字読みしない
            /// </summary>
            public bool OmojiAlphabetWoRomeJiYomiShinai
            {
                get { return omojiAlphabetWoRomeJiYomiShinai; }
                set { omojiAlphabetWoRomeJiYomiShinai = value; OnPropertyChanged("OmojiAlphabetWoRomeJiYomiShinai"); }
            }

            /// <summary>
            /// 起動時にアップデートチェック
            /// </summary>
            private bool isCheckUpdate = true;

            /// <summary>
            /// 起動時にアップデートチェック
            /// </summary>
            public bool IsCheckUpdate
            {
                get { return isCheckUpdate; }
                set { isCheckUpdate = value; OnPropertyChanged("IsCheckUpdate"); }
            }

		/// <summary>
		/// ウィンドウの状態を記憶するか
		/// </summary>
		private bool isRememberWindowStatus = true;

		/// <summary>
		/// ウィンドウの状態を記憶するか
		/// </summary>
		public bool IsRememberWindowStatus
		{
			get { return isRememberWindowStatus; }
			set { isRememberWindowStatus = value; OnPropertyChanged("IsRememberWindowStatus"); }
		}


		/// <summary>
		/// デバッグ用defaultTemplateを送信する
		/// </summary>
		private bool allowSendDebugTemplate = true;

		/// <summary>
		/// デバッグ用defaultTemplateを送信する
		/// </summary>
		public bool AllowSendDebugTemplate
		{
			get { return allowSendDebugTemplate; }
			set { allowSendDebugTemplate = value; OnPropertyChanged("AllowSendDebugTemplate"); }
		}

            /// <summary>
            /// プレビュー設定
            /// </summary>
            private ProjectPreview projectPreview;

            /// <summary>
            /// プレビュー設定
            /// </summary>
            public ProjectPreview ProjectPreview
            {
                // ProjectPreview has no initializer. It stays null unless setting.xml supplies it
                // or code assigns it, so readers must expect null.
                get { return projectPreview; }
                set { projectPreview = value; OnPropertyChanged("ProjectPreview"); }
            }

            /// <summary>
            /// ゆっくりボイスプレビュー設定
            /// </summary>
            private YukkuriVoicePreview yukkuriVoicePreview;

            /// <summary>
            /// ゆっくりボイスプレビュー設定
            /// </summary>
            public YukkuriVoicePreview YukkuriVoicePreview
            {
                // Same as ProjectPreview: there is no initializer, so this is null until loaded or
                // assigned.
                get { return yukkuriVoicePreview; }
                set { yukkuriVoicePreview = value; OnPropertyChanged("YukkuriVoicePreview"); }
            }

            /// <summary>
            /// ユーザー辞書
            /// </summary>
            [XmlIgnore]
            public WordDictionary Dictionary { get; set; }

            /// <summary>
            /// 音声付き読み上げテキストコンバータ
            /// </summary>
            private SpeakableTextConverter speakableTextConverter = SpeakableTextConverter.IME;

            /// <summary>
            /// 音声付き読み上げテキストコンバータ
            /// </summary>
            public SpeakableTextConverter SpeakableTextConverter
            {
                // Defaults to the IME member of SpeakableTextConverter; setting.xml can override
                // it.
                get { return speakableTextConverter; }
                set { speakableTextConverter = value; OnPropertyChanged("SpeakableTextConverter"); }
            }

            /// <summary>
            /// ステータスバー更新間隔
            /// </summary>
            private int statusUpdate = 30;

            /// <summary>
            /// ステータスバー更新間隔
            /// </summary>
            public int StatusUpdate
            {
                // Defaults to 30. The setter stores any int without range checks.
                get { return statusUpdate; }
                set { statusUpdate = value; OnPropertyChanged("StatusUpdate"); }
            }

			/// <summary>
			/// 許可する最大アンドゥ回数
			/// </summary>
			private int undoRedoMaximum = 100;

			/// <summary>
			/// 許可する最大アンドゥ回数
			/// </summary>
			public int UndoRedoMaximum
			{
				// Defaults to 100. The setter accepts any int, including zero or negative values,
				// with no clamping.
				get { return undoRedoMaximum; }
				set { undoRedoMaximum = value; OnPropertyChanged("UndoRedoMaximum"); }
			}

            /// <summary>
            /// 発音を強制的に分かち書きするかどうか
            /// </summary>
            private bool isConvertHatsuonforcibly = true;

            /// <summary>
            /// 発音を強制的に分かち書きするかどうか
            /// </summary>
            public bool IsConvertHatsuonforcibly
            {
                get { return isConvertHatsuonforcibly; }
                set { isConvertHatsuonforcibly = value; OnPropertyChanged("IsConvertHatsuonforcibly"); }
            }

            /// <summary>
            /// C.O.ベースアイテムを自動で追加するかどうか
            /// </summary>
            private bool isAddCOBaseItemAutomatically = true;

            /// <summary>
            /// C.O.ベースアイテムを自動で追加するかどうか
            /// </summary>
            public bool IsAddCOBaseItemAutomatically
            {
                get { return isAddCOBaseItemAutomatically; }
                set { isAddCOBaseItemAutomatically = value; OnPropertyChanged("IsAddCOBaseItemAutomatically"); }
            }

            /// <summary>
            /// カンマを「、」にするかどうか
            /// </summary>
            private bool isRemoveComma = true;

            /// <summary>
            /// カンマを「、」にするかどうか
            /// </summary>
            public bool IsRemoveComma
            {
                get { return isRemoveComma; }
                set { isRemoveComma = value; OnPropertyChanged("IsRemoveComma"); }
            }

            /// <summary>
            /// アイテムを追加するときにダイアログを表示するかどうか
            /// </summary>
            private bool isShowDialogWhenAddItem = true;

            /// <summary>
            /// アイテムを追加するときにダイアログを表示するかどうか
            /// </summary>
            public bool IsShowDialogWhenAddItem
            {
                get { return isShowDialogWhenAddItem; }
                set { isShowDialogWhenAddItem = value; OnPropertyChanged("IsShowDialogWhenAddItem"); }
            }

            private bool allowEmptyFileItem = false;

            public bool AllowEmptyFileItem
            {
                // Unlike most flags in this class, this one defaults to false.
                get { return allowEmptyFileItem; }
                set { allowEmptyFileItem = value; OnPropertyChanged("AllowEmptyFileItem"); }
            }

            /// <summary>
            /// アイテムを追加するときに編集ウィンドウを開くかどうか
            /// </summary>
            private bool isShowEditWindowWhenAddItem = true;

            /// <summary>
            /// アイテムを追加するときに編集ウィンドウを開くかどうか
            /// </summary>
            public bool IsShowEditWindowWhenAddItem
            {
                get { return isShowEditWindowWhenAddItem; }
                set { isShowEditWindowWhenAddItem = value; OnPropertyChanged("IsShowEditWindowWhenAddItem"); }
            }

            /// <summary>
            /// スナップ
            /// </summary>
            private bool isSnap = true;

            /// <summary>
            /// スナップ
            /// </summary>
            public bool IsSnap
            {
                get { return isSnap; }
                set { isSnap = value; OnPropertyChanged("IsSnap"); }
            }

            /// <summary>
            /// スナップ周期
            /// </summary>
            private double snapSpan = 10;

            /// <summary>
            /// スナップ周期
            /// </summary>
            public double SnapSpan
            {
                // Defaults to 10. Any double is accepted, including zero or negative values.
                get { return snapSpan; }
                set { snapSpan = value; OnPropertyChanged("SnapSpan"); }
            }

            /// <summary>
            /// ズーム倍率
            /// </summary>
            private double timelineZoom = 10;

            /// <summary>
            /// ズーム倍率
            /// </summary>
            public double TimelineZoom
            {
                get { return timelineZoom; }
                // Unlike most setters, this one raises PropertyChanged only when the value
                // actually changes, compared by exact double equality. Assigning the same zoom
                // again does not wake the handlers.
                set { if (timelineZoom != value) { timelineZoom = value; OnPropertyChanged("TimelineZoom"); } }
            }

            /// <summary>
            /// ズーム倍率変更時の動作
            /// </summary>
            private TimelineZoomChangedAction zoomChangedAction;

            /// <summary>
            /// ズーム倍率変更時の動作
            /// </summary>
            public TimelineZoomChangedAction ZoomChangedAction
            {
                // With no initializer, this starts at the zero value of TimelineZoomChangedAction
                // until loaded or assigned.
                get { return zoomChangedAction; }
                set { zoomChangedAction = value; OnPropertyChanged("ZoomChangedAction"); }
            }

            /// <summary>
            /// 自動音声合成の連結期間
            /// </summary>
            private double voiceConnectTime = 10;

            /// <summary>
            /// 自動音声合成の連結期間
            /// </summary>
            public double VoiceConnectTime
            {
                get { return voiceConnectTime; }
                set { voiceConnectTime = value; OnPropertyChanged("VoiceConnectTime"); }
            }

            /// <summary>
            /// バックアップを作成するか
            /// </summary>
            private bool isBackupEnabled = true;

            /// <summary>
            /// バックアップを作成するか
            /// </summary>
            public bool IsBackupEnabled
            {
                get { return isBackupEnabled; }
                set { isBackupEnabled = value; OnPropertyChanged("IsBackupEnabled"); }
            }

            /// <summary>
            /// バックアップパス
            /// </summary>
            private string backupPath;

            /// <summary>
            /// バックアップパス
            /// </summary>
            public string BackupPath
            {
                get
                {
                    // Works like TmpPath: a null or empty field defaults to a backup folder under
                    // the executable directory. This getter also raises PropertyChanged when it
                    // fills that default in.
                    if (backupPath == null || backupPath == "")
                    {
                        backupPath = AppSetting.ExeDirectory + @"backup\";
                        // The notification is raised from inside the getter. A handler that reads
                        // BackupPath again re-enters this getter, but by then the field is set, so
                        // the default branch does not run twice.
                        OnPropertyChanged("BackupPath");
                    }
                    if (!Regex.IsMatch(backupPath, @"\\$"))
                        backupPath += @"\";
                    // The backup folder is created whenever it is missing, including during the
                    // getter read done by Save.
                    if (!Directory.Exists(backupPath))
                        Directory.CreateDirectory(backupPath);
                    return backupPath;
                }
                set
                {
                    // Paths that do not exist are ignored without notice. Unlike TmpPath, this
                    // setter raises PropertyChanged and never changes the process current
                    // directory.
                    if (Directory.Exists(value))
                    {
                        backupPath = value;
                        OnPropertyChanged("BackupPath");
                    }
                }
            }

            /// <summary>
            /// バックアップ周期
            /// </summary>
            private int backupSpan = 10;

            /// <summary>
            /// バックアップ周期
            /// </summary>
            public int BackupSpan
            {
                get { return backupSpan; }
                // Defaults to 10, and BackupCount below defaults to 30. Both setters store any int
                // without validation.
                set { backupSpan = value; OnPropertyChanged("BackupSpan"); }
            }

            /// <summary>
            /// バックアップ回数
            /// </summary>
            private int backupCount = 30;

            /// <summary>
            /// バックアップ回数
            /// </summary>
            public int BackupCount
            {
                get { return backupCount; }
                set { backupCount = value; OnPropertyChanged("BackupCount"); }
            }

		/// <summary>
		/// タイムライン行の高さ
		/// </summary>
		private double layerHeight = 28;

		/// <summary>
		/// タイムライン行の高さ
		/// </summary>
		public double LayerHeight
		{
			get { return layerHeight; }
			// Defaults to 28. Any double is accepted.
			set { layerHeight = value; OnPropertyChanged("LayerHeight"); }
		}

		/// <summary>
		/// 常に最小化するか
		/// </summary>
		private bool isRememberMinimumExpander = true;

		/// <summary>
		/// 常に最小化するか
		/// </summary>
		public bool IsRememberMinimumExpander
		{
			get { return isRememberMinimumExpander; }
			set { isRememberMinimumExpander = value; OnPropertyChanged("IsRememberMinimumExpander"); }
		}

		/// <summary>
		/// 常に最小化するアイテムエディタ
		/// </summary>
		private List<string> minimumExpander = new List<string>();

		/// <summary>
		/// 常に最小化するアイテムエディタ
		/// </summary>
		public List<string> MinimumExpander
		{
			get { return minimumExpander; }
			// Replacing the list notifies under MinimumExpander. Adding or removing names in the
			// existing list does not.
			set { minimumExpander = value; OnPropertyChanged("MinimumExpander"); }
		}

		/// <summary>
		/// アイテムエディタを固定するか
		/// </summary>
		private bool isFixItemEditor = true;

		/// <summary>
		/// アイテムエディタを固定するか
		/// </summary>
		public bool IsFixItemEditor
		{
			get { return isFixItemEditor; }
			set
			{
				// Assigning the current value returns early, so handlers only see real changes.
				// The two properties that follow use the same guard.
				if (isFixItemEditor == value)
					return;
				isFixItemEditor = value;
				OnPropertyChanged("IsFixItemEditor");
			}
		}

		/// <summary>
		/// アイテムエディタを１つだけ開くか
		/// </summary>
		private bool isShowOnlySingleExpander = false;

		/// <summary>
		/// アイテムエディタを１つだけ開くか
		/// </summary>
		public bool IsShowOnlySingleExpander
		{
			get { return isShowOnlySingleExpander; }
			set
			{
				if (isShowOnlySingleExpander == value)
					return;
				isShowOnlySingleExpander = value;
				OnPropertyChanged("IsShowOnlySingleExpander");
			}
		}

		/// <summary>
		/// キャラオブジェクトの素材プレビュー
		/// </summary>
		private bool useCharacterObjectPoreview = true;

		/// <summary>
		/// キャラオブジェクトの素材プレビュー
		/// </summary>
		public bool UseCharacterObjectPoreview
		{
			get { return useCharacterObjectPoreview; }
			set
			{
				// Same equality guard: assigning the current value does not raise PropertyChanged.
				if (useCharacterObjectPoreview == value)
					return;
				useCharacterObjectPoreview = value;
				OnPropertyChanged("UseCharacterObjectPoreview");
			}
		}

            /// <summary>
            /// 字幕レイヤー数
            /// </summary>
            private int jimakuLayer = 0;

            /// <summary>
            /// 字幕レイヤー数
            /// </summary>
            public int JimakuLayer
            {
                get { return jimakuLayer; }
                // Each per-kind layer count below defaults to 0 and is stored as a plain int
                // without range checks.
                set { jimakuLayer = value; OnPropertyChanged("JimakuLayer"); }
            }

            /// <summary>
            /// 動画レイヤー数
            /// </summary>
            private int videoLayer = 0;

            /// <summary>
            /// 動画レイヤー数
            /// </summary>
            public int VideoLayer
            {
                get { return videoLayer; }
                set { videoLayer = value; OnPropertyChanged("VideoLayer"); }
            }

            /// <summary>
            /// 画像レイヤー数
            /// </summary>
            private int imageLayer = 0;

            /// <summary>
            /// 画像レイヤー数
            /// </summary>
            public int ImageLayer
            {
                get { return imageLayer; }
                set { imageLayer = value; OnPropertyChanged("ImageLayer"); }
            }

            /// <summary>
            /// 音声レイヤー数
            /// </summary>
            private int audioLayer = 0;

            /// <summary>
            /// 音声レイヤー数
            /// </summary>
            public int AudioLayer
            {
                get { return audioLayer; }
                set { audioLayer = value; OnPropertyChanged("AudioLayer"); }
            }

            /// <summary>
            /// 音声合成レイヤー数
            /// </summary>
            private int voiceLayer = 0;

            /// <summary>
            /// 音声合成レイヤー数
            /// </summary>
            public int VoiceLayer
            {
                get { return voiceLayer; }
                set { voiceLayer = value; OnPropertyChanged("VoiceLayer"); }
            }

            /// <summary>
            /// キャラレイヤー数
            /// </summary>
            private int faceLayer = 0;

            /// <summary>
            /// キャラレイヤー数
            /// </summary>
            public int FaceLayer
            {
                get { return faceLayer; }
                set { faceLayer = value; OnPropertyChanged("FaceLayer"); }
            }

            /// <summary>
            /// 図形レイヤー数
            /// </summary>
            private int shapeLayer = 0;

            /// <summary>
            /// 図形レイヤー数
            /// </summary>
            public int ShapeLayer
            {
                get { return shapeLayer; }
                set { shapeLayer = value; OnPropertyChanged("ShapeLayer"); }
            }

            /// <summary>
            /// 字幕のデフォルト時間
            /// </summary>
            private TimeSpan jimakuLength = TimeSpan.FromSeconds(10);

            /// <summary>
            /// 字幕のデフォルト時間
            /// </summary>
            [XmlIgnore]
            public TimeSpan JimakuLength
            {
                // Marked XmlIgnore, so the serializer skips it. The value reaches setting.xml
                // through DoubleJimakuLength as milliseconds. Each of the following TimeSpan
                // lengths is paired the same way.
                get { return jimakuLength; }
                set { jimakuLength = value; OnPropertyChanged("JimakuLength"); }
            }
            /// <summary>
            /// 動画のデフォルト時間
            /// </summary>
            private TimeSpan videoLength = TimeSpan.FromSeconds(10);

            /// <summary>
            /// 動画のデフォルト時間
            /// </summary>
            [XmlIgnore]
            public TimeSpan VideoLength
            {
                get { return videoLength; }
                set { videoLength = value; OnPropertyChanged("VideoLength"); }
            }

            /// <summary>
            /// 画像のデフォルト時間
            /// </summary>
            private TimeSpan imageLength = TimeSpan.FromSeconds(10);

            /// <summary>
            /// 画像のデフォルト時間
            /// </summary>
            [XmlIgnore]
            public TimeSpan ImageLength
            {
                get { return imageLength; }
                set { imageLength = value; OnPropertyChanged("ImageLength"); }
            }

            /// <summary>
            /// 音声のデフォルト時間
            /// </summary>
            private TimeSpan audioLength = TimeSpan.FromSeconds(10);

            /// <summary>
            /// 音声のデフォルト時間
            /// </summary>
            [XmlIgnore]
            public TimeSpan AudioLength
            {
                get { return audioLength; }
                set { audioLength = value; OnPropertyChanged("AudioLength"); }
            }

            /// <summary>
            /// 音声合成のデフォルト時間
            /// </summary>
            private TimeSpan voiceLength = TimeSpan.FromSeconds(10);

            /// <summary>
            /// 音声合成のデフォルト時間
            /// </summary>
            [XmlIgnore]
            public TimeSpan VoiceLength
            {
                get { return voiceLength; }
                set { voiceLength = value; OnPropertyChanged("VoiceLength"); }
            }

            /// <summary>
            /// キャラのデフォルト時間
            /// </summary>
            private TimeSpan faceLength = TimeSpan.FromSeconds(10);

            /// <summary>
            /// キャラのデフォルト時間
            /// </summary>
            [XmlIgnore]
            public TimeSpan FaceLength
            {
                get { return faceLength; }
                set { faceLength = value; OnPropertyChanged("FaceLength"); }
            }

            /// <summary>
            /// C.O.のデフォルト時間
            /// </summary>
            private TimeSpan coBaseLength = TimeSpan.FromSeconds(10);

            /// <summary>
            /// C.O.のデフォルト時間
            /// </summary>
            [XmlIgnore]
            public TimeSpan COBaseLength
            {
                get { return coBaseLength; }
                set { coBaseLength = value; OnPropertyChanged("COBaseLength"); }
            }

            /// <summary>
            /// 図形アイテムのデフォルト時間
            /// </summary>
            private TimeSpan shapeLength = TimeSpan.FromSeconds(10);

            /// <summary>
            /// 図形アイテムのデフォルト時間
            /// </summary>
            [XmlIgnore]
            public TimeSpan ShapeLength
            {
                get { return shapeLength; }
                set { shapeLength = value; OnPropertyChanged("ShapeLength"); }
            }

            /// <summary>
            /// Serializer-facing form of JimakuLength, in milliseconds. The 10-second default is
            /// written as 10000, and reading 2500 back gives 2.5 seconds. The seven Double*Length
            /// properties after this one follow the same pattern for their own TimeSpan fields.
            /// </summary>
            public double DoubleJimakuLength
            {
                get { return jimakuLength.TotalMilliseconds; }
                // The setter writes the field directly, so loading or assigning through this
                // property raises no PropertyChanged for either JimakuLength or
                // DoubleJimakuLength.
                set { jimakuLength = TimeSpan.FromMilliseconds(value); }
            }

            public double DoubleVideoLength
            {
                get { return videoLength.TotalMilliseconds; }
                set { videoLength = TimeSpan.FromMilliseconds(value); }
            }

            public double DoubleImageLength
            {
                get { return imageLength.TotalMilliseconds; }
                set { imageLength = TimeSpan.FromMilliseconds(value); }
            }

            public double DoubleAudioLength
            {
                get { return audioLength.TotalMilliseconds; }
                set { audioLength = TimeSpan.FromMilliseconds(value); }
            }

            public double DoubleVoiceLength
            {
                get { return voiceLength.TotalMilliseconds; }
                set { voiceLength = TimeSpan.FromMilliseconds(value); }
            }

            public double DoubleFaceLength
            {
                get { return faceLength.TotalMilliseconds; }
                set { faceLength = TimeSpan.FromMilliseconds(value); }
            }

            public double DoubleCOBaseLength
            {
                get { return coBaseLength.TotalMilliseconds; }
                set { coBaseLength = TimeSpan.FromMilliseconds(value); }
            }

            public double DoubleShapeLength
            {
                get { return shapeLength.TotalMilliseconds; }
                set { shapeLength = TimeSpan.FromMilliseconds(value); }
            }

            /// <summary>
            /// 字幕ヘッド色
            /// </summary>
            private Color jimakuHeadColor = Colors.DarkBlue;

            /// <summary>
            /// 字幕ヘッド色
            /// </summary>
            public Color JimakuHeadColor
            {
                // Each item kind has a head colour and a foot colour. Most kinds default to
                // DarkBlue for the head and Blue for the foot.
                get { return jimakuHeadColor; }
                set { jimakuHeadColor = value; OnPropertyChanged("JimakuHeadColor"); }
            }

            /// <summary>
            /// 動画ヘッド色
            /// </summary>
            private Color videoHeadColor = Colors.DarkBlue;

            /// <summary>
            /// 動画ヘッド色
            /// </summary>
            public Color VideoHeadColor
            {
                get { return videoHeadColor; }
                set { videoHeadColor = value; OnPropertyChanged("VideoHeadColor"); }
            }

            /// <summary>
            /// 画像ヘッド色
            /// </summary>
            private Color imageHeadColor = Colors.DarkBlue;

            /// <summary>
            /// 画像ヘッド色
            /// </summary>
            public Color ImageHeadColor
            {
                get { return imageHeadColor; }
                set { imageHeadColor = value; OnPropertyChanged("ImageHeadColor"); }
            }

            /// <summary>
            /// 音声ヘッド色
            /// </summary>
            private Color audioHeadColor = Color.FromRgb(0x55, 0, 0);

            /// <summary>
            /// 音声ヘッド色
            /// </summary>
            public Color AudioHeadColor
            {
                // Audio is the exception and defaults to red shades: head red 0x55, foot red 0xD5,
                // both with zero green and blue.
                get { return audioHeadColor; }
                set { audioHeadColor = value; OnPropertyChanged("AudioHeadColor"); }
            }

            /// <summary>
            /// 図形アイテムヘッド色
            /// </summary>
            private Color shapeHeadColor = Colors.DarkBlue;

            /// <summary>
            /// 図形アイテムヘッド色
            /// </summary>
            public Color ShapeHeadColor
            {
                get { return shapeHeadColor; }
                set { shapeHeadColor = value; OnPropertyChanged("ShapeHeadColor"); }
            }

            /// <summary>
            /// 字幕フッド色
            /// </summary>
            private Color jimakuFootColor = Colors.Blue;

            /// <summary>
            /// 字幕フッド色
            /// </summary>
            public Color JimakuFootColor
            {
                get { return jimakuFootColor; }
                set { jimakuFootColor = value; OnPropertyChanged("JimakuFootColor"); }
            }

            /// <summary>
            /// 動画フッド色
            /// </summary>
            private Color videoFootColor = Colors.Blue;

            /// <summary>
            /// 動画フッド色
            /// </summary>
            public Color VideoFootColor
            {
                get { return videoFootColor; }
                set { videoFootColor = value; OnPropertyChanged("VideoFootColor"); }
            }

            /// <summary>
            /// 画像フッド色
            /// </summary>
            private Color imageFootColor = Colors.Blue;

            /// <summary>
            /// 画像フッド色
            /// </summary>
            public Color ImageFootColor
            {
                get { return imageFootColor; }
                set { imageFootColor = value; OnPropertyChanged("ImageFootColor"); }
            }

            /// <summary>
            /// 音声フッド色
            /// </summary>
            private Color audioFootColor = Color.FromRgb(0xD5, 0, 0);

            /// <summary>
            /// 音声フッド色
            /// </summary>
            public Color AudioFootColor
            {
                get { return audioFootColor; }
                set { audioFootColor = value; OnPropertyChanged("AudioFootColor"); }
            }

            /// <summary>
            /// 図形アイテムフッド色
            /// </summary>
            private Color shapeFootColor = Colors.Blue;

            /// <summary>
            /// 図形アイテムフッド色
            /// </summary>
            public Color ShapeFootColor
            {
                get { return shapeFootColor; }
                set { shapeFootColor = value; OnPropertyChanged("ShapeFootColor"); }
            }

            /// <summary>
            /// 字幕アイテム
            /// </summary>
            private JimakuItem jimakuDefault = new JimakuItem();

            /// <summary>
            /// 字幕アイテム
            /// </summary>
            public JimakuSetting JimakuDefault
            {
                // Forwards to the JimakuSetting inside jimakuDefault. Assigning here replaces that
                // setting inside the current item, not the item itself.
                // ShouldSerializeJimakuDefault returns false, so XmlSerializer never writes this
                // view; the setting is saved as part of JimakuDefaultItem instead.
                get { return jimakuDefault.JimakuSetting; }
                // Only the JimakuDefault name is raised here. Listeners bound to JimakuDefaultItem
                // are not told that the inner setting changed.
                set { jimakuDefault.JimakuSetting = value; OnPropertyChanged("JimakuDefault"); }
            }

            /// <summary>
            /// JimakuDefaultをシリアライズするかどうか
            /// </summary>
            public bool ShouldSerializeJimakuDefault() { return false; }

            /// <summary>
            /// 字幕アイテム
            /// </summary>
            public JimakuItem JimakuDefaultItem
            {
                // Replacing the item also changes what JimakuDefault returns, but only
                // JimakuDefaultItem is announced.
                get { return jimakuDefault; }
                set { jimakuDefault = value; OnPropertyChanged("JimakuDefaultItem"); }
            }

            /// <summary>
            /// 動画アイテム
            /// </summary>
            private VideoItem videoDefault = new VideoItem();

            /// <summary>
            /// 動画アイテム
            /// </summary>
            public VideoItem VideoDefault
            {
                // The default item templates below are created by field initializers. They are
                // never null unless setting.xml or code assigns null.
                get { return videoDefault; }
                set { videoDefault = value; OnPropertyChanged("VideoDefault"); }
            }

            /// <summary>
            /// 画像アイテム
            /// </summary>
            private ImageItem imageDefault = new ImageItem();

            /// <summary>
            /// 画像アイテム
            /// </summary>
            public ImageItem ImageDefault
            {
                get { return imageDefault; }
                set { imageDefault = value; OnPropertyChanged("ImageDefault"); }
            }

            /// <summary>
            /// 音声アイテム
            /// </summary>
            private AudioItem audioDefault = new AudioItem();

            /// <summary>
            /// 音声アイテム
            /// </summary>
            public AudioItem AudioDefault
            {
                get { return audioDefault; }
                set { audioDefault = value; OnPropertyChanged("AudioDefault"); }
            }

            /// <summary>
            /// キャラアイテム
            /// </summary>
            private CharacterSetting characterDefault = new CharacterSetting();

            /// <summary>
            /// キャラアイテム
            /// </summary>
            public CharacterSetting CharacterDefault
            {
                get { return characterDefault; }
                set { characterDefault = value; OnPropertyChanged("CharacterDefault"); }
            }

            /// <summary>
            /// 図形アイテム
            /// </summary>
            private ShapeItem shapeDefault = new ShapeItem();

            /// <summary>
            /// 図形アイテム
            /// </summary>
            public ShapeItem ShapeDefault
            {
                get { return shapeDefault; }
                set { shapeDefault = value; OnPropertyChanged("ShapeDefault"); }
            }

            /// <summary>
            /// ポーズ長さ
            /// </summary>
            private TimeSpan voiceInterval = TimeSpan.FromSeconds(0.2);

            /// <summary>
            /// ポーズ長さ
            /// </summary>
            [XmlIgnore]
            public TimeSpan VoiceInterval
            {
                // Defaults to 0.2 seconds. Like the lengths above, it is XmlIgnore and saved
                // through DoubleVoiceInterval.
                get { return voiceInterval; }
                set { voiceInterval = value; OnPropertyChanged("VoiceInterval"); }
            }

            public double DoubleVoiceInterval
            {
                // Milliseconds form of VoiceInterval, so the 0.2-second default is written as 200.
                // The setter raises no PropertyChanged.
                get { return voiceInterval.TotalMilliseconds; }
                set { voiceInterval = TimeSpan.FromMilliseconds(value); }
            }

            /// <summary>
            /// 動画のデフォルトの幅
            /// </summary>
            private int defaultVideoWidth;

            /// <summary>
            /// 動画のデフォルトの幅
            /// </summary>
            public int DefaultVideoWidth
            {
                // The default video width, height, Hz and FPS have no initializers. They stay 0
                // until setting.xml or code provides values.
                get { return defaultVideoWidth; }
                set { defaultVideoWidth = value; OnPropertyChanged("DefaultVideoWidth"); }
            }

            /// <summary>
            /// 動画のデフォルトの高さ
            /// </summary>
            private int defaultVideoHeight;

            /// <summary>
            /// 動画のデフォルトの高さ
            /// </summary>
            public int DefaultVideoHeight
            {
                get { return defaultVideoHeight; }
                set { defaultVideoHeight = value; OnPropertyChanged("DefaultVideoHeight"); }
            }

            /// <summary>
            /// 動画のデフォルトの周波数
            /// </summary>
            private int defaultVideoHz;

            /// <summary>
            /// 動画のデフォルトの周波数
            /// </summary>
            public int DefaultVideoHz
            {
                get { return defaultVideoHz; }
                set { defaultVideoHz = value; OnPropertyChanged("DefaultVideoHz"); }
            }

            /// <summary>
            /// 動画のデフォルトのFPS
            /// </summary>
            private double defaultVideoFPS;

            /// <summary>
            /// 動画のデフォルトのFPS
            /// </summary>
            public double DefaultVideoFPS
            {
                get { return defaultVideoFPS; }
                set { defaultVideoFPS = value; OnPropertyChanged("DefaultVideoFPS"); }
            }
		/// <summary>
		/// 画像の名前のデフォルトを読み込んだファイル名にするか
		/// </summary>
		private bool isReadFileNameByDefault = true;
		/// <summary>
		/// 画像の名前のデフォルトを読み込んだファイル名にするか
		/// </summary>
		public bool IsReadFileNameByDefault
		{
			get { return isReadFileNameByDefault; }
			set
			{
				isReadFileNameByDefault = value;
				OnPropertyChanged("IsReadFileNameByDefault");
			}
		}

		/// <summary>
		/// 動画の名前のデフォルトを読み込んだファイル名にするか
		/// </summary>
		private bool isReadFileNameByDefaultVideoItem = true;
		/// <summary>
		/// 動画の名前のデフォルトを読み込んだファイル名にするか
		/// </summary>
		public bool IsReadFileNameByDefaultVideoItem
		{
			get { return isReadFileNameByDefaultVideoItem; }
			set
			{
				isReadFileNameByDefaultVideoItem = value;
				OnPropertyChanged("IsReadFileNameByDefaultVideoItem");
			}
		}

		/// <summary>
		/// 音声の名前のデフォルトを読み込んだファイル名にするか
		/// </summary>
		private bool isReadFileNameByDefaultAudioItem = true;
		/// <summary>
		/// 音声の名前のデフォルトを読み込んだファイル名にするか
		/// </summary>
		public bool IsReadFileNameByDefaultAudioItem
		{
			get { return isReadFileNameByDefaultAudioItem; }
			set
			{
				isReadFileNameByDefaultAudioItem = value;
				OnPropertyChanged("IsReadFileNameByDefaultAudioItem");
			}
		}

            /// <summary>
            /// EXO出力後にAviUtlを実行するかどうか
            /// </summary>
            private bool isExecuteAviUtlAfterOutputExo = true;

            /// <summary>
            /// EXO出力後にAviUtlを実行するかどうか
            /// </summary>
            public bool IsExecuteAviUtlAfterOutputExo
            {
                get { return isExecuteAviUtlAfterOutputExo; }
                set { isExecuteAviUtlAfterOutputExo = value; OnPropertyChanged("IsExecuteAviUtlAfterOutputExo"); }
            }

            /// <summary>
            /// AviUtlまでのパス
            /// </summary>
            public string AviUtlPath { get; set; }

            /// <summary>
            /// キャラクター素材ファイルパス
            /// </summary>
            private string charasozaiPath = "";

            /// <summary>
            /// キャラクター素材ファイルパス
            /// </summary>
            public string CharacterSozaiPath
            {
                // Starts as an empty string, whereas the neighbouring path auto-properties start
                // as null. Neither getter nor setter raises PropertyChanged.
                get { return charasozaiPath; }
                set { charasozaiPath = value; }
            }

            /// <summary>
            /// スクリプトを作らず素材ファイルを参照する際の0番フォルダのパス
            /// </summary>
            public string VideoSozaiPath { get; set; }

            /// <summary>
            /// AviUtl形式で出力する際の差絵ファイルの0番フォルダのパス
            /// </summary>
            public string SasieSozaiPath { get; set; }

            /// <summary>
            /// 既存のスクリプトファイルを上書きしないようにするかどうか
            /// </summary>
            private bool isNOTOverwriteScript = false;

            /// <summary>
            /// 既存のスクリプトファイルを上書きしないようにするかどうか
            /// </summary>
            public bool IsNOTOverwriteScript
            {
                get { return isNOTOverwriteScript; }
                set { isNOTOverwriteScript = value; OnPropertyChanged("IsNOTOverwriteScript"); }
            }

            /// <summary>
            /// 従来のC.O.EXOを出力するかどうか
            /// </summary>
            private bool isOutputOldCOExo = false;

            /// <summary>
            /// 従来のC.O.EXOを出力するかどうか
            /// </summary>
            public bool IsOutputOldCOExo
            {
                get { return isOutputOldCOExo; }
                set { isOutputOldCOExo = value; OnPropertyChanged("IsOutputOldCOExo"); }
            }

            /// <summary>
            /// 差し絵セットの不足分を補うかどうか
            /// </summary>
            private bool isFillUpFaceSetItems = true;

            /// <summary>
            /// 差し絵セットの不足分を補うかどうか
            /// </summary>
            public bool IsFillUpFaceSetItems2
            {
                // The field name has no 2, but the public property does. Both the XML element in
                // setting.xml and the PropertyChanged name therefore use IsFillUpFaceSetItems2.
                get { return isFillUpFaceSetItems; }
                set { isFillUpFaceSetItems = value; OnPropertyChanged("IsFillUpFaceSetItems2"); }
            }

            /// <summary>
            /// 音量境界
            /// </summary>
            private double onryouBorder = 60;

            /// <summary>
            /// 音量境界
            /// </summary>
            public double OnryouBorder
            {
                // Defaults to 60 and accepts any double. MepachiTime (0.4) and KuchipakuSpeed (12)
                // below are likewise stored without validation.
                get { return onryouBorder; }
                set { onryouBorder = value; OnPropertyChanged("OnryouBorder"); }
            }

            /// <summary>
            /// 目ぱち
            /// </summary>
            private double mepachiTime = 0.4;

            /// <summary>
            /// 目ぱち
            /// </summary>
            public double MepachiTime
            {
                get { return mepachiTime; }
                set { mepachiTime = value; OnPropertyChanged("MepachiTime"); }
            }

            /// <summary>
            /// 口パク速度
            /// </summary>
            private double kuchipakuSpeed = 12;

            /// <summary>
            /// 口パク速度
            /// </summary>
            public double KuchipakuSpeed
            {
                get { return kuchipakuSpeed; }
                set { kuchipakuSpeed = value; OnPropertyChanged("KuchipakuSpeed"); }
            }

            /// <summary>
            /// 拡張アニメーション
            /// </summary>
            private List<CustomAnimation> customAnimations = new List<CustomAnimation>();

            /// <summary>
            /// 拡張アニメーション
            /// </summary>
            public List<CustomAnimation> CustomAnimations
            {
                // CustomAnimations is kept out of setting.xml by ShouldSerializeCustomAnimations
                // returning false. GetInstance and Save handle it separately through
                // exAnimation.xml.
                get { return customAnimations; }
                set
                {
                    // Assigning the same list object is ignored. A different list always notifies,
                    // even if its contents are equal.
                    if (customAnimations == value)
                        return;
                    customAnimations = value;
                    OnPropertyChanged("CustomAnimations");
                }
            }

            /// <summary>
            /// ExAnimationをシリアライズするかどうか
            /// </summary>
            public bool ShouldSerializeCustomAnimations() { return false; }

            /// <summary>
            /// 音声追加モード
            /// </summary>
            public VoiceAddMode AddMode { get; set; }

            /// <summary>
            /// アプリケーションの音量
            /// </summary>
            private double volume = 1.0d;

            /// <summary>
            /// アプリケーションの音量
            /// </summary>
            public double Volume
            {
                // Defaults to 1.0. The setter does not clamp the value.
                get { return volume; }
                set { volume = value; OnPropertyChanged("Volume"); }
            }

            /// <summary>
            /// アップデートファイルまでのURL デフォルト値
            /// </summary>
            public static string DefaultUpdateBaseURL
            {
                // A fixed fallback address, used when no update base address is stored.
                get { return "http://updates.example/Install/YukkuriMovieMaker_v3/"; }
            }

            /// <summary>
            /// アップデートファイルまでのURL
            /// </summary>
            private string updateBaseURL = "";

            /// <summary>
            /// アップデートファイル名 デフォルト値
            /// </summary>
            public static string DefaultUpdateFile
            {
                // A fixed fallback file name, used when no update file name is stored.
                get { return "update.php"; }
            }

            /// <summary>
            /// アップデートファイルまでのURL
            /// </summary>
            public string UpdateBaseURL
            {
                get
                {
                    // A null or empty stored value falls back to the default when read. Save
                    // serializes through this getter, so a blank address is written to setting.xml
                    // as the default.
                    if (updateBaseURL == null || updateBaseURL == "")
                        return AppSetting.DefaultUpdateBaseURL;
                    return updateBaseURL;
                }
                // The value is stored as given, without trimming or notification.
                set { updateBaseURL = value; }
            }

            /// <summary>
            /// アップデートファイル名
            /// </summary>
            private string updateFile = "";

            /// <summary>
            /// アップデートファイル名
            /// </summary>
            public string UpdateFile
            {
                get
                {
                    // Same fallback as UpdateBaseURL: null or empty reads, and saves, as
                    // DefaultUpdateFile.
                    if (updateFile == null || updateFile == "")
                        return AppSetting.DefaultUpdateFile;
                    return updateFile;
                }
                // The value is stored as given, without notification.
                set { updateFile = value; }
            }

            /// <summary>
            /// C.O.ベースの高さ
            /// </summary>
            private double cobaseTimelineHeight = 84;

            /// <summary>
            /// C.O.ベースの高さ
            /// </summary>
            public double COBaseTimelineHeight
            {
                // Defaults to 84. Any double is accepted.
                get { return cobaseTimelineHeight; }
                set { cobaseTimelineHeight = value; OnPropertyChanged("COBaseTimelineHeight"); }
            }

            /// <summary>
            /// 開いたファイル
            /// </summary>
            private List<string> recentFiles = new List<string>();

            /// <summary>
            /// 開いたファイル
            /// </summary>
            public List<string> RecentFiles
            {
                // The list is kept oldest first and capped by AddRecentFile. Assigning a new list
                // notifies; edits made in place do not.
                get { return recentFiles; }
                set { recentFiles = value; OnPropertyChanged("RecentFiles"); }
            }

            /// <summary>
            /// 開いたプロジェクト
            /// </summary>
            private List<string> recentProjects = new List<string>();

            /// <summary>
            /// 開いたプロジェクト
            /// </summary>
            public List<string> RecentProjects
            {
                // Kept oldest first and capped by AddRecentProject, with the same notification
                // rule as RecentFiles.
                get { return recentProjects; }
                set { recentProjects = value; OnPropertyChanged("RecentProjects"); }
            }

		/// <summary>
		/// 前回、異常終了したか
		/// </summary>
		private bool isAbnormalEndFlag = false;

		/// <summary>
		/// 前回、異常終了したか
		/// </summary>
		public bool IsAbnormalEndFlag
		{
			// Defaults to false and is persisted like any other public property.
			get { return isAbnormalEndFlag; }
			set
			{
				isAbnormalEndFlag = value;
				OnPropertyChanged("IsAbnormalEndFlag");
			}
		}

            /// <summary>
            /// 設定ファイルを読み込んだか
            /// </summary>
		public static bool Loaded;

		/// <summary>
		/// The default is DateTime.MinValue in the fixed-width yyyyMMddHHmmssff form,
		/// 0001010100000000, which is 16 digits. Fixed-width digit strings like this sort in time
		/// order when compared as text.
		/// </summary>
		private string lastLaunchTime = DateTime.MinValue.ToString("yyyyMMddHHmmssff");

            /// <summary>
            /// 最終起動日付
            /// </summary>
            public string LastLaunchTime
            {
                get { return lastLaunchTime; }
                set
                {
                    lastLaunchTime = value;
                    OnPropertyChanged("LastLaunchTime");
                }
            }
            /// <summary>
            /// インスタンスを取得
            /// </summary>
            /// <returns>AppSettingインスタンス</returns>
            public static AppSetting GetInstance()
            {
                // Only the first call loads anything. Later calls return the same object, even if
                // the files on disk have changed since.
                if (instance == null)
                {
                    XmlSerializer xs;

                    // The three files are optional and loaded independently. A missing file is
                    // skipped without any message. A file that exists but cannot be opened or
                    // parsed shows a message box and leaves the matching default in place.
                    if (File.Exists(ExeDirectory + "setting.xml"))
                    {
                        try
                        {
                            // The serializer fills only public read/write properties found in the
                            // file. XmlIgnore members such as Dictionary and the TimeSpan lengths,
                            // and static members such as Loaded, are not read from it.
                            xs = new XmlSerializer(typeof(AppSetting));
                            using (FileStream fs = new FileStream(ExeDirectory + "setting.xml", FileMode.Open, FileAccess.Read))
                            {
                                instance = (AppSetting)xs.Deserialize(fs);
						// Loaded becomes true only after setting.xml parses successfully. It stays
						// false when the file is absent or fails to load.
						Loaded = true;
                            }
                        }
                        catch (Exception e)
                        {
                            // Deserialize threw, or the file could not be opened, so instance is
                            // still null. The block below then creates a fresh object.
                            MessageBox.Show("設定のロードに失敗しました。\n" + e.Message);
                        }
                    }
                    // Reached only when setting.xml was missing or failed to load. Only this fresh
                    // object gets the update address, update file and AddMode None written
                    // explicitly. A loaded object keeps what its file held, and the getters supply
                    // defaults for blank values.
                    if (instance == null)
                    {
                        instance = new AppSetting();
                        // Fields are written directly, without notifications. The object was just
                        // created here, so it has no subscribers yet.
                        instance.updateBaseURL = AppSetting.DefaultUpdateBaseURL;
                        instance.AddMode = VoiceAddMode.None;
                        instance.updateFile = AppSetting.DefaultUpdateFile;
                    }
                    if (File.Exists(ExeDirectory + "dictionary.xml"))
                    {
                        try
                        {
                            // Runs after the settings step, so the dictionary attaches to
                            // whichever object came out of it, loaded or fresh.
                            xs = new XmlSerializer(typeof(WordDictionary));
                            using (FileStream fs = new FileStream(ExeDirectory + "dictionary.xml", FileMode.Open))
                            {
                                instance.Dictionary = (WordDictionary)xs.Deserialize(fs);
                            }
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show("辞書のロードに失敗しました。\n" + e.Message);
                        }
                    }
                    if (File.Exists(ExeDirectory + "exAnimation.xml"))
                    {
                        try
                        {
                            // The loaded list replaces CustomAnimations through its setter. The
                            // built-in defaults are merged into it further down.
                            xs = new XmlSerializer(typeof(List<CustomAnimation>));
                            using (FileStream fs = new FileStream(ExeDirectory + "exAnimation.xml", FileMode.Open))
                            {
                                instance.CustomAnimations = (List<CustomAnimation>)xs.Deserialize(fs);
                            }
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show("拡張アニメーションのロードに失敗しました。\n" + e.Message);
                        }
                    }

                    // 辞書が無ければ生成する
                    if (instance.Dictionary == null)
                    {
                        // All four collections are created before any filling, so none is null in
                        // a freshly generated dictionary. Only WordDic and RegWordDic receive
                        // built-in entries.
                        instance.Dictionary = new WordDictionary();
                        instance.Dictionary.WordDic = new ObservableCollection<WordPair>();
                        instance.Dictionary.SpeakWordDic = new ObservableCollection<WordPair>();
                        instance.Dictionary.RegWordDic = new ObservableCollection<WordPair>();
                        instance.Dictionary.RegSpeakWordDic = new ObservableCollection<WordPair>();
                        // Plain replacement pairs: the first column becomes From and the second
                        // becomes To. Entries are reordered by From length below, so the order in
                        // this table matters only among keys of equal length.
                        string[][] wordTable =
                                {
                                    new string[]{"山田花子", "ヤマダハナコ"},
                                    new string[]{"鏡音", "カガミネ"},
                                    new string[]{"巡音", "メグルネ"},
                                    new string[]{"亞北", "アキタ"},
                                    new string[]{"咲音", "サキネ"},
                                    new string[]{"妖夢", "ヨウム"},
                                    new string[]{"博麗", "ハクレイ"},
                                    new string[]{"射命丸文", "シャメイマルアヤ"},
                                    new string[]{"東風谷", "コチヤ"},
                                    new string[]{"aquestalk", "アクエストーク"},
                                    new string[]{"softalk", "ソフトーク"},
                                    new string[]{"yukktalk", "ユックトーク"},
                                    new string[]{"vocatalk", "ボーカトーク"},
                                    new string[]{"aviutl", "エーブイアイユーティル"},
                                    new string[]{"nicotalk", "ニコトーク"},
                                    new string[]{"Movie", "ムービー"},
                                    new string[]{"Maker", "メーカー"},
                                    new string[]{"唄詠", "ウタヨミ"},
                                    new string[]{"windows", "ウインドウズ"},
                                    new string[]{"skype", "スカイプ"},
                                    new string[]{"win7", "ウインドウズセブン"},
                                    new string[]{"windows7", "ウインドウズセブン"},
                                    new string[]{"win8", "ウインドウズエイト"},
                                    new string[]{"windows8", "ウインドウズエイト"},
                                    new string[]{"vista", "ビスタ"},
                                    new string[]{"伺か", "ウカガカ"},
                                    new string[]{"UTAU", "ウタウ"},
                                    new string[]{"MINECRAFT", "マインクラフト"},
                                    new string[]{"xbox", "エックスボックス"},
                                    new string[]{"ニコ生", "ニコナマ"},
                                    new string[]{"twitter", "ツイッター"},
                                    new string[]{"ニコニコ生放送", "ニコニコナマホウソウ"},
                                    new string[]{"google", "グーグル"},
                                    new string[]{"yahoo", "ヤフー"},
                                    new string[]{"ustream", "ユーストリーム"},
                                    new string[]{"steam", "スチーム"},
                                    new string[]{"origin", "オリジン"},
                                    new string[]{"（´・ω・｀）", "ショボーン"},
                                    new string[]{"（´・ω・‘）", "ショボーン"},
                                    new string[]{"version", "バージョン"},
                                    new string[]{"true", "トゥルー"},
                                    new string[]{"false", "フォオルス"},
                                    new string[]{"null", "ヌル"},
                                    new string[]{"none", "ノン"},
                                    new string[]{"wi-fi", "ワイファイ"},
                                    new string[]{"ggrks", "ググれカス"},
                                    new string[]{"kwsk", "詳しく"},
                                    new string[]{"ktkr", "キタコレ"},
                                    new string[]{"wktk", "ワクテカ"},
                                    new string[]{"gdgd", "グダグダ"},
                                    new string[]{"mjd", "マジで"},
                                    new string[]{"ksk", "加速"},
                                    new string[]{"vip", "ビップ"},
                                    new string[]{"vipper", "ビッパー"},
                                    new string[]{"2ch", "ニチャンネル"},
                                    new string[]{"うp", "ウプ"},
                                    new string[]{"うp主", "ウプヌシ"},
                                    new string[]{"生主", "ナマヌシ"},
                                    new string[]{"＆", "アンド"},
                                    new string[]{"&", "アンド"},
                                    new string[]{"…", "、、、"},
                                    new string[]{"・", "、"},
                                    new string[]{"･", "、"},
                                    new string[]{"～", "ー"},
                                    new string[]{"~", "ー"},
                                    new string[]{"　", "、"},
                                };
                        // Regex rows have three columns: the pattern, a replacement that uses $1
                        // and $2 group references in .NET replacement syntax, and a note stored in
                        // Bikou. The first four rows have empty notes. For example, the row
                        // ([^。])$ turns こんにちは into こんにちは。, while text already ending in 。 is not
                        // matched.
                        string[][] regWordTable =
                                {
                                    new string[]{"88888*", "パチパチパチ", ""},
                                    new string[]{@"([^A-Z])W$", "$1、ワラ", ""},
                                    new string[]{@"([^A-Z\s])W([！|。|\s])", "$1、ワラ$2", ""},
                                    new string[]{"WWW*", " ワラワラ", ""},
                                    new string[]{"([^。])$", "$1。", "末尾に句点を追加" },
                                    new string[]{"！(?![、。,])", "、", "！マークの部分で一泊挟む" },
                                    new string[]{"？(?![、。,])", "、", "？マークの部分で一泊挟む" },
                                    new string[]{@"[【「『（\(\[]", ",", "カッコ部分で一拍挟む" },
                                    new string[]{@"[】」』）\)\]]", "、", "カッコ部分で一拍挟む" },
                                };


                        // Both arrays have zero rows, so the two loops that read them add nothing.
                        // SpeakWordDic and RegSpeakWordDic therefore start empty.
                        string[][] speak = new string[0][];
                        string[][] speak2 = new string[0][];
                        // Sorting by descending From length puts longer keys first. So windows7 (8
                        // characters) comes before windows (7), and ニコニコ生放送 comes before ニコ生.
                        // OrderByDescending is stable, so keys of equal length keep their table
                        // order.
                        foreach (string[] temp in wordTable.OrderByDescending(x => x[0].Length))
                        {
                            instance.Dictionary.WordDic.Add(new WordPair() { From = temp[0], To = temp[1] });
                        }
                        // Regex rows are ordered by the length of the pattern text, not by what it
                        // matches, so the list order differs from the table. The 21-character W
                        // pattern comes first, then the five 10-character patterns in table order,
                        // then ([^。])$ (7), 88888* (6), and finally WWW* (4).
                        foreach (string[] temp in regWordTable.OrderByDescending(x => x[0].Length))
                        {
                            // Unlike the plain word entries, regex entries also carry the third
                            // column as Bikou.
                            instance.Dictionary.RegWordDic.Add(new WordPair() { From = temp[0], To = temp[1], Bikou = temp[2] });
                        }
                        // speak has no rows, so this loop runs zero times. The same holds for
                        // speak2 below.
                        foreach (string[] temp in speak.OrderByDescending(x => x[0].Length))
                        {
                            instance.Dictionary.SpeakWordDic.Add(new WordPair() { From = temp[0], To = temp[1] });
                        }
                        foreach (string[] temp in speak2.OrderByDescending(x => x[0].Length))
                        {
                            instance.Dictionary.RegSpeakWordDic.Add(new WordPair() { From = temp[0], To = temp[1] });
                        }
                    }

                    // Makes sure a list exists before the merge, even if something assigned null.
                    if (instance.CustomAnimations == null)
                        instance.CustomAnimations = new List<CustomAnimation>();
                    // Each built-in animation is appended only if no existing entry has the same
                    // Moji and Parts. Entries loaded from exAnimation.xml win, and missing
                    // defaults go to the end. Because this runs on every first load, a default
                    // that is absent from the file is added again at the next start.
                    foreach (CustomAnimation def in CustomAnimation.DefaultCustomAnimations)
                    {
                        bool exists = false;
                        foreach (CustomAnimation c in instance.CustomAnimations)
                        {
                            if (c.Moji == def.Moji && c.Parts == def.Parts)
                            {
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)
                            instance.CustomAnimations.Add(def);
                    }
                }
                return instance;
            }

            /// <summary>
            /// 設定を保存する
            /// </summary>
            public static void Save()
            {
                // Before GetInstance has created the object, Save writes nothing.
                if (instance != null)
                {
                    // The three writes are independent. A failure in one shows a message box, and
                    // the next write is still attempted, so a settings error does not stop the
                    // dictionary or animation files from being saved.
                    try
                    {
                        // FileMode.Create creates the file, or truncates an existing one, before
                        // writing.
                        using (FileStream fs = new FileStream(ExeDirectory + "setting.xml", FileMode.Create))
                        {
                            XmlSerializer xs = new XmlSerializer(typeof(AppSetting));
                            // Serializing reads every public property getter. As a result, TmpPath
                            // and BackupPath create their folders here, blank update values are
                            // written as their defaults, and the Double*Length properties store
                            // the TimeSpan settings in milliseconds.
                            xs.Serialize(fs, instance);
                            fs.Flush();
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("設定の保存に失敗しました。\n" + e.Message);
                    }
                    try
                    {
                        using (FileStream fs = new FileStream(ExeDirectory + "dictionary.xml", FileMode.Create))
                        {
                            XmlSerializer xs = new XmlSerializer(typeof(WordDictionary));
                            // Dictionary is XmlIgnore in setting.xml and is written only here, as
                            // its own file.
                            xs.Serialize(fs, instance.Dictionary);
                            fs.Flush();
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("辞書の保存に失敗しました。\n" + e.Message);
                    }
                    try
                    {
                        using (FileStream fs = new FileStream(ExeDirectory + "exAnimation.xml", FileMode.Create))
                        {
                            XmlSerializer xs = new XmlSerializer(typeof(List<CustomAnimation>));
                            // Written here because ShouldSerializeCustomAnimations keeps this list
                            // out of setting.xml.
                            xs.Serialize(fs, instance.CustomAnimations);
                            fs.Flush();
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("拡張アニメーションの保存に失敗しました。\n" + e.Message);
                    }
                }
            }

            /// <summary>
            /// ファイルを履歴に追加する
            /// </summary>
            /// <param name="path">ファイルのパス</param>
            public void AddRecentFile(string path)
            {
                // A path that is already listed is moved rather than duplicated.
                // List<string>.Contains uses exact, case-sensitive comparison, so paths that
                // differ only in letter case count as different entries.
                if (this.RecentFiles.Contains(path))
                    this.RecentFiles.Remove(path);
                // The newest entry always goes at the end. The list is changed in place, so no
                // PropertyChanged is raised for RecentFiles.
                this.RecentFiles.Add(path);
                // Trims from the front to keep at most ten entries, dropping the oldest. With ten
                // entries, a new path makes eleven and index 0 is removed; re-adding a listed path
                // keeps the count at ten. A loaded list longer than ten is cut down in a single
                // call.
                while (this.RecentFiles.Count > 10)
                    this.RecentFiles.RemoveAt(0);
            }

            /// <summary>
            /// プロジェクトを履歴に追加する
            /// </summary>
            /// <param name="path">プロジェクトのパス</param>
            public void AddRecentProject(string path)
            {
                // Same rules as AddRecentFile: move rather than duplicate, case-sensitive match,
                // newest at the end, oldest dropped beyond ten.
                if (this.RecentProjects.Contains(path))
                    this.RecentProjects.Remove(path);
                this.RecentProjects.Add(path);
                while (this.RecentProjects.Count > 10)
                    this.RecentProjects.RemoveAt(0);
            }

            #region INotifyPropertyChangedメンバ

            /// <summary>
            /// Raised by the property setters in this class, and by the BackupPath getter when it
            /// fills in its default.
            /// </summary>
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Property names are passed as string literals. Renaming a property means updating its
            /// string too, or listeners will wait for a name that is never raised.
            /// </summary>
            private void OnPropertyChanged(String PropertyName)
            {
                if (this.PropertyChanged != null)
                {//自身のクラスで変更通知イベントをハンドルしていてNULLでない場合
                    this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
                    //自身のクラスで各プロパティの変更通知イベントを呼ぶ
                }
            }

            #endregion
        }
}
