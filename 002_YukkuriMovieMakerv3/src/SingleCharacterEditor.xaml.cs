/*
 * Edits one CharacterSetting given as DataContext. It fills the enum combo boxes, offers folder
 * names under CharacterSozaiPath, adds or removes the character's AdditionalItems through
 * URManager, and previews the voice. PlaySample is static and shared with SettingWindow, so one
 * preview player serves every editor and each new preview stops the previous one.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// SingleCharacterEditor.xaml の相互作用ロジック
    /// DataContextは編集するキャラクター（CharacterSetting）
    /// </summary>
    public partial class SingleCharacterEditor : UserControl
    {
        #region プロパティ

        public double Volume
        {
            get { return (double)GetValue(VolumeProperty); }
            set { SetValue(VolumeProperty, value); }
        }

        /// <summary>
        /// Multiplies the character volume for preview playback; it defaults to 1.0.
        /// </summary>
        public static readonly DependencyProperty VolumeProperty = DependencyProperty.Register(
            "Volume", typeof(double), typeof(SingleCharacterEditor), new PropertyMetadata(1.0));

        public int VideoWidth
        {
            get { return (int)GetValue(VideoWidthProperty); }
            set { SetValue(VideoWidthProperty, value); }
        }

        public static readonly DependencyProperty VideoWidthProperty = DependencyProperty.Register(
            "VideoWidth", typeof(int), typeof(SingleCharacterEditor), new PropertyMetadata(0));

        public int VideoHeight
        {
            get { return (int)GetValue(VideoHeightProperty); }
            set { SetValue(VideoHeightProperty, value); }
        }

        public static readonly DependencyProperty VideoHeightProperty = DependencyProperty.Register(
            "VideoHeight", typeof(int), typeof(SingleCharacterEditor), new PropertyMetadata(0));

        /// <summary>
        /// キャラ素材のフォルダ。設定すると素材名の候補を読み直す
        /// </summary>
        public string CharacterSozaiPath
        {
            get { return characterSozaiPath; }
            set
            {
                characterSozaiPath = value;
                // キャラフォルダがある場合はその下のフォルダが素材
                string path = Directory.Exists(value + "\\キャラ") ? value + "\\キャラ" : value;
                // Relative or missing paths, or paths failing TimelineUtil.IsPath, clear the
                // candidate list instead of throwing.
                if (TimelineUtil.IsPath(path) && Path.IsPathRooted(path) && Directory.Exists(path))
                {
                    // The candidates are the subfolder names, leaving out two fixed names.
                    SozaiNameCB.ItemsSource = Directory.GetDirectories(path).Select(x => Path.GetFileName(x)).Where(x => x != "小道具" && x != "立ち絵").ToList();
                }
                else
                {
                    SozaiNameCB.ItemsSource = null;
                }
            }
        }
        string characterSozaiPath;

        /// <summary>
        /// 追加アイテムの元にするタイムラインのアイテム
        /// </summary>
        public ObservableCollection<CommonItem> TimelineItems { get; set; }

        public UndoRedoManager URManager { get; set; }

        #endregion プロパティ

        /// <summary>
        /// These fields are static, so the player and the file counter are shared by all editors
        /// and by SettingWindow.
        /// </summary>
        static ISoundPlayer previewPlayer = null;
        static int previewCount = 0;

        public SingleCharacterEditor()
        {
            InitializeComponent();
            // Each combo box gets a dictionary from enum value to its ToStringEx text.
            StyleCB.ItemsSource = Enum.GetValues(typeof(TextStyle)).Cast<TextStyle>().ToDictionary(x => x, x => x.ToStringEx());
            PosBaseCB.ItemsSource = Enum.GetValues(typeof(PosBase)).Cast<PosBase>().ToDictionary(x => x, x => x.ToStringEx());
            AutoResizeCB.ItemsSource = Enum.GetValues(typeof(AutoResize)).Cast<AutoResize>().ToDictionary(x => x, x => x.ToStringEx());
        }

        /// <summary>
        /// 試聴の文をキャラクターの声で読み上げる（音量はタイムラインの再生と同じくキャラクターの音量×Volume）
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            var character = DataContext as CharacterSetting;
            if (character == null) return;
            // The voice is built at the character's volume and played at character.Volume *
            // Volume, so a Volume of 0.5 halves playback against the character volume.
            PlaySample(character, SampleText.Text, character.Volume, character.Volume * Volume);
        }

        /// <summary>
        /// 文をキャラクターの声で読み上げる。voiceVolume は声を作るときの音量、playerVolume は再生の音量。
        /// 再生中のファイルに書き込まないように毎回別のファイルに作り（一時フォルダは終了時に消される）、
        /// プレイヤーの設定が変わっていることもあるのでプレイヤーも毎回作る。
        /// </summary>
        internal static void PlaySample(CharacterSetting character, string text, double voiceVolume, double playerVolume)
        {
            var setting = AppSetting.GetInstance();
            var vc = VoiceCreatorCreater.Create(character.Voice.API);
            // The text is converted only when the voice creator reports that it cannot speak it as
            // given.
            if (!vc.IsSpeakableText(character.Voice.Arg, text))
            {
                text = vc.ConvertText(text, character.Voice.Arg, setting.IsYokuyou, SpeakableTextConverterCreater.Create(setting.SpeakableTextConverter));
            }
            // The previous preview is stopped and closed before the field is replaced.
            if (previewPlayer != null)
            {
                previewPlayer.Stop();
                previewPlayer.Close();
            }
            previewPlayer = SoundPlayerCreater.Create(setting.YukkuriVoicePreview);
            var result = vc.CreateVoice(character.Voice.Arg, new VoiceParameter
            {
                Pan = character.Pan,
                Rate = character.Rate,
                Speed = character.Speed,
                Volume = voiceVolume
            }, text, setting.TmpPath + "sample - " + previewCount++ + ".wav");

            previewPlayer.Volume = playerVolume;
            previewPlayer.Open(result.FilePath);
            previewPlayer.Play();
        }

        private void TimelineItemsCB_DropDownOpened(object sender, EventArgs e)
        {
            // Rebuilt on every open so it reflects the current timeline. Only ImageItem,
            // JimakuItem and ShapeItem entries are offered, and a null TimelineItems leaves the
            // list empty.
            TimelineItemsCB.ItemsSource = TimelineItems?.Where(x => x is ImageItem || x is JimakuItem || x is ShapeItem).ToList();
        }

        /// <summary>
        /// 選んだタイムラインのアイテムの複製を追加アイテムにする
        /// </summary>
        private void AddItemButton_Click(object sender, RoutedEventArgs e)
        {
            var character = DataContext as CharacterSetting;
            var item = TimelineItemsCB.SelectedItem as CommonItem;
            if (character == null || item == null) return;
            // The item added is the result of GetClone, not the timeline item itself, and it goes
            // through URManager so it can be undone.
            URManager.Add(item.GetClone(), character.AdditionalItems);
        }

        private void RemoveItemButton_Click(object sender, RoutedEventArgs e)
        {
            var character = DataContext as CharacterSetting;
            var item = AdditionalItemsList.SelectedItem as CommonItem;
            if (character == null || item == null) return;
            // Removal also goes through URManager so it can be undone.
            URManager.Remove(item, character.AdditionalItems);
        }
    }
}
