/*
 * Runs the built updater end to end. Each test sets up a fresh temporary install folder holding a
 * program file, installed files, an update folder and a hand-written update.xml. It then runs
 * updater.exe under mono in that folder and checks the resulting files and the console output.
 * Paths are written Windows-style, and the Write, Read and Exists helpers map them to the local
 * separator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built updater.exe under Mono in a temporary install folder.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart. xUnit creates one instance per
        /// test, so the constructor and Dispose wrap each test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "update"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.exe"), Path.Combine(dir, "updater.exe"));
        }

        public void Dispose() => Directory.Delete(dir, true);

        private void Write(string path, string text)
        {
            // Backslashes are turned into slashes so these paths resolve on Unix, where a
            // backslash is an ordinary file-name character.
            string full = Path.Combine(dir, path.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        private string Read(string path) => File.ReadAllText(Path.Combine(dir, path.Replace('\\', '/')));

        private bool Exists(string path) => File.Exists(Path.Combine(dir, path.Replace('\\', '/')));

        private static string Hash(string text)
        {
            var sb = new StringBuilder();
            // Writes the SHA-1 of the UTF-8 bytes as upper-case hex, the form used in the Hash
            // elements written below.
            foreach (byte b in SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(text))) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        // update.xml in the form YMM3UpdateManager writes it (UpdateData: FileList, DeleteFiles).
        private void WriteUpdateXml(string[] files, string[] hashes, string[] deletes)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\"?>\n<UpdateData xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\n  <Version>3.0.0.1</Version>\n  <FileList>\n");
            // Files and hashes are paired by index, so the two arrays must be the same length.
            // DeleteFiles entries carry only a Path.
            for (int i = 0; i < files.Length; i++)
                sb.Append($"    <FileData><Path>{files[i]}</Path><URL>http://localhost/{files[i]}</URL><Hash>{hashes[i]}</Hash></FileData>\n");
            sb.Append("  </FileList>\n  <DeleteFiles>\n");
            foreach (var d in deletes) sb.Append($"    <FileData><Path>{d}</Path></FileData>\n");
            sb.Append("  </DeleteFiles>\n</UpdateData>\n");
            Write("update\\update.xml", sb.ToString());
        }

        private string Run()
        {
            var psi = new ProcessStartInfo("mono", "updater.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // MONO_IOMAP=all has Mono map backslashes and differing letter case in paths, so
            // Windows-style paths still find the files.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                // Closing stdin means any key read ends at once. Reading all output before
                // WaitForExit keeps a full pipe from stalling the child. A run longer than 30 s
                // fails the test.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                return output;
            }
        }

        [Fact]
        public void ReplacesChangedFilesAndDeletesListed()
        {
            Write("YukkuriMovieMaker_v3.exe", "exe");
            Write("a.txt", "old");
            Write("update\\a.txt", "new");
            Write("update\\sub\\b.txt", "sub new");
            Write("gone.txt", "bye");
            // The listed hash for a.txt is that of its update copy, so the file is replaced.
            // sub\b.txt exists only in the update folder and must end up in a new subfolder.
            // gone.txt is listed for deletion.
            WriteUpdateXml(new[] { "a.txt", "sub\\b.txt" }, new[] { Hash("new"), Hash("sub new") }, new[] { "gone.txt" });

            string output = Run();

            Assert.Equal("new", Read("a.txt"));
            Assert.Equal("sub new", Read("sub\\b.txt"));
            Assert.False(Exists("gone.txt"));
            Assert.EndsWith("更新完了。", output.TrimEnd());
        }

        [Fact]
        public void LeavesMatchingAndMissingUpdateFiles()
        {
            Write("YukkuriMovieMaker_v3.exe", "exe");
            Write("same.txt", "same");
            Write("update\\same.txt", "other");
            Write("kept.txt", "kept");
            // The installed same.txt already matches its listed hash, so the different update copy
            // is not used. kept.txt has no update copy, so its listed hash changes nothing.
            WriteUpdateXml(new[] { "same.txt", "kept.txt" }, new[] { Hash("same"), "0000" }, new string[0]);

            string output = Run();

            Assert.Equal("same", Read("same.txt"));
            Assert.Equal("other", Read("update\\same.txt"));
            Assert.Equal("kept", Read("kept.txt"));
            Assert.Contains("「same.txt」 -> 更新無し", output);
            Assert.Contains("「kept.txt」 -> 更新無し", output);
        }

        [Fact]
        public void StopsWithoutUpdateXmlOrProgram()
        {
            Write("a.txt", "old");
            Write("update\\a.txt", "new");
            // The missing program is reported even though update.xml is absent too. The second run
            // reports the missing list, and neither run alters a.txt.
            Assert.Contains("「YukkuriMovieMaker_v3.exe」が見つかりません。", Run());

            Write("YukkuriMovieMaker_v3.exe", "exe");
            Assert.Contains("「\\update\\update.xml」が見つかりません。", Run());
            Assert.Equal("old", Read("a.txt"));
        }
    }
}
