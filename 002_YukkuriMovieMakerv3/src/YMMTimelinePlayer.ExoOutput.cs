/*
 * Writes the project as an AviUtl exo text and creates the voice audio and subtitle bitmaps it
 * refers to. OutputExoFile first collects every preview stacking value that will be used into one
 * sorted key list, so that each key's position fixes a pair of exo layers. It then walks the
 * unmuted items in start order and, for each one, has exoObject or ExoObject append a numbered
 * object with its sections to one shared StringBuilder. The object number is a counter passed by
 * ref and raised once per object, so each writer must take it through ref and not copy it. Voice
 * files written along the way are remembered in a dictionary, because the character base items,
 * written last, use them for lip-sync. The finished text is saved as Shift-JIS, a script file for
 * the used characters is created, and AviUtl may be started on the result.
 */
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
        /// exo のレイヤーはプレビューの重なり順(ZIndex)の値ごとに2つ(2つ目は動画の音声用)で、その順に並ぶ。
        /// ミュート中のアイテムは出力しない。
        /// </summary>
        public override void OutputExoFile(string path)
        {
            var setting = AppSetting.GetInstance();
            // GetFullPath comes first so that a bare file name still yields a folder; the trailing
            // backslash lets later paths be built by plain concatenation.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path)) + "\\";
            // ボイスと字幕画像は exo と同じ名前のフォルダに作る
            string voiceDir = dir + Path.GetFileNameWithoutExtension(path) + "\\";
            // Voices and subtitle bitmaps are written into this folder later, so it must exist
            // first; CreateDirectory also succeeds when the folder is already there.
            Directory.CreateDirectory(voiceDir);

            var exo = new StringBuilder();
            int fps100 = (int)Math.Round(VideoFPS * 100);
            exo.Append("[exedit]\r\n");
            exo.Append("width=" + VideoWidth + "\r\nheight=" + VideoHeight + "\r\n");
            // The rate is kept to two decimals through fps100. For example, 30 fps gives 3000,
            // which divides by 100 and is written as rate=30, scale=1, while 29.97 fps gives 2997
            // and is written as rate=2997, scale=100.
            exo.Append(fps100 % 100 == 0 ? "rate=" + fps100 / 100 + "\r\nscale=1\r\n" : "rate=" + fps100 + "\r\nscale=100\r\n");
            exo.Append("length=" + TimelineUtil.TimespanToFrame(project.TimelineLength, VideoFPS) + "\r\n");
            exo.Append("audio_rate=" + project.Hz + "\r\naudio_ch=2\r\n");

            // Running exo object number; every object writer raises it by one, and sections are
            // then numbered inside it.
            int index = 0;
            // Ordering by start time makes the objects appear in timeline order and fixes the
            // order in which voices are synthesized.
            var items = project.TimelineItems.Where(x => !x.IsMuted).OrderBy(x => x.TimelineX).ToList();
            // Only characters with at least one unmuted base item that has a character get a
            // layer, a part in the script file and base-item objects.
            var usedCharacters = project.COBaseItems.Where(x => x.Value.OfType<CharacterBaseItem>().Any(y => !y.IsMuted && y.Character != null)).Select(x => x.Key).ToList();
            // プレビューの重なり順: アイテムは getBaseLayer + 行、キャラクター素材は 30000 + キャラクター一覧の順番、ボイスの字幕は 60000 + 行、
            // キャラクターの付属アイテムは自分の行 + 10000(キャラクター素材より上なら 40000、字幕より上なら 70000)
            Func<CharacterSetting, int> characterZIndex = c => 30000 + CharacterSetting.Characters.TakeWhile(x => x != c).Count();
            // An item on row 2 shown over the subtitles gives 70002, over the character sozai
            // gives 40002, and otherwise gives 10002.
            Func<CommonItem, int> additionalZIndex = x => x.TimelineY + (x.IsShownOver && x.OverThan == OverThan.CharacterSozai ? 40000 : x.IsShownOver && x.OverThan == OverThan.Jimaku ? 70000 : 10000);
            Func<VoiceItem, IEnumerable<CommonItem>> additionalItems = v => v.UseAdditionalItems && v.Character?.AdditionalItems != null ? v.Character.AdditionalItems : Enumerable.Empty<CommonItem>();
            // 付属アイテムは同じ重なり順でも時間が重なることがあるので、ボイスの行と付属アイテムの順番ごとにレイヤーを分ける
            var zIndexes = new SortedSet<(int, int, int)>(usedCharacters.Select(c => (characterZIndex(c), -1, -1)));
            foreach (var item in items)
            {
                zIndexes.Add((getBaseLayer(item) + item.TimelineY, -1, -1));
                if (item is VoiceItem v)
                {
                    zIndexes.Add((60000 + item.TimelineY, -1, -1));
                    // The index from Select is the item's position in the additional list; the
                    // loop below counts number in the same order so that layerOf finds the same
                    // key.
                    zIndexes.UnionWith(additionalItems(v).Select((x, number) => (additionalZIndex(x), v.TimelineY, number)));
                }
            }
            var zList = zIndexes.ToList();
            // Layers are 1-based and each key takes two, so the key at position 2 gives layer 5
            // and leaves layer 6 for a video's audio. A key that was not added above gives IndexOf
            // -1 and so layer -1, which means every lookup must use a key built exactly as in the
            // loop before.
            int layerOf(int z, int voiceRow = -1, int number = -1) => zList.IndexOf((z, voiceRow, number)) * 2 + 1;

            // Filled by the voice branch and read by exoCharacterPart, so it must be complete
            // before the character objects are written.
            var voiceFiles = new Dictionary<CommonItem, string>();
            foreach (var item in items)
            {
                int layer = layerOf(getBaseLayer(item) + item.TimelineY);
                if (item is VoiceItem voice)
                {
                    // A voice without a character writes nothing at all: no audio, no subtitle and
                    // no additional items.
                    if (voice.Character == null) continue;
                    // Null comes back when the voice has no pronunciation text; the subtitle and
                    // the additional items are still written.
                    string file = createExoVoice(voice, voiceDir);
                    if (file != null)
                    {
                        voiceFiles[voice] = file;
                        var o = exoObject(exo, ref index, item, layer, true);
                        // The start offset is written in seconds with two decimals, so an offset
                        // of 1.5 s becomes 1.50.
                        o.Section("音声ファイル", "再生位置=" + voice.ItemOffset.TotalSeconds.ToString("F2"), "再生速度=100.0", "ループ再生=0", "動画ファイルと連携=0", "file=" + file);
                        // A fade or volume set on the item itself overrides the character's value;
                        // the character's value applies only when the item's is null.
                        o.Fade("音声フェード", voice.FadeIn ?? voice.Character.FadeIn, voice.FadeOut ?? voice.Character.FadeOut);
                        // AquesTalk の音声には音量と左右が入らないので、プレビューと同じく再生で付ける
                        o.Section("標準再生", "音量=" + exoTrack(voice.Volume ?? voice.Character.Volume, voice.Volume2, voice.VolumeAnm, "F1"),
                            "左右=" + exoTrack(voice.Pan ?? voice.Character.Pan, voice.Pan2, voice.PanAnm, "F1"));
                    }
                    if (voice.UseJimaku == UseJimakuSetting.Use || voice.UseJimaku == UseJimakuSetting.UseOriginalSetting
                        || (voice.UseJimaku == UseJimakuSetting.UseDefault && voice.Character.UseJimaku))
                    {
                        // Only UseOriginalSetting takes the item's own subtitle setting; Use and
                        // UseDefault both take the character's.
                        var jimaku = voice.UseJimaku == UseJimakuSetting.UseOriginalSetting ? voice.JimakuSetting : voice.Character.JimakuItemSetting;
                        exoJimaku(exo, ref index, item, layerOf(60000 + item.TimelineY), voice.Serihu, jimaku, voiceDir);
                    }
                    // Must count in the same order as the Select index used when the keys were
                    // built.
                    int number = 0;
                    foreach (var additional in additionalItems(voice))
                    {
                        exoShownItem(exo, ref index, additional, layerOf(additionalZIndex(additional), voice.TimelineY, number++), voiceDir, voice);
                    }
                }
                else if (item is VideoItem video)
                {
                    var o = exoObject(exo, ref index, item, layer, false);
                    // 再生位置は動画ファイル自身のフレーム(フレームレートが分からなければプロジェクトのもの)
                    double sourceFPS = VideoStatusManager.GetStatus(video.FilePath).FPS;
                    // A speed rate of 1 is written as 100.0.
                    o.Section("動画ファイル", "再生位置=" + TimelineUtil.TimespanToFrame(video.ItemOffset, sourceFPS > 0 ? sourceFPS : VideoFPS), "再生速度=" + (video.SpeedRate * 100).ToString("F1"),
                        "ループ再生=0", "アルファチャンネルを読み込む=0", "file=" + video.FilePath);
                    o.Reverse(video.IsReversed);
                    o.Fade("フェード", video.FadeIn, video.FadeOut);
                    exoDraw(o, video.DrawX, video.DrawX2, video.DrawY, video.DrawY2, video.DrawAnm, video.Zoom, video.Zoom2, video.ZoomAnm,
                        video.Opacity, video.Opacity2, video.OpacityAnm, video.RotationAngle, video.RotationAngle2, video.RotationAngleAnm);
                    // 動画の音声は連携した音声ファイルとして隣のレイヤーに置く
                    var a = exoObject(exo, ref index, item, layer + 1, true);
                    // Unlike the other audio objects, this one has its video link flag set to 1.
                    a.Section("音声ファイル", "再生位置=" + video.ItemOffset.TotalSeconds.ToString("F2"), "再生速度=" + (video.SpeedRate * 100).ToString("F1"), "ループ再生=0", "動画ファイルと連携=1", "file=" + video.FilePath);
                    a.Fade("音声フェード", video.FadeIn, video.FadeOut);
                    // Video and audio items have no pan here; it is always written as 0.0.
                    a.Section("標準再生", "音量=" + exoTrack(video.Volume, video.Volume2, video.VolumeAnm, "F1"), "左右=0.0");
                }
                else if (item is AudioItem audio)
                {
                    var o = exoObject(exo, ref index, item, layer, true);
                    o.Section("音声ファイル", "再生位置=" + audio.ItemOffset.TotalSeconds.ToString("F2"), "再生速度=" + (audio.SpeedRate * 100).ToString("F1"), "ループ再生=0", "動画ファイルと連携=0", "file=" + audio.FilePath);
                    o.Fade("音声フェード", audio.FadeIn, audio.FadeOut);
                    o.Section("標準再生", "音量=" + exoTrack(audio.Volume, audio.Volume2, audio.VolumeAnm, "F1"), "左右=0.0");
                }
                else
                {
                    // Subtitle, image and shape items end up here; exoShownItem has no branch for
                    // any other type, so such an item writes no object and leaves the index
                    // unchanged.
                    exoShownItem(exo, ref index, item, layer, voiceDir);
                }
            }

            // キャラクター素材: キャラクターごとに1レイヤー
            foreach (var chara in usedCharacters)
            {
                // Uses the same filter as usedCharacters; each base item is written separately,
                // but all of one character's base items share its single layer.
                foreach (var baseItem in project.COBaseItems[chara].OfType<CharacterBaseItem>().Where(x => !x.IsMuted && x.Character != null))
                {
                    exoCharacter(exo, ref index, baseItem, layerOf(characterZIndex(chara)), items, voiceFiles, setting.IsFillUpFaceSetItems2, setting.IsOutputOldCOExo);
                }
            }

            File.WriteAllText(path, exo.ToString(), Encoding.GetEncoding("shift_jis"));
            // The script file is written next to the exo, not into the voice folder.
            TimelineUtil.CreateCharacterObjectScriptFile(dir, usedCharacters);

            // AviUtl is started only when the setting is on and the configured path exists; the
            // exo path is quoted so that spaces survive.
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
            // The ?? "" keeps GetExtension from being given null.
            string ext = Path.GetExtension(voice.Hatsuon ?? "");
            // File.Exists returns false for null, so a missing pronunciation falls through to the
            // next check.
            if (File.Exists(voice.Hatsuon) && (ext == ".wav" || ext == ".mp3")) return voice.Hatsuon;
            if (string.IsNullOrEmpty(voice.Hatsuon)) return null;
            // The creator is chosen by the character's voice API, and the pronunciation text is
            // synthesized into the voice folder under the name CreateVoicePath gives.
            var vc = VoiceCreatorCreater.Create(voice.Character.Voice.API);
            var result = vc.CreateVoice(voice.Character.Voice.Arg, TimelineUtil.GetVoiceParameter(voice, voice.Character), voice.Hatsuon, voiceDir + TimelineUtil.CreateVoicePath(voice));
            return result.FilePath;
        }

        /// <summary>
        /// 字幕、画像、図形のアイテムを出力する。voice があればそのキャラクターの付属アイテムとして、
        /// プレビューと同じくボイスの間に出し、フェードと動きもボイスの長さで付ける。
        /// </summary>
        private void exoShownItem(StringBuilder exo, ref int index, CommonItem item, int layer, string voiceDir, VoiceItem voice = null)
        {
            if (item is JimakuItem jimakuItem)
            {
                exoJimaku(exo, ref index, item, layer, jimakuItem.JimakuSetting.Text, jimakuItem.JimakuSetting, voiceDir, voice);
            }
            else if (item is ImageItem image)
            {
                // With a voice, its start and length are used, so the item lasts exactly as long
                // as the voice.
                var o = exoObject(exo, ref index, voice ?? item, layer, false);
                o.Section("画像ファイル", "file=" + image.FilePath);
                o.Reverse(image.IsReversed);
                o.Fade("フェード", image.FadeIn, image.FadeOut);
                exoDraw(o, image.DrawX, image.DrawX2, image.DrawY, image.DrawY2, image.DrawAnm, image.Zoom, image.Zoom2, image.ZoomAnm,
                    image.Opacity, image.Opacity2, image.OpacityAnm, image.RotationAngle, image.RotationAngle2, image.RotationAngleAnm);
            }
            else if (item is ShapeItem shape)
            {
                var o = exoObject(exo, ref index, voice ?? item, layer, false);
                o.Section("図形", "サイズ=" + exoTrack(shape.Size, shape.Size2, shape.SizeAnm, "F0"), "縦横比=" + exoTrack(shape.Aspect, shape.Aspect2, shape.AspectAnm, "F1"),
                    "ライン幅=" + exoTrack(shape.StrokeThickness, shape.StrokeThickness2, shape.StrokeThicknessAnm, "F0"), "type=" + (int)shape.ShapeType, "color=" + exoColor(shape.Stroke), "name=");
                o.Fade("フェード", shape.FadeIn, shape.FadeOut);
                // Shapes have no zoom of their own, so a fixed 1 with no animation is passed.
                exoDraw(o, shape.DrawX, shape.DrawX2, shape.DrawY, shape.DrawY2, shape.DrawAnm, 1, null, AnimationMode.None,
                    shape.Opacity, shape.Opacity2, shape.OpacityAnm, shape.RotationAngle, shape.RotationAngle2, shape.RotationAngleAnm);
            }
        }

        /// <summary>
        /// 字幕をテキストオブジェクトとして出力する。テキストオブジェクトにない柔らかい影のスタイルは字幕画像にする。
        /// voice があれば付属アイテムの字幕としてボイスの間に出す。
        /// </summary>
        private void exoJimaku(StringBuilder exo, ref int index, CommonItem item, int layer, string text, JimakuSetting js, string voiceDir, VoiceItem voice = null)
        {
            // With a voice, the subtitle object takes the voice's timing rather than the item's.
            var o = exoObject(exo, ref index, voice ?? item, layer, false);
            // 拡大率はプレビューと同じく、自動調整の設定があれば字幕画像の大きさで縮める
            double zoom, dx = 0, dy = 0;
            // This compares enum values, so every style declared at or after SoftShadowDark takes
            // the bitmap path.
            if (js.Style >= TextStyle.SoftShadowDark)
            {
                // 付属アイテムはボイスごとに出すので、字幕画像もボイスごとに作る
                string bmp = voiceDir + (voice == null ? "" : voice.ID + "_") + item.ID + ".bmp";
                TimelineUtil.CreateJimakuBMP(text ?? "", js, bmp);
                o.Section("画像ファイル", "file=" + bmp);
                zoom = TimelineUtil.GetJimakuZoom(VideoWidth, VideoHeight, bmp, js);
                // 画像は中心で置かれるので、配置の基準の点が描画位置に来るようにずらす
                Rect size;
                // If the size is not found, Rect stays at its default of 0 by 0, so dx and dy stay
                // 0.
                TimelineUtil.JimakuSizes.TryGetValue(bmp, out size);
                // h and v are the column and row of the anchor, each 0 to 2; 1 means centred, so
                // there is no shift. Codes from 9 upward are read transposed, with the column
                // mirrored. For a 200 by 50 bitmap at zoom 1, p = 0 gives h = 0, v = 0, so dx =
                // 100 and dy = 25; p = 9 gives h = 2, v = 0, so dx = -100 and dy = 25.
                int p = (int)js.PosBase, h = p < 9 ? p % 3 : 2 - (p - 9) / 3, v = p < 9 ? p / 3 : (p - 9) % 3;
                dx = (1 - h) * size.Width * zoom / 2;
                dy = (1 - v) * size.Height * zoom / 2;
            }
            else
            {
                // The zoom here is measured against a .png named by the item ID in the temporary
                // folder, not against a file written in this method.
                zoom = TimelineUtil.GetJimakuZoom(VideoWidth, VideoHeight, AppSetting.GetInstance().TmpPath + item.ID + ".png", js);
                // Line endings are first reduced to LF and then all turned into CRLF, so
                // "a\r\nb\nc" becomes "a\r\nb\r\nc" without doubling any line ending.
                o.Section("テキスト", "サイズ=" + js.Size, "表示速度=0.0", "文字毎に個別オブジェクト=0", "移動座標上に表示する=0", "自動スクロール=0",
                    "B=" + (js.IsBold ? 1 : 0), "I=" + (js.IsItalic ? 1 : 0), "type=" + (int)js.Style, "autoadjust=0", "soft=" + (js.Soft ? 1 : 0),
                    "monospace=" + (js.Monospace ? 1 : 0), "align=" + (int)js.PosBase, "spacex=" + js.Spacing_x.ToString("F0"), "spacey=" + js.Spacing_y.ToString("F0"), "precision=" + (js.Precision ? 1 : 0),
                    "color=" + exoColor(js.TextColor), "color2=" + exoColor(js.StyleColor), "font=" + js.Font, "text=" + TimelineUtil.StringToByte((text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")));
            }
            o.Fade("フェード", js.FadeIn, js.FadeOut);
            // Adding dx to a null DrawX2 keeps it null, so exoTrack then writes a fixed value.
            exoDraw(o, js.DrawX + dx, js.DrawX2 + dx, js.DrawY + dy, js.DrawY2 + dy, js.DrawAnm, zoom, js.Zoom2, js.ZoomAnm,
                js.Opacity, js.Opacity2, js.OpacityAnm, js.RotationAngle, js.RotationAngle2, js.RotationAngleAnm);
        }

        /// <summary>
        /// キャラクター素材アイテムを、その間の表情(差し絵セットアイテムとボイスの表情)ごとに区切って
        /// @キャラ素材.anm の立ち絵として出力する。補う設定のときは、表情が次の表情まで続く。
        /// セリフなし表示でないときは、ボイスの間だけ出す。従来のC.O.EXOでなければ、プレビューと同じくボイスが喋り終わるまで出す。
        /// </summary>
        private void exoCharacter(StringBuilder exo, ref int index, CharacterBaseItem baseItem, int layer, List<CommonItem> items, Dictionary<CommonItem, string> voiceFiles, bool fillUp, bool oldCOExo)
        {
            // Face sets and voices of this character, in start order because items was sorted by
            // start; items whose character is null never match, because baseItem.Character is not
            // null.
            var faces = items.Where(x => (x as FaceSetItem)?.Character == baseItem.Character || (x as VoiceItem)?.Character == baseItem.Character).ToList();
            TimeSpan start = baseItem.TimelineX, end = baseItem.TimelineX + baseItem.Length;
            // When neither the item nor the character sets this, the figure is shown even without
            // speech.
            bool serihunashi = baseItem.COBaseSetting.SerihunashiHyouji ?? baseItem.Character.COBaseSetting.SerihunashiHyouji ?? true;
            // For faces at 0 s lasting 1 s and at 3 s, filling up ends the first face at 3 s;
            // otherwise it ends at 1 s. The last face always ends at its own end.
            Func<int, TimeSpan> faceEnd = j => fillUp && j + 1 < faces.Count ? faces[j + 1].TimelineX : faces[j].TimelineX + faces[j].Length;
            bool hideAfterVoice = !serihunashi && !oldCOExo;
            // The sorted set removes boundaries that coincide and keeps them in time order.
            var bounds = new SortedSet<TimeSpan> { start, end };
            for (int i = 0; i < faces.Count; i++)
            {
                bounds.Add(faces[i].TimelineX);
                bounds.Add(faceEnd(i));
                // Adds a cut where the voice stops speaking, so the part after it can be dropped.
                if (hideAfterVoice && faces[i] is VoiceItem v) bounds.Add(v.TimelineX + v.VoiceSpan);
            }
            // Boundaries outside the base item are dropped, so the intervals cover only the base
            // item.
            var points = bounds.Where(x => x >= start && x <= end).ToList();
            for (int i = 0; i + 1 < points.Count; i++)
            {
                TimeSpan from = points[i], to = points[i + 1];
                CommonItem face = null;
                // When faces overlap, the one later in the list wins, that is, the one that starts
                // later.
                for (int j = 0; j < faces.Count; j++)
                {
                    if (faces[j].TimelineX <= from && from < faceEnd(j)) face = faces[j];
                }
                // Without display while silent, only intervals covered by a voice are written, and
                // face-set or empty intervals are skipped.
                if (!serihunashi && !(face is VoiceItem)) continue;
                // 表情のボイスが喋り終わった後は出さない
                if (hideAfterVoice && face is VoiceItem voice && voice.TimelineX + voice.VoiceSpan <= from) continue;
                // 1フレームに満たない区間は、隣の区間と同じフレームに重なるので出さない
                if (TimelineUtil.TimespanToFrame(to, VideoFPS) <= TimelineUtil.TimespanToFrame(from, VideoFPS)) continue;
                exoCharacterPart(exo, ref index, baseItem, layer, from, to, face, voiceFiles);
            }
        }

        private void exoCharacterPart(StringBuilder exo, ref int index, CharacterBaseItem baseItem, int layer, TimeSpan from, TimeSpan to, CommonItem face, Dictionary<CommonItem, string> voiceFiles)
        {
            var cObj = baseItem.COBaseSetting;
            var cChara = baseItem.Character.COBaseSetting;
            var fs = (face as FaceSetItem)?.FaceSetting ?? (face as VoiceItem)?.FaceSetting;
            // ボイスは exo と一緒に出力した音声ファイル(作業用ファイルは終了時に消える)で口パクする
            string voiceFile = face is VoiceItem && voiceFiles.ContainsKey(face) ? voiceFiles[face] : (face as FaceSetItem)?.VoicePath ?? "";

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
            param.Append("CN=\"" + luaString(cChara.SozaiName) + "\";ZenNumber=" + zen + ";KaoNumber=" + (int)(kao ?? 0));
            // Each part takes the first non-null of face, base item, character and 0.
            param.Append(";MayuNumber=" + (int)(mayu ?? cObj.DefMayu ?? cChara.DefMayu ?? 0) + ";MeNumber=" + (int)(eye ?? cObj.DefEye ?? cChara.DefEye ?? 0));
            param.Append(";KuchiNumber=" + (int)(mouth ?? cObj.DefMouth ?? cChara.DefMouth ?? 0) + ";KaradaNumber=" + (int)(body ?? cObj.DefBody ?? cChara.DefBody ?? 0));
            param.Append(";HokaNumber=" + (int)(etc ?? cObj.DefEtc ?? cChara.DefEtc ?? 0) + ";KumiNumber=" + (int)(back ?? cObj.DefBack ?? cChara.DefBack ?? 0));
            // Mark numbers are stored from 1 and written from 0, so Mark 2 gives 1, and 0 or unset
            // gives -1; the accessory below follows the same rule.
            param.Append(";MarkNumber=" + (fs != null && fs.Mark > 0 ? (int)fs.Mark - 1 : -1) + ";MarkX=" + (fs?.MarkX ?? 0) + ";MarkY=" + (fs?.MarkY ?? 0) + ";MarkZoom=" + (fs?.MarkZoom ?? 100));
            double accessory = cObj.Accessory ?? cChara.Accessory ?? 0;
            param.Append(";AccessoryNumber=" + (accessory > 0 ? (int)accessory - 1 : -1) + ";AccessoryX=" + (cObj.AccessoryX ?? cChara.AccessoryX ?? 0) + ";AccessoryY=" + (cObj.AccessoryY ?? cChara.AccessoryY ?? 0));
            param.Append(";VoiceFile=\"" + luaString(voiceFile) + "\";");

            // Built directly rather than through exoObject, because its span is the interval and
            // not the item's span.
            var o = new ExoObject(exo, index++);
            // Ending one frame before the next interval's first frame keeps neighbouring parts
            // from overlapping on the shared layer.
            o.Header(TimelineUtil.TimespanToFrame(from, VideoFPS), TimelineUtil.TimespanToFrame(to, VideoFPS) - 1, layer, false);
            // A size-1 shape carries the animation-effect script that draws the figure.
            o.Section("図形", "サイズ=1", "縦横比=0.0", "ライン幅=4000", "type=1", "color=ffffff", "name=");
            o.Section("アニメーション効果", "track0=" + (cObj.MepachiStart ?? cChara.MepachiStart ?? 0).ToString("F2"), "track1=" + (cObj.MepachiSpan ?? cChara.MepachiSpan ?? 0).ToString("F2"),
                "track2=0.00", "track3=0.00", "check0=1", "type=0", "filter=2", "name=立ち絵@キャラ素材", "param=" + param);
            // 表情の反転はキャラクター素材の反転をさらに反転する
            o.Reverse((fs?.IsReversed ?? false) != (cObj.IsReversed ?? cChara.IsReversed ?? false));
            // 動きはキャラクター素材アイテム全体に渡るので、区間の始めと終わりの割合を渡す
            double length = baseItem.Length.TotalSeconds;
            exoDraw(o, cObj.DrawX ?? cChara.DrawX ?? 0, cObj.DrawX2, cObj.DrawY ?? cChara.DrawY ?? 0, cObj.DrawY2, cObj.DrawAnm,
                cObj.Zoom ?? cChara.Zoom ?? 1, cObj.Zoom2, cObj.ZoomAnm, cObj.Opacity ?? cChara.Opacity ?? 1, cObj.Opacity2, cObj.OpacityAnm,
                cObj.RotationAngle ?? cChara.RotationAngle ?? 0, cObj.RotationAngle2, cObj.RotationAngleAnm,
                (from - baseItem.TimelineX).TotalSeconds / length, (to - baseItem.TimelineX).TotalSeconds / length);
        }

        private ExoObject exoObject(StringBuilder exo, ref int index, CommonItem item, int layer, bool isAudio)
        {
            var o = new ExoObject(exo, index++);
            // The start frame comes from the item's start; the end frame is the frame of its end
            // minus one.
            o.Header(TimelineUtil.TimespanToFrame(item.TimelineX, VideoFPS), TimelineUtil.TimespanToFrame(item.TimelineX + item.Length, VideoFPS) - 1, layer, isAudio);
            return o;
        }

        /// <summary>
        /// 標準描画(オブジェクトの最後の節)。拡大率は倍率、透明度は不透明度(1で不透明)で受け取る。
        /// from と to は、動きの長さのうちこのオブジェクトが受け持つ区間の割合。
        /// </summary>
        private static void exoDraw(ExoObject o, double x, double? x2, double y, double? y2, AnimationMode drawAnm, double zoom, double? zoom2, AnimationMode zoomAnm,
            double opacity, double? opacity2, AnimationMode opacityAnm, double angle, double? angle2, AnimationMode angleAnm, double from = 0, double to = 1)
        {
            // Zoom 1.5 becomes 150.00 and opacity 0.8 becomes 透明度 20.0; a null end value stays
            // null through the arithmetic, so that track is written as a fixed value.
            o.Section("標準描画", "X=" + exoTrack(x, x2, drawAnm, "F1", from, to), "Y=" + exoTrack(y, y2, drawAnm, "F1", from, to), "Z=0.0",
                "拡大率=" + exoTrack(zoom * 100, zoom2 * 100, zoomAnm, "F2", from, to),
                "透明度=" + exoTrack((1 - opacity) * 100, (1 - opacity2) * 100, opacityAnm, "F1", from, to),
                "回転=" + exoTrack(angle, angle2, angleAnm, "F2", from, to), "blend=0");
        }

        /// <summary>
        /// exo のトラックバーの値。終了値があれば「開始,終了,移動方法」にする。
        /// </summary>
        private static string exoTrack(double value, double? value2, AnimationMode mode, string format, double from = 0, double to = 1)
        {
            if (value2 == null || mode == AnimationMode.None) return value.ToString(format);
            // Only linear and accelerating movement is cut to the interval; other modes keep the
            // whole start and end values.
            if ((from > 0 || to < 1) && (mode == AnimationMode.直線移動 || mode == AnimationMode.加減速移動))
            {
                // 区間の始めと終わりのプレビューの値の間を動かす
                double start = TimelineUtil.GetAnimationValue(value, value2, TimeSpan.FromTicks((long)(from * TimeSpan.TicksPerSecond)), TimeSpan.FromSeconds(1), 1, mode);
                // Computed before value is overwritten, because it still needs the original start
                // value.
                value2 = TimelineUtil.GetAnimationValue(value, value2, TimeSpan.FromTicks((long)(to * TimeSpan.TicksPerSecond)), TimeSpan.FromSeconds(1), 1, mode);
                value = start;
            }
            // 移動方法の番号は拡張編集と同じ(加減速移動の103は加減速移動に加速と減速を付けたもの)、拡張編集にない移動は直線移動にする
            int exoMode = mode == AnimationMode.補完移動 || mode == AnimationMode.回転 ? 1 : (int)mode;
            // For example, "100.0,200.0,1".
            return value.ToString(format) + "," + value2.Value.ToString(format) + "," + exoMode;
        }

        /// <summary>
        /// Lua の文字列リテラルの中身にする。\ を重ね、Shift-JIS で2バイト目が \ になる文字(ソ、表など)には、
        /// その \ がエスケープにならないように \ を1つ足す。
        /// </summary>
        private static string luaString(string s)
        {
            var sjis = Encoding.GetEncoding("shift_jis");
            var result = new StringBuilder();
            foreach (char c in s)
            {
                // A single backslash becomes two, so "a\b" becomes "a\\b".
                result.Append(c == '\\' ? "\\\\" : c.ToString());
                byte[] b = sjis.GetBytes(c.ToString());
                if (b.Length == 2 && b[1] == 0x5C) result.Append('\\');
            }
            return result.ToString();
        }

        private static string exoColor(Color c)
        {
            // Lower-case hex RGB with alpha dropped, so white becomes ffffff.
            return c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");
        }

        /// <summary>
        /// exo の1オブジェクト。フィルタの節を順に番号を付けて書く。
        /// </summary>
        private class ExoObject
        {
            StringBuilder exo;
            int index;
            /// <summary>
            /// Starts at 0 for each object, so its first section is [index.0]; the order of Section
            /// calls is the order of the filters.
            /// </summary>
            int section;

            public ExoObject(StringBuilder exo, int index)
            {
                this.exo = exo;
                this.index = index;
            }

            public void Header(int start, int end, int layer, bool isAudio)
            {
                // An item shorter than one frame has an end frame below its start; the clamp keeps
                // it at one frame, so start 10 and end 9 gives end=10.
                exo.Append("[" + index + "]\r\nstart=" + start + "\r\nend=" + Math.Max(start, end) + "\r\nlayer=" + layer + "\r\noverlay=1\r\n" + (isAudio ? "audio=1\r\n" : "camera=0\r\n"));
            }

            public void Section(string name, params string[] values)
            {
                exo.Append("[" + index + "." + section++ + "]\r\n_name=" + name + "\r\n");
                foreach (var v in values) exo.Append(v + "\r\n");
            }

            /// <summary>
            /// 左右反転
            /// </summary>
            public void Reverse(bool isReversed)
            {
                // Nothing is written when not reversed, so section numbers stay consecutive.
                if (isReversed) Section("反転", "上下反転=0", "左右反転=1", "輝度反転=0", "色相反転=0", "透明度反転=0");
            }

            public void Fade(string name, double fadeIn, double fadeOut)
            {
                // The section is written only when either fade is positive.
                if (fadeIn > 0 || fadeOut > 0) Section(name, "イン=" + fadeIn.ToString("F2"), "アウト=" + fadeOut.ToString("F2"));
            }
        }
    }
}
