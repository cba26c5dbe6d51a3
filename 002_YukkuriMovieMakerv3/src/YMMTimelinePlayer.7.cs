using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// exo出力
    /// </summary>
    public partial class YMMTimelinePlayer : TimelinePlayer
    {
        /// <summary>
        /// プロジェクトを AviUtl 拡張編集のオブジェクトファイル(.exo)として Shift-JIS で出力する。
        /// タイムラインの1レイヤーは exo の2レイヤー(アイテム本体と、ボイスの字幕)になり、
        /// キャラクター素材はその下のレイヤーにキャラクターごとに並ぶ。ミュート中のアイテムは出力しない。
        /// </summary>
        public override void OutputExoFile(string path)
        {
            var setting = AppSetting.GetInstance();
            string dir = Path.GetDirectoryName(Path.GetFullPath(path)) + "\\";
            // ボイスと字幕画像は exo と同じ名前のフォルダに作る
            string voiceDir = dir + Path.GetFileNameWithoutExtension(path) + "\\";
            Directory.CreateDirectory(voiceDir);

            var exo = new StringBuilder();
            int fps100 = (int)Math.Round(VideoFPS * 100);
            exo.Append("[exedit]\r\n");
            exo.Append("width=" + VideoWidth + "\r\nheight=" + VideoHeight + "\r\n");
            exo.Append(fps100 % 100 == 0 ? "rate=" + fps100 / 100 + "\r\nscale=1\r\n" : "rate=" + fps100 + "\r\nscale=100\r\n");
            exo.Append("length=" + TimelineUtil.TimespanToFrame(project.TimelineLength, VideoFPS) + "\r\n");
            exo.Append("audio_rate=" + project.Hz + "\r\naudio_ch=2\r\n");

            int index = 0;
            int maxLayer = 0;
            var items = project.TimelineItems.Where(x => !x.IsMuted).OrderBy(x => x.TimelineX).ToList();
            foreach (var item in items)
            {
                int layer = item.TimelineY * 2 + 1;
                maxLayer = Math.Max(maxLayer, layer + 1);
                if (item is VoiceItem voice)
                {
                    if (voice.Character == null) continue;
                    string file = createExoVoice(voice, voiceDir);
                    if (file != null)
                    {
                        var o = exoObject(exo, ref index, item, layer, true);
                        o.Section("音声ファイル", "再生位置=" + voice.ItemOffset.TotalSeconds.ToString("F2"), "再生速度=100.0", "ループ再生=0", "動画ファイルと連携=0", "file=" + file);
                        o.Section("標準再生", "音量=100.0", "左右=0.0");
                        o.Fade("音声フェード", voice.FadeIn ?? voice.Character.FadeIn, voice.FadeOut ?? voice.Character.FadeOut);
                    }
                    if (voice.UseJimaku == UseJimakuSetting.Use || voice.UseJimaku == UseJimakuSetting.UseOriginalSetting
                        || (voice.UseJimaku == UseJimakuSetting.UseDefault && voice.Character.UseJimaku))
                    {
                        var jimaku = voice.UseJimaku == UseJimakuSetting.UseOriginalSetting ? voice.JimakuSetting : voice.Character.JimakuItemSetting;
                        exoJimaku(exo, ref index, item, layer + 1, voice.Serihu, jimaku, voiceDir);
                    }
                }
                else if (item is JimakuItem jimakuItem)
                {
                    exoJimaku(exo, ref index, item, layer, jimakuItem.JimakuSetting.Text, jimakuItem.JimakuSetting, voiceDir);
                }
                else if (item is ImageItem image)
                {
                    var o = exoObject(exo, ref index, item, layer, false);
                    o.Section("画像ファイル", "file=" + image.FilePath);
                    exoDraw(o, image.DrawX, image.DrawX2, image.DrawY, image.DrawY2, image.DrawAnm, image.Zoom, image.Zoom2, image.ZoomAnm,
                        image.Opacity, image.Opacity2, image.OpacityAnm, image.RotationAngle, image.RotationAngle2, image.RotationAngleAnm);
                    if (image.IsReversed) o.Section("反転", "上下反転=0", "左右反転=1", "輝度反転=0", "色相反転=0", "透明度反転=0");
                    o.Fade("フェード", image.FadeIn, image.FadeOut);
                }
                else if (item is VideoItem video)
                {
                    var o = exoObject(exo, ref index, item, layer, false);
                    o.Section("動画ファイル", "再生位置=" + TimelineUtil.TimespanToFrame(video.ItemOffset, VideoFPS), "再生速度=" + (video.SpeedRate * 100).ToString("F1"),
                        "ループ再生=0", "アルファチャンネルを読み込む=0", "file=" + video.FilePath);
                    exoDraw(o, video.DrawX, video.DrawX2, video.DrawY, video.DrawY2, video.DrawAnm, video.Zoom, video.Zoom2, video.ZoomAnm,
                        video.Opacity, video.Opacity2, video.OpacityAnm, video.RotationAngle, video.RotationAngle2, video.RotationAngleAnm);
                    if (video.IsReversed) o.Section("反転", "上下反転=0", "左右反転=1", "輝度反転=0", "色相反転=0", "透明度反転=0");
                    // 動画の音声は連携した音声ファイルとして隣のレイヤーに置く
                    var a = exoObject(exo, ref index, item, layer + 1, true);
                    a.Section("音声ファイル", "再生位置=" + video.ItemOffset.TotalSeconds.ToString("F2"), "再生速度=" + (video.SpeedRate * 100).ToString("F1"), "ループ再生=0", "動画ファイルと連携=1", "file=" + video.FilePath);
                    a.Section("標準再生", "音量=" + exoTrack(video.Volume, video.Volume2, video.VolumeAnm, "F1"), "左右=0.0");
                }
                else if (item is AudioItem audio)
                {
                    var o = exoObject(exo, ref index, item, layer, true);
                    o.Section("音声ファイル", "再生位置=" + audio.ItemOffset.TotalSeconds.ToString("F2"), "再生速度=" + (audio.SpeedRate * 100).ToString("F1"), "ループ再生=0", "動画ファイルと連携=0", "file=" + audio.FilePath);
                    o.Section("標準再生", "音量=" + exoTrack(audio.Volume, audio.Volume2, audio.VolumeAnm, "F1"), "左右=0.0");
                    o.Fade("音声フェード", audio.FadeIn, audio.FadeOut);
                }
                else if (item is ShapeItem shape)
                {
                    var o = exoObject(exo, ref index, item, layer, false);
                    o.Section("図形", "サイズ=" + exoTrack(shape.Size, shape.Size2, shape.SizeAnm, "F0"), "縦横比=" + exoTrack(shape.Aspect, shape.Aspect2, shape.AspectAnm, "F1"),
                        "ライン幅=" + exoTrack(shape.StrokeThickness, shape.StrokeThickness2, shape.StrokeThicknessAnm, "F0"), "type=" + (int)shape.ShapeType, "color=" + exoColor(shape.Stroke), "name=");
                    exoDraw(o, shape.DrawX, shape.DrawX2, shape.DrawY, shape.DrawY2, shape.DrawAnm, 1, null, AnimationMode.None,
                        shape.Opacity, shape.Opacity2, shape.OpacityAnm, shape.RotationAngle, shape.RotationAngle2, shape.RotationAngleAnm);
                    o.Fade("フェード", shape.FadeIn, shape.FadeOut);
                }
            }

            // キャラクター素材: キャラクターごとに1レイヤー
            var usedCharacters = new List<CharacterSetting>();
            foreach (KeyValuePair<CharacterSetting, System.Collections.ObjectModel.ObservableCollection<CommonItem>> pair in project.COBaseItems)
            {
                var bases = pair.Value.OfType<CharacterBaseItem>().Where(x => !x.IsMuted && x.Character != null).ToList();
                if (bases.Count == 0) continue;
                usedCharacters.Add(pair.Key);
                maxLayer++;
                foreach (var baseItem in bases)
                {
                    exoCharacter(exo, ref index, baseItem, maxLayer, items, setting.IsFillUpFaceSetItems2);
                }
            }

            File.WriteAllText(path, exo.ToString(), Encoding.GetEncoding("shift_jis"));
            TimelineUtil.CreateCharacterObjectScriptFile(dir, usedCharacters);

            if (setting.IsExecuteAviUtlAfterOutputExo && File.Exists(setting.AviUtlPath))
            {
                Process.Start(setting.AviUtlPath, "\"" + path + "\"");
            }
        }

        /// <summary>
        /// ボイスアイテムの音声ファイルを作り、そのパスを返す。発音に wav/mp3 ファイルが指定されていればそれを使う。
        /// </summary>
        private string createExoVoice(VoiceItem voice, string voiceDir)
        {
            string ext = Path.GetExtension(voice.Hatsuon ?? "");
            if (File.Exists(voice.Hatsuon) && (ext == ".wav" || ext == ".mp3")) return voice.Hatsuon;
            if (string.IsNullOrEmpty(voice.Hatsuon)) return null;
            var vc = VoiceCreatorCreater.Create(voice.Character.Voice.API);
            var result = vc.CreateVoice(voice.Character.Voice.Arg, TimelineUtil.GetVoiceParameter(voice, voice.Character), voice.Hatsuon, voiceDir + TimelineUtil.CreateVoicePath(voice));
            return result.FilePath;
        }

        /// <summary>
        /// 字幕をテキストオブジェクトとして出力する。テキストオブジェクトにない柔らかい影のスタイルは字幕画像にする。
        /// </summary>
        private void exoJimaku(StringBuilder exo, ref int index, CommonItem item, int layer, string text, JimakuSetting js, string voiceDir)
        {
            var o = exoObject(exo, ref index, item, layer, false);
            if (js.Style >= TextStyle.SoftShadowDark)
            {
                string bmp = voiceDir + item.ID + ".bmp";
                TimelineUtil.CreateJimakuBMP(text ?? "", js, bmp);
                o.Section("画像ファイル", "file=" + bmp);
            }
            else
            {
                o.Section("テキスト", "サイズ=" + js.Size, "表示速度=0.0", "文字毎に個別オブジェクト=0", "移動座標上に表示する=0", "自動スクロール=0",
                    "B=" + (js.IsBold ? 1 : 0), "I=" + (js.IsItalic ? 1 : 0), "type=" + (int)js.Style, "autoadjust=0", "soft=" + (js.Soft ? 1 : 0),
                    "monospace=" + (js.Monospace ? 1 : 0), "align=" + (int)js.PosBase, "spacex=0", "spacey=0", "precision=" + (js.Precision ? 1 : 0),
                    "color=" + exoColor(js.TextColor), "color2=" + exoColor(js.StyleColor), "font=" + js.Font, "text=" + TimelineUtil.StringToByte((text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")));
            }
            exoDraw(o, js.DrawX, js.DrawX2, js.DrawY, js.DrawY2, js.DrawAnm, js.Zoom, js.Zoom2, js.ZoomAnm,
                js.Opacity, js.Opacity2, js.OpacityAnm, js.RotationAngle, js.RotationAngle2, js.RotationAngleAnm);
            o.Fade("フェード", js.FadeIn, js.FadeOut);
        }

        /// <summary>
        /// キャラクター素材アイテムを、その間の表情(差し絵セットアイテムとボイスの表情)ごとに区切って
        /// @キャラ素材.anm の立ち絵として出力する。補う設定のときは、表情が次の表情まで続く。
        /// </summary>
        private void exoCharacter(StringBuilder exo, ref int index, CharacterBaseItem baseItem, int layer, List<CommonItem> items, bool fillUp)
        {
            var faces = items.Where(x => (x as FaceSetItem)?.Character == baseItem.Character || (x as VoiceItem)?.Character == baseItem.Character).ToList();
            TimeSpan start = baseItem.TimelineX, end = baseItem.TimelineX + baseItem.Length;
            var bounds = new SortedSet<TimeSpan> { start, end };
            for (int i = 0; i < faces.Count; i++)
            {
                bounds.Add(faces[i].TimelineX);
                bounds.Add(fillUp && i + 1 < faces.Count ? faces[i + 1].TimelineX : faces[i].TimelineX + faces[i].Length);
            }
            var points = bounds.Where(x => x >= start && x <= end).ToList();
            for (int i = 0; i + 1 < points.Count; i++)
            {
                TimeSpan from = points[i], to = points[i + 1];
                CommonItem face = null;
                for (int j = 0; j < faces.Count; j++)
                {
                    TimeSpan faceEnd = fillUp && j + 1 < faces.Count ? faces[j + 1].TimelineX : faces[j].TimelineX + faces[j].Length;
                    if (faces[j].TimelineX <= from && from < faceEnd) face = faces[j];
                }
                exoCharacterPart(exo, ref index, baseItem, layer, from, to, face);
            }
        }

        private void exoCharacterPart(StringBuilder exo, ref int index, CharacterBaseItem baseItem, int layer, TimeSpan from, TimeSpan to, CommonItem face)
        {
            var cObj = baseItem.COBaseSetting;
            var cChara = baseItem.Character.COBaseSetting;
            var fs = (face as FaceSetItem)?.FaceSetting ?? (face as VoiceItem)?.FaceSetting;
            string voiceFile = (face as VoiceItem)?.VoiceFilePath ?? (face as FaceSetItem)?.VoicePath ?? "";

            double? mayu = fs?.Mayu, eye = fs?.Eye, mouth = fs?.Mouth, body = fs?.Body, etc = fs?.Etc, back = fs?.Back, kao = fs?.Face;
            int zen = -1;
            // 全の番号はセット.txtにあればそのパーツの組、なければ全フォルダの画像
            if (fs != null && fs.All > 0)
            {
                COAllPartsSet set;
                if (cChara.AllPartsSet != null && cChara.AllPartsSet.TryGetValue((int)fs.All, out set))
                {
                    kao = kao ?? set.Face; mayu = mayu ?? set.Eyebrow; eye = eye ?? set.Eye; mouth = mouth ?? set.Mouth;
                    body = body ?? set.Body; etc = etc ?? set.Etc; back = back ?? set.Back;
                }
                else zen = (int)fs.All;
            }
            var param = new StringBuilder();
            param.Append("CN=\"" + cChara.SozaiName + "\";ZenNumber=" + zen + ";KaoNumber=" + (int)(kao ?? 0));
            param.Append(";MayuNumber=" + (int)(mayu ?? cObj.DefMayu ?? cChara.DefMayu ?? 0) + ";MeNumber=" + (int)(eye ?? cObj.DefEye ?? cChara.DefEye ?? 0));
            param.Append(";KuchiNumber=" + (int)(mouth ?? cObj.DefMouth ?? cChara.DefMouth ?? 0) + ";KaradaNumber=" + (int)(body ?? cObj.DefBody ?? cChara.DefBody ?? 0));
            param.Append(";HokaNumber=" + (int)(etc ?? cObj.DefEtc ?? cChara.DefEtc ?? 0) + ";KumiNumber=" + (int)(back ?? cObj.DefBack ?? cChara.DefBack ?? 0));
            param.Append(";MarkNumber=" + (fs != null && fs.Mark > 0 ? (int)fs.Mark - 1 : -1) + ";MarkX=" + (fs?.MarkX ?? 0) + ";MarkY=" + (fs?.MarkY ?? 0) + ";MarkZoom=" + (fs?.MarkZoom ?? 100));
            double accessory = cObj.Accessory ?? cChara.Accessory ?? 0;
            param.Append(";AccessoryNumber=" + (accessory > 0 ? (int)accessory - 1 : -1) + ";AccessoryX=" + (cObj.AccessoryX ?? cChara.AccessoryX ?? 0) + ";AccessoryY=" + (cObj.AccessoryY ?? cChara.AccessoryY ?? 0));
            param.Append(";VoiceFile=\"" + voiceFile.Replace("\\", "\\\\") + "\";");

            var o = new ExoObject(exo, index++);
            o.Header(TimelineUtil.TimespanToFrame(from, VideoFPS), TimelineUtil.TimespanToFrame(to, VideoFPS) - 1, layer, false);
            o.Section("図形", "サイズ=1", "縦横比=0.0", "ライン幅=4000", "type=1", "color=ffffff", "name=");
            o.Section("アニメーション効果", "track0=" + (cObj.MepachiStart ?? cChara.MepachiStart ?? 0).ToString("F2"), "track1=" + (cObj.MepachiSpan ?? cChara.MepachiSpan ?? 0).ToString("F2"),
                "track2=0.00", "track3=0.00", "check0=1", "type=0", "filter=2", "name=立ち絵@キャラ素材", "param=" + param);
            exoDraw(o, cObj.DrawX ?? cChara.DrawX ?? 0, cObj.DrawX2, cObj.DrawY ?? cChara.DrawY ?? 0, cObj.DrawY2, cObj.DrawAnm,
                cObj.Zoom ?? cChara.Zoom ?? 1, cObj.Zoom2, cObj.ZoomAnm, cObj.Opacity ?? cChara.Opacity ?? 1, cObj.Opacity2, cObj.OpacityAnm,
                cObj.RotationAngle ?? cChara.RotationAngle ?? 0, cObj.RotationAngle2, cObj.RotationAngleAnm);
            if (fs?.IsReversed ?? cObj.IsReversed ?? cChara.IsReversed ?? false) o.Section("反転", "上下反転=0", "左右反転=1", "輝度反転=0", "色相反転=0", "透明度反転=0");
        }

        private ExoObject exoObject(StringBuilder exo, ref int index, CommonItem item, int layer, bool isAudio)
        {
            var o = new ExoObject(exo, index++);
            o.Header(TimelineUtil.TimespanToFrame(item.TimelineX, VideoFPS), TimelineUtil.TimespanToFrame(item.TimelineX + item.Length, VideoFPS) - 1, layer, isAudio);
            return o;
        }

        /// <summary>
        /// 標準描画。拡大率は倍率、透明度は不透明度(1で不透明)で受け取る。
        /// </summary>
        private static void exoDraw(ExoObject o, double x, double? x2, double y, double? y2, AnimationMode drawAnm, double zoom, double? zoom2, AnimationMode zoomAnm,
            double opacity, double? opacity2, AnimationMode opacityAnm, double angle, double? angle2, AnimationMode angleAnm)
        {
            o.Section("標準描画", "X=" + exoTrack(x, x2, drawAnm, "F1"), "Y=" + exoTrack(y, y2, drawAnm, "F1"), "Z=0.0",
                "拡大率=" + exoTrack(zoom * 100, zoom2 * 100, zoomAnm, "F2"),
                "透明度=" + exoTrack((1 - opacity) * 100, (1 - opacity2) * 100, opacityAnm, "F1"),
                "回転=" + exoTrack(angle, angle2, angleAnm, "F2"), "blend=0");
        }

        /// <summary>
        /// exo のトラックバーの値。終了値があれば「開始,終了,移動方法」にする。
        /// </summary>
        private static string exoTrack(double value, double? value2, AnimationMode mode, string format)
        {
            if (value2 == null || mode == AnimationMode.None) return value.ToString(format);
            // 加減速は拡張編集の加減速移動、拡張編集にない移動は直線移動にする
            int exoMode = mode == AnimationMode.加減速移動 ? 7 : mode == AnimationMode.補完移動 || mode == AnimationMode.回転 ? 1 : (int)mode;
            return value.ToString(format) + "," + value2.Value.ToString(format) + "," + exoMode;
        }

        private static string exoColor(Color c)
        {
            return c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");
        }

        /// <summary>
        /// exo の1オブジェクト。フィルタの節を順に番号を付けて書く。
        /// </summary>
        private class ExoObject
        {
            StringBuilder exo;
            int index;
            int section;

            public ExoObject(StringBuilder exo, int index)
            {
                this.exo = exo;
                this.index = index;
            }

            public void Header(int start, int end, int layer, bool isAudio)
            {
                exo.Append("[" + index + "]\r\nstart=" + start + "\r\nend=" + Math.Max(start, end) + "\r\nlayer=" + layer + "\r\noverlay=1\r\n" + (isAudio ? "audio=1\r\n" : "camera=0\r\n"));
            }

            public void Section(string name, params string[] values)
            {
                exo.Append("[" + index + "." + section++ + "]\r\n_name=" + name + "\r\n");
                foreach (var v in values) exo.Append(v + "\r\n");
            }

            public void Fade(string name, double fadeIn, double fadeOut)
            {
                if (fadeIn > 0 || fadeOut > 0) Section(name, "イン=" + fadeIn.ToString("F2"), "アウト=" + fadeOut.ToString("F2"));
            }
        }
    }
}
