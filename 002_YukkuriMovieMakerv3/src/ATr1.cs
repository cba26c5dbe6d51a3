/*
 * Synthesizes text with the AquesTalk library in the r1 folder at the given speed. It copies the
 * native wave into a managed array, frees the native buffer, applies the inherited BufEditer edits
 * and writes the result to filename, overwriting any existing file. Returns 0 on success, or -1
 * when no wave comes back or any step throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace YukkuriMovieMaker_v3
{
    class ATr1 : AquesTalk
    {
        [DllImport(@"AquesTalk\\r1\\AquesTalk.dll")]
        protected static extern IntPtr AquesTalk_Synthe(string koe, int iSpeed, out int size);

        [DllImport(@"AquesTalk\\r1\\AquesTalk.dll")]
        protected static extern void AquesTalk_FreeWave(IntPtr wav);

        internal int CreateWave(string serif, string filename, VoiceParameter param)
        {
            try
            {
                IntPtr wav = AquesTalk_Synthe(serif, (int)param.Speed.Value, out int size);
                // A non-positive size means nothing was synthesized, so no file is written.
                if (size <= 0)
                {
                    return -1;
                }
                byte[] buf = new byte[size];
                try
                {
                    Marshal.Copy(wav, buf, 0, size);
                }
                finally
                {
                    AquesTalk_FreeWave(wav);
                }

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
