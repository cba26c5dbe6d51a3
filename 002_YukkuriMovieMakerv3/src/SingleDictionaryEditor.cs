/*
 * Edits an observable list of WordPair entries, each with From, To and Bikou fields, through a
 * grid, three text boxes and a row of buttons. Selecting a grid row copies its entry into the
 * boxes and sets which buttons are enabled. The add, apply, delete and move handlers change the
 * Dictionary collection in place, so a bound grid follows each change. They then usually clear the
 * selection and the boxes. One handler picks sort, import, export, duplicate removal or clear from
 * the clicked button's caption. The preview handler speaks the To text into a temporary wav file
 * and plays it through one player shared by every editor instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
namespace YukkuriMovieMaker_v3
{
    #region SingleDictionaryEditor
    /// <summary>
    /// SingleDictionaryEditor.xaml の相互作用ロジック
    /// </summary>
    public partial class SingleDictionaryEditor : UserControl
    {
        #region プロパティ

        /// <summary>
        /// Shared by every instance of the control and created on the first preview. Each later
        /// preview stops and closes it before reopening it, so a new preview cuts off whatever any
        /// editor was playing.
        /// </summary>
        private static ISoundPlayer previewPlayer = null;

        #region Volume

        /// <summary>
        /// Defaults to 1. It is copied to the preview player just before each playback, so a change
        /// is heard from the next preview onward, not in one already playing.
        /// </summary>
        public static readonly DependencyProperty VolumeProperty =
            DependencyProperty.Register("Volume", typeof(double), typeof(SingleDictionaryEditor)
                , new PropertyMetadata(1d));

        public double Volume
        {
            get
            {
                return (double)this.GetValue(VolumeProperty);
            }
            set
            {
                this.SetValue(VolumeProperty, value);
            }
        }
        #endregion

        #region Dictionary

        /// <summary>
        /// Defaults to null. The edit handlers iterate, insert into and remove from this collection
        /// directly, so it must be set before any button is used. Entries are replaced by
        /// remove-then-insert rather than edited in place.
        /// </summary>
        public static readonly DependencyProperty DictionaryProperty =
            DependencyProperty.Register("Dictionary", typeof(ObservableCollection<WordPair>), typeof(SingleDictionaryEditor)
                , new PropertyMetadata(null));

        public ObservableCollection<WordPair> Dictionary
        {
            get
            {
                return (ObservableCollection<WordPair>)this.GetValue(DictionaryProperty);
            }
            set
            {
                this.SetValue(DictionaryProperty, value);
            }
        }
        #endregion
        #endregion
        public SingleDictionaryEditor()
        {

            InitializeComponent();
        }

        #region DicDataGrid_SelectionChanged
        /// <summary>
        /// Derives button states only from SelectedIndex. With three rows, index 0 enables Up off
        /// and Down on, index 2 gives the reverse, and -1 disables all four. The boxes are filled
        /// only when an item is selected. Clearing the selection leaves them as they were, which is
        /// why the other handlers blank them themselves.
        /// </summary>
        private void DicDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var DicDataGrid = (DataGrid)sender;
            var hasSelection = false;
            var canMoveUp = false;
            var canMoveDown = false;

            if (DicDataGrid.SelectedIndex != -1)
            {
                hasSelection = true;
            }
            if (DicDataGrid.SelectedIndex != -1 && DicDataGrid.SelectedIndex > 0)
            {
                canMoveUp = true;
            }
            if (DicDataGrid.SelectedIndex != -1 && DicDataGrid.SelectedIndex < DicDataGrid.Items.Count - 1)
            {
                canMoveDown = true;
            }
            if (DicDataGrid.SelectedItem != null)
            {
                this.DicFrom.Text = ((WordPair)DicDataGrid.SelectedItem).From;
                this.DicTo.Text = ((WordPair)DicDataGrid.SelectedItem).To;
                this.Bikou.Text = ((WordPair)DicDataGrid.SelectedItem).Bikou;
            }
            this.DicApply.IsEnabled = hasSelection;
            this.DicDelete.IsEnabled = hasSelection;
            this.DicUp.IsEnabled = canMoveUp;
            this.DicDown.IsEnabled = canMoveDown;
        }
        #endregion
        #region GetDic
        /// <summary>
        /// Returns this control's text boxes, grid and Dictionary through the ref parameters and
        /// reports true. Every handler calls it first so that it works on the same set of controls.
        /// </summary>
        private Boolean GetDic(Button target, ref TextBox from, ref TextBox to, ref TextBox bikou, ref DataGrid dataGrid, ref ObservableCollection<WordPair> list)
        {
            from = this.DicFrom;
            to = this.DicTo;
            dataGrid = this.DicDataGrid;
            bikou = this.Bikou;
            list = this.Dictionary;
            return true;
        }
        #endregion
        #region DicAdd_Click
        /// <summary>
        /// Adds the boxes' contents as a new entry, or overwrites an entry that has the same From
        /// after confirmation. To is normalized before it is stored.
        /// </summary>
        private void DicAdd_Click(object sender, RoutedEventArgs e)
        {
            var b = (Button)sender;
            TextBox dicFrom = null, dicTo = null, bikou = null;
            DataGrid dataGrid = null; ObservableCollection<WordPair> dicList = null;
            // 0 inserts at the top, 1 inserts just after the selected row, and any other index
            // appends to the end.
            var addPosition = this.DicButtonSelector2.SelectedIndex;

            if (GetDic(b, ref dicFrom, ref dicTo, ref bikou, ref dataGrid, ref dicList) == false) return;
            // Only an exactly empty From is rejected. Whitespace passes, and nothing in the list
            // changes on rejection.
            if (dicFrom.Text == "")
            {
                MessageBox.Show("「置換前」は空白に出来ません。"); return;
            }
            else
            {
                // Maps full-width digits and Latin letters to ASCII and half-width katakana to
                // full-width. The two-character voiced and semi-voiced pairs come before the
                // single letters. If ｶ were replaced first, the mark after it would be stranded
                // and ｶﾞ could no longer match.
                var dicConvert = new string[][]{
                        new string[]{"１","1"}
                        ,new string[]{"２","2"}
                        ,new string[]{"３","3"}
                        ,new string[]{"４","4"}
                        ,new string[]{"５","5"}
                        ,new string[]{"６","6"}
                        ,new string[]{"７","7"}
                        ,new string[]{"８","8"}
                        ,new string[]{"９","9"}
                        ,new string[]{"０","0"}
                        ,new string[]{"ａ","a"}
                        ,new string[]{"ｂ","b"}
                        ,new string[]{"ｃ","c"}
                        ,new string[]{"ｄ","d"}
                        ,new string[]{"ｅ","e"}
                        ,new string[]{"ｆ","f"}
                        ,new string[]{"ｇ","g"}
                        ,new string[]{"ｈ","h"}
                        ,new string[]{"ｉ","i"}
                        ,new string[]{"ｊ","j"}
                        ,new string[]{"ｋ","k"}
                        ,new string[]{"ｌ","l"}
                        ,new string[]{"ｍ","m"}
                        ,new string[]{"ｎ","n"}
                        ,new string[]{"ｏ","o"}
                        ,new string[]{"ｐ","p"}
                        ,new string[]{"ｑ","q"}
                        ,new string[]{"ｒ","r"}
                        ,new string[]{"ｓ","s"}
                        ,new string[]{"ｔ","t"}
                        ,new string[]{"ｕ","u"}
                        ,new string[]{"ｖ","v"}
                        ,new string[]{"ｗ","w"}
                        ,new string[]{"ｘ","x"}
                        ,new string[]{"ｙ","y"}
                        ,new string[]{"ｚ","z"}
                        ,new string[]{"Ａ","A"}
                        ,new string[]{"Ｂ","B"}
                        ,new string[]{"Ｃ","C"}
                        ,new string[]{"Ｄ","D"}
                        ,new string[]{"Ｅ","E"}
                        ,new string[]{"Ｆ","F"}
                        ,new string[]{"Ｇ","G"}
                        ,new string[]{"Ｈ","H"}
                        ,new string[]{"Ｉ","I"}
                        ,new string[]{"Ｊ","J"}
                        ,new string[]{"Ｋ","K"}
                        ,new string[]{"Ｌ","L"}
                        ,new string[]{"Ｍ","M"}
                        ,new string[]{"Ｎ","N"}
                        ,new string[]{"Ｏ","O"}
                        ,new string[]{"Ｐ","P"}
                        ,new string[]{"Ｑ","Q"}
                        ,new string[]{"Ｒ","R"}
                        ,new string[]{"Ｓ","S"}
                        ,new string[]{"Ｔ","T"}
                        ,new string[]{"Ｕ","U"}
                        ,new string[]{"Ｖ","V"}
                        ,new string[]{"Ｗ","W"}
                        ,new string[]{"Ｘ","X"}
                        ,new string[]{"Ｙ","Y"}
                        ,new string[]{"Ｚ","Z"}
                        ,new string[]{"ｶﾞ","ガ"}
                        ,new string[]{"ｷﾞ","ギ"}
                        ,new string[]{"ｸﾞ","グ"}
                        ,new string[]{"ｹﾞ","ゲ"}
                        ,new string[]{"ｺﾞ","ゴ"}
                        ,new string[]{"ｻﾞ","ザ"}
                        ,new string[]{"ｼﾞ","ジ"}
                        ,new string[]{"ｽﾞ","ズ"}
                        ,new string[]{"ｾﾞ","ゼ"}
                        ,new string[]{"ｿﾞ","ゾ"}
                        ,new string[]{"ﾀﾞ","ダ"}
                        ,new string[]{"ﾁﾞ","ヂ"}
                        ,new string[]{"ﾂﾞ","ヅ"}
                        ,new string[]{"ﾃﾞ","デ"}
                        ,new string[]{"ﾄﾞ","ド"}
                        ,new string[]{"ﾊﾞ","バ"}
                        ,new string[]{"ﾋﾞ","ビ"}
                        ,new string[]{"ﾌﾞ","ブ"}
                        ,new string[]{"ﾍﾞ","ベ"}
                        ,new string[]{"ﾎﾞ","ボ"}
                        ,new string[]{"ﾊﾟ","パ"}
                        ,new string[]{"ﾋﾟ","ピ"}
                        ,new string[]{"ﾌﾟ","プ"}
                        ,new string[]{"ﾍﾟ","ペ"}
                        ,new string[]{"ﾎﾟ","ポ"}
                        ,new string[]{"ｱ","ア"}
                        ,new string[]{"ｲ","イ"}
                        ,new string[]{"ｳ","ウ"}
                        ,new string[]{"ｴ","エ"}
                        ,new string[]{"ｵ","オ"}
                        ,new string[]{"ｶ","カ"}
                        ,new string[]{"ｷ","キ"}
                        ,new string[]{"ｸ","ク"}
                        ,new string[]{"ｹ","ケ"}
                        ,new string[]{"ｺ","コ"}
                        ,new string[]{"ｻ","サ"}
                        ,new string[]{"ｼ","シ"}
                        ,new string[]{"ｽ","ス"}
                        ,new string[]{"ｾ","セ"}
                        ,new string[]{"ｿ","ソ"}
                        ,new string[]{"ﾀ","タ"}
                        ,new string[]{"ﾁ","チ"}
                        ,new string[]{"ﾂ","ツ"}
                        ,new string[]{"ﾃ","テ"}
                        ,new string[]{"ﾄ","ト"}
                        ,new string[]{"ﾅ","ナ"}
                        ,new string[]{"ﾆ","ニ"}
                        ,new string[]{"ﾇ","ヌ"}
                        ,new string[]{"ﾈ","ネ"}
                        ,new string[]{"ﾉ","ノ"}
                        ,new string[]{"ﾊ","ハ"}
                        ,new string[]{"ﾋ","ヒ"}
                        ,new string[]{"ﾌ","フ"}
                        ,new string[]{"ﾍ","ヘ"}
                        ,new string[]{"ﾎ","ホ"}
                        ,new string[]{"ﾏ","マ"}
                        ,new string[]{"ﾐ","ミ"}
                        ,new string[]{"ﾑ","ム"}
                        ,new string[]{"ﾒ","メ"}
                        ,new string[]{"ﾓ","モ"}
                        ,new string[]{"ﾔ","ヤ"}
                        ,new string[]{"ﾕ","ユ"}
                        ,new string[]{"ﾖ","ヨ"}
                        ,new string[]{"ﾗ","ラ"}
                        ,new string[]{"ﾘ","リ"}
                        ,new string[]{"ﾙ","ル"}
                        ,new string[]{"ﾚ","レ"}
                        ,new string[]{"ﾛ","ロ"}
                        ,new string[]{"ﾜ","ワ"}
                        ,new string[]{"ｦ","ヲ"}
                        ,new string[]{"ﾝ","ン"}
                        ,new string[]{"ｧ","ァ"}
                        ,new string[]{"ｨ","ィ"}
                        ,new string[]{"ｩ","ゥ"}
                        ,new string[]{"ｪ","ェ"}
                        ,new string[]{"ｫ","ォ"}
                        ,new string[]{"ｬ","ャ"}
                        ,new string[]{"ｭ","ュ"}
                        ,new string[]{"ｮ","ョ"}
                        ,new string[]{"ｰ","ー"}
                    };
                // Only the To text is normalized and written back into its box. From is stored
                // exactly as typed, so the duplicate check below compares raw From text.
                var conved = dicTo.Text;
                foreach (var item in dicConvert)
                {
                    // Each entry is used as a regex pattern. None of them holds a metacharacter,
                    // so each replacement is literal. Example: "ｶﾞｲﾄﾞ１" passes through １→1, ｶﾞ→ガ,
                    // ﾄﾞ→ド and ｲ→イ in table order, giving "ガイド1".
                    conved = Regex.Replace(conved, item[0], item[1]);
                }
                dicTo.Text = conved;
                var isOverride = false;
                // Placeholder that is read only when a match is found below.
                var removeOverrideWord = new WordPair();
                // The loop does not stop at the first hit. If several entries share this From, the
                // last one in list order is the one offered for overwrite.
                foreach (var item in dicList)
                {
                    if (item.From == dicFrom.Text)
                    {
                        isOverride = true;
                        removeOverrideWord = item;
                    }

                }
                if (isOverride == true)
                {
                    // Shows the old and new From, To and Bikou side by side. Bikou here is the
                    // same text box that GetDic returned as bikou.
                    var confirmDialog = new RememberMessageBox(null, 1, AppSetting.GetInstance().RememberDialog, "単語を上書きしますか？", "追加しようとしている単語は既にリストに追加されています。" + "\n------\n" + "置換前：" + removeOverrideWord.From + "\n置換後：" + removeOverrideWord.To + "\n備考：" + removeOverrideWord.Bikou + "\nを\n" + "置換前：" + dicFrom.Text + "\n置換後：" + dicTo.Text + "\n備考：" + Bikou.Text + "\nで上書きしますか？", new string[] { "上書き", "キャンセル" });
                    var result = confirmDialog.ShowRememberDialog();
                    // Only a result of 0 overwrites. Any other result leaves the list unchanged
                    // but still falls through to the clearing step below.
                    if (result == 0)
                    {
                        // Reinserts at the old entry's index, so an overwrite keeps its position
                        // and ignores the chosen add position.
                        var index = dicList.IndexOf(removeOverrideWord);
                        dicList.Remove(removeOverrideWord);
                        dicList.Insert(index, new WordPair{ From=dicFrom.Text, To=dicTo.Text, Bikou=bikou.Text});
                    }
                }
                else
                {
                    if (addPosition == 0)
                    {
                        dicList.Insert(0, new WordPair { From = dicFrom.Text, To = dicTo.Text, Bikou = bikou.Text });
                    }
                    else if (addPosition == 1)
                    {
                        // With no selection, SelectedIndex is -1, so this inserts at index 0, the
                        // same as adding to the top.
                        dicList.Insert(dataGrid.SelectedIndex + 1, new WordPair { From = dicFrom.Text, To = dicTo.Text, Bikou = bikou.Text });
                    }
                    else
                    {
                        dicList.Add(new WordPair { From = dicFrom.Text, To = dicTo.Text, Bikou = bikou.Text });
                    }
                }
                // Clearing the selection raises SelectionChanged, which disables the selection
                // buttons but does not touch the boxes. The boxes are then blanked here, and this
                // runs after an add, an overwrite or a cancelled overwrite alike.
                dataGrid.SelectedIndex = -1; dicFrom.Text = ""; dicTo.Text = ""; bikou.Text = ""; return;
            }
        }

        #endregion
        #region DicApply_Click
        /// <summary>
        /// Replaces the selected entry at the same index with the boxes' contents. Unlike adding,
        /// it does not normalize To and does not look for other entries with the same From.
        /// </summary>
        private void DicApply_Click(object sender, RoutedEventArgs e)
        {
            var b = (Button)sender;
            TextBox dicFrom = null, dicTo = null, bikou = null;
            DataGrid dataGrid = null; ObservableCollection<WordPair> dicList = null;
            if (GetDic(b, ref dicFrom, ref dicTo, ref bikou, ref dataGrid, ref dicList) == false) return;
            if (dicFrom.Text == "")
            {
                MessageBox.Show("「置換前」は空白に出来ません。"); return;
            }
            else
            {
                // The upper bound keeps RemoveAt within the collection if the grid's index and the
                // list disagree in length.
                if (dataGrid.SelectedIndex != -1 && dataGrid.SelectedIndex < dicList.Count)
                {
                    var index = dataGrid.SelectedIndex;
                    dicList.RemoveAt(index); dicList.Insert(index, new WordPair { From = dicFrom.Text, To = dicTo.Text, Bikou = bikou.Text });
                }
                dataGrid.SelectedIndex = -1; dicFrom.Text = ""; dicTo.Text = ""; bikou.Text = "";
            }
        }
        #endregion
        #region DicDelete_Click
        /// <summary>
        /// Removes the entry at the selected index, then resets the selection and the boxes the
        /// same way Apply does.
        /// </summary>
        private void DicDelete_Click(object sender, RoutedEventArgs e)
        {
            var b = (Button)sender;
            TextBox dicFrom = null, dicTo = null, bikou = null;
            DataGrid dataGrid = null; ObservableCollection<WordPair> dicList = null;
            if (GetDic(b, ref dicFrom, ref dicTo, ref bikou, ref dataGrid, ref dicList) == false) return;
            if (dataGrid.SelectedIndex != -1 && dataGrid.SelectedIndex < dicList.Count)
            { dicList.RemoveAt(dataGrid.SelectedIndex); }
            dataGrid.SelectedIndex = -1; dicFrom.Text = ""; dicTo.Text = ""; bikou.Text = "";
        }
        #endregion
        #region DicUp_Click
        /// <summary>
        /// Moves the selected entry one place earlier. The index comes from IndexOf on the item
        /// itself. Reselecting it at index - 1 lets repeated clicks keep moving it and refreshes
        /// Up/Down through SelectionChanged. Example: item at 2 is removed, reinserted at 1, and
        /// row 1 is selected.
        /// </summary>
        private void DicUp_Click(object sender, RoutedEventArgs e)
        {
            var b = (Button)sender;
            TextBox dicFrom = null, dicTo = null, bikou = null;
            DataGrid dataGrid = null; ObservableCollection<WordPair> dicList = null;
            if (GetDic(b, ref dicFrom, ref dicTo, ref bikou, ref dataGrid, ref dicList) == false) return;
            if (dataGrid.SelectedIndex != -1 && dataGrid.SelectedIndex > 0)
            {
                var item = (WordPair)dataGrid.SelectedItem;
                var index = dicList.IndexOf(item);
                dicList.RemoveAt(index); dicList.Insert(index - 1, item); dataGrid.SelectedIndex = index - 1;
            }
        }
        #endregion
        #region DicDown_Click
        /// <summary>
        /// Mirror of the Up handler. The Count - 1 bound stops the last entry from moving, and item
        /// at 1 of 3 ends up at 2 and selected.
        /// </summary>
        private void DicDown_Click(object sender, RoutedEventArgs e)
        {
            var b = (Button)sender;
            TextBox dicFrom = null, dicTo = null, bikou = null;
            DataGrid dataGrid = null; ObservableCollection<WordPair> dicList = null;
            if (GetDic(b, ref dicFrom, ref dicTo, ref bikou, ref dataGrid, ref dicList) == false) return;
            if (dataGrid.SelectedIndex != -1 && dataGrid.SelectedIndex < dicList.Count - 1)
            {
                var item = (WordPair)dataGrid.SelectedItem;
                var index = dicList.IndexOf(item);
                dicList.RemoveAt(index); dicList.Insert(index + 1, item); dataGrid.SelectedIndex = index + 1;
            }
        }
        #endregion
        #region DicSort_Click
        /// <summary>
        /// A single handler serves several buttons and branches on the exact caption text. Any
        /// other caption does nothing.
        /// </summary>
        private void DicSort_Click(object sender, RoutedEventArgs e)
        {
            var b = (Button)sender;
            TextBox dicFrom = null, dicTo = null, bikou = null;
            DataGrid dataGrid = null; ObservableCollection<WordPair> dicList = null;
            
            // OrderByDescending is lazy and reads its source only when enumerated. Sorting a copy
            // lets sortTarget be cleared before the results are read back. Ordering comes entirely
            // from WordPairComparer, reversed.
            Action<ObservableCollection<WordPair>> sortDic = (sortTarget) =>
            {
                    var copy = new ObservableCollection<WordPair>();
                    foreach (var item in sortTarget)
                    {
                        copy.Add(item);
                    }
                    var src = copy.OrderByDescending(x =>
                    x,
                    new WordPairComparer());
                    sortTarget.Clear();
                    foreach (var item in src)
                    {
                        sortTarget.Add(item);
                    }
            };
            // For each position d, removes every other entry whose From equals that of the entry
            // at d. The inequality test stops an entry from removing itself, and s-- rechecks the
            // slot that RemoveAt shifted down. The earliest entry for each From survives: [A1, B,
            // A2] becomes [A1, B].
            Action<ObservableCollection<WordPair>> deleteDuplicate = (deleteTarget) =>
            {
                for (int d = 0; d < deleteTarget.Count; d++)
                {
                    for (int s = 0; s < deleteTarget.Count; s++)
                    {
                        if (deleteTarget[d] != deleteTarget[s])
                        {
                            if (deleteTarget[d].From == deleteTarget[s].From)
                            {
                                deleteTarget.RemoveAt(s);
                                s--;
                            }
                        }
                    }
                }
            };

            if (GetDic(b, ref dicFrom, ref dicTo, ref bikou, ref dataGrid, ref dicList) == false) return;

            // The caption is compared as a string, so the branch depends on the button text
            // matching exactly.
            if ((String)b.Content == "ソート")
            {
                sortDic(dicList);
                MessageBox.Show("完了"); return;
            }
            else if ((String)b.Content == "インポート")
            {
                var fileDialog = new System.Windows.Forms.OpenFileDialog();
                fileDialog.Filter = "YMM2/棒読みちゃん辞書ファイル|*.dic;";
                if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var path = fileDialog.FileName;
                    // The StreamReader picks the encoding from a byte order mark when one is
                    // present. CurrentEncoding reports that choice once the text has been read.
                    using (var fs = new FileStream(path, FileMode.Open))
                    using (var sr = new StreamReader(fs))
                    {
                        var str = sr.ReadToEnd();
                        var enc = sr.CurrentEncoding;
                        var utf8 = Encoding.GetEncoding(65001);
                        // Encodes the decoded text with the detected encoding, converts those
                        // bytes to UTF-8 and decodes them again.
                        var utf8bytes = Encoding.Convert(enc, utf8, enc.GetBytes(str));
                        str = utf8.GetString(utf8bytes);
                        // Splitting on "\r\n" before "\r" and "\n" keeps Windows line ends from
                        // leaving empty pieces, and files that use only LF or only CR still split
                        // into lines.
                        var allData = str.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var item in allData)
                        {
                            // A two-field line gives From and To. A four-field line uses its third
                            // and fourth fields. Lines with any other field count are skipped
                            // without notice. Imported entries are appended without a Bikou and
                            // without To normalization.
                            var spl = item.Split('\t');
                            if (spl.Length == 2)
                            {
                                dicList.Add(new WordPair { From= spl[0], To=spl[1] });
                            }
                            else if (spl.Length == 4)
                            {
                                dicList.Add(new WordPair { From = spl[2], To = spl[3] });
                            }
                        }
                        // Duplicate removal always runs after the optional sort. Because the
                        // earliest entry wins, answering yes can change which duplicate is kept.
                        if (MessageBox.Show("インポートした辞書をソートしますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            sortDic(dicList);
                        }
                        deleteDuplicate(dicList);
                        MessageBox.Show("完了");
                    }

                }
            }
            else if ((String)b.Content == "エクスポート")
            {
                var fileDialog = new System.Windows.Forms.SaveFileDialog();
                fileDialog.Filter = "辞書ファイル|*.dic";
                if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // FileMode.Create truncates an existing file. Each line is From, a tab and To,
                    // without Bikou, which the two-field import path reads back.
                    using (var fs = new FileStream(fileDialog.FileName, FileMode.Create))
                    using (var sw = new StreamWriter(fs))
                    {
                        foreach (var item in dicList)
                        {
                            sw.WriteLine(item.From + "\t" + item.To);
                        }
                    }
                    MessageBox.Show("完了"); return;
                }
            }
            else if ((String)b.Content == "重複を削除")
            {
                deleteDuplicate(dicList);
                MessageBox.Show("完了"); return;
            }
            else if ((String)b.Content == "クリア")
            {
                // Clears only after a Yes answer. A No answer leaves the list untouched and shows
                // no message.
                if (MessageBox.Show("本当に全て削除しますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    dicList.Clear(); MessageBox.Show("完了");
                    return;
                }
            }
        }
        #endregion

        #region DicPlay_Click
        /// <summary>
        /// Speaks the To box's text with the 女性1 voice. If the creator reports the text as not
        /// speakable, it is first converted with the current app settings.
        /// </summary>
        private void DicPlay_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var b = (Button)sender;
            TextBox dicFrom = null, dicTo = null, bikou = null;
            DataGrid dataGrid = null; ObservableCollection<WordPair> dicList = null;
            if (GetDic(b, ref dicFrom, ref dicTo, ref bikou, ref dataGrid, ref dicList) == false) return;

            var text = dicTo.Text;
            var vc = new AquesTalkVoiceCreator();
            if (vc.IsSpeakableText("女性1", text) == false)
            {
                text = vc.ConvertText(text, "女性1"
                    , AppSetting.GetInstance().IsYokuyou
                    , SpeakableTextConverterCreater.Create(AppSetting.GetInstance().SpeakableTextConverter));
            }
            // After the first preview the player is reused. It is stopped and closed so that it
            // releases the previous file before another is opened.
            if (SingleDictionaryEditor.previewPlayer != null)
            {
                SingleDictionaryEditor.previewPlayer.Stop();
                SingleDictionaryEditor.previewPlayer.Close();
            }
            else
            {
                SingleDictionaryEditor.previewPlayer = SoundPlayerCreater.Create
                            (AppSetting.GetInstance().YukkuriVoicePreview);
            }
            // Looks for a usable temporary file name by trying tmp(0).wav, tmp(1).wav and so on. A
            // name whose file cannot be created, such as one still held by the player, is skipped.
            // If 0 through 100 all fail, 101 is used whether or not its probe succeeded.
            int streamNum = 0;
            while (true)
            {
                var ok = true;
                try
                {
                    // The empty using block creates or truncates the file and closes it at once.
                    // It only tests that the path can be opened for writing.
                    using (var fs = new FileStream(AppSetting.GetInstance().TmpPath + "tmp(" + streamNum + ").wav", FileMode.Create, FileAccess.ReadWrite)) { };
                }
                catch
                {
                    ok = false;
                }
                if (streamNum > 100 || ok == true)
                {
                    break;
                }
                streamNum++;
            }
            // Fixed preview settings with no echo, centre pan and 100 for rate, speed and volume.
            // The wav goes to the probed path that Open reads next.
            vc.CreateVoice("女性1", new VoiceParameter
            {
                EchoRate = null
                    ,
                EchoSpan = null
                    ,
                EchoTime = null
                    ,
                Pan = 0
                    ,
                Rate = 100
                    ,
                Speed = 100
                    ,
                Volume = 100
            }, text, AppSetting.GetInstance().TmpPath + "tmp(" + streamNum + ").wav");

            // The volume is set before Open and Play, so each preview picks up the control's
            // current Volume.
            SingleDictionaryEditor.previewPlayer.Volume = this.Volume;
            SingleDictionaryEditor.previewPlayer.Open(AppSetting.GetInstance().TmpPath + "tmp(" + streamNum + ").wav");

            SingleDictionaryEditor.previewPlayer.Play();
        }


        #endregion
    }
    #endregion
}
