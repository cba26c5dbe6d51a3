/*
 * Synthesizes speech for a line of text through the native AquesTalk2 library, optionally with
 * voice data read from phontPath. It copies the returned wave into a managed array, frees the
 * native buffer, applies the inherited BufEditer rate and echo edits, and writes the result to a
 * file. Callers get 0 on success and -1 on failure. A thrown error also shows a message box that
 * names the line of text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace YukkuriMovieMaker_v3
{
    class AT2 : AquesTalk
    {
        /// <summary>
        /// Path of an optional voice data file. When no file exists at this path, synthesis is
        /// called with IntPtr.Zero instead of voice data.
        /// </summary>
        internal string phontPath = "";
        [DllImport(@"AquesTalk\aq2\AquesTalk2.dll")]
        protected static extern IntPtr AquesTalk2_Synthe(string koe, int iSpeed, out int size, IntPtr phontDat);

        [DllImport(@"AquesTalk\aq2\AquesTalk2.dll")]
        protected static extern void AquesTalk2_FreeWave(IntPtr wav);

        internal int CreateWave(string serif, string filename, VoiceParameter param)
        {
            try
            {
                IntPtr wav;
                int size;
                if (File.Exists(phontPath))
                {
                    byte[] phontData;
                    using (FileStream f = new FileStream(phontPath, FileMode.Open, FileAccess.Read))
                    {
                        phontData = new byte[f.Length];
                        f.Read(phontData, 0, phontData.Length);
                    }
                    // The phont bytes go into unmanaged memory for the native call, and that
                    // memory is freed right after synthesis, also when it throws.
                    IntPtr phontPtr = Marshal.AllocHGlobal(phontData.Length);
                    try
                    {
                        Marshal.Copy(phontData, 0, phontPtr, phontData.Length);
                        // Speed is truncated to int. A null Speed throws here, and the outer catch
                        // turns that into -1.
                        wav = AquesTalk2_Synthe(serif, (int)param.Speed.Value, out size, phontPtr);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(phontPtr);
                    }
                }
                else
                {
                    wav = AquesTalk2_Synthe(serif, (int)param.Speed.Value, out size, IntPtr.Zero);
                }
                // A non-positive size means no wave came back, so nothing is copied or written.
                if (size <= 0)
                {
                    return -1;
                }
                // The wave is copied into managed memory before the native buffer is freed, so
                // every step after this works only on the managed copy.
                byte[] buf = new byte[size];
                try
                {
                    Marshal.Copy(wav, buf, 0, size);
                }
                finally
                {
                    AquesTalk2_FreeWave(wav);
                }

                // Also sets GetLastCreatedVoiceTimeSpan, which the caller can read after a
                // successful return.
                BufEditer(buf, param, out byte[] bufout);
                using (FileStream fout = new FileStream(filename, FileMode.Create))
                {
                    fout.Write(bufout, 0, bufout.Length);
                    fout.Flush();
                    fout.Close();
                }
                return 0;
            }
            catch (Exception e)
            {
                MessageBox.Show("ゆっくりボイス生成エラー「" + serif + "」\r\n" + e.Message);
                return -1;
            }
        }
    }
}
