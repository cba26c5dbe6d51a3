using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Reflection;

namespace updater
{
    class Program
    {
        static void Main(string[] args)
        {
            // All paths are built from this program's own folder, not the working directory, so
            // the updater must sit beside the application.
            string currentFilePath = Assembly.GetEntryAssembly().Location;
            string currentDir = Path.GetDirectoryName(currentFilePath);
            if (!File.Exists(currentDir + "\\YukkuriMovieMaker_v3.exe"))
            {
                Console.WriteLine("「YukkuriMovieMaker_v3.exe」が見つかりません。");
                return;
            }
            if (!File.Exists(currentDir + "\\update\\update.xml"))
            {
                Console.WriteLine("「\\update\\update.xml」が見つかりません。");
                return;
            }

            Console.Write("ゆっくりMovieMaker3の終了を待っています ");
            {
                // The saved position lets each spinner frame overwrite the same cell.
                int cx = Console.CursorLeft; //x位置を取得　
                int cy = Console.CursorTop; //y位置を取得　

                Process[] p;
                // The body runs before the first check, so the wait is always at least about 0.9
                // seconds, even when the application is already closed.
                do
                {
                    Console.SetCursorPosition(cx, cy); //x,yの位置にカーソルを動かす
                    Console.Write("|");
                    Thread.Sleep(TimeSpan.FromSeconds(0.3));
                    Console.SetCursorPosition(cx, cy); //x,yの位置にカーソルを動かす
                    Console.Write("/");
                    Thread.Sleep(TimeSpan.FromSeconds(0.3));
                    Console.SetCursorPosition(cx, cy); //x,yの位置にカーソルを動かす
                    Console.Write("-");
                    Thread.Sleep(TimeSpan.FromSeconds(0.3));
                    // GetProcessesByName takes the name without the .exe extension.
                    p = Process.GetProcessesByName("YukkuriMovieMaker_v3");
                } while (p.Length != 0);
                Console.WriteLine("> 完了");
            }

            Console.Write("更新情報ファイルを読み込み");
            XmlSerializer serializer = new XmlSerializer(typeof(UpdateData));
            UpdateData update = null;
            using (FileStream fs = new FileStream(currentDir + "\\update\\update.xml", FileMode.Open))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // Prohibit makes the reader throw on a DOCTYPE instead of processing it, and the
                // null resolver stops external resources from being fetched.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(fs, settings))
                {
                    update = serializer.Deserialize(reader) as UpdateData;
                }
            }
            if (update == null)
            {
                Console.WriteLine("\n「update.xml」が正常に読み込めませんでした。");
                return;
            }
            Console.WriteLine(" -> 完了");

            if (update.FileList != null)
            {
                Console.WriteLine("ファイルの更新を開始");

                // One SHA1 instance is reused for every file, since each ComputeHash call hashes
                // its whole stream from scratch.
                SHA1 sha1 = SHA1.Create();
                foreach (var file in update.FileList)
                {
                    Console.Write($"「{file.Path}」");

                    // The hash is computed only when both the staged and the installed copies
                    // exist, so otherwise the skip check below cannot match.
                    bool isExist = false;
                    string hash = "";
                    if(File.Exists(currentDir + "\\update\\" + file.Path) && File.Exists(currentDir + "\\" + file.Path))
                    {
                        isExist = true;

                        using (var fileStream = File.Open(currentDir + "\\" + file.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            byte[] hashBytes = sha1.ComputeHash(fileStream);
                            foreach (byte b in hashBytes)
                            {
                                // X2 writes each byte as two uppercase hex digits, so 0x0a becomes
                                // 0A and a 20-byte digest becomes 40 characters. file.Hash must
                                // use the same form to compare equal.
                                hash += b.ToString("X2");
                            }
                        }
                    }

                    // On a match the installed file stays in place and the staged copy stays in
                    // the update folder.
                    if(isExist && hash == file.Hash)
                    {
                        Console.WriteLine(" -> 更新無し");
                        continue;
                    }
                    if (File.Exists(currentDir + "\\update\\" + file.Path))
                    {
                        // File.Move throws if the target exists, so the old file is deleted first.
                        // Missing subfolders are created for newly added files.
                        if (File.Exists(currentDir + "\\" + file.Path))
                            File.Delete(currentDir + "\\" + file.Path);
                        if (!Directory.Exists(Path.GetDirectoryName(currentDir + "\\" + file.Path)))
                            Directory.CreateDirectory(Path.GetDirectoryName(currentDir + "\\" + file.Path));
                        File.Move(currentDir + "\\update\\" + file.Path, currentDir + "\\" + file.Path);
                        Console.WriteLine(" -> 更新完了");
                    }
                    else
                    {
                        // Without a staged copy there is nothing to install, even if the hashes
                        // differ.
                        Console.WriteLine(" -> 更新無し");
                    }
                }
            }
            if (update.DeleteFiles != null)
            {
                foreach (var file in update.DeleteFiles)
                {
                    // Entries already missing are skipped, so running the same list again does not
                    // throw.
                    if (File.Exists(currentDir + "\\" + file.Path))
                    {
                        File.Delete(currentDir + "\\" + file.Path);
                        Console.WriteLine($"{file.Path} -> 削除");
                    }
                }
            }

            // Only an exact first argument of restart relaunches the application.
            if(args.Length > 0 && args[0] == "restart")
            {
                Console.WriteLine("更新完了。ゆっくりMovieMaker3を起動します。");
                Process.Start(currentDir + "\\YukkuriMovieMaker_v3.exe");
            }
            else
            {
                Console.WriteLine("更新完了。");
            }
        }
    }
}
