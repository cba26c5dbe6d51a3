/*
 * Checks a server manifest for a newer version and downloads changed files into an update folder
 * beside the executable, exposing progress through bindable properties. CheckUpdate starts one
 * BackgroundWorker that downloads and deserializes the manifest, and its completion handler stores
 * it in updatedata. Update then hands that stored manifest to a second worker, which compares
 * SHA-1 hashes of local files against it and fetches missing or mismatching files, trying each up
 * to ten times. Both workers report into the same progress handler. CreateUpdateFile builds such a
 * manifest from the local install by hashing its files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Net;
using System.Windows.Controls;

namespace YukkuriMovieMaker_v3
{
    public class YMM3UpdateManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only when a check finds a newer version; Status and IsUpdatable are set before it
        /// fires.
        /// </summary>
        public event EventHandler FoundUpdate;
        public event EventHandler UpdateFilesDownloaded;
        public event EventHandler PushRestart;
        /// <summary>
        /// Progress runs from 0 to 100 and is set both from worker reports and directly by the
        /// completion handlers.
        /// </summary>
        private double progress = 0.0;
        public double Progress
        {
            get { return this.progress; }
            set
            {
                this.progress = value;
                this.OnPropertyChanged("Progress");
            }
        }

        private string status = "実行されていません";
        public string Status
        {
            get { return this.status; }
            set
            {
                this.status = value;
                this.OnPropertyChanged("Status");
            }
        }

        private bool isUpdateFilesDownloaded = false;
        /// <summary>
        /// The three flags below are excluded from XML serialization and can change only inside
        /// this class, each raising PropertyChanged.
        /// </summary>
        [XmlIgnore]
        public bool IsUpdateFilesDownloaded
        {
            get { return this.isUpdateFilesDownloaded; }
            private set
            {
                this.isUpdateFilesDownloaded = value;
                this.OnPropertyChanged("IsUpdateFilesDownloaded");
            }
        }

        /// <summary>
        /// Cleared when either worker starts and set again only after a check that fails or finds
        /// nothing, so it stays false once an update is found.
        /// </summary>
        private bool isCheckable = true;
        [XmlIgnore]
        public bool IsCheckable
        {
            get { return this.isCheckable; }
            private set
            {
                this.isCheckable = value;
                this.OnPropertyChanged("IsCheckable");
            }
        }

        /// <summary>
        /// True after a successful check that found a newer version, until Update starts, and true
        /// again after a failed download so the download can be retried.
        /// </summary>
        private bool isUpdatable = false;
        [XmlIgnore]
        public bool IsUpdatable
        {
            get { return this.isUpdatable; }
            private set
            {
                this.isUpdatable = value;
                this.OnPropertyChanged("IsUpdatable");
            }
        }

        /// <summary>
        /// bgw downloads the files and updateChecker fetches the manifest; updatedata holds the
        /// manifest from the last check, or null if that check failed.
        /// </summary>
        private BackgroundWorker bgw = new BackgroundWorker();
        private BackgroundWorker updateChecker = new BackgroundWorker();
        private UpdateData updatedata;

        public YMM3UpdateManager()
        {
            this.bgw.WorkerSupportsCancellation = true;
            this.bgw.WorkerReportsProgress = true;
            this.bgw.DoWork += new DoWorkEventHandler(bgw_DoWork);
            this.bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgw_RunWorkerCompleted);
            this.bgw.ProgressChanged += new ProgressChangedEventHandler(bgw_ProgressChanged);

            this.updateChecker.WorkerReportsProgress = true;
            this.updateChecker.DoWork += new DoWorkEventHandler(updateChecker_DoWork);
            this.updateChecker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateChecker_RunWorkerCompleted);
            // Both workers share bgw_ProgressChanged, which reads each report's UserState as the
            // status text.
            this.updateChecker.ProgressChanged += new ProgressChangedEventHandler(bgw_ProgressChanged);
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void OnPushRestart()
        {
            if (this.PushRestart != null)
            {
                this.PushRestart(this, new EventArgs());
            }
        }

        /// <summary>
        /// Does nothing if either worker is running or the files are already downloaded. The
        /// manifest URL is the configured base URL plus the file name. wait is the number of
        /// seconds to pause after the check, and a wait of exactly 0 sends f=1 in the query instead
        /// of f=0.
        /// </summary>
        public void CheckUpdate(double wait)
        {
            if (!this.updateChecker.IsBusy && !this.bgw.IsBusy && !this.IsUpdateFilesDownloaded)
            {
                this.IsCheckable = false;
                this.updateChecker.RunWorkerAsync(new object[]{
                    AppSetting.GetInstance().UpdateBaseURL + AppSetting.GetInstance().UpdateFile,
                    wait
                });
            }
        }

        /// <summary>
        /// Only a busy bgw blocks this call. It passes the base URL, the install folder and the
        /// manifest stored by the last check; if that manifest is null, the worker skips all file
        /// work and returns true.
        /// </summary>
        public void Update()
        {
            if (!this.bgw.IsBusy)
            {
                this.IsCheckable = false;
                this.IsUpdatable = false;

                this.bgw.RunWorkerAsync(new object[]{
                    AppSetting.GetInstance().UpdateBaseURL,
                    AppSetting.ExeDirectory,
                    this.updatedata
                });
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Writes update.xml into the install folder, describing the current install: the running
        /// version and one hashed entry per file accepted by setUpdateData. DeleteFiles is written
        /// as an empty list.
        /// </summary>
        public void CreateUpdateFile()
        {
            UpdateData ud = new UpdateData();
            ud.Version = AppSetting.Version.ToString();
            ud.FileList = new List<FileData>();
            ud.DeleteFiles = new List<FileData>();

            setUpdateData(AppSetting.ExeDirectory, ud);

            XmlSerializer serializerUd = new XmlSerializer(typeof(UpdateData));
            using (FileStream fsUd = new FileStream(AppSetting.ExeDirectory + @"\update.xml", FileMode.Create))
            {
                serializerUd.Serialize(fsUd, ud);
                fsUd.Flush();
            }
        }

        /// <summary>
        /// Recurses through the folder tree, skipping the XML data files and vshost files named
        /// below and any subfolder whose path ends in tmp, update, backup or dic. Each kept file
        /// gets an uppercase hex SHA-1 hash, a Path with the ExeDirectory text removed, and a URL
        /// under data/ with backslashes turned into forward slashes and the result URI-escaped.
        /// </summary>
        private void setUpdateData(string path, UpdateData data)
        {
            SHA1 sha1 = SHA1.Create();
            string[] files = Directory.GetFiles(path);
            foreach (string f in files)
            {
                string filename = (Path.GetFileName(f));
                if (filename != "characters.xml" && filename != "setting.xml" && filename != "exAnimation.xml" && filename != "update.xml" && filename != "dictionary.xml"
                    && filename != "YukkuriMovieMaker_v3.vshost.exe" && filename != "YukkuriMovieMaker_v3.vshost.exe.config" && filename != "YukkuriMovieMaker_v3.vshost.exe.manifest")
                {
                    string hash = "";
                    // Removes every match of the escaped ExeDirectory. With ExeDirectory C:\app,
                    // the file C:\app\sub\a.dll gives \sub\a.dll, which bgw_DoWork later appends
                    // to the install folder to locate the file.
                    string fileurl = System.Text.RegularExpressions.Regex.Replace(f, System.Text.RegularExpressions.Regex.Escape(AppSetting.ExeDirectory), "");
                    using (FileStream fs = File.Open(f, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        byte[] bytes = sha1.ComputeHash(fs);
                        foreach (byte b in bytes)
                        {
                            // X2 gives two uppercase hex digits per byte, so a 20-byte SHA-1 hash
                            // becomes a 40-character string; bgw_DoWork builds local hashes the
                            // same way, so equal hashes compare equal as strings.
                            hash += b.ToString("X2");
                        }
                    }

                    bool onlyOnce = false;
                    // OnlyOnce is set only for a file named exactly updateonce; during an update,
                    // such a file is fetched only if it is missing locally.
                    if (filename == "updateonce")
                    {
                        onlyOnce = true;
                    }

                    data.FileList.Add(new FileData() { OnlyOnce = onlyOnce, Hash = hash, Path = fileurl, URL = "data/" + Uri.EscapeUriString(System.Text.RegularExpressions.Regex.Replace(fileurl, @"\\", @"/")) });

                }

            }

            string[] directories = Directory.GetDirectories(path);
            foreach (string d in directories)
            {
                if (!Regex.IsMatch(d, @".*\\tmp$") && !Regex.IsMatch(d, @".*\\update$") && !Regex.IsMatch(d, @".*\\backup$") && !Regex.IsMatch(d, @".*\\dic$"))
                {
                    setUpdateData(d, data);
                }
            }
        }

        /// <summary>
        /// Result is read only when Error is null, because RunWorkerCompletedEventArgs.Result
        /// rethrows the worker's exception otherwise. An update is announced only if the manifest
        /// version is strictly greater than AppSetting.Version and FoundUpdate has a subscriber; a
        /// newer version with no subscriber falls through to the no-update branch.
        /// </summary>
        private void updateChecker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.updatedata = e.Error == null ? e.Result as UpdateData : null;
            if (this.updatedata != null && new Version(this.updatedata.Version).CompareTo(AppSetting.Version) > 0 && this.FoundUpdate != null)
            {
                this.Progress = 100.0;
                this.Status = "利用可能な更新があります。（v" + AppSetting.Version.ToString() + " -> v" + this.updatedata.Version + "）";
                this.IsUpdatable = true;
                this.FoundUpdate(this, new EventArgs());
            }
            else if (e.Error != null)
            {
                this.Progress = 0.0;
                this.Status = "更新チェックに失敗しました。（v" + AppSetting.Version.ToString() + "）";
                this.IsCheckable = true;
            }
            else
            {
                this.Progress = 0.0;
                this.Status = "更新チェック完了。更新無し。（v" + AppSetting.Version.ToString() + "）";
                this.IsCheckable = true;
            }
        }

        /// <summary>
        /// Runs on the worker thread. Any download or XML error propagates and reaches the
        /// completion handler as e.Error, but the finally block first sleeps for wait seconds, so
        /// both failure and success take at least that long to report.
        /// </summary>
        private void updateChecker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            UpdateData data = null;
            object[] args = (object[])e.Argument;
            string url = (string)args[0];
            double wait = (double)args[1];
            try
            {
                worker.ReportProgress(50, "更新の有無をチェック中・・・");
                //更新ファイル情報をダウンロード
                byte[] updateFileData;
                using (WebClient wc = new WebClient())
                {
                    // For running version 3.1 and wait 1.0, the request is the manifest URL
                    // followed by ?v=3.1&f=0.
                    updateFileData = wc.DownloadData(url + "?v=" + YukkuriMovieMaker_v3.AppSetting.Version + "&f=" + ((wait == 0.0) ? "1" : "0"));
                }
                worker.ReportProgress(99, "更新の有無をチェック中・・・");

                XmlSerializer serializer = new XmlSerializer(typeof(UpdateData));
                using (MemoryStream ms = new MemoryStream(updateFileData))
                {
                    //最新のアップデート情報
                    data = (UpdateData)serializer.Deserialize(ms);
                }

            }
            finally
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            e.Result = data;
        }

        private void bgw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            object[] args = (object[])e.Argument;
            string url = (string)args[0];
            string base_path = (string)args[1];

            UpdateData ud = args[2] as UpdateData;
            bool isFinished = true;

            if (ud != null)
            {
                worker.ReportProgress(0, "更新ファイルの一時保存フォルダを作成。");
                if (!Directory.Exists(base_path + @"\update\"))
                {
                    Directory.CreateDirectory(base_path + @"\update\");
                }

                {
                    worker.ReportProgress(10, "更新ファイルの一覧を取得。");
                    XmlSerializer serializerUd = new XmlSerializer(typeof(UpdateData));
                    // A copy of the manifest is written next to the downloaded files before any
                    // download starts.
                    using (FileStream fsUd = new FileStream(base_path + @"\update\update.xml", FileMode.Create))
                    {
                        serializerUd.Serialize(fsUd, ud);
                        fsUd.Flush();
                    }
                }

                int i = 0;
                foreach (FileData df in ud.FileList)
                {
                    // Progress maps the files onto the range 10 to 100. With 4 files, the third
                    // file (i = 2) reports 10 + 2*90/4 = 55.
                    worker.ReportProgress((int)(10.0 + ((double)i * 90.0 / (double)ud.FileList.Count)), "ファイルの更新チェック中...\n" + df.Path);
                    // Entries whose Path would resolve outside the update folder, for example
                    // through .. segments, are skipped without downloading.
                    if (!IsInsideFolder(base_path + @"\update\", base_path + @"\update\" + df.Path))
                    {
                        i++;
                        continue;
                    }
                    bool isDL = false;
                    // A missing local file is always downloaded, and an existing OnlyOnce file is
                    // never downloaded again. Any other existing file is downloaded when its hash
                    // differs from the manifest.
                    if (System.IO.File.Exists(base_path + df.Path))
                    {
                        if (!df.OnlyOnce)
                        {
                            string local_hash;
                            using (FileStream fs = File.Open(base_path + df.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                byte[] local_hashs = SHA1.Create().ComputeHash(fs);

                                local_hash = "";
                                foreach (byte b in local_hashs)
                                {
                                    local_hash += b.ToString("X2");
                                }
                            }
                            if (local_hash != df.Hash)
                            {
                                isDL = true;
                            }
                        }
                    }
                    else
                    {
                        isDL = true;
                    }

                    if (isDL)
                    {
                        try
                        {
                            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(base_path + @"\update\" + df.Path)))
                            {
                                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(base_path + @"\update\" + df.Path));
                            }

                            // j counts failed attempts and advances only on a hash mismatch, so a
                            // file is fetched at most ten times; a download exception leaves the
                            // loop through the catch instead.
                            for (int j = 0; j < 10; )
                            {
                                if (j == 0)
                                {
                                    worker.ReportProgress((int)(10.0 + ((double)i * 90.0 / (double)ud.FileList.Count)), "ファイルのダウンロード中...\n" + df.Path);
                                }
                                else
                                {
                                    worker.ReportProgress((int)(10.0 + ((double)i * 90.0 / (double)ud.FileList.Count)), "ファイルの再ダウンロード中...( " + j.ToString("D2") + "回目/10)\n" + df.Path);
                                }
                                using (WebClient wc = new WebClient())
                                {
                                    wc.DownloadFile(url + df.URL, base_path + @"\update\" + df.Path);
                                }

                                string local_hash = "";
                                // The downloaded copy is hashed, not the installed file, to
                                // confirm that the transfer matches the manifest.
                                using (FileStream fs = new FileStream(base_path + @"\update\" + df.Path, FileMode.Open))
                                {
                                    byte[] local_hashs = SHA1.Create().ComputeHash(fs);
                                    foreach (byte b in local_hashs)
                                    {
                                        local_hash += b.ToString("X2");
                                    }
                                }

                                if (local_hash == df.Hash)
                                {
                                    isFinished = true;
                                    break;
                                }
                                else
                                {
                                    j++;
                                    if (j == 10)
                                    {
                                        e.Cancel = true;
                                        e.Result = false;
                                        return;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            e.Cancel = true;
                            e.Result = false;
                            return;
                        }
                    }
                    i++;
                }

                // These three updater files are moved out of the update folder into base_path,
                // replacing any existing copies; all other downloaded files stay in update.
                if (System.IO.File.Exists(base_path + @"\update\updater.exe"))
                {
                    MoveFile(base_path + @"\update\updater.exe", base_path + @"\updater.exe");
                }
                if (System.IO.File.Exists(base_path + @"\update\updater.pdb"))
                {
                    MoveFile(base_path + @"\update\updater.pdb", base_path + @"\updater.pdb");
                }
                if (System.IO.File.Exists(base_path + @"\update\updater.XmlSerializers.dll"))
                {
                    MoveFile(base_path + @"\update\updater.XmlSerializers.dll", base_path + @"\updater.XmlSerializers.dll");
                }
            }
            e.Result = isFinished;

        }

        /// <summary>
        /// Runs on the UI thread for both workers. UserState is cast to string, so every
        /// ReportProgress call must pass a string or null.
        /// </summary>
        private void bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.Progress = e.ProgressPercentage;
            this.Status = (string)e.UserState;
        }

        /// <summary>
        /// Error and Cancelled are checked before Result is read, because Result throws when the
        /// work failed or was cancelled. A failure re-enables IsUpdatable for a retry. Success is
        /// applied only when UpdateFilesDownloaded has a subscriber.
        /// </summary>
        private void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                this.IsUpdatable = true;
                this.Progress = 0.0;
                this.Status = "更新ファイルのダウンロードに失敗しました。";
            }
            else if ((bool)e.Result && this.UpdateFilesDownloaded != null)
            {
                this.IsUpdateFilesDownloaded = true;
                this.Progress = 100.0;
                this.Status = "更新ファイルのダウンロードが完了しました。\nソフトを再起動してください。";
                this.UpdateFilesDownloaded(this, new EventArgs());
            }
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                string root = Path.GetFullPath(folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The destination is deleted first because File.Move throws if the target file already
        /// exists.
        /// </summary>
        private void MoveFile(string from, string to)
        {
            if (System.IO.File.Exists(to))
            {
                System.IO.File.Delete(to);
            }
            System.IO.File.Move(from, to);
        }

    }
}
