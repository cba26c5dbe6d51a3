/*
 * Builds a character's standing picture from numbered part images and animates it. Every property
 * setter goes through set<T>, which calls refresh unless NoRefresh is true. refresh chooses a
 * number for each layer (the explicit value, then the 全 set row, then the defaults), asks
 * getAnimation for the matching files in layerOrder, and composites them in software into a Pix
 * buffer, adding an outline if one is set. The composite is cached under its path list. After
 * that, refresh places the accessory and mark images and builds the canvas transform from the
 * entrance and exit effects, jumps, walking, floating and shaking, all driven by CurrentPosition
 * and FacePosition. The static caches for folder listings, decoded pixels, prop bitmaps and
 * composites are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// CharacterObjectPlayer.xaml の相互作用ロジック
    /// キャラ素材(キャラ素材フォルダ[\キャラ]\素材名\パーツ名\番号.png)から立ち絵を描画する。
    /// 番号a～e.png: 目パチ・口パクのコマ、番号k.png: 口補正付き、番号m.png: 眉込み、番号z.png: 乗算合成、
    /// 髪\番号-15.png: 目の上に半透明で重ねる髪、後\番号u9～u1.png: 後ろに組むパーツ(奥から)、後\番号m1～9.png: 前に組むパーツ
    /// </summary>
    public partial class CharacterObjectPlayer : UserControl
    {
        /// <summary>
        /// getAnimationの返す画像1枚
        /// </summary>
        public class AnimationResult
        {
            /// <summary>
            /// These are bit flags that refresh tests with &amp;. PartsNotFound marks the
            /// placeholder result, which has no Path; refresh filters it out before compositing.
            /// </summary>
            [Flags]
            public enum AdditionalInfo
            {
                None = 0,
                PartsNotFound = 1,
                HasKuchiHosei = 2,
                HasMayu = 4,
                IsMultiplyBlendParts = 8,
                HasHairOpacity = 16,
            }
            public string Path { get; set; }
            public AdditionalInfo Info { get; set; }
        }

        /// <summary>
        /// 描画するレイヤーの順番(奥から)。顔2は顔の乗算パーツ
        /// </summary>
        private static readonly string[] layerOrder = { "後", "体", "顔", "髪", "眉", "目", "口", "髪2", "他", "前", "顔2" };

        /// <summary>
        /// trueの間は値を変えても再描画しない。falseに戻すと一度再描画する
        /// </summary>
        public bool NoRefresh { get { return noRefresh; } set { noRefresh = value; if (!value) refresh(); } }
        private bool noRefresh = false;

        /// <summary>
        /// Every setter from here on stores the value and recomposes at once. Assigning many
        /// properties in a row therefore refreshes after each one, unless NoRefresh is true during
        /// the batch.
        /// </summary>
        public string BasePath { get { return basePath; } set { set(ref basePath, value); } }
        private string basePath = "";
        public string CharacterName { get { return characterName; } set { set(ref characterName, value); } }
        private string characterName = "";
        /// <summary>
        /// The dictionary is keyed by the integer part of All. A null dictionary just means no set
        /// row is found, and the per-part defaults are used instead.
        /// </summary>
        public Dictionary<int, COAllPartsSet> AllPartsSet { get { return allPartsSet; } set { set(ref allPartsSet, value); } }
        private Dictionary<int, COAllPartsSet> allPartsSet;

        /// <summary>
        /// Length and CurrentPosition time the entrance and exit effects, blinking and lip sync.
        /// FacePosition times the face-change jump and the mark. Lip sync only runs while
        /// FacePosition is below both VoiceLength and FaceLength.
        /// </summary>
        public TimeSpan Length { get { return length; } set { set(ref length, value); } }
        private TimeSpan length;
        public TimeSpan CurrentPosition { get { return currentPosition; } set { set(ref currentPosition, value); } }
        private TimeSpan currentPosition;
        public TimeSpan VoiceLength { get { return voiceLength; } set { set(ref voiceLength, value); } }
        private TimeSpan voiceLength;
        public TimeSpan FacePosition { get { return facePosition; } set { set(ref facePosition, value); } }
        private TimeSpan facePosition;
        public TimeSpan FaceLength { get { return faceLength; } set { set(ref faceLength, value); } }
        private TimeSpan faceLength;

        /// <summary>
        /// The Def values are the last fallback in number(). The face has no default of its own and
        /// falls back to 0.
        /// </summary>
        public double DefBack { get { return defBack; } set { set(ref defBack, value); } }
        private double defBack;
        public double DefBody { get { return defBody; } set { set(ref defBody, value); } }
        private double defBody;
        public double DefMayu { get { return defMayu; } set { set(ref defMayu, value); } }
        private double defMayu;
        public double DefEye { get { return defEye; } set { set(ref defEye, value); } }
        private double defEye;
        public double DefMouth { get { return defMouth; } set { set(ref defMouth, value); } }
        private double defMouth;
        public double DefEtc { get { return defEtc; } set { set(ref defEtc, value); } }
        private double defEtc;

        /// <summary>
        /// 全(セット.txtの番号、または全\番号.png)。0は指定なし
        /// </summary>
        public double All { get { return all; } set { set(ref all, value); } }
        private double all;
        /// <summary>
        /// 各パーツの番号。nullはセット、無ければデフォルト値を使う
        /// </summary>
        public double? Face { get { return face; } set { set(ref face, value); } }
        private double? face;
        public double? Back { get { return back; } set { set(ref back, value); } }
        private double? back;
        public double? Body { get { return body; } set { set(ref body, value); } }
        private double? body;
        public double? Mayu { get { return mayu; } set { set(ref mayu, value); } }
        private double? mayu;
        public double? Eye { get { return eye; } set { set(ref eye, value); } }
        private double? eye;
        public double? Mouth { get { return mouth; } set { set(ref mouth, value); } }
        private double? mouth;
        public double? Etc { get { return etc; } set { set(ref etc, value); } }
        private double? etc;

        /// <summary>
        /// アクセサリー(小道具\アクセサリ\(番号-1).png、後ろは(番号-1)u.png)。0はなし
        /// </summary>
        public double Accessory { get { return accessory; } set { set(ref accessory, value); } }
        private double accessory;
        public double AccessoryX { get { return accessoryX; } set { set(ref accessoryX, value); } }
        private double accessoryX;
        public double AccessoryY { get { return accessoryY; } set { set(ref accessoryY, value); } }
        private double accessoryY;
        /// <summary>
        /// アクセサリーの大きさ(%)
        /// </summary>
        public double AccessoryZoom { get { return accessoryZoom; } set { set(ref accessoryZoom, value); } }
        /// <summary>
        /// The value is in percent and is divided by 100 before it is used as a scale.
        /// </summary>
        private double accessoryZoom = 100;
        public bool IsAccessoryReversed { get { return isAccessoryReversed; } set { set(ref isAccessoryReversed, value); } }
        private bool isAccessoryReversed;
        /// <summary>
        /// アクセサリーの色相(度)
        /// </summary>
        public double AccessoryShikisou { get { return accessoryShikisou; } set { set(ref accessoryShikisou, value); } }
        private double accessoryShikisou;

        /// <summary>
        /// 登場・退場エフェクト 0:なし 1:フェード 2:歩き 3:跳ね 4:ジャンプ
        /// </summary>
        public double StartingEffect { get { return startingEffect; } set { set(ref startingEffect, value); } }
        private double startingEffect;
        public double EndingEffect { get { return endingEffect; } set { set(ref endingEffect, value); } }
        private double endingEffect;
        /// <summary>
        /// エフェクトの速さ。エフェクトは 10/速さ 秒かかる
        /// </summary>
        public double StartingSpeed { get { return startingSpeed; } set { set(ref startingSpeed, value); } }
        private double startingSpeed;
        public double EndingSpeed { get { return endingSpeed; } set { set(ref endingSpeed, value); } }
        private double endingSpeed;
        public bool InReversed { get { return inReversed; } set { set(ref inReversed, value); } }
        private bool inReversed;
        public bool OutReversed { get { return outReversed; } set { set(ref outReversed, value); } }
        private bool outReversed;
        /// <summary>
        /// 登場の始まり・退場の終わりの位置(定位置からのずれ)
        /// </summary>
        public double StartingEffectX { get { return startingEffectX; } set { set(ref startingEffectX, value); } }
        private double startingEffectX;
        public double StartingEffectY { get { return startingEffectY; } set { set(ref startingEffectY, value); } }
        private double startingEffectY;
        public double EndingEffectX { get { return endingEffectX; } set { set(ref endingEffectX, value); } }
        private double endingEffectX;
        public double EndingEffectY { get { return endingEffectY; } set { set(ref endingEffectY, value); } }
        private double endingEffectY;

        public double Zoom { get { return zoom; } set { set(ref zoom, value); } }
        /// <summary>
        /// Unlike the accessory and mark sizes, this is a plain factor: 1 means original size.
        /// </summary>
        private double zoom = 1;
        public double RotationAngle { get { return rotationAngle; } set { set(ref rotationAngle, value); } }
        private double rotationAngle;
        public bool IsReversedBase { get { return isReversedBase; } set { set(ref isReversedBase, value); } }
        private bool isReversedBase;
        public bool IsReversed { get { return isReversed; } set { set(ref isReversed, value); } }
        private bool isReversed;

        /// <summary>
        /// The heights are in pixels. When TsuneniArukiShindou is set, refresh adds |sin(2πt)|
        /// times BaseArukiTakasa as a constant bob, which gives two bounces per second.
        /// </summary>
        public double BaseArukiTakasa { get { return baseArukiTakasa; } set { set(ref baseArukiTakasa, value); } }
        private double baseArukiTakasa;
        public bool TsuneniArukiShindou { get { return tsuneniArukiShindou; } set { set(ref tsuneniArukiShindou, value); } }
        private bool tsuneniArukiShindou;
        public double BaseHaneTakasa { get { return baseHaneTakasa; } set { set(ref baseHaneTakasa, value); } }
        private double baseHaneTakasa;
        public double BaseJumpTakasa { get { return baseJumpTakasa; } set { set(ref baseJumpTakasa, value); } }
        private double baseJumpTakasa;
        public double BaseChakuchiMa { get { return baseChakuchiMa; } set { set(ref baseChakuchiMa, value); } }
        private double baseChakuchiMa;
        public double BaseCushionDo { get { return baseCushionDo; } set { set(ref baseCushionDo, value); } }
        private double baseCushionDo;

        /// <summary>
        /// Blinks start MepachiStart seconds in and repeat every MepachiSpan seconds. A span of 0
        /// or less turns blinking off.
        /// </summary>
        public double MepachiStart { get { return mepachiStart; } set { set(ref mepachiStart, value); } }
        private double mepachiStart;
        public double MepachiSpan { get { return mepachiSpan; } set { set(ref mepachiSpan, value); } }
        private double mepachiSpan;

        /// <summary>
        /// ShadowWidth is used both as the depth and as the blur radius of the shared shadow
        /// effect.
        /// </summary>
        public bool DropShadow { get { return dropShadow; } set { set(ref dropShadow, value); } }
        private bool dropShadow;
        public double ShadowWidth { get { return shadowWidth; } set { set(ref shadowWidth, value); } }
        private double shadowWidth;
        /// <summary>
        /// セリフなし表示(表示・非表示は呼び出し側がOpacityで行う)
        /// </summary>
        public bool SerifunashiHyouji { get; set; }

        /// <summary>
        /// Floating adds FuyuuDo * FuyuuA * sin(2πt / FuyuuSpan) to the vertical offset. It only
        /// runs when FuyuuSpan is positive.
        /// </summary>
        public double FuyuuDo { get { return fuyuuDo; } set { set(ref fuyuuDo, value); } }
        private double fuyuuDo;
        public double FuyuuA { get { return fuyuuA; } set { set(ref fuyuuA, value); } }
        private double fuyuuA;
        public double FuyuuSpan { get { return fuyuuSpan; } set { set(ref fuyuuSpan, value); } }
        private double fuyuuSpan;
        /// <summary>
        /// The width is rounded to whole pixels. Both the width and the color are part of the
        /// composite cache key, so changing either one recomposes the picture.
        /// </summary>
        public double FuchiWidth { get { return fuchiWidth; } set { set(ref fuchiWidth, value); } }
        private double fuchiWidth;
        public Color FuchiColor { get { return fuchiColor; } set { set(ref fuchiColor, value); } }
        private Color fuchiColor = Colors.Black;

        /// <summary>
        /// 顔の差分(差し絵)の着地の間・マーク・跳ね・震え
        /// </summary>
        public double ChakuchiMa { get { return chakuchiMa; } set { set(ref chakuchiMa, value); } }
        private double chakuchiMa;
        /// <summary>
        /// マーク(小道具\マーク\(番号-1).png)。0はなし
        /// </summary>
        public double Mark { get { return mark; } set { set(ref mark, value); } }
        private double mark;
        public double MarkX { get { return markX; } set { set(ref markX, value); } }
        private double markX;
        public double MarkY { get { return markY; } set { set(ref markY, value); } }
        private double markY;
        public double MarkZoom { get { return markZoom; } set { set(ref markZoom, value); } }
        private double markZoom = 100;
        /// <summary>
        /// マークの動き 0:なし 1:揺れ 2:描画開始位置から移動
        /// </summary>
        public double MarkEffect { get { return markEffect; } set { set(ref markEffect, value); } }
        private double markEffect;
        public double MarkEffectBaseX { get { return markEffectBaseX; } set { set(ref markEffectBaseX, value); } }
        private double markEffectBaseX;
        public double MarkEffectBaseY { get { return markEffectBaseY; } set { set(ref markEffectBaseY, value); } }
        private double markEffectBaseY;
        public double MarkEffectAngle { get { return markEffectAngle; } set { set(ref markEffectAngle, value); } }
        private double markEffectAngle;
        public double MarkSokudo { get { return markSokudo; } set { set(ref markSokudo, value); } }
        private double markSokudo;
        public bool IsMarkReversed { get { return isMarkReversed; } set { set(ref isMarkReversed, value); } }
        private bool isMarkReversed;
        public double MarkShikisou { get { return markShikisou; } set { set(ref markShikisou, value); } }
        private double markShikisou;
        public double MarkShadow { get { return markShadow; } set { set(ref markShadow, value); } }
        private double markShadow;
        /// <summary>
        /// JumpSpeed becomes a jump time of 10/JumpSpeed seconds, in the same way as effectSpan.
        /// FurueSpan is the largest shake offset, in pixels, in each direction.
        /// </summary>
        public int JumpTakasa { get { return jumpTakasa; } set { set(ref jumpTakasa, value); } }
        private int jumpTakasa;
        public int JumpSpeed { get { return jumpSpeed; } set { set(ref jumpSpeed, value); } }
        private int jumpSpeed;
        public int CushionDo { get { return cushionDo; } set { set(ref cushionDo, value); } }
        private int cushionDo;
        public int FurueSpan { get { return furueSpan; } set { set(ref furueSpan, value); } }
        private int furueSpan;

        /// <summary>
        /// 現在再生中の登場・退場エフェクト
        /// </summary>
        public AnimationStatus CurrentEffect
        {
            get
            {
                // The entrance is checked first, so it wins when the two windows overlap. With
                // Length 3 s and both speeds at 5 (2 s windows), position 1.5 s reports
                // StartingEffect, not EndingEffect.
                if (StartingEffect != 0 && CurrentPosition.TotalSeconds < effectSpan(StartingSpeed))
                    return AnimationStatus.StartingEffect;
                if (EndingEffect != 0 && (Length - CurrentPosition).TotalSeconds < effectSpan(EndingSpeed))
                    return AnimationStatus.EndingEffect;
                return AnimationStatus.None;
            }
        }

        /// <summary>
        /// Each instance keeps its own shadow objects. refresh updates their depth, blur and
        /// opacity instead of creating new ones.
        /// </summary>
        private readonly DropShadowEffect shadow = new DropShadowEffect { Opacity = 0.5 };
        private readonly DropShadowEffect markShadowEffect = new DropShadowEffect { ShadowDepth = 3 };

        public CharacterObjectPlayer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every property setter funnels through here. The field is updated even while noRefresh is
        /// set, so the next refresh picks up all the changes made in the meantime.
        /// </summary>
        private void set<T>(ref T field, T value)
        {
            field = value;
            if (!noRefresh) refresh();
        }

        private static double effectSpan(double speed)
        {
            // For example, speed 5 gives a 2-second effect. A speed of 0 or less gives 0, so the
            // effect window never opens and jump() returns at once.
            return speed > 0 ? 10 / speed : 0;
        }

        private string characterPath()
        {
            // キャラ\素材名\体\00.png があればその配置(CharacterObjectBaseSetting.GetAllPartsSetと同じ)
            string path = BasePath + "\\キャラ\\" + CharacterName;
            return exists(path + "\\体\\00.png") ? path : BasePath + "\\" + CharacterName;
        }

        /// <summary>
        /// 指定パーツ・番号の現在位置での画像を返す。無ければPartsNotFoundの1件を返す
        /// </summary>
        public List<AnimationResult> getAnimation(string parts, int number)
        {
            var ret = new List<AnimationResult>();
            // 前 reads from the 後 folder and 髪2 from the 髪 folder. The number is padded to two
            // digits: eye number 3 gives the prefix "…\目\03".
            string head = characterPath() + "\\" + (parts == "前" ? "後" : parts == "髪2" ? "髪" : parts) + "\\" + number.ToString("D2");
            Action<string, AnimationResult.AdditionalInfo> add = (path, info) =>
            {
                // Only files that exist are added. A part with no matching file returns the
                // PartsNotFound placeholder instead.
                if (exists(path)) ret.Add(new AnimationResult { Path = path, Info = info });
            };
            switch (parts)
            {
                case "前":
                    // m1 to m9 are added in ascending order, so higher suffixes are drawn later
                    // and end up on top.
                    for (int i = 1; i <= 9; i++) add(head + "m" + i + ".png", AnimationResult.AdditionalInfo.None);
                    break;
                case "髪2":
                    // The -15 file is flagged HasHairOpacity, which makes refresh draw it at 0.5
                    // opacity over the eyes.
                    add(head + "-15.png", AnimationResult.AdditionalInfo.HasHairOpacity);
                    break;
                case "目":
                case "口":
                    {
                        // 目は目パチ、口はセリフの間の口パクで 番号→a→…→e→…→a と往復する(コマはCurrentPositionで決まる)
                        var frames = new List<string> { head + ".png" };
                        foreach (char c in "abcde")
                        {
                            if (exists(head + c + ".png")) frames.Add(head + c + ".png");
                        }
                        // n counts the extra frames. With the base image plus a, b and c, n is 3.
                        // With no letter frames, n is 0 and the base image is always used.
                        int n = frames.Count - 1;
                        double step = 0;
                        var setting = AppSetting.GetInstance();
                        if (parts == "目")
                        {
                            double t = CurrentPosition.TotalSeconds - MepachiStart;
                            // The blink runs through the whole back-and-forth cycle during the
                            // first MepachiTime seconds of each span. With MepachiTime 0.2,
                            // MepachiSpan 4 and n 2, t % 4 = 0.1 gives step 0.1/0.2*4 = 2, which
                            // is the farthest frame.
                            if (MepachiSpan > 0 && t >= 0 && t % MepachiSpan < setting.MepachiTime)
                                step = t % MepachiSpan / setting.MepachiTime * 2 * n;
                        }
                        else if (FacePosition < VoiceLength && FacePosition < FaceLength)
                        {
                            // The mouth cycles at a rate set by KuchipakuSpeed over absolute
                            // playback time. Outside the voice window, step stays 0 and the closed
                            // base frame is shown.
                            step = CurrentPosition.TotalSeconds * setting.KuchipakuSpeed;
                        }
                        // k runs from 0 to 2n-1 and is folded back at n. For n = 3, k values
                        // 0,1,2,3,4,5 pick frames 0,1,2,3,2,1, so the sequence is base, a, b, c,
                        // b, a.
                        int k = n == 0 ? 0 : (int)step % (2 * n);
                        add(frames[k <= n ? k : 2 * n - k], AnimationResult.AdditionalInfo.None);
                    }
                    break;
                default:
                    if (parts == "後")
                    {
                        // u9 to u1 are added before the main back image, so the part with the
                        // highest number is drawn furthest back.
                        for (int i = 9; i >= 1; i--) add(head + "u" + i + ".png", AnimationResult.AdditionalInfo.None);
                    }
                    // Only one main image is used. k.png takes precedence over m.png, which takes
                    // precedence over the plain .png. Its flag then tells refresh whether the
                    // eyebrow layer should be dropped.
                    if (exists(head + "k.png"))
                        add(head + "k.png", AnimationResult.AdditionalInfo.HasKuchiHosei);
                    else if (exists(head + "m.png"))
                        add(head + "m.png", AnimationResult.AdditionalInfo.HasMayu);
                    else
                        add(head + ".png", AnimationResult.AdditionalInfo.None);
                    // The multiply image is added as well as the main image, not instead of it.
                    // For the face, refresh moves it to the 顔2 slot.
                    add(head + "z.png", AnimationResult.AdditionalInfo.IsMultiplyBlendParts);
                    break;
            }
            if (ret.Count == 0)
            {
                ret.Add(new AnimationResult { Info = AnimationResult.AdditionalInfo.PartsNotFound });
            }
            return ret;
        }

        private int number(string layer, COAllPartsSet set)
        {
            switch (layer)
            {
                case "後":
                case "前":
                    // Each part falls back from its own property, to the set row, to the default.
                    // For example, with Eye null, set.Eye 3 and DefEye 1, the eye uses 3. With no
                    // set row, it uses 1.
                    return (int)(Back ?? set?.Back ?? DefBack);
                case "体":
                case "髪":
                case "髪2":
                    return (int)(Body ?? set?.Body ?? DefBody);
                case "顔":
                case "顔2":
                    return (int)(Face ?? set?.Face ?? 0);
                case "眉":
                    return (int)(Mayu ?? set?.Eyebrow ?? DefMayu);
                case "目":
                    return (int)(Eye ?? set?.Eye ?? DefEye);
                case "口":
                    return (int)(Mouth ?? set?.Mouth ?? DefMouth);
                default:
                    return (int)(Etc ?? set?.Etc ?? DefEtc);
            }
        }

        private void refresh()
        {
            //パーツを集める
            var layers = new List<KeyValuePair<string, AnimationResult>>();
            // An empty CharacterName leaves layers empty. The composite is then 0×0 and no
            // character image is shown.
            if (!string.IsNullOrEmpty(CharacterName))
            {
                COAllPartsSet set = null;
                // The set row is only looked up for a positive All. When it is missing, set stays
                // null and number() skips straight to the defaults.
                if (All > 0) AllPartsSet?.TryGetValue((int)All, out set);
                string allPicture = characterPath() + "\\全\\" + ((int)All).ToString("D2") + ".png";
                // A full-body 全 picture is used only when All is positive, no set row exists for
                // it, and the file is present. Otherwise the picture is built part by part.
                if (set == null && All > 0 && exists(allPicture))
                {
                    layers.Add(new KeyValuePair<string, AnimationResult>("全", new AnimationResult { Path = allPicture }));
                }
                else
                {
                    foreach (string layer in layerOrder)
                    {
                        // 顔2 asks for the face parts a second time. The filter below keeps the
                        // plain face in 顔 and the multiply face in 顔2, so the multiply face is
                        // drawn last.
                        foreach (var x in getAnimation(layer == "顔2" ? "顔" : layer, number(layer, set)))
                        {
                            layers.Add(new KeyValuePair<string, AnimationResult>(layer, x));
                        }
                    }
                }
            }
            // 眉込みのパーツがあれば眉は描かず、顔の乗算パーツは最後(顔2)に描く
            bool hasMayu = layers.Any(x => (x.Value.Info & AnimationResult.AdditionalInfo.HasMayu) != 0);
            // Multiply parts of the other layers are not moved. They stay at their own layer's
            // position in the drawing order.
            var parts = layers.Where(x =>
            {
                var info = x.Value.Info;
                bool multiply = (info & AnimationResult.AdditionalInfo.IsMultiplyBlendParts) != 0;
                return (info & AnimationResult.AdditionalInfo.PartsNotFound) == 0
                    && !(x.Key == "眉" && hasMayu)
                    && !(x.Key == "顔" && multiply) && !(x.Key == "顔2" && !multiply);
            }).Select(x => x.Value).ToList();

            //重ねる(口パク・目パチのコマごとに重ね直さないよう、重ねた結果を覚えておく)
            string key = string.Join("|", parts.Select(x => x.Path)) + "|" + FuchiWidth + FuchiColor;
            BitmapSource composed;
            if (!composedCache.TryGetValue(key, out composed))
            {
                // Once the cache has more than 30 entries, it is emptied completely rather than
                // trimmed.
                if (composedCache.Count > 30) composedCache.Clear();
                var images = parts.Select(x => load(x.Path)).ToList();
                // The canvas is as large as the widest and the tallest part. An empty part list
                // gives a 0×0 buffer.
                var pix = new Pix(images.Select(x => x.W).DefaultIfEmpty(0).Max(), images.Select(x => x.H).DefaultIfEmpty(0).Max());
                for (int i = 0; i < parts.Count; i++)
                {
                    // Each part is centered using integer division. A 300-pixel-wide part on a
                    // 400-pixel canvas is drawn at x = 50.
                    draw(pix, images[i], (pix.W - images[i].W) / 2, (pix.H - images[i].H) / 2,
                        (parts[i].Info & AnimationResult.AdditionalInfo.HasHairOpacity) != 0 ? 0.5 : 1,
                        (parts[i].Info & AnimationResult.AdditionalInfo.IsMultiplyBlendParts) != 0);
                }
                int r = (int)Math.Round(FuchiWidth);
                if (r > 0 && pix.W > 0)
                {
                    // The outline makes the buffer 2r pixels larger in each dimension, so the
                    // character's canvas grows by the same amount.
                    pix = outline(pix, r, FuchiColor);
                }
                // A 0×0 buffer turns into a null source. That null is cached too, and the canvas
                // size then falls back to 0.
                composed = toSource(pix);
                composedCache[key] = composed;
            }
            characterImage.Source = composed;
            characterCanvas.Width = composed?.PixelWidth ?? 0;
            characterCanvas.Height = composed?.PixelHeight ?? 0;
            double w = characterCanvas.Width;
            double h = characterCanvas.Height;

            //アクセサリー
            string accessoryPath = BasePath + "\\小道具\\アクセサリ\\" + ((int)Accessory - 1).ToString("D2");
            // Both accessory images receive the same center, zoom, flip and hue, so the front and
            // back parts line up.
            placeProp(backAccessoryImage, Accessory > 0 ? accessoryPath + "u.png" : null, AccessoryShikisou, w / 2 + AccessoryX, h / 2 + AccessoryY, AccessoryZoom / 100, IsAccessoryReversed, 0);
            placeProp(accessoryImage, Accessory > 0 ? accessoryPath + ".png" : null, AccessoryShikisou, w / 2 + AccessoryX, h / 2 + AccessoryY, AccessoryZoom / 100, IsAccessoryReversed, 0);

            //動き
            double t = CurrentPosition.TotalSeconds;
            double dx = 0, dy = 0, squash = 1, opacity = 1;
            var effect = CurrentEffect;
            if (effect != AnimationStatus.None)
            {
                bool starting = effect == AnimationStatus.StartingEffect;
                // 0:始まり(終わり)の位置 1:定位置
                double p = starting ? t / effectSpan(StartingSpeed) : (Length.TotalSeconds - t) / effectSpan(EndingSpeed);
                dx += (1 - p) * (starting ? StartingEffectX : EndingEffectX);
                dy += (1 - p) * (starting ? StartingEffectY : EndingEffectY);
                switch ((int)(starting ? StartingEffect : EndingEffect))
                {
                    case 1:
                        opacity = p;
                        break;
                    case 2:
                        // Walking makes four bounces over the effect, and hopping makes three.
                        // Both reach height 0 when p is 1.
                        dy -= Math.Abs(Math.Sin(p * Math.PI * 4)) * BaseArukiTakasa;
                        break;
                    case 3:
                        dy -= Math.Abs(Math.Sin(p * Math.PI * 3)) * BaseHaneTakasa;
                        break;
                    case 4:
                        // Only the exit jump is drawn here, as a single arc. The entrance jump is
                        // handled below by jump(), which also adds the landing squash.
                        if (!starting) dy -= Math.Sin(p * Math.PI) * BaseJumpTakasa;
                        break;
                }
            }
            // This runs whenever the entrance effect is set to jump, whether or not CurrentEffect
            // is still active. jump() itself stops after the jump span plus the landing pause.
            if ((int)StartingEffect == 4)
            {
                jump(t, effectSpan(StartingSpeed), BaseJumpTakasa, BaseChakuchiMa, BaseCushionDo, ref dy, ref squash);
            }
            // The face-change jump is timed from FacePosition, and it adds to any entrance jump
            // that is still running.
            jump(FacePosition.TotalSeconds, JumpSpeed > 0 ? 10.0 / JumpSpeed : 0, JumpTakasa, ChakuchiMa, CushionDo, ref dy, ref squash);
            if (TsuneniArukiShindou)
            {
                dy -= Math.Abs(Math.Sin(t * Math.PI * 2)) * BaseArukiTakasa;
            }
            if (FuyuuSpan > 0)
            {
                dy += FuyuuDo * FuyuuA * Math.Sin(t / FuyuuSpan * Math.PI * 2);
            }
            if (FurueSpan > 0)
            {
                // The seed changes 30 times a second, so the shake holds still within each 1/30 s
                // and gives the same offset for the same time. Next's upper bound is exclusive, so
                // the range is -FurueSpan to +FurueSpan inclusive.
                var random = new Random((int)(t * 30));
                dx += random.Next(-FurueSpan, FurueSpan + 1);
                dy += random.Next(-FurueSpan, FurueSpan + 1);
            }
            // The flips are combined with XOR, so any two active flips cancel each other.
            bool reversed = IsReversed ^ IsReversedBase
                ^ (effect == AnimationStatus.StartingEffect && InReversed) ^ (effect == AnimationStatus.EndingEffect && OutReversed);

            // 反転・着地のつぶれ → 動き → 拡大(左上基準) → 回転(中心基準)。Width/Heightは拡大後の大きさ
            // (ホイールで負になった拡大率は0とする。負のWidthは例外になる)
            double zoom = Math.Max(Zoom, 0);
            Width = w * zoom;
            Height = h * zoom;
            var g = new TransformGroup();
            // Flip and squash are scaled around the bottom center, so the feet stay on the
            // baseline while the body squashes.
            g.Children.Add(new ScaleTransform(reversed ? -1 : 1, squash, w / 2, h));
            g.Children.Add(new TranslateTransform(dx, dy));
            g.Children.Add(new ScaleTransform(zoom, zoom));
            // The rotation center uses Width and Height, which are already zoomed, because the
            // zoom is applied before the rotation in this group.
            g.Children.Add(new RotateTransform(RotationAngle, Width / 2, Height / 2));
            characterCanvas.RenderTransform = g;
            characterCanvas.Opacity = opacity;
            // A larger ShadowWidth moves the shadow further and blurs it more at the same time.
            shadow.ShadowDepth = ShadowWidth;
            shadow.BlurRadius = ShadowWidth;
            characterCanvas.Effect = DropShadow ? shadow : null;

            //マーク(位置は立ち絵の中心から)
            double ft = FacePosition.TotalSeconds, mx = MarkX, my = MarkY, angle = 0;
            if ((int)MarkEffect == 1)
            {
                // The mark swings by ±MarkEffectAngle degrees with a period of 10/MarkSokudo
                // seconds.
                angle = MarkEffectAngle * Math.Sin(ft * MarkSokudo / 10 * Math.PI * 2);
            }
            if ((int)MarkEffect == 2 && MarkSokudo > 0 && ft < 10 / MarkSokudo)
            {
                // The mark moves in a straight line from the base point to (MarkX, MarkY) over
                // 10/MarkSokudo seconds. With speed 5, at ft = 1 s it is halfway. After that it
                // stays at MarkX, MarkY.
                mx = MarkEffectBaseX + (MarkX - MarkEffectBaseX) * ft * MarkSokudo / 10;
                my = MarkEffectBaseY + (MarkY - MarkEffectBaseY) * ft * MarkSokudo / 10;
            }
            // The mark is positioned from the zoomed center (Width, Height), not the unzoomed one,
            // and it uses the same file-number offset of 1 as the accessory.
            placeProp(markImage, Mark > 0 ? BasePath + "\\小道具\\マーク\\" + ((int)Mark - 1).ToString("D2") + ".png" : null,
                MarkShikisou, Width / 2 + mx, Height / 2 + my, MarkZoom / 100, IsMarkReversed, angle);
            markShadowEffect.Opacity = Math.Min(MarkShadow, 1);
            markImage.Effect = MarkShadow > 0 ? markShadowEffect : null;
        }

        /// <summary>
        /// 跳ねて(span秒)着地し、着地の間(ma秒)だけ縦につぶれる
        /// </summary>
        private static void jump(double time, double span, double height, double ma, double cushion, ref double dy, ref double squash)
        {
            // A zero height, a span of 0 or less, or a negative time adds nothing. A zero landing
            // pause skips the squash branch, so there is never a division by ma = 0.
            if (height == 0 || span <= 0 || time < 0) return;
            if (time < span)
                dy -= Math.Sin(time / span * Math.PI) * height;
            else if (time < span + ma)
                squash -= cushion / 200 * Math.Sin((time - span) / ma * Math.PI);
        }

        /// <summary>
        /// アクセサリー・マークの画像を(x, y)を中心に置く
        /// </summary>
        private static void placeProp(Image image, string path, double hue, double x, double y, double zoom, bool reversed, double angle)
        {
            // A null or missing path clears the image and returns before any layout is done.
            image.Source = path != null && exists(path) ? propSource(path, hue) : null;
            if (image.Source == null) return;
            double w = image.Source.Width, h = image.Source.Height;
            // The top-left corner is offset by half the image size, so (x, y) is the image's
            // center. A 40×20 image at (100, 50) goes to (80, 40).
            Canvas.SetLeft(image, x - w / 2);
            Canvas.SetTop(image, y - h / 2);
            var g = new TransformGroup();
            // A negative X scale mirrors the image around its center. Zoom and rotation also pivot
            // on the center, so the image stays centered at (x, y).
            g.Children.Add(new ScaleTransform(reversed ? -zoom : zoom, zoom, w / 2, h / 2));
            g.Children.Add(new RotateTransform(angle, w / 2, h / 2));
            image.RenderTransform = g;
        }

        /// <summary>
        /// BGRA(アルファは乗算なし)の画素
        /// </summary>
        private class Pix
        {
            /// <summary>
            /// P holds W*H*4 bytes, and the pixel at (x, y) starts at (y*W + x)*4.
            /// </summary>
            public int W, H;
            public byte[] P;
            public Pix(int w, int h) { W = w; H = h; P = new byte[w * h * 4]; }
        }

        /// <summary>
        /// These caches are static and shared by all players. pixCache and propCache are emptied
        /// once they exceed 100 entries.
        /// </summary>
        private static readonly Dictionary<string, Pix> pixCache = new Dictionary<string, Pix>();
        private static readonly Dictionary<string, BitmapSource> propCache = new Dictionary<string, BitmapSource>();
        private static readonly Dictionary<string, BitmapSource> composedCache = new Dictionary<string, BitmapSource>();
        private static readonly Dictionary<string, KeyValuePair<DateTime, HashSet<string>>> folderCache = new Dictionary<string, KeyValuePair<DateTime, HashSet<string>>>();

        /// <summary>
        /// ファイルがあるか。再生中は毎コマ呼ばれるので、フォルダのファイル名を1秒ごとに読み直して調べる
        /// </summary>
        private static bool exists(string path)
        {
            try
            {
                string folder = Path.GetDirectoryName(path);
                KeyValuePair<DateTime, HashSet<string>> files;
                // Each folder is listed at most once per second. Files added or removed within
                // that second are not seen until the listing is read again.
                if (!folderCache.TryGetValue(folder, out files) || (DateTime.Now - files.Key).TotalSeconds > 1)
                {
                    files = new KeyValuePair<DateTime, HashSet<string>>(DateTime.Now, new HashSet<string>(
                        Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName) : new string[0], StringComparer.OrdinalIgnoreCase));
                    folderCache[folder] = files;
                }
                return files.Value.Contains(Path.GetFileName(path));
            }
            catch (Exception)
            {
                // Any failure, such as a path that cannot be parsed, is reported as "file does not
                // exist".
                return false;
            }
        }

        /// <summary>
        /// 画像を読む。読めない画像は大きさ0にする(毎コマ例外にしない)
        /// </summary>
        private static Pix load(string path)
        {
            // The key includes the last-write time, so a file edited on disk gets a new entry and
            // is decoded again.
            string key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
            Pix pix;
            if (!pixCache.TryGetValue(key, out pix))
            {
                if (pixCache.Count > 100) pixCache.Clear();
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        // Only the first frame is used. With OnLoad the pixels are decoded
                        // straight away, so the stream can be disposed once the using block ends.
                        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad).Frames[0];
                        var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                        pix = new Pix(bgra.PixelWidth, bgra.PixelHeight);
                        bgra.CopyPixels(pix.P, pix.W * 4, 0);
                    }
                }
                catch (Exception)
                {
                    // A file that cannot be decoded is cached as 0×0, so it is not tried again
                    // until its write time changes. draw then just skips it.
                    pix = new Pix(0, 0);
                }
                pixCache[key] = pix;
            }
            return pix;
        }

        private static BitmapSource propSource(string path, double hue)
        {
            string key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks + "|" + hue;
            BitmapSource source;
            if (!propCache.TryGetValue(key, out source))
            {
                if (propCache.Count > 100) propCache.Clear();
                // With a hue of 0, the pixels are used unchanged and no copy is made.
                source = toSource(hue == 0 ? load(path) : shiftHue(load(path), hue));
                propCache[key] = source;
            }
            return source;
        }

        private static BitmapSource toSource(Pix pix)
        {
            // A zero-sized buffer gives null rather than a bitmap, which callers treat as "no
            // image".
            if (pix.W == 0 || pix.H == 0) return null;
            var source = BitmapSource.Create(pix.W, pix.H, 96, 96, PixelFormats.Bgra32, null, pix.P, pix.W * 4);
            // Freezing makes the bitmap immutable, so the same instance can be handed out from the
            // static caches.
            source.Freeze();
            return source;
        }

        /// <summary>
        /// srcをdstの(ox, oy)に重ねる(通常または乗算)
        /// </summary>
        private static void draw(Pix dst, Pix src, int ox, int oy, double opacity, bool multiply)
        {
            for (int y = 0; y < src.H; y++)
            {
                for (int x = 0; x < src.W; x++)
                {
                    // No bounds check is done here. The offsets must keep src inside dst, which
                    // both refresh and outline do by using the largest size or a padded size.
                    int si = (y * src.W + x) * 4, di = ((y + oy) * dst.W + x + ox) * 4;
                    double sa = src.P[si + 3] / 255.0 * opacity;
                    // Transparent pixels are skipped. For multiply, a fully opaque white pixel is
                    // skipped too, since multiplying by white would leave dst unchanged.
                    if (sa <= 0 || (multiply && src.P[si] == 255 && src.P[si + 1] == 255 && src.P[si + 2] == 255 && sa == 1)) continue;
                    // This is source-over alpha. A half-transparent pixel over a fully opaque one
                    // gives ra = 1.
                    double da = dst.P[di + 3] / 255.0, ra = sa + (1 - sa) * da;
                    for (int c = 0; c < 3; c++)
                    {
                        double sc = src.P[si + c] / 255.0, dc = dst.P[di + c] / 255.0;
                        double b = multiply ? sc * dc : sc;
                        // The color is the weighted mix divided by ra, which un-premultiplies it.
                        // For example, normal white at sa 0.5 over opaque black gives (0.5*1*1 + 0
                        // + 0.5*1*0)/1 = 0.5, which becomes byte 128.
                        dst.P[di + c] = clamp(255 * (sa * da * b + sa * (1 - da) * sc + (1 - sa) * da * dc) / ra);
                    }
                    dst.P[di + 3] = clamp(255 * ra);
                }
            }
        }

        /// <summary>
        /// 縁取り:アルファをr画素広げて縁の色で塗り、その上に元の画像を重ねる
        /// </summary>
        private static Pix outline(Pix src, int r, Color color)
        {
            // The buffer is padded by r on every side. A 100×80 image with r = 3 becomes 106×86.
            var dst = new Pix(src.W + r * 2, src.H + r * 2);
            // wide holds the alpha spread horizontally over 2r+1 columns, still one row per source
            // row. The second pass spreads it vertically, so the result is a square of half-width
            // r.
            var wide = new byte[dst.W * src.H];
            for (int y = 0; y < src.H; y++)
            {
                for (int x = 0; x < src.W; x++)
                {
                    byte a = src.P[(y * src.W + x) * 4 + 3];
                    for (int i = 0; i <= r * 2; i++)
                    {
                        // Keeping the maximum means a pixel takes the strongest alpha of any
                        // source pixel within reach.
                        if (wide[y * dst.W + x + i] < a) wide[y * dst.W + x + i] = a;
                    }
                }
            }
            for (int y = 0; y < src.H; y++)
            {
                for (int x = 0; x < dst.W; x++)
                {
                    byte a = wide[y * dst.W + x];
                    for (int i = 0; a > 0 && i <= r * 2; i++)
                    {
                        int di = ((y + i) * dst.W + x) * 4;
                        // Where outline pixels overlap, the one with the higher alpha wins.
                        if (dst.P[di + 3] >= a) continue;
                        dst.P[di] = color.B;
                        dst.P[di + 1] = color.G;
                        dst.P[di + 2] = color.R;
                        dst.P[di + 3] = a;
                    }
                }
            }
            // The original is drawn back at offset (r, r), which puts it exactly inside the
            // border.
            draw(dst, src, r, r, 1, false);
            return dst;
        }

        /// <summary>
        /// 色相をdegree度回す
        /// </summary>
        private static Pix shiftHue(Pix src, double degree)
        {
            // This rotates colors around the gray axis using the luminance weights .213, .715 and
            // .072. At 0 degrees, c = 1 and s = 0, so the diagonal is 1 (for example .213 + .787)
            // and every other entry is 0, which leaves colors unchanged.
            double c = Math.Cos(degree * Math.PI / 180), s = Math.Sin(degree * Math.PI / 180);
            double[] m = {
                .213 + c * .787 - s * .213, .715 - c * .715 - s * .715, .072 - c * .072 + s * .928,
                .213 - c * .213 + s * .143, .715 + c * .285 + s * .140, .072 - c * .072 - s * .283,
                .213 - c * .213 - s * .787, .715 - c * .715 + s * .715, .072 + c * .928 + s * .072 };
            var dst = new Pix(src.W, src.H);
            for (int i = 0; i < src.P.Length; i += 4)
            {
                // Pixels are stored in B, G, R, A order, so R is read from offset 2 and written
                // back to offset 2.
                double r = src.P[i + 2], g = src.P[i + 1], b = src.P[i];
                dst.P[i + 2] = clamp(m[0] * r + m[1] * g + m[2] * b);
                dst.P[i + 1] = clamp(m[3] * r + m[4] * g + m[5] * b);
                dst.P[i] = clamp(m[6] * r + m[7] * g + m[8] * b);
                // Alpha is copied unchanged. Only the color channels are rotated.
                dst.P[i + 3] = src.P[i + 3];
            }
            return dst;
        }

        private static byte clamp(double v)
        {
            // Adding 0.5 makes the byte cast round to the nearest value: 127.5 becomes 128, while
            // -3 becomes 0 and 300 becomes 255.
            return (byte)Math.Max(0, Math.Min(255, v + 0.5));
        }
    }
}
