/*
 * Declares the shared enums and interfaces that the editor's other code uses for animation,
 * playback, timeline, text styling and voice settings. Undo support is split in two:
 * IUndoRedoCommand only reverses or repeats a change, while PropertyChangeCommandInterface
 * describes one property change on an UndoRedoSettingBase target by its undo and redo values.
 * Voice generation pairs IVoiceCreator with ISpeakableTextConverter. The converter is handed into
 * ConvertText, and the ReadableCharacter flags tell it which character classes to turn into
 * readings. ValuePair bundles three values of any types in one struct.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// Values are explicit and not in declaration order. 加減速移動 is 103, so sorting by value puts it
    /// after 回転 (10). No member has the value 7, so casting the integer 7 gives an unnamed value.
    /// </summary>
    public enum AnimationMode
    {
        None = 0,
        直線移動 = 1,
        加減速移動 = 103,
        曲線移動 = 2,
        瞬間移動 = 3,
        中間点無視 = 4,
        移動量指定 = 5,
        ランダム移動 = 6,
        反復移動 = 8,
        補完移動 = 9,
        回転 = 10,
    }
    public enum AnimationStatus
    {
        None,
        StartingEffect,
        EndingEffect,
    }
    public enum AnimationType
    {
        往復,
        片道,
    }
    public enum AutoResize
    {
        None,
        Both,
        WidthOnly,
        HeightOnly,
    }

    public enum DragMode
    {
        Normal,
        Left,
        Right,
    }

    public interface INotifyUndoPointCreated
    {
        event EventHandler<UndoPointCreatedArgs> UndoPointCreated;
    }

    public enum MouseMoveAction
    {
        None,
        ChangeRotation,
        ChangeZoom,
        ChangeDrowPosition,
    }

    public enum MoviePlayers
    {
        MediaElement,
        DirectShowVMR9,
        DirectShowEVR,
        MediaFoundation,
    }
    public enum OverThan
    {
        AdditionalItem,
        CharacterSozai,
        Jimaku,
        None,
    }
    public enum PlayStatus
    {
        Pause,
        Stop,
        Play,
    }

    public enum ProjectPreview
    {
        UIPreviewDS_VMR9,
        UIPreviewDS_EVR,
        UIPreviewME,
        DirectShowDES,
    }
    /// <summary>
    /// Undo/Redoさせたい変更を行う。
    /// </summary>
    public interface PropertyChangeCommandInterface
    {
        /// <summary>
        /// Both arguments are typed as object, so a consumer must cast them back to the type of the
        /// property named by PropertyName.
        /// </summary>
        object UndoArg { get; }
        object RedoArg { get; }
        UndoRedoSettingBase Target { get; }
        string PropertyName { get; }
        bool TryConnect(PropertyChangeCommandInterface target);
    }

    public interface ISoundPlayer
    {
        void Play();
        void Pause();
        void Stop();
        void Open(string FullPath);
        void Close();
        double Pan { get; set; }
        double Volume { get; set; }
        /// <summary>
        /// Position is a TimeSpan, so seeking is expressed as elapsed time rather than as frames or
        /// samples.
        /// </summary>
        TimeSpan Position { get; set; }
        event EventHandler MediaOpened;
    }
    internal interface IVoiceCreator
    {
        VoiceResult CreateVoice(string voice, VoiceParameter param, string text, string filePath);
        bool IsSpeakableText(string voiceArg, string text);
        /// <summary>
        /// The converter is a parameter, so the caller chooses which reading converter is used on
        /// each call.
        /// </summary>
        string ConvertText(string text, string voiceArg, bool isYokuyou, ISpeakableTextConverter converter);
    }

    internal interface ISpeakableTextConverter
    {
        /// <summary>
        /// format is a flags value, so one call can ask for several character classes together.
        /// </summary>
        string Convert(string text, ReadableCharacter format, bool isYokuyou);
    }

    /// <summary>
    /// 音声の読みへの変換設定。
    /// </summary>
    [Flags]
    public enum ReadableCharacter
    {
        /// <summary>
        /// Each member is a distinct power of two starting at 2, so members combine bitwise. For
        /// example, Kanji | Number gives 10, and 0 means no class is selected.
        /// </summary>
        Kanji = 2,
        Alphabet = 4,
        Number = 8,
        /// <summary>
        /// ひらがな、カタカナが該当します。
        /// </summary>
        HiraganaKatakana = 16,
        TaggedNumber = 32,
        Yokuyou = 64,
        SAPIAquesTalkFormat = 128
    }

    public enum ShapeType
    {
        Background,
        Circle,
        Quadrilateral,
        Triangle,
        Pentagon,
        Hexagon,
        Star
    }

    public enum SpeakableTextConverter { Mecab, IME, Mecab_Unidic }

    public enum TextStyle
    {
        Normal,
        Shadow,
        ShadowLight,
        Border,
        BorderLight,
        SoftShadowDark,
        SoftShadow,
        SoftShadowLight,
    }
    /// <summary>
    /// Undo/Redoを行う。
    /// </summary>
    public interface IUndoRedoCommand
    {
        void Undo();
        void Redo();
    }
    public enum TimelineZoomChangedAction
    {
        KeepCurrentPosition = 0,
        KeepCurrentOffset = 1,
    }
    public enum UseJimakuSetting
    {
        UseDefault,
        Use,
        NotUse,
        UseOriginalSetting,
    }

    /// <summary>
    /// 3つの値をセットにして持つことが出来ます。
    /// </summary>
    /// <typeparam name="T">1個目の値の型。</typeparam>
    /// <typeparam name="U">2個目の値の型。</typeparam>
    /// <typeparam name="V">3個目の値の型。</typeparam>
    public struct ValuePair<T, U, V>
    {
        /// <summary>
        /// 1個目の値。
        /// </summary>
        public T Value1;
        /// <summary>
        /// 2個目の値。
        /// </summary>
        public U Value2;
        /// <summary>
        /// 3個目の値。
        /// </summary>
        public V Value3;
    }

    /// <summary>
    /// 声を挿入するときにペーストが必要な状況を指定します。
    /// </summary>
    public enum VoiceAddMode
    {
        /// <summary>
        /// 不要。
        /// </summary>
        None,
        /// <summary>
        /// 新しく開始するのでペーストが必要。
        /// </summary>
        Add,
        /// <summary>
        /// 挿入に伴って位置がずれたのでペーストが必要。
        /// </summary>
        Renketsu,
        /// <summary>
        /// 現在の位置と離れているためペーストが必要。
        /// </summary>
        Ren,
        /// <summary>
        /// クリップボードに関係なく1要素のみペーストが必要。
        /// </summary>
        Tan
    }
    /// <summary>
    /// ゆっくり劇場の音声の再生方法を指定します。
    /// </summary>
    public enum YukkuriVoicePreview
    {
        MediaPlayer, 
        MCI,
    }
}
