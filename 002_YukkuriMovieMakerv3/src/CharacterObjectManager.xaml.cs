/*
 * Lets the user keep, per character material folder, a list of part sets (face, eyebrow, eye,
 * mouth, body, back and other numbers), write them to セット.txt and render each set into a flattened
 * PNG under the folder's 全 subfolder. Grid_Loaded, which also runs on every window activation,
 * scans the material folder into SozaiList, and each Sozai holds clones of its loaded sets for
 * editing. ActionItem_Click and the Delete key edit the selected Sozai's list, and Save_Click
 * either writes セット.txt at once or opens the output layer. That layer's button runs
 * createNonAnimationAllParts on a background Task, which writes セット.txt on the UI thread and then
 * composites each set with drawPartsToBitmap and alphaBlend. isCanceled and taskStarted are shared
 * between that task and the cancel button, and putStatus reports progress through Status.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// CharacterObjectManager.xaml の相互作用ロジック
    /// </summary>
    public partial class CharacterObjectManager : Window
    {
        /// <summary>
        /// First number to try for exported 全 images; createNonAnimationAllParts counts upward from
        /// it past numbers already in use, and it starts at 1.
        /// </summary>
        public static readonly DependencyProperty OutputIndexProperty
            = DependencyProperty.Register(
                "OutputIndex",
                typeof(int),
                typeof(CharacterObjectManager),
                new PropertyMetadata(1)
                );
        public int OutputIndex
        {
            get { return (int)GetValue(OutputIndexProperty); }
            set { SetValue(OutputIndexProperty, value); }
        }

        /// <summary>
        /// Progress text shown to the user; putStatus sets it from the export task, and the reset
        /// code writes "準備中..." back when a run ends or is cancelled.
        /// </summary>
        public static readonly DependencyProperty StatusProperty
            = DependencyProperty.Register(
                "Status",
                typeof(string),
                typeof(CharacterObjectManager),
                new PropertyMetadata("待機中...")
                );
        public string Status
        {
            get { return (string)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }
        /// <summary>
        /// When true, export numbering does not skip numbers that already appear as keys in the
        /// material's AllPartsSet; it is passed as ignoreSetTxtItem.
        /// </summary>
        public static readonly DependencyProperty IgnoreSetTxtProperty
            = DependencyProperty.Register(
                "IgnoreSetTxt",
                typeof(bool),
                typeof(CharacterObjectManager),
                new PropertyMetadata(false)
                );
        public bool IgnoreSetTxt
        {
            get { return (bool)GetValue(IgnoreSetTxtProperty); }
            set { SetValue(IgnoreSetTxtProperty, value); }
        }

        /// <summary>
        /// When true, export numbering does not skip numbers whose NN.png already exists in 全, so
        /// such files are overwritten; it is passed as ignoreNonAnimationItem.
        /// </summary>
        public static readonly DependencyProperty IgnoreExistedFileProperty
            = DependencyProperty.Register(
                "IgnoreExistedFile",
                typeof(bool),
                typeof(CharacterObjectManager),
                new PropertyMetadata(false)
                );
        public bool IgnoreExistedFile
        {
            get { return (bool)GetValue(IgnoreExistedFileProperty); }
            set { SetValue(IgnoreExistedFileProperty, value); }
        }
        /// <summary>
        /// Characters whose COBaseSetting is re-initialized after a save when it uses the same
        /// material name.
        /// </summary>
        public ObservableCollection<CharacterSetting> Characters = new ObservableCollection<CharacterSetting>();

        /// <summary>
        /// Set by the cancel button and polled once per set by the export loop, so the image being
        /// drawn is still finished and saved.
        /// </summary>
        private bool isCanceled = false;
        /// <summary>
        /// True from just before the export task starts until its continuation resets the UI; it
        /// decides whether cancel stops a run or only closes the output layer.
        /// </summary>
        private bool taskStarted = false;

        /// <summary>
        /// Last material root path loaded; Grid_Loaded compares against it so the list is rebuilt
        /// only when the setting has changed.
        /// </summary>
        private string sozaiPath = "";
        /// <summary>
        /// Folder that holds one subfolder per material: the キャラ subfolder of sozaiPath when it
        /// exists, otherwise sozaiPath itself.
        /// </summary>
        private string characterSozaiPath = "";
        private ObservableCollection<Sozai> SozaiList = new ObservableCollection<Sozai>();

        /// <summary>
        /// Pairs a loaded material setting with an editable list of set clones, so edits in the
        /// window leave Setting.AllPartsSet unchanged until セット.txt is written and reloaded.
        /// </summary>
        public class Sozai : UndoRedoSettingBase
        {
            public CharacterObjectBaseSetting Setting { get; set; }
            /// <summary>
            /// The setter raises change notification so a binding follows a whole new list; item
            /// inserts and removals are reported by the ObservableCollection itself.
            /// </summary>
            public ObservableCollection<COAllPartsSet> ALLPartsSet
            {
                get => allPartsSet;
                set
                {
                    allPartsSet = value;
                    OnPropertyChanged("ALLPartsSet");
                }
            }
            private ObservableCollection<COAllPartsSet> allPartsSet = new ObservableCollection<COAllPartsSet>();
        }
        public CharacterObjectManager()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds SozaiList from disk, but only when the configured path differs from the one
        /// loaded before; this early return keeps unsaved edits when the window is merely activated
        /// again.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            string newSozaiPath = AppSetting.GetInstance().CharacterSozaiPath;
            if (newSozaiPath == sozaiPath)
            {
                return;
            }
            sozaiPath = newSozaiPath;
            COPreviewCanvas.BasePath = newSozaiPath;
            // A キャラ subfolder, when present, is used as the container of the material folders.
            if (Directory.Exists(newSozaiPath + "\\キャラ"))
            {
                characterSozaiPath = newSozaiPath + "\\キャラ";
            }
            else
            {
                characterSozaiPath = newSozaiPath;
            }
            // Clearing here drops every unsaved edit in the old list, which is why the path check
            // above comes first.
            SozaiList.Clear();
            // The folder is scanned only if the path is accepted by TimelineUtil.IsPath, is
            // absolute and exists; otherwise the list stays empty.
            if (TimelineUtil.IsPath(characterSozaiPath) && Path.IsPathRooted(characterSozaiPath) && Directory.Exists(characterSozaiPath))
            {
                foreach (string x in Directory.GetDirectories(characterSozaiPath))
                {
                    // The 小道具 and 立ち絵 folders are not treated as materials.
                    if (Path.GetFileName(x) == "小道具" || Path.GetFileName(x) == "立ち絵")
                    {
                        continue;
                    }
                    CharacterObjectBaseSetting setting = new CharacterObjectBaseSetting();
                    setting.SozaiName = Path.GetFileName(x);
                    setting.Initialize();
                    Sozai sozai = new Sozai();
                    sozai.Setting = setting;
                    // Each loaded set is cloned, so the list edited in this window is separate
                    // from the setting's own dictionary.
                    foreach (var y in setting.AllPartsSet)
                    {
                        sozai.ALLPartsSet.Add(y.Value.GetClone());
                    }
                    SozaiList.Add(sozai);
                }
            }
            CharacterObjects.ItemsSource = SozaiList;
        }

        /// <summary>
        /// セットスタイル変更処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ActionItem_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 inserts a blank set, 1 inserts a copy of the selected set (a blank one if no
            // set is selected) and 2 deletes all selected sets; any other index does nothing.
            switch (ActionItemButton.SelectedIndex)
            {
                default:
                    return;
                case 0:
                    if (CharacterObjects.SelectedItem != null && CharacterObjects.SelectedItem is Sozai)
                    {
                        COAllPartsSet set = new COAllPartsSet();
                        // The new set goes just below the current selection; with no selection
                        // SelectedIndex is -1, so it is inserted at position 0.
                        int index = FaceSetData.SelectedIndex + 1;
                        ((Sozai)CharacterObjects.SelectedItem).ALLPartsSet.Insert(index, set);
                        FaceSetData.SelectedItem = set;
                    }
                    break;
                case 1:
                    if (CharacterObjects.SelectedItem != null && CharacterObjects.SelectedItem is Sozai)
                    {
                        COAllPartsSet set = null;
                        if (FaceSetData.SelectedItem != null && FaceSetData.SelectedItem is COAllPartsSet)
                        {
                            set = ((COAllPartsSet)FaceSetData.SelectedItem).GetClone();
                        }
                        else
                        {
                            set = new COAllPartsSet();
                        }
                        int index = FaceSetData.SelectedIndex + 1;
                        ((Sozai)CharacterObjects.SelectedItem).ALLPartsSet.Insert(index, set);
                        FaceSetData.SelectedItem = set;
                    }
                    break;
                case 2:
                    if (CharacterObjects.SelectedItem != null && CharacterObjects.SelectedItem is Sozai && FaceSetData.SelectedIndex != -1)
                    {
                        // Selected items are gathered first and removed afterwards, since removing
                        // them while walking SelectedItems would change that collection during the
                        // loop.
                        List<COAllPartsSet> SelectedItems = new List<COAllPartsSet>();
                        int SelectedIndex = -1;
                        foreach (var i in FaceSetData.SelectedItems)
                        {
                            if (i != null && i is COAllPartsSet)
                            {
                                SelectedItems.Add((COAllPartsSet)i);
                                int index = FaceSetData.Items.IndexOf(i);
                                // Keeps the smallest index among the selected rows, so that row
                                // position can be selected again after removal.
                                if (SelectedIndex == -1 || SelectedIndex > index)
                                {
                                    SelectedIndex = index;
                                }
                            }
                        }
                        foreach (var i in SelectedItems)
                        {
                            ((Sozai)CharacterObjects.SelectedItem).ALLPartsSet.Remove(i);
                        }
                        // Example: with five rows and rows 1 and 3 removed, three rows remain and
                        // row 1 (formerly row 2) is selected; if the removed rows were at the end,
                        // the index may be out of range and nothing is selected.
                        if (SelectedIndex < FaceSetData.Items.Count)
                        {
                            FaceSetData.SelectedIndex = SelectedIndex;
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// 出力開始処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 writes セット.txt for the selected material at once; 1 and 2 only open the
            // output layer, and outputButton_Click reads this same index to pick selected rows (1)
            // or all rows (2).
            switch (SaveButton.SelectedIndex)
            {
                default:
                    return;
                case 0:
                    Sozai sozai = CharacterObjects.SelectedItem as Sozai;
                    this.saveSetTxt(sozai);
                    break;
                case 1:
                case 2:
                    outputLayer.Visibility = Visibility.Visible;
                    break;
            }
        }
        /// <summary>
        /// Starts the export: collects the sets to render, locks the output controls and runs
        /// createNonAnimationAllParts on a Task, with a continuation that unlocks the UI.
        /// </summary>
        private void outputButton_Click(object sender, RoutedEventArgs e)
        {
            Sozai sozai = CharacterObjects.SelectedItem as Sozai;
            List<COAllPartsSet> Parts = new List<COAllPartsSet>();

            // Index 1 exports only the selected rows; any other index exports every row in list
            // order.
            if (SaveButton.SelectedIndex == 1)
            {
                foreach (var i in FaceSetData.SelectedItems)
                {
                    COAllPartsSet partsSet = i as COAllPartsSet;
                    if (partsSet != null)
                    {
                        Parts.Add(partsSet);
                    }
                }
            }
            else
            {
                foreach (var i in FaceSetData.Items)
                {
                    COAllPartsSet partsSet = i as COAllPartsSet;
                    if (partsSet != null)
                    {
                        Parts.Add(partsSet);
                    }
                }
            }
            // Controls are locked before the task starts, so the settings cannot change during a
            // run; they are unlocked only in the continuation or by cancel when no task is
            // running.
            outputButton.IsEnabled = false;
            outputSettingLayer.IsEnabled = false;
            // 直接書き出し処理
            {
                // Arguments are passed as a state array captured at this moment, so the task uses
                // the property values from the time of the click.
                Task exportTask = new Task(x =>
                {
                    try
                    {
                        object[] taskArgs = (object[])x;
                        createNonAnimationAllParts((Sozai)taskArgs[0], (List<COAllPartsSet>)taskArgs[1],
                            (int)taskArgs[2], (bool)taskArgs[3], (bool)taskArgs[4]);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the export are shown with a MessageBox on the UI thread,
                        // because the task runs on a pool thread.
                        Application.Current.Dispatcher.Invoke((Action)(() => { System.Windows.MessageBox.Show(ex.Message); }));
                        return;
                    }

                }, new object[] { sozai, Parts, OutputIndex, IgnoreSetTxt, IgnoreExistedFile });
                // The continuation runs whether the task completed, failed or stopped on cancel,
                // and resets the UI and both flags on the dispatcher.
                exportTask.ContinueWith(x =>
                {
                    Application.Current.Dispatcher.Invoke((Action)(() => {
                        outputButton.IsEnabled = true;
                        outputSettingLayer.IsEnabled = true;
                        outputLayer.Visibility = Visibility.Collapsed;
                        this.isCanceled = false;
                        this.taskStarted = false;
                        Status = "準備中...";
                    }));
                });
                // Set before Start so a cancel click that arrives right away already sees a
                // running task.
                this.taskStarted = true;
                exportTask.Start();
            }
        }

        /// <summary>
        /// While a task runs this only requests a stop; otherwise it closes the output layer and
        /// resets the same state as the task continuation.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.taskStarted == true)
            {
                this.isCanceled = true;
                Status = "処理をキャンセル中...";
            }
            else
            {
                outputButton.IsEnabled = true;
                outputSettingLayer.IsEnabled = true;
                outputLayer.Visibility = Visibility.Collapsed;
                this.isCanceled = false;
                this.taskStarted = false;
                Status = "準備中...";
            }
        }

        /// <summary>
        /// Posts a status text to the UI thread without waiting; once a cancel has been requested,
        /// later messages are dropped so "処理をキャンセル中..." stays visible.
        /// </summary>
        private void putStatus(string text)
        {
            if (!isCanceled)
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        Status = text;
                    }));
            }
        }
        /// <summary>
        /// Writes the material's sets to 全\セット.txt in Shift-JIS after keeping a .bac copy of the
        /// old file, then reloads every setting that uses this material; errors are shown in a
        /// MessageBox.
        /// </summary>
        private void saveSetTxt(Sozai sozai)
        {
            try
            {
                // Nothing is written unless a material is given, the container folder is valid and
                // the material's own folder exists; the 全 folder itself is created when missing.
                if (sozai != null && TimelineUtil.IsPath(characterSozaiPath) && Path.IsPathRooted(characterSozaiPath) && Directory.Exists(characterSozaiPath)
                    && sozai.Setting.SozaiName != "" && Directory.Exists(characterSozaiPath + "\\" + sozai.Setting.SozaiName))
                {
                    string materialpath = characterSozaiPath + "\\" + sozai.Setting.SozaiName + "\\全\\";
                    if (!Directory.Exists(materialpath))
                    {
                        Directory.CreateDirectory(materialpath);
                    }
                    // The file list is read once before writing, and each set's number is chosen
                    // to avoid every NN.png in that list.
                    string[] files = Directory.GetFiles(materialpath);

                    if (File.Exists(materialpath + "セット.txt"))
                    {
                        File.Copy(materialpath + "セット.txt", materialpath + "セット.txt.bac", true);
                    }
                    using (StreamWriter sw = new StreamWriter(materialpath + "セット.txt", false, Encoding.GetEncoding("Shift-JIS")))
                    {
                        // Numbers start at 1 and skip existing images; e.g. with 01.png and 02.png
                        // present, the first set gets 03 and the next 04.
                        int filenum = 1;
                        foreach (COAllPartsSet set in sozai.ALLPartsSet)
                        {
                            bool found = true;
                            while (true)
                            {
                                found = false;
                                foreach (string x in files)
                                {
                                    string filename = Path.GetFileName(x);
                                    if (filename == filenum.ToString("D2") + ".png")
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                if (found == false)
                                {
                                    break;
                                }
                                filenum++;
                            }
                            // Each line reads NN= followed by the set's parts; e.g. Face 1 and Eye
                            // 3 with the rest null give "03=顔01-目03".
                            sw.Write(filenum.ToString("D2")+"=");
                            bool isFirst = true;
                            // Writes one part as its name plus a two-digit number, with a hyphen
                            // before every part after the first; null parts are left out.
                            Action<string, double?> writePart = (string pname, double? pnum) =>
                            {
                                if (pnum != null)
                                {
                                    if (!isFirst)
                                    {
                                        sw.Write("-");
                                    }
                                    // The number is truncated to int before formatting, so 2.7 is
                                    // written as 02.
                                    sw.Write(pname + ((int)(pnum ?? 0)).ToString("D2"));
                                    isFirst = false;
                                }
                            };
                            writePart("顔", set.Face);
                            writePart("眉", set.Eyebrow);
                            writePart("目", set.Eye);
                            writePart("口", set.Mouth);
                            writePart("体", set.Body);
                            writePart("後", set.Back);
                            writePart("他", set.Etc);
                            sw.Write("\r\n");
                            // The number is advanced after each set, so two sets never share a
                            // line number even when no image exists.
                            filenum++;
                        }
                        sw.Flush();
                    }

                    //キャラクター側の素材も再読み込み
                    foreach (CharacterSetting c in Characters)
                    {
                        if (c.COBaseSetting.SozaiName == sozai.Setting.SozaiName)
                        {
                            c.COBaseSetting.Initialize();
                        }
                    }
                    //自分ごと再読み込み
                    sozai.Setting.Initialize();
                }
            }
            catch (Exception ex)
            {
                // Any I/O or encoding failure is shown and swallowed, so the caller continues;
                // createNonAnimationAllParts then renders even if the text file was not written.
                System.Windows.MessageBox.Show("セット.txtの保存時にエラーが発生しました。\n" + ex.Message);
            }
        }



        private void Window_Activated(object sender, EventArgs e)
        {
            // Reuses the loader on every activation, so a material path changed in the settings is
            // picked up on return to this window; an unchanged path leaves the list alone.
            Grid_Loaded(null, null);
        }

        private void FaceSetData_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Same removal and reselection as index 2 of ActionItem_Click, triggered by the Delete
            // key on the set list.
            if (CharacterObjects.SelectedItem != null && CharacterObjects.SelectedItem is Sozai && e.Key == System.Windows.Input.Key.Delete)
            {
                List<COAllPartsSet> SelectedItems = new List<COAllPartsSet>();
                int SelectedIndex = -1;
                foreach (var i in FaceSetData.SelectedItems)
                {
                    if (i != null && i is COAllPartsSet)
                    {
                        SelectedItems.Add((COAllPartsSet)i);
                        int index = FaceSetData.Items.IndexOf(i);
                        if (SelectedIndex == -1 || SelectedIndex > index)
                        {
                            SelectedIndex = index;
                        }
                    }
                }
                foreach (var i in SelectedItems)
                {
                    ((Sozai)CharacterObjects.SelectedItem).ALLPartsSet.Remove(i);
                }
                if (SelectedIndex < FaceSetData.Items.Count)
                {
                    FaceSetData.SelectedIndex = SelectedIndex;
                }
            }
        }

        /// <summary>
        /// Runs on the export task: writes セット.txt, then renders each set to 全\NN.png under the
        /// next free number and reloads the settings that use the material.
        /// </summary>
        private void createNonAnimationAllParts(Sozai sozai, List<COAllPartsSet> Parts, int startIndex, bool ignoreSetTxtItem, bool ignoreNonAnimationItem)
        {
            putStatus("セット.txtを出力中...");
            // Invoke blocks until saveSetTxt has finished on the UI thread, so the text file and
            // the reloaded settings are in place before numbering starts.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                saveSetTxt(sozai);
            }));

            // Without a valid container and material folder the method only writes the text file
            // and renders nothing.
            if (TimelineUtil.IsPath(characterSozaiPath) && Path.IsPathRooted(characterSozaiPath) && Directory.Exists(characterSozaiPath)
                    && sozai.Setting.SozaiName != "" && Directory.Exists(characterSozaiPath + "\\" + sozai.Setting.SozaiName))
            {
                int filenum = startIndex;
                int i = 1;
                // Sets are rendered in the order of Parts; a cancel stops the loop before the next
                // set, not in the middle of one.
                foreach (COAllPartsSet set in Parts)
                {
                    if (isCanceled)
                    {
                        break;
                    }
                    putStatus("「全」を出力中...(" + i + "/" + Parts.Count + ")");
                    i++;
                    // Finds the next free number: e.g. startIndex 1, AllPartsSet keys 1 and 2 and
                    // an existing 03.png give 04 when both ignore flags are false.
                    while (true)
                    {
                        bool found = false;
                        if (ignoreSetTxtItem == false && sozai.Setting.AllPartsSet.ContainsKey(filenum))
                        {
                            found = true;
                        }
                        if (ignoreNonAnimationItem == false)
                        {
                            if (File.Exists(characterSozaiPath + "\\" + sozai.Setting.SozaiName + "\\全\\" + filenum.ToString("D2") + ".png"))
                            {
                                found = true;
                            }
                        }
                        if (found == false)
                        {
                            break;
                        }
                        filenum++;
                    }

                    // Filled inside the Invoke below; Invoke waits for the delegate, so partslist
                    // is set before the drawing code reads it.
                    Dictionary<string, List<CharacterObjectPlayer.AnimationResult>> partslist = null;

                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        // The player is created and queried on the UI thread; it is set to frame 0
                        // of a 10 second clip at face position 0.25 s, with start, end and
                        // accessory effects off, and then used only to get part file paths.
                        CharacterObjectPlayer characterPlayer = new CharacterObjectPlayer();
                        characterPlayer.NoRefresh = true;
                        characterPlayer.BasePath = sozaiPath;
                        characterPlayer.CharacterName = sozai.Setting.SozaiName;

                        characterPlayer.FaceLength = TimeSpan.FromSeconds(10);
                        characterPlayer.Length = TimeSpan.FromSeconds(10);
                        characterPlayer.VoiceLength = TimeSpan.FromSeconds(10);
                        characterPlayer.CurrentPosition = TimeSpan.FromSeconds(0);
                        characterPlayer.FacePosition = TimeSpan.FromSeconds(0.25);
                        characterPlayer.StartingEffect = 0;
                        characterPlayer.EndingEffect = 0;
                        characterPlayer.Accessory = 0;
                        // Null parts in the set are read as part 0.
                        characterPlayer.Face = set.Face ?? 0;
                        characterPlayer.Mayu = set.Eyebrow ?? 0;
                        characterPlayer.Eye = set.Eye ?? 0;
                        characterPlayer.Mouth = set.Mouth ?? 0;
                        characterPlayer.Body = set.Body ?? 0;
                        characterPlayer.Etc = set.Etc ?? 0;
                        characterPlayer.Back = set.Back ?? 0;
                        characterPlayer.All = 0;
                        // The add order fixes the layer order: the draw loop walks this add-only
                        // Dictionary in enumeration order, which follows the adds, from 後 at the
                        // back to 前 and 顔2 at the front.
                        partslist = new Dictionary<string, List<CharacterObjectPlayer.AnimationResult>>();
                        partslist.Add("後", characterPlayer.getAnimation("後", (int)(set.Back ?? 0)));
                        partslist.Add("体", characterPlayer.getAnimation("体", (int)(set.Body ?? 0)));
                        partslist.Add("顔", characterPlayer.getAnimation("顔", (int)(set.Face ?? 0)));
                        // The hair layers 髪 and 髪2 take the Body number, and 前 takes the Back
                        // number, as the set has no fields of its own for them.
                        partslist.Add("髪", characterPlayer.getAnimation("髪", (int)(set.Body ?? 0)));
                        partslist.Add("眉", characterPlayer.getAnimation("眉", (int)(set.Eyebrow ?? 0)));
                        partslist.Add("目", characterPlayer.getAnimation("目", (int)(set.Eye ?? 0)));
                        partslist.Add("口", characterPlayer.getAnimation("口", (int)(set.Mouth ?? 0)));
                        partslist.Add("髪2", characterPlayer.getAnimation("髪2", (int)(set.Body ?? 0)));
                        partslist.Add("他", characterPlayer.getAnimation("他", (int)(set.Etc ?? 0)));
                        partslist.Add("前", characterPlayer.getAnimation("前", (int)(set.Back ?? 0)));
                        // A second face entry is fetched so the face can be drawn in two passes:
                        // parts with IsMultiplyBlendParts go in this front layer and the rest in
                        // 顔.
                        partslist.Add("顔2", characterPlayer.getAnimation("顔", (int)(set.Face ?? 0)));
                    }));
                    // Every part image is loaded once here and reused in the drawing pass; the
                    // first pass also settles the canvas size.
                    var bitmaps = new Dictionary<CharacterObjectPlayer.AnimationResult, System.Drawing.Bitmap>();
                    int eyebrowY = 0;
                    bool drawEyebrowLayer = true;
                    // The canvas is as wide and tall as the largest part; e.g. a 400x600 body and
                    // a 300x300 face with HasKuchiHosei (300+30=330) give a 400x600 canvas.
                    int maxWidth = 0;
                    int maxHeight = 0;
                    foreach (var x in partslist)
                    {
                        foreach (var y in x.Value)
                        {
                            // Results flagged PartsNotFound have no image and are ignored in both
                            // passes.
                            if ((y.Info & CharacterObjectPlayer.AnimationResult.AdditionalInfo.PartsNotFound) != CharacterObjectPlayer.AnimationResult.AdditionalInfo.PartsNotFound)
                            {
                                bitmaps.Add(y, new System.Drawing.Bitmap(y.Path));
                                int width = bitmaps[y].Width;
                                int height = bitmaps[y].Height;
                                if ((y.Info & CharacterObjectPlayer.AnimationResult.AdditionalInfo.HasKuchiHosei) == CharacterObjectPlayer.AnimationResult.AdditionalInfo.HasKuchiHosei)
                                {
                                    height += 30;
                                }
                                if ((y.Info & CharacterObjectPlayer.AnimationResult.AdditionalInfo.HasMayu) == CharacterObjectPlayer.AnimationResult.AdditionalInfo.HasMayu)
                                {
                                    // If any part carries HasMayu, drawEyebrowLayer becomes false,
                                    // and the separate 眉 layer is skipped in the drawing pass so
                                    // the eyebrows are not drawn twice.
                                    drawEyebrowLayer = false;
                                }
                                if (maxWidth < width)
                                {
                                    maxWidth = width;
                                }
                                if (maxHeight < height)
                                {
                                    maxHeight = height;
                                }
                            }
                        }
                    }
                    // Starts fully transparent; every part is then centred on it by
                    // drawPartsToBitmap.
                    System.Drawing.Bitmap retBitmap = new System.Drawing.Bitmap(maxWidth, maxHeight);

                    foreach (var x in partslist)
                    {
                        int hoseiX = 0;
                        int hoseiY = 0;
                        // Mouth parts get a vertical offset of eyebrowY, and the 眉 layer is
                        // skipped when a part already carries its eyebrows.
                        switch (x.Key)
                        {
                            case "口":
                                hoseiY = eyebrowY;
                                break;
                            case "眉":
                                if (drawEyebrowLayer == false)
                                {
                                    continue;
                                }
                                break;
                        }
                        foreach (var y in x.Value)
                        {
                            if ((y.Info & CharacterObjectPlayer.AnimationResult.AdditionalInfo.PartsNotFound) != CharacterObjectPlayer.AnimationResult.AdditionalInfo.PartsNotFound) {
                                int blend = 0;
                                double opacity = 1;
                                // Multiply-blend results are drawn with mode 1 and only in the 顔2
                                // layer; normal results are drawn with mode 0 and skipped in 顔2,
                                // so no face part is drawn twice.
                                if ((y.Info & CharacterObjectPlayer.AnimationResult.AdditionalInfo.IsMultiplyBlendParts) == CharacterObjectPlayer.AnimationResult.AdditionalInfo.IsMultiplyBlendParts)
                                {
                                    blend = 1;
                                    if (x.Key == "顔")
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (x.Key == "顔2")
                                    {
                                        continue;
                                    }
                                }
                                // Parts flagged HasHairOpacity are drawn at half alpha.
                                if ((y.Info & CharacterObjectPlayer.AnimationResult.AdditionalInfo.HasHairOpacity) == CharacterObjectPlayer.AnimationResult.AdditionalInfo.HasHairOpacity)
                                {
                                    opacity = 0.5;
                                }
                                drawPartsToBitmap(
                                    retBitmap, bitmaps[y], hoseiX, hoseiY, blend, opacity);
                            }
                        }
                    }
                    // The image goes to 全 under the number found above, e.g. 04.png; the file is
                    // replaced if it exists.
                    retBitmap.Save(characterSozaiPath + "\\" + sozai.Setting.SozaiName + "\\全\\" + filenum.ToString("D2") + ".png", System.Drawing.Imaging.ImageFormat.Png);
                    // The canvas and the part images are released here, so the part files are
                    // not left locked while the loop goes on.
                    retBitmap.Dispose();
                    foreach (var bitmap in bitmaps.Values)
                    {
                        bitmap.Dispose();
                    }
                    // Advancing here means the next set starts its search one past the number just
                    // written.
                    filenum++;
                }
                putStatus("キャラ素材を再読み込み中...");
                // After all images, settings that use this material are reloaded on the UI thread;
                // this also runs after a cancel, for the images already written.
                Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    //キャラクター側の素材も再読み込み
                    foreach (CharacterSetting c in Characters)
                    {
                        if (c.COBaseSetting.SozaiName == sozai.Setting.SozaiName)
                        {
                            c.COBaseSetting.Initialize();
                        }
                    }
                    //自分ごと再読み込み
                    sozai.Setting.Initialize();
                }));
            }
        }
        /// <summary>
        /// Draws srcBitmap centred on targetBitmap, shifted by hoseix and hoseiy, by mixing pixels
        /// one at a time; syntheticMode 0 is normal blending and 1 is multiply, and opacity scales
        /// the source alpha.
        /// </summary>
        private void drawPartsToBitmap(
            System.Drawing.Bitmap targetBitmap, System.Drawing.Bitmap srcBitmap, int hoseix, int hoseiy, int syntheticMode, double opacity
            )
        {
            if (targetBitmap == null || srcBitmap == null)
            {
                return;
            }
            //中央寄せ
            int srcX = (targetBitmap.Width - srcBitmap.Width) / 2 + hoseix;
            // Example: a 300x330 part on a 400x600 canvas gets srcX=(400-300)/2=50 and
            // srcY=(600-330)/2=135, plus the offsets.
            int srcY = (targetBitmap.Height - srcBitmap.Height) / 2 + hoseiy;
            int srcWidth = srcBitmap.Width;
            int srcHeight = srcBitmap.Height;

            // The offset (width*row+column)*4 used below treats each row as width*4 bytes of
            // 32-bit ARGB data.
            int dstWidth = targetBitmap.Width;
            int dstHeight = targetBitmap.Height;
            //ロックしてBitmapDataインスタンスを取得
            var srcBmData = srcBitmap.LockBits(
                new Rectangle(0, 0, srcWidth, srcHeight),
                ImageLockMode.ReadWrite,
                PixelFormat.Format32bppArgb);

            // Both images are locked as 32bpp ARGB, so bytes +0 to +3 of a pixel hold blue, green,
            // red and alpha in that order.
            var dstBmData = targetBitmap.LockBits(
                new Rectangle(0, 0, dstWidth, dstHeight),
                ImageLockMode.ReadWrite,
                PixelFormat.Format32bppArgb);
            // Source pixel (x, y) is combined with canvas pixel (x+srcX, y+srcY), and the result
            // is written back to that canvas pixel.
            for (int x = 0; x < srcWidth; x++)
            {
                for (int y = 0; y < srcHeight; y++)
                {
                    Color dstColor = Color.FromArgb(
                                                Marshal.ReadByte(dstBmData.Scan0, ((dstWidth * (y + srcY) + x + srcX) * 4) + 3),
                                                Marshal.ReadByte(dstBmData.Scan0, ((dstWidth * (y + srcY) + x + srcX) * 4) + 2),
                                                Marshal.ReadByte(dstBmData.Scan0, ((dstWidth * (y + srcY) + x + srcX) * 4) + 1),
                                                Marshal.ReadByte(dstBmData.Scan0, ((dstWidth * (y + srcY) + x + srcX) * 4) + 0)
                                                );
                    Color srcColor = Color.FromArgb(
                                                Marshal.ReadByte(srcBmData.Scan0, ((srcWidth * y + x) * 4) + 3),
                                                Marshal.ReadByte(srcBmData.Scan0, ((srcWidth * y + x) * 4) + 2),
                                                Marshal.ReadByte(srcBmData.Scan0, ((srcWidth * y + x) * 4) + 1),
                                                Marshal.ReadByte(srcBmData.Scan0, ((srcWidth * y + x) * 4) + 0)
                                                );
                    // Only alpha is scaled; e.g. alpha 200 at opacity 0.5 becomes 100.
                    if (opacity != 1.0d)
                    {
                        srcColor = Color.FromArgb((byte)(srcColor.A * opacity), srcColor.R, srcColor.G, srcColor.B);
                    }
                    Color retColor = new Color();
                    switch (syntheticMode)
                    {
                        case 0:
                            {
                                // A transparent canvas pixel takes the source as it is and a
                                // transparent source leaves the canvas as it is; both avoid the
                                // blend arithmetic.
                                if (dstColor.A == 0)
                                {
                                    retColor = srcColor;
                                }
                                else if (srcColor.A == 0)
                                {
                                    retColor = dstColor;
                                }
                                else
                                {
                                    retColor = alphaBlend(dstColor, srcColor, (d, s) => s);
                                }
                            }
                            break;
                        // In multiply mode a fully transparent source pixel leaves the canvas
                        // unchanged; otherwise the channels are multiplied through alphaBlend.
                        case 1:
                            {
                                if (srcColor.A == 0)
                                {
                                    retColor = dstColor;
                                }
                                else if (srcColor == System.Drawing.Color.White)
                                {
                                    retColor = dstColor;
                                }
                                else
                                {
                                    retColor = alphaBlend(dstColor, srcColor, (d, s) => d * s);
                                }
                            }
                            break;
                    }
                    // The result is written back in the same blue, green, red, alpha byte order
                    // that was read.
                    Marshal.WriteByte(dstBmData.Scan0, ((dstWidth * (y + srcY) + x + srcX) * 4) + 3, retColor.A);
                    Marshal.WriteByte(dstBmData.Scan0, ((dstWidth * (y + srcY) + x + srcX) * 4) + 2, retColor.R);
                    Marshal.WriteByte(dstBmData.Scan0, ((dstWidth * (y + srcY) + x + srcX) * 4) + 1, retColor.G);
                    Marshal.WriteByte(dstBmData.Scan0, ((dstWidth * (y + srcY) + x + srcX) * 4) + 0, retColor.B);
                }
            }
            //ロック解除
            targetBitmap.UnlockBits(dstBmData);
            srcBitmap.UnlockBits(srcBmData);
        }

        /// <summary>
        /// Composites source colour sc over destination colour dc with a per-channel blend
        /// function, weighting blended, source-only and destination-only areas by their alphas.
        /// </summary>
        private System.Drawing.Color alphaBlend(Color dc, Color sc, Func<double, double, double> blend)
        {
            // Each result channel is (as*ab*blend(cb,cs) + as*(1-ab)*cs + (1-as)*ab*cb) / ar,
            // where a is alpha, c a channel in 0..1, s the source, b the destination and ar the
            // result alpha.
            Func<double, double, double, double, double, double> getcomp = (fa, fc, ba, bc, ca) => (fa * ba * blend(bc, fc) + fa * (1 - ba) * fc + (1 - fa) * ba * bc) / ca;
            // Result alpha is as + (1-as)*ab; e.g. a source of alpha 128 over an opaque canvas
            // gives 255*(0.502+0.498*1) = 255, and a pure red source over black gives red
            // 0.502*255 = 128 in normal mode.
            byte rA = (byte)(255 * (sc.A / 255.0 + (1 - sc.A / 255.0) * dc.A / 255.0));
            byte rR = (byte)(255 * getcomp(sc.A / 255.0, sc.R / 255.0, dc.A / 255.0, dc.R / 255.0, rA / 255.0));
            byte rG = (byte)(255 * getcomp(sc.A / 255.0, sc.G / 255.0, dc.A / 255.0, dc.G / 255.0, rA / 255.0));
            byte rB = (byte)(255 * getcomp(sc.A / 255.0, sc.B / 255.0, dc.A / 255.0, dc.B / 255.0, rA / 255.0));
            // When both alphas are 0, ar is 0 and the channel values came from a division by zero,
            // so they are discarded and Transparent is returned.
            if (rA == 0)
            {
                return System.Drawing.Color.Transparent;
            }
            return System.Drawing.Color.FromArgb(rA, rR, rG, rB);
        }
    }
}
