using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Media;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 画面で使う選択肢の一覧など
    /// </summary>
    public static class ControlUtil
    {
        /// <summary>
        /// キャラクターが選べる声の一覧
        /// AquesTalkの8声（先頭の3つはキャラクターの初期値に番号で使われる）、AquesTalk2のphontファイル、SAPI5の声の順
        /// </summary>
        public static List<VoiceSetting> VoiceList { get; } = createVoiceList();

        private static List<VoiceSetting> createVoiceList()
        {
            var list = new List<VoiceSetting>();
            // AquesTalkVoiceCreatorは声の名前（Arg）で声を選ぶ
            foreach (string name in new[] { "女性1", "女性2", "男性1", "男性2", "中性", "ロボット", "機械1", "機械2" })
            {
                list.Add(new VoiceSetting() { Name = name, API = "AquesTalk1", Arg = name });
            }
            // AquesTalk2はphontファイルのパスを受け取る
            string phontDir = AppDomain.CurrentDomain.BaseDirectory + @"AquesTalk\aq2\phont\";
            if (Directory.Exists(phontDir))
            {
                foreach (string path in Directory.GetFiles(phontDir, "*.phont"))
                {
                    list.Add(new VoiceSetting() { Name = Path.GetFileNameWithoutExtension(path), API = "AquesTalk2", Arg = path });
                }
            }
            try
            {
                using (var synth = new SpeechSynthesizer())
                {
                    foreach (InstalledVoice voice in synth.GetInstalledVoices())
                    {
                        if (voice.Enabled)
                            list.Add(new VoiceSetting() { Name = voice.VoiceInfo.Name, API = "SAPI5", Arg = voice.VoiceInfo.Name });
                    }
                }
            }
            // SAPI5が使えない環境ではAquesTalkの声だけにする
            catch { }
            return list;
        }

        /// <summary>
        /// プロファイル編集の動画サイズの一覧（最後の項目は自由に入力するカスタム）
        /// </summary>
        public static List<VideoSize> VideoSizeList { get; } = new List<VideoSize>()
        {
            new VideoSize() { Header = "512x384 (4:3)", Width = 512, Height = 384 },
            new VideoSize() { Header = "640x480 (4:3)", Width = 640, Height = 480 },
            new VideoSize() { Header = "640x360 (16:9)", Width = 640, Height = 360 },
            new VideoSize() { Header = "854x480 (16:9)", Width = 854, Height = 480 },
            new VideoSize() { Header = "1280x720 (16:9)", Width = 1280, Height = 720 },
            new VideoSize() { Header = "1920x1080 (16:9)", Width = 1920, Height = 1080 },
            new VideoSize() { Header = "カスタム", Width = 640, Height = 480, IsVisible = true },
        };

        /// <summary>
        /// 音声のサンプリングレートの一覧
        /// </summary>
        public static List<int> AudioRateList { get; } = new List<int>() { 22050, 44100, 48000 };

        /// <summary>
        /// ビジュアルツリーを深さ優先でたどり、最初に見つかったT型の子孫を返す（無ければnull）
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T ?? FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
