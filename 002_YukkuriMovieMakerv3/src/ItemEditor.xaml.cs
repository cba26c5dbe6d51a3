using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// ItemEditor.xaml の相互作用ロジック
    /// </summary>
    public partial class ItemEditor : UserControl
    {
        public double Volume
        {
            get { return (double)GetValue(VolumeProperty); }
            set { SetValue(VolumeProperty, value); }
        }
        public static readonly DependencyProperty VolumeProperty =
            DependencyProperty.Register("Volume", typeof(double), typeof(ItemEditor), new FrameworkPropertyMetadata(1.0));

        public int VideoWidth
        {
            get { return (int)GetValue(VideoWidthProperty); }
            set { SetValue(VideoWidthProperty, value); }
        }
        public static readonly DependencyProperty VideoWidthProperty =
            DependencyProperty.Register("VideoWidth", typeof(int), typeof(ItemEditor), new FrameworkPropertyMetadata(0));

        public int VideoHeight
        {
            get { return (int)GetValue(VideoHeightProperty); }
            set { SetValue(VideoHeightProperty, value); }
        }
        public static readonly DependencyProperty VideoHeightProperty =
            DependencyProperty.Register("VideoHeight", typeof(int), typeof(ItemEditor), new FrameworkPropertyMetadata(0));

        /// <summary>
        /// 辞書ウインドウ
        /// </summary>
        public Window DEWindow { get; set; }
        public DictionaryEditControl DEControl { get; set; }
        public ObservableCollection<CharacterSetting> Characters { get; set; }
        public UndoRedoManager URManager { get; set; }

        private string characterSozaiPath = "";
        /// <summary>
        /// キャラ素材のフォルダ
        /// </summary>
        public string CharacterSozaiPath
        {
            get { return characterSozaiPath; }
            set { characterSozaiPath = value; RefreshPreview(); }
        }

        private Visibility characterObjectPreviewVisibility = Visibility.Visible;
        /// <summary>
        /// キャラ素材のプレビューを表示するか
        /// </summary>
        public Visibility CharacterObjectPreviewVisibility
        {
            get { return characterObjectPreviewVisibility; }
            set { characterObjectPreviewVisibility = value; RefreshPreview(); }
        }

        /// <summary>
        /// One player serves every preview; it is stopped and closed before it plays again.
        /// </summary>
        private static ISoundPlayer previewPlayer;

        /// <summary>
        /// The expanders now shown, so a single open section can fold the others.
        /// </summary>
        private readonly List<Expander> expanders = new List<Expander>();
        /// <summary>
        /// Set while the editor itself opens or folds sections, so those changes are not taken
        /// as the user's choice.
        /// </summary>
        private bool isArrangingExpanders = false;

        public ItemEditor()
        {
            InitializeComponent();

            // A slide gives one undo step: the manager reserves from its start to its end.
            RoutedEventHandler slideStarted = (s, e) => { if (URManager != null) URManager.IsReserving = true; };
            RoutedEventHandler slideCompleted = (s, e) => { if (URManager != null) URManager.IsReserving = false; };
            AddHandler(CheckTextboxSlider.SlideStartedEvent, slideStarted);
            AddHandler(CheckTextboxSlider.SlideCompletedEvent, slideCompleted);
            AddHandler(CheckTextboxSliderForBool.SlideStartedEvent, slideStarted);
            AddHandler(CheckTextboxSliderForBool.SlideCompletedEvent, slideCompleted);

            DataContextChanged += (s, e) =>
            {
                if (e.OldValue is CommonItem oldItem) oldItem.PropertyChanged -= Item_PropertyChanged;
                if (e.NewValue is CommonItem newItem) newItem.PropertyChanged += Item_PropertyChanged;
                RefreshPreview();
            };
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Character":
                case "FaceSetting":
                case "COBaseSetting":
                    RefreshPreview();
                    break;
            }
        }

        /// <summary>
        /// Shows a still of the character's material with the parts the item chooses, in the way
        /// CharacterObjectManager previews a set. Only items with a character have one.
        /// </summary>
        private void RefreshPreview()
        {
            CharacterSetting character = null;
            FaceSetSetting face = null;
            CharacterObjectBaseSetting cObj = null;
            switch (DataContext)
            {
                case VoiceItem voice: character = voice.Character; face = voice.FaceSetting; break;
                case FaceSetItem faceSet: character = faceSet.Character; face = faceSet.FaceSetting; break;
                case CharacterBaseItem chara: character = chara.Character; cObj = chara.COBaseSetting; break;
            }
            if (character == null || characterObjectPreviewVisibility != Visibility.Visible)
            {
                previewArea.Visibility = Visibility.Collapsed;
                return;
            }
            previewArea.Visibility = Visibility.Visible;

            var cChara = character.COBaseSetting;
            preview.NoRefresh = true;
            preview.BasePath = characterSozaiPath;
            preview.CharacterName = cChara.SozaiName;
            preview.AllPartsSet = cChara.AllPartsSet;
            preview.FaceLength = TimeSpan.FromSeconds(10);
            preview.Length = TimeSpan.FromSeconds(10);
            preview.VoiceLength = TimeSpan.FromSeconds(10);
            preview.CurrentPosition = TimeSpan.FromSeconds(0);
            preview.FacePosition = TimeSpan.FromSeconds(0.25);
            preview.StartingEffect = 0;
            preview.EndingEffect = 0;
            preview.Accessory = cObj?.Accessory ?? cChara.Accessory ?? 0;
            preview.DefBack = cObj?.DefBack ?? cChara.DefBack ?? 0;
            preview.DefBody = cObj?.DefBody ?? cChara.DefBody ?? 0;
            preview.DefMayu = cObj?.DefMayu ?? cChara.DefMayu ?? 0;
            preview.DefEye = cObj?.DefEye ?? cChara.DefEye ?? 0;
            preview.DefMouth = cObj?.DefMouth ?? cChara.DefMouth ?? 0;
            preview.DefEtc = cObj?.DefEtc ?? cChara.DefEtc ?? 0;
            preview.IsReversedBase = cObj?.IsReversed ?? cChara.IsReversed ?? false;
            preview.All = face?.All ?? 0;
            preview.Face = face?.Face;
            preview.Back = face?.Back;
            preview.Body = face?.Body;
            preview.Mayu = face?.Mayu;
            preview.Eye = face?.Eye;
            preview.Mouth = face?.Mouth;
            preview.Etc = face?.Etc;
            preview.IsReversed = face?.IsReversed ?? false;
            preview.NoRefresh = false;
        }

        /// <summary>
        /// A new line is also given as the reading, which the item converts and voices; both
        /// changes make one undo step.
        /// </summary>
        private void Serihu_LostFocus(object sender, RoutedEventArgs e)
        {
            var item = DataContext as VoiceItem;
            var text = ((TextBox)sender).Text;
            if (item == null || item.Serihu == text) return;
            if (URManager != null) URManager.IsReserving = true;
            item.Serihu = text;
            item.Hatsuon = text;
            if (URManager != null) URManager.IsReserving = false;
        }

        /// <summary>
        /// Plays the voice the item has made, as the dictionary preview plays its reading.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            var item = DataContext as VoiceItem;
            if (item == null || string.IsNullOrEmpty(item.VoiceFilePath)) return;
            if (previewPlayer != null)
            {
                previewPlayer.Stop();
                previewPlayer.Close();
            }
            else
            {
                previewPlayer = SoundPlayerCreater.Create(AppSetting.GetInstance().YukkuriVoicePreview);
            }
            // The same volume the timeline plays it at: the item's, else its character's, times Volume.
            previewPlayer.Volume = (item.Volume ?? item.Character.Volume) * Volume;
            previewPlayer.Open(item.VoiceFilePath);
            previewPlayer.Play();
        }

        /// <summary>
        /// 辞書に単語を登録するために辞書ウインドウを表示する
        /// </summary>
        private void DictionaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (DEWindow == null) return;
            DEWindow.Show();
            DEWindow.Activate();
        }

        /// <summary>
        /// A section starts folded when it is remembered as folded, or when only one may be open
        /// and another already is.
        /// </summary>
        private void Expander_Loaded(object sender, RoutedEventArgs e)
        {
            var expander = (Expander)sender;
            var setting = AppSetting.GetInstance();
            // Sections of an item no longer shown have left the window.
            expanders.RemoveAll(x => PresentationSource.FromVisual(x) == null);
            isArrangingExpanders = true;
            expander.IsExpanded = !(setting.IsRememberMinimumExpander && setting.MinimumExpander.Contains(expander.Header as string))
                && !(setting.IsShowOnlySingleExpander && expanders.Any(x => x.IsExpanded));
            isArrangingExpanders = false;
            expanders.Add(expander);
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            if (isArrangingExpanders) return;
            var setting = AppSetting.GetInstance();
            if (setting.IsRememberMinimumExpander) setting.MinimumExpander.Remove(((Expander)sender).Header as string);
            if (setting.IsShowOnlySingleExpander)
            {
                isArrangingExpanders = true;
                foreach (var expander in expanders)
                {
                    if (expander != sender) expander.IsExpanded = false;
                }
                isArrangingExpanders = false;
            }
        }

        private void Expander_Collapsed(object sender, RoutedEventArgs e)
        {
            if (isArrangingExpanders) return;
            var setting = AppSetting.GetInstance();
            var header = ((Expander)sender).Header as string;
            if (setting.IsRememberMinimumExpander && !setting.MinimumExpander.Contains(header)) setting.MinimumExpander.Add(header);
        }
    }
}
