/*
 * Lets the user page through add-on folders, each stored as a pair of folder path and readme file
 * paths, and preview the selected file. SozaiIndex is the shared state. Setting it decides whether
 * the completion button may be enabled, raises change notifications for the bound properties and
 * selects the first file in readmeFileList. That selection feeds ListBox_SelectionChanged, which
 * shows a WebBrowser for HTML, a TextBox for decoded text, or an open button for any other file.
 * Closing is cancelled until the completion button is enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.Text;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// readmeFilesViewer.xaml の相互作用ロジック
    /// </summary>
    public partial class readmeFilesViewer : Window, INotifyPropertyChanged
    {
        private int _sozaiIndex; //表示中の素材番号（アドオンフォルダ直下でのReadme無しのフォルダを考慮したもの）

        public int SozaiIndex
        {
            get { return _sozaiIndex; }
            // The setter can enable completeButton but never disables it again. For example, with
            // readme counts [2,0,1], index 0 and index 1 leave it disabled because index 2 still
            // has files, and index 2 enables it. With counts [2,0,0], it is enabled at index 0.
            set {
                _sozaiIndex = value;
                if (!completeButton.IsEnabled)
                {
                    //まだ見ていないReadmeがある時
                    if (_sozaiIndex + 1 >= AddedSozai.Count) {
                        //残りの素材が無い時
                        completeButton.IsEnabled = true;
                    }
                    else
                    {
                        bool isReadmeFileLeft = false;
                        //1つ先の素材からチェックする
                        for (int i = _sozaiIndex + 1; i < AddedSozai.Count; i++) {
                            if (AddedSozai[i].Value.Count > 0)
                            {
                                isReadmeFileLeft = true;
                                break;
                            }
                        }
                        if (!isReadmeFileLeft)
                        {
                            completeButton.IsEnabled = true;
                        }
                    }
                }

                //イベント予約
                OnPropertyChanged("Sozaiindex");
                OnPropertyChanged("CurrentReadmeFiles");
                OnPropertyChanged("CanNext");
                OnPropertyChanged("CanPrev");
                // Called after the notifications so the first file of the list is selected.
                OnSozaiIndexChanged();
            }
        }

        //現在表示中のReadmeファイル群
        public KeyValuePair<string, List<string>> CurrentReadmeFiles
        {
            get
            {
                // When the index is out of range, returns an empty key with a null list.
                // Button_Click_3 relies on the empty key to skip opening.
                if (AddedSozai.Count > SozaiIndex)
                {
                    return AddedSozai[_sozaiIndex];
                }
                else
                {
                    return new KeyValuePair<string, List<string>>("", null);
                }
            }
        }

        //AddedSozaiをKeyValuePairに変更したアトオンフォルダ格納用のList
        public List<KeyValuePair<string, List<string>>> AddedSozai = new List<KeyValuePair<string, List<string>>>();

        //次へボタンで次の項目へ行けるかを返すフラグ
        public bool CanNext
        {
            get
            {
                // With Count 3, index 1 gives true and index 2 gives false.
                if (SozaiIndex + 1 < AddedSozai.Count)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        //前へボタンで前の項目へ行けるか返すフラグ
        public bool CanPrev
        {
            get
            {
                if (SozaiIndex > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        //コンストラクタ
        public readmeFilesViewer(Dictionary<string, List<string>> readmefiles)
        {
            // The list is filled before SozaiIndex is set, so the setter's completion check sees
            // every folder.
            InitializeComponent();

            //Dictionaryの中身を格納し直す
            foreach (KeyValuePair<string, List<string>> kvp in readmefiles)
            {
                AddedSozai.Add(kvp);
            }

            // Assigned through the setter, not the field, so the completion check, the
            // notifications and the first-file selection run for the start position.
            SozaiIndex = 0;
        }
        /// <summary>
        /// Leaves AddedSozai empty and never runs the SozaiIndex setter, so no completion check
        /// happens.
        /// </summary>
        public readmeFilesViewer()
        {
            InitializeComponent();
        }

        #region INotifyPropertyChangedインターフェイスの実装
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion //INotifyPropertyChangedインターフェイスの実装

        /// <summary>
        /// 前の素材へ
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Moves back through the setter, so the notifications and the completion check run
            // again.
            SozaiIndex = SozaiIndex - 1;
        }

        /// <summary>
        /// 次の素材へ
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            SozaiIndex = SozaiIndex + 1;
        }

        //素材インデックスの変更に伴った表示変更
        private void OnSozaiIndexChanged()
        {
            //1ページめを表示
            if(readmeFileList.Items.Count > 0)
            {
                // Selecting item 0 raises ListBox_SelectionChanged, which builds the preview.
                readmeFileList.SelectedIndex = 0;
            }
        }

        //完了
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        //ファイルを開く有無のボタンと連携
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            KeyValuePair<string, List<string>> kvp = CurrentReadmeFiles;
            //フォルダが表示されている場合は開く
            if(kvp.Key != "")
            {
                // The key is the folder path and is passed to Process.Start to open it.
                openPath(CurrentReadmeFiles.Key);
            }
        }

        //指定したファイルを開く
        private void openPath(string path)
        {
            Process.Start(path);
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or empty selection clears the preview in the else branch.
            String filePath = (String)readmeFileList.SelectedValue;
            if(filePath != null && filePath != "")
            {
                // Clears the previous preview so only one view is shown.
                previewArea.Children.Clear();
                String extension = System.IO.Path.GetExtension(filePath);
                // Only these exact spellings match. ".Html", for example, falls through to the
                // open-file button.
                if(extension == ".html" || extension == ".HTML" || extension == ".htm" || extension == ".HTM")
                {
                    //webブラウザ
                    System.Windows.Controls.WebBrowser browser = new System.Windows.Controls.WebBrowser();
                    browser.Source = new Uri("file:///" + Regex.Replace(filePath, @"\\", "/"));
                    previewArea.Children.Add(browser);
                }
                else if(extension == ".txt" || extension == ".TXT")
                {
                    try
                    {
                        // FileShare.ReadWrite lets the file be read while another process has it
                        // open for writing.
                        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            var encodingChecker = new EncodingChecker();
                            String text = "";
                            // The whole file is read into one buffer sized from the stream length.
                            Byte[] buffer = new Byte[fs.Length];
                            fs.Read(buffer, 0, buffer.Length);

                            if (buffer != null)
                            {
                                // If EncodingChecker finds no encoding, text stays empty and an
                                // empty TextBox is shown.
                                var sourceEncoding = encodingChecker.GetCode(buffer);
                                var destEncoding = Encoding.GetEncoding("UTF-8");

                                if (sourceEncoding != null)
                                {
                                    var converted = Encoding.Convert(sourceEncoding, destEncoding, buffer);
                                    text = destEncoding.GetString(converted);
                                    // Removes trailing CRLF runs, so "abc\r\n\r\n" becomes "abc".
                                    text = Regex.Replace(text, @"(\r\n)+$", "");
                                }
                            }
                            //テキストエディタ
                            var textView = new System.Windows.Controls.TextBox();
                            textView.Text = text;
                            textView.AcceptsReturn = true;
                            textView.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                            textView.TextWrapping = TextWrapping.Wrap;
                            previewArea.Children.Add(textView);
                        }
                    }
                    catch(Exception ex)
                    {
                        // The preview was already cleared, so the area stays empty after the
                        // message.
                        MessageBox.Show(this, "ファイルの読み込みに失敗しました。\n" + ex.Message);
                    }

                }
                else
                {
                    //ファイルを開く
                    var openFileButton = new System.Windows.Controls.Button();
                    openFileButton.Content = "ファイルを開く";
                    // The lambda captures this selection's filePath, so each button opens the file
                    // it was built for.
                    openFileButton.Click += (s, args) =>
                    {
                        openPath(filePath);
                    };
                    previewArea.Children.Add(openFileButton);
                }
            }
            else
            {
                previewArea.Children.Clear();
            }
        }

        //閉じる前に
        private void this_Closing(object sender, CancelEventArgs e)
        {
            // completeButton is enabled only by the SozaiIndex setter once no later folder has
            // readme files. Until then, closing is refused.
            if (!completeButton.IsEnabled)
            {
                System.Windows.MessageBox.Show("未読のReadmeファイルがあります。\nウィンドウ下部の「次へ」ボタンを押し、すべてのReadmeファイルに目を通してください。");
                e.Cancel = true;
            }
        }
    }
}
