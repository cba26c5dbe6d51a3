/*
 * Code-behind for the list of characters, whose DataContext is the character collection itself.
 * The add, copy, delete, up and down buttons change that collection directly. New and copied
 * characters get an unused name from getNewName, are inserted through insertCharacter, registered
 * with the undo manager and selected. Delete first warns if a voice or face-set item on the
 * timeline still points at the character, then removes that character's base items through the
 * undo manager. TimelineItems and URManager are forwarded to the embedded singleCharacterEditor.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// CharacterEditor.xaml の相互作用ロジック
    /// DataContextはキャラクターリスト
    /// </summary>
    public partial class CharacterEditor : UserControl
    {
        #region プロパティ

        public double Volume
        {
            get { return (double)GetValue(VolumeProperty); }
            set { SetValue(VolumeProperty, value); }
        }

        /// <summary>
        /// These are registered as dependency properties so they can be bound. Their defaults are
        /// 1.0 for Volume and 0 for both video sizes.
        /// </summary>
        public static readonly DependencyProperty VolumeProperty = DependencyProperty.Register(
            "Volume", typeof(double), typeof(CharacterEditor), new PropertyMetadata(1.0));

        public int VideoWidth
        {
            get { return (int)GetValue(VideoWidthProperty); }
            set { SetValue(VideoWidthProperty, value); }
        }

        public static readonly DependencyProperty VideoWidthProperty = DependencyProperty.Register(
            "VideoWidth", typeof(int), typeof(CharacterEditor), new PropertyMetadata(0));

        public int VideoHeight
        {
            get { return (int)GetValue(VideoHeightProperty); }
            set { SetValue(VideoHeightProperty, value); }
        }

        public static readonly DependencyProperty VideoHeightProperty = DependencyProperty.Register(
            "VideoHeight", typeof(int), typeof(CharacterEditor), new PropertyMetadata(0));

        /// <summary>
        /// タイムラインのアイテム（削除するキャラクターが使われているかの確認と、追加アイテムの元）
        /// </summary>
        public ObservableCollection<CommonItem> TimelineItems
        {
            // This control stores no copy of its own: reads and assignments go straight to
            // singleCharacterEditor, and URManager works the same way.
            get { return singleCharacterEditor.TimelineItems; }
            set { singleCharacterEditor.TimelineItems = value; }
        }

        /// <summary>
        /// キャラクターごとの立ち絵ベースアイテム
        /// </summary>
        public SerializableObservableDictionary<CharacterSetting, ObservableCollection<CommonItem>> COBaseTimeline { get; set; }

        public UndoRedoManager URManager
        {
            get { return singleCharacterEditor.URManager; }
            set { singleCharacterEditor.URManager = value; }
        }

        #endregion プロパティ

        ObservableCollection<CharacterSetting> characters
        {
            // This is null until the DataContext is an ObservableCollection<CharacterSetting>.
            // AddButton returns early in that case.
            get { return DataContext as ObservableCollection<CharacterSetting>; }
        }

        public CharacterEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// リストにない名前を返す（baseName, baseName2, baseName3...）
        /// </summary>
        private string getNewName(string baseName)
        {
            string name = baseName;
            // The counter starts at 2, so a "1" suffix is never produced. For example, if "A" and
            // "A2" are taken, the loop tries "A2" and then "A3", and returns "A3".
            for (int i = 2; characters.Any(c => c.Name == name); i++)
            {
                name = baseName + i;
            }
            return name;
        }

        /// <summary>
        /// キャラクターをリストに入れてアンドゥ/やり直しの対象にし、選択する
        /// </summary>
        private void insertCharacter(int index, CharacterSetting character)
        {
            // The character is inserted before it is selected, so that SelectedItem can find it in
            // the bound list.
            characters.Insert(index, character);
            URManager.RegisterCharacter(character);
            CharacterList.SelectedItem = character;
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (characters == null) return;
            // 新しいキャラクターは設定のデフォルトキャラクターから作る（既定アイテムと同じく複製）
            var character = AppSetting.GetInstance().CharacterDefault.GetClone();
            character.Name = getNewName("新しいキャラクター");
            character.COBaseSetting.Initialize();
            // Inserting at Count appends the new character at the end of the list.
            insertCharacter(characters.Count, character);
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            var source = CharacterList.SelectedItem as CharacterSetting;
            if (source == null) return;
            // 複製は元と同じ名前になるので、使われていない名前に付け替える
            var character = source.GetClone();
            character.Name = getNewName(source.Name);
            // 複製は素材のパーツ数を持たないので読み直す
            character.COBaseSetting.Initialize();
            // Inserting at SelectedIndex + 1 places the copy directly after its source.
            insertCharacter(CharacterList.SelectedIndex + 1, character);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var character = CharacterList.SelectedItem as CharacterSetting;
            if (character == null) return;
            // A character counts as used if any VoiceItem or FaceSetItem refers to that exact
            // instance. The confirmation dialog only appears in that case; otherwise deletion goes
            // ahead without asking.
            if (TimelineItems != null && TimelineItems.Any(i => (i as VoiceItem)?.Character == character || (i as FaceSetItem)?.Character == character))
            {
                if (MessageBox.Show("「" + character.Name + "」はタイムラインのアイテムで使われています。削除しますか？", "確認", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            // 立ち絵ベースアイテムはキャラクターと一緒に消す（一段のアンドゥにまとめる）
            if (COBaseTimeline != null && COBaseTimeline.ContainsKey(character))
            {
                var baseItems = COBaseTimeline[character];
                URManager.IsReserving = true;
                // ToList iterates over a snapshot, so the loop stays valid even if Remove changes
                // baseItems while it runs.
                foreach (var item in baseItems.ToList())
                {
                    URManager.Remove(item, baseItems);
                }
                URManager.IsReserving = false;
            }
            int index = CharacterList.SelectedIndex;
            characters.Remove(character);
            // The same index is kept, but it is capped at the new last index. Deleting index 2 of
            // three characters selects index 1. Deleting the only character gives -1, which means
            // nothing is selected.
            CharacterList.SelectedIndex = Math.Min(index, characters.Count - 1);
        }

        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            int index = CharacterList.SelectedIndex;
            // The check index > 0 skips both the first row and the no-selection value -1. The
            // moved item is then reselected so it stays highlighted.
            if (index > 0)
            {
                characters.Move(index, index - 1);
                CharacterList.SelectedIndex = index - 1;
            }
        }

        private void DownButton_Click(object sender, RoutedEventArgs e)
        {
            int index = CharacterList.SelectedIndex;
            // The index >= 0 check skips the no-selection case, and the upper bound stops the last
            // row from moving down.
            if (index >= 0 && index < characters.Count - 1)
            {
                characters.Move(index, index + 1);
                CharacterList.SelectedIndex = index + 1;
            }
        }
    }
}
