/*
 * Holds one movie project's state: timeline items, per-character collaboration base items, the
 * output profile, playback position and save flags. It raises change notifications so the UI can
 * bind to it. SaveProject and LoadProject write and read the project with XmlSerializer.
 * LoadProject_old1 and LoadProject_old2 rebuild a project by walking older XML layouts node by
 * node, using XmlElement2CommonItem and XmlElement2FaceSetSetting for each item. SetCharacters
 * attaches the shared character list, after which list_CollectionChanged keeps COBaseItems keyed
 * and ordered like that list. Any change on the filter manager runs FilterUpdate, which recomputes
 * every item's IsMuted flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Media;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// The XmlInclude attributes tell XmlSerializer which derived classes may appear where a member
    /// is typed as CommonItem, as in TimelineItems and the lists inside COBaseItems. A derived item
    /// type not named here is unknown to the serializer. Only public read-write members without
    /// XmlIgnore are written to the file: the two item collections, UsedCharacters, the three
    /// millisecond doubles and the four profile values. Paths, TimeSpans, playback status and the
    /// save flags are not written.
    /// </summary>
    [XmlInclude(typeof(JimakuItem))]
    [XmlInclude(typeof(CharacterBaseItem))]
    [XmlInclude(typeof(VideoItem))]
    [XmlInclude(typeof(AudioItem))]
    [XmlInclude(typeof(VoiceItem))]
    [XmlInclude(typeof(FaceSetItem))]
    [XmlInclude(typeof(ImageItem))]
    [XmlInclude(typeof(ShapeItem))]
    public class YukkuriMovieMakerProject : INotifyPropertyChanged
    {
        //プロジェクトのセーブされているパス
        string projectPath = "";
        /// <summary>
        /// The setter has no equality check, so it raises PropertyChanged on every assignment, even
        /// when the same path is assigned again. Being XmlIgnore'd, the path is not stored in the
        /// project file. After LoadProject it is empty until a caller sets it.
        /// </summary>
        [XmlIgnore] public string ProjectPath
        {
            get { return projectPath; }
            set
            {
                projectPath = value;
                OnPropertyChanged("ProjectPath");
            }
        }

        //プロジェクトからExoを書き出した先のパス
        string exoPath = "";
        /// <summary>
        /// Follows the same pattern as ProjectPath: it notifies on every assignment, is not
        /// serialized, and stays empty until something assigns it.
        /// </summary>
        [XmlIgnore] public string ExoPath
        {
            get { return exoPath; }
            set
            {
                exoPath = value;
                OnPropertyChanged("ExoPath");
            }
        }

        //キャラクターの情報
        ObservableCollection<CharacterSetting> characters;

        //タイムライン上に並ぶオブジェクト
        ObservableCollection<CommonItem> timelineItems = new ObservableCollection<CommonItem>();
        /// <summary>
        /// Assigning a different collection instance replaces the field and notifies; assigning the
        /// same instance does nothing. FilterUpdate, TimelineZoomChanged and UsedCharacters read
        /// the field when they are called, so they see a newly assigned collection from then on.
        /// </summary>
        public ObservableCollection<CommonItem> TimelineItems
        {
            get { return timelineItems; }
            set
            {
                if (timelineItems == value) { return; }
                timelineItems = value;
                OnPropertyChanged("TimelineItems");
            }
        }

        //キャラクターごとのコラボ表示ベースアイテム
        SerializableObservableDictionary<CharacterSetting, ObservableCollection<CommonItem>> coBaseItems = new SerializableObservableDictionary<CharacterSetting, ObservableCollection<CommonItem>>();
        /// <summary>
        /// Maps each character to its collaboration base items. Once SetCharacters has run, the
        /// keys follow the character list's order. list_CollectionChanged adds an empty entry for
        /// each new character and drops the entry of a removed one. The Move handling and
        /// SetCharacters index this dictionary by every listed character, so each listed character
        /// is expected to have a key.
        /// </summary>
        public SerializableObservableDictionary<CharacterSetting, ObservableCollection<CommonItem>> COBaseItems
        {
            get { return coBaseItems; }
            set
            {
                if (coBaseItems == value) { return; }
                coBaseItems = value;
                OnPropertyChanged("COBaseItems");
            }
        }

        /// <summary>
        /// Read-only and not serialized. It stays null until SetCharacters receives a non-null
        /// list, and that null state is what makes UsedCharacters return tmpCharacters instead of
        /// computing a list.
        /// </summary>
        [XmlIgnore] public ObservableCollection<CharacterSetting> Characters
        {
            get { return characters; }
        }


        /// <summary>
        /// While characters is null, which is the case on any freshly constructed project,
        /// UsedCharacters returns this very list. The ret.UsedCharacters.Add calls in
        /// LoadProject_old1 and LoadProject_old2 therefore store their parsed characters here.
        /// </summary>
        List<CharacterSetting> tmpCharacters = new List<CharacterSetting>();	//キャラクターの情報(古いバージョンからの移行用テンポラリー)
        /// <summary>
        /// Once characters is set, the getter builds a new list on each call. It first adds every
        /// character referenced by a VoiceItem or FaceSetItem on the timeline, in order of first
        /// appearance. It then adds each COBaseItems key whose collection is non-empty, listing
        /// each character once. Example: a timeline [voice A, face B, voice A] with COBaseItems
        /// {A:[x], C:[y], D:[]} gives [A, B, C]. Adding to that returned list does not alter the
        /// project.
        /// </summary>
        public List<CharacterSetting> UsedCharacters
        { get
            {
                if (characters == null)
                {
                    return tmpCharacters;
                }
                //タイムラインで使用されているVoiceItemの話者の一覧を取得
                List<CharacterSetting> used = new List<CharacterSetting>();
                foreach (CommonItem item in timelineItems)
                {
                    VoiceItem vitem = item as VoiceItem;
                    FaceSetItem fitem = item as FaceSetItem;
                    // The item's character is compared by reference (==) with each entry of
                    // Characters, so an item whose character object is not in the current list is
                    // never reported. The loop breaks right after an add. If the matching
                    // character is already listed, nothing is added and the scan simply runs on.
                    foreach (CharacterSetting setting in Characters)
                    {
                        bool isadd = false;
                        if (vitem != null && vitem.Character == setting && !used.Contains(setting))
                        {
                            isadd = true;
                        }
                        if (fitem != null && fitem.Character == setting && !used.Contains(setting))
                        {
                            isadd = true;
                        }

                        if (isadd)
                        {
                            used.Add(setting);
                            break;
                        }
                    }
                }

                //コラボ表示ベースアイテムを追加（データがあるキャラクターのみ）
                foreach (KeyValuePair<CharacterSetting,ObservableCollection<CommonItem>> item in coBaseItems)
                {
                    // Only characters with at least one base item count. SetCharacters gives every
                    // listed character an empty collection, and an empty collection alone does not
                    // mark a character as used.
                    if (item.Value.Count > 0)
                    {
                        if(!used.Contains(item.Key))
                        {
                            used.Add(item.Key);
                        }
                    }
                }
                
                return used;
            }
            // Assignments are discarded: the getter always derives its result from the fields
            // above.
            set
            {
            }
        }
        #region タイムラインの情報

        /// <summary>
        /// The default is ten seconds. The value is not serialized directly; it reaches the file
        /// through DoubleTimelineLength as 10000 ms by default. LoadProject_old2 uses this field as
        /// the end time of the base items it creates.
        /// </summary>
        TimeSpan timelineLength = TimeSpan.FromSeconds(10);		//タイムラインの幅(timespan)
        [XmlIgnore] public TimeSpan TimelineLength
        {
            get { return timelineLength; }
            set
            {
                if(timelineLength == value) { return; }
                timelineLength = value;
                OnPropertyChanged("TimelineLength");
            }
        }

        /// <summary>
        /// The playback point starts at zero. It notifies only when the value actually changes and
        /// is saved only through DoubleCurrentPosition.
        /// </summary>
        TimeSpan currentPosition = TimeSpan.FromSeconds(0);		//現在の位置(動画の再生時点の位置)
        [XmlIgnore] public TimeSpan CurrentPosition
        {
            get { return currentPosition; }
            set
            {
                if(currentPosition == value) { return; }
                currentPosition = value;
                OnPropertyChanged("CurrentPosition");
            }
        }

        /// <summary>
        /// Unlike its neighbours, this setter notifies on every assignment, including when the
        /// offset is unchanged.
        /// </summary>
        TimeSpan timelineViewOffset = TimeSpan.FromSeconds(0);	//タイムラインの表示位置
        [XmlIgnore] public TimeSpan TimelineViewOffset
        {
            get { return timelineViewOffset; }
            set
            {
                timelineViewOffset = value;
                OnPropertyChanged("TimelineViewOffset");
            }
        }

        /// <summary>
        /// The three Double properties mirror the XmlIgnore'd TimeSpans in milliseconds, and they
        /// are what XmlSerializer stores. Setting one goes through the TimeSpan property. For
        /// example, DoubleTimelineLength = 2500 sets TimelineLength to 2.5 s and raises
        /// "TimelineLength", not "DoubleTimelineLength".
        /// </summary>
        public double DoubleTimelineLength
        {
            get { return TimelineLength.TotalMilliseconds; }
            set { TimelineLength = TimeSpan.FromMilliseconds(value); }
        }
        public double DoubleCurrentPosition
        {
            get { return CurrentPosition.TotalMilliseconds; }
            set { CurrentPosition = TimeSpan.FromMilliseconds(value); }
        }
        public double DoubleTimelineViewOffset
        {
            get { return TimelineViewOffset.TotalMilliseconds; }
            set { TimelineViewOffset = TimeSpan.FromMilliseconds(value); }
        }
        /// <summary>
        /// Playback state starts at Stop. It notifies only on a real change and is not saved with
        /// the project.
        /// </summary>
        PlayStatus status = PlayStatus.Stop;
        [XmlIgnore] public PlayStatus Status
        {
            get { return status; }
            set
            {
                if(status == value) { return; }
                status = value;
                OnPropertyChanged("Status");
            }
        }
        #endregion

        #region プロフィール情報

        /// <summary>
        /// The profile defaults are 640x360, 30 fps and 44100 Hz. Each setter ignores an unchanged
        /// value. A real change notifies first and then sets IsSaved to false, which also clears
        /// IsBackupCreated and IsExoSaved. Deserialization and the old loaders assign through these
        /// setters as well, so a loaded project whose values differ from the defaults is marked
        /// unsaved.
        /// </summary>
        int width = 640;
        public int Width
        {
            get { return width; }
            set
            {
                if(width == value) { return; }
                width = value;
                OnPropertyChanged("Width");
                // The order matters to listeners: handlers of "Width" run while IsSaved still
                // holds its previous value.
                IsSaved = false;
            }
        }
        int height = 360;
        public int Height
        {
            get { return height; }
            set
            {
                if(height == value) { return; }
                height = value;
                OnPropertyChanged("Height");
                IsSaved = false;
            }
        }
        double fps = 30d;
        public double FPS
        {
            get { return fps; }
            set
            {
                if(fps == value) { return; }
                fps = value;
                OnPropertyChanged("FPS");
                IsSaved = false;
            }
        }
        int hz = 44100;
        public int Hz
        {
            get { return hz; }
            set
            {
                if(hz == value) { return; }
                hz = value;
                OnPropertyChanged("Hz");
                IsSaved = false;
            }
        }

        #endregion


        /// <summary>
        /// The filter manager is exposed read-only and is not serialized. Its PropertyChanged event
        /// is what runs FilterUpdate, through the subscription made in the constructor.
        /// </summary>
        TimelineItemsFilterManager filter = new TimelineItemsFilterManager();
        [XmlIgnore] public TimelineItemsFilterManager Filter { get { return filter; } }
        /// <summary>
        /// Holds per-layer lock flags, which LockerUpdate reads through LayerLocks.
        /// </summary>
        TimelineItemsLockManager locker = new TimelineItemsLockManager();

        /// <summary>
        /// Subscribing here means any filter property change recomputes every mute flag.
        /// XmlSerializer creates projects through this parameterless constructor when loading, so
        /// deserialized projects get the same wiring as new ones.
        /// </summary>
        public YukkuriMovieMakerProject()
        {
            filter.PropertyChanged += FilterUpdate;
        }

        /// <summary>
        /// Ignores sender and e, so it can also be called directly to refresh the mute state. A
        /// timeline item is muted if its layer index is negative, beyond LayerFilter's count, or
        /// flagged true there. Otherwise the type switches, then the character rules, decide.
        /// Example: with five layer flags, an item at TimelineY 7 is muted whatever its type.
        /// </summary>
        public void FilterUpdate(object sender, PropertyChangedEventArgs e)
        {
            foreach (var item in timelineItems)
            {
                if (item.TimelineY >= 0 && filter.LayerFilter.Count > item.TimelineY && !filter.LayerFilter[item.TimelineY])
                {
                    // A matching type switch mutes the item before any character rule is
                    // consulted, so it wins over the character filter.
                    if (filter.IsAudioItemMuted && item is AudioItem && !(item is VideoItem) || //VideoItemがAudioItemを継承しているので
                        filter.IsImageItemMuted && item is ImageItem ||
                        filter.IsShapeItemMuted && item is ShapeItem ||
                        filter.IsJimakuItemMuted && item is JimakuItem ||
                        filter.IsVideoItemMuted && item is VideoItem)
                    {
                        item.IsMuted = true;
                    }
                    else if (item is VoiceItem || item is FaceSetItem)
                    {
                        // The character is taken from whichever of the two item kinds this is. It
                        // may still be null if the item has none attached.
                        CharacterSetting character = null;
                        if (item is VoiceItem)
                            character = ((VoiceItem)item).Character;
                        else if (item is FaceSetItem)
                            character = ((FaceSetItem)item).Character;

                        // IsYukkuriMuted mutes every voice and face item at once. Without it, an
                        // item is muted only when CharacterFilter holds its character with the
                        // value true. A null character, or one absent from CharacterFilter, stays
                        // audible.
                        if (filter.IsYukkuriMuted || (character != null && filter.CharacterFilter.ContainsKey(character) && filter.CharacterFilter[character]))
                        {
                            item.IsMuted = true;
                        }
                        else
                        {
                            item.IsMuted = false;
                        }

                    }
                    else
                    {
                        // Items of other types pass here only when no type switch applied, so they
                        // are explicitly unmuted rather than keeping an earlier state.
                        item.IsMuted = false;
                    }
                }
                else
                {
                    // This branch covers both a layer index outside LayerFilter and a layer
                    // flagged true, so items on unknown layers end up muted.
                    item.IsMuted = true;
                }
            }
            // Collaboration base items are judged by character alone, with no layer or type
            // switches. A character absent from CharacterFilter leaves its items unmuted, and a
            // true entry mutes them all. With a false entry, only CharacterBaseItem entries are
            // muted, and only while IsYukkuriMuted is on.
            foreach (KeyValuePair<CharacterSetting,ObservableCollection<CommonItem>> pair in coBaseItems)
            {
                foreach (var item in pair.Value)
                {
                    if (filter.CharacterFilter.ContainsKey(pair.Key))
                    {
                        if (!filter.CharacterFilter[pair.Key])
                        {
                            if (filter.IsYukkuriMuted && item is CharacterBaseItem)
                            {
                                item.IsMuted = true;
                            }
                            else {
                                item.IsMuted = false;
                            }

                        }
                        else
                        {
                            item.IsMuted = true;
                        }
                    }
                    else
                    {
                        item.IsMuted = false;
                    }
                }
            }
        }

        /// <summary>
        /// The second loop applies the same character rules as FilterUpdate's second loop to the
        /// collaboration base items, reading the filter rather than the locker.
        /// </summary>
        private void LockerUpdate(object sender, PropertyChangedEventArgs e)
        {
            foreach (var item in timelineItems)
            {
                if (item.IsLockable)
                {
                    if(item.TimelineY >= 0 && locker.LayerLocks.Count > item.TimelineY && !locker.LayerLocks[item.TimelineY])
                    {
                        item.IsLocked = true;
                    }
                    else
                    {
                        item.IsMuted = true;
                    }
                }
            }
            foreach (KeyValuePair<CharacterSetting, ObservableCollection<CommonItem>> pair in coBaseItems)
            {
                foreach (var item in pair.Value)
                {
                    if (filter.CharacterFilter.ContainsKey(pair.Key))
                    {
                        if (!filter.CharacterFilter[pair.Key])
                        {
                            if (filter.IsYukkuriMuted && item is CharacterBaseItem)
                            {
                                item.IsMuted = true;
                            }
                            else
                            {
                                item.IsMuted = false;
                            }

                        }
                        else
                        {
                            item.IsMuted = true;
                        }
                    }
                    else
                    {
                        item.IsMuted = false;
                    }
                }
            }

        }
        

        //ズームを変えた時に
        public void TimelineZoomChanged(double zoom)
        {
            // The zoom argument is a percentage: 100 gives a SizeRate of 1.0 and 150 gives 1.5.
            // These are static members, so every timeline converter shares the new scale.
            TimespanToDoubleConverter.SizeRate = zoom / 100;
            // Item height is the configured layer height minus 4, for example 40 gives 36.
            // AppSetting is read again on each call, so a changed layer height takes effect at the
            // next zoom change.
            ItemToMargin.ItemHeight = AppSetting.GetInstance().LayerHeight - 4;
            ItemToMargin.LayerHeight = AppSetting.GetInstance().LayerHeight;
            ItemToMargin.SizeRate = zoom / 100;
            // The values are unchanged, so their setters would skip them. Raising the events by
            // hand makes bindings on the length and the playhead re-evaluate through the
            // converters with the new rate.
            OnPropertyChanged("TimelineLength");
            OnPropertyChanged("CurrentPosition");
            // Each item recalculates its own layout after the static rates above have been set, so
            // those assignments must come first. This covers both timeline items and every
            // character's collaboration items.
            foreach (CommonItem item in timelineItems)
            {
                item.TimelineZoomChanged();
            }
            foreach (KeyValuePair<CharacterSetting, ObservableCollection<CommonItem>> pair in COBaseItems)
            {
                foreach (CommonItem item in pair.Value)
                {
                    item.TimelineZoomChanged();
                }
            }
        }

        //キャラクターリストの更新時
        public void SetCharacters(ObservableCollection<CharacterSetting> list)
        {
            // The handler is detached from the previous list first, so the project never reacts to
            // changes in two lists at once.
            if (characters != null)
            {
                characters.CollectionChanged -= list_CollectionChanged;
            }

            if (list != null)
            {
                // Removing before adding keeps the handler from being attached twice when the same
                // list instance is passed again.
                list.CollectionChanged -= list_CollectionChanged;
                list.CollectionChanged += list_CollectionChanged;

                // Every listed character gets a key, with an empty collection if it is new. This
                // guarantees that the tmp[item] lookup below finds each one.
                foreach (CharacterSetting item in list)
                {
                    if (!COBaseItems.ContainsKey(item))
                    {
                        COBaseItems.Add(item, new ObservableCollection<CommonItem>());
                    }
                }

                // The dictionary is rebuilt in list order: all pairs are copied to tmp,
                // COBaseItems is cleared, and the pairs are re-added following the list. Entries
                // for characters not in the list are dropped with their items. Example: {B:[b],
                // X:[x]} with list [A, B] becomes {A:[], B:[b]}, and X's items are gone.
                SerializableObservableDictionary<CharacterSetting, ObservableCollection<CommonItem>> tmp = new SerializableObservableDictionary<CharacterSetting, ObservableCollection<CommonItem>>();
                foreach (KeyValuePair<CharacterSetting, ObservableCollection<CommonItem>> item in COBaseItems)
                    tmp.Add(item.Key, item.Value);
                COBaseItems.Clear();
                foreach (CharacterSetting item in list)
                {
                    COBaseItems.Add(item, tmp[item]);
                }

            }

            // The filter receives the same list before characters is replaced. With a null list,
            // COBaseItems is left as it was and characters becomes null, so UsedCharacters falls
            // back to tmpCharacters.
            filter.SetCharacters(list);
            characters = list;
        }

        #region ファイル操作

        /// <summary>
        /// Serializes the whole project to Path with XmlSerializer. FileMode.Create creates the
        /// file or truncates an existing one. IsSaved is not touched, so marking the project saved
        /// is left to the caller. Every exception is caught here: with notify set to false a
        /// failure shows no message and is neither thrown nor returned.
        /// </summary>
        public static void SaveProject(string Path, YukkuriMovieMakerProject project, bool notify = true)
        {
            try
            {
                //Serializerオブジェクトの作成
                System.Xml.Serialization.XmlSerializer serializer = new
                    System.Xml.Serialization.XmlSerializer(typeof(YukkuriMovieMakerProject));
                //ファイルを開く
                using (System.IO.FileStream fs = new System.IO.FileStream(
                    Path,
                    System.IO.FileMode.Create)){
                    //シリアル化し、XMLファイルに保存する
                    serializer.Serialize(fs, project);
                    fs.Flush();
                }
            }catch(Exception e)
            {
                // IO and access-denied errors get a plain message with the exception text. Any
                // other error asks a Yes/No question, and on Yes an ExceptionMessage dialog opens
                // with the exception and the project.
                if(notify)
                {
                    if (e is IOException || e is UnauthorizedAccessException)
                    {
                        MessageBox.Show("プロジェクトの保存に失敗しました。\n" + e.Message);
                    }
                    else if (MessageBox.Show("プロジェクトの保存に失敗しました。\r\n" + e.Message + "\r\n詳細なエラーメッセージを表示しますか？",
                        "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        ExceptionMessage ex = new ExceptionMessage(e, project, true);
                        ex.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// 指定されたXMLファイルを読み込み、逆シリアル化してプロジェクトに取得する
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        public static YukkuriMovieMakerProject LoadProject(string Path)
        {
            //XmlSerializerオブジェクトを作成
            System.Xml.Serialization.XmlSerializer serializer =
                new System.Xml.Serialization.XmlSerializer(typeof(YukkuriMovieMakerProject));
            // Nothing here catches exceptions: a missing file or XML that XmlSerializer rejects
            // throws to the caller. ret is assigned inside the nested usings and returned after
            // they close.
            YukkuriMovieMakerProject ret = null;
            //プロジェクトファイルを開く
            using (StreamReader sr = new System.IO.StreamReader(Path))
            {
                // The file is read whole as text so character references can be rewritten before
                // parsing. The pattern matches only hexadecimal references; decimal references
                // pass through unchanged. Each match is replaced by whatever removeUnjustString
                // returns, either the match itself or an empty string.
                string xml = sr.ReadToEnd();
                //&#x????;を検索し、無効な文字参照を削除する
                xml = System.Text.RegularExpressions.Regex.Replace(xml,"&#x[0-9a-zA-Z]+;", new System.Text.RegularExpressions.MatchEvaluator(removeUnjustString));

                // The cleaned text is encoded back into bytes in memory. StreamReader decoded the
                // file, and StreamWriter writes with its default UTF-8 encoding.
                using (MemoryStream ms = new MemoryStream())
                {
                    using (StreamWriter w = new StreamWriter(ms))
                    {
                        w.Write(xml);
                        // Flushing moves the writer's buffered text into ms. Without it, the
                        // stream could hold an empty or cut-off document.
                        w.Flush();

                        // Writing leaves the position at the end of the stream, so it is rewound
                        // before Deserialize reads. Deserialization runs inside the writer's using
                        // because disposing the writer also closes ms.
                        ms.Seek(0, SeekOrigin.Begin);
                        //XMLファイルから読み込み、逆シリアル化する
                        ret = (YukkuriMovieMakerProject)serializer.Deserialize(ms);
                    }
                }

            }

            return ret;
        }

        //XMLで無効な文字を表す文字参照を削除する
        public static string removeUnjustString(System.Text.RegularExpressions.Match match)
        {
            // The "&#x" prefix and the ";" are stripped, leaving only the hex digits. For example,
            // "&#x41;" becomes "41", which parses to 65.
            string hex = System.Text.RegularExpressions.Regex.Replace(match.Value, "(&#x|;)","");
            // Base 16 reads the digits as hexadecimal. The allowed ranges below leave out the
            // UTF-16 surrogate block 55296 to 57343, the two codes 65534 and 65535, and every
            // control code under 32 except the three listed singly.
            int code = Convert.ToInt32(hex, 16);
            // Only tab, line feed, carriage return and the ranges listed here are characters XML
            // allows. For example, "&#x41;" gives 65, which is kept. "&#x1F;" gives 31, which is
            // outside every range, so the reference is removed before the XmlSerializer would
            // reject the document.
            if (code == 9 || code == 10 || code == 13 || (32 <= code && code <= 55295) || (57344 <= code && code <= 65533) || (65536 <= code && code <= 1114111 ))
            {
                // A kept reference is returned verbatim, so the XML parser still decodes it into
                // the character.
                return match.Value;
            }
            else
            {
                // Returning an empty string deletes the whole reference text from the document.
                return "";
            }

        }

        //旧バージョンのプロジェクトファイルを読み込む
        public static YukkuriMovieMakerProject LoadProject_old1(string path)
        {
            // Parses the oldest layout by hand instead of with XmlSerializer: a Project root
            // holding MovieFile, prjVoiceTL and prjCharacterList children. The new project has no
            // character list, so characters added through UsedCharacters go into tmpCharacters.
            // They stay there until SetCharacters attaches a list.
            YukkuriMovieMakerProject ret = new YukkuriMovieMakerProject();
            // Keyed by speaker name, so voice items naming the same speaker share one placeholder
            // CharacterSetting that holds only the name, until prjCharacterList supplies full
            // settings.
            Dictionary<string, CharacterSetting> CacheDictionary = new Dictionary<string, CharacterSetting>();

            XmlDocument doc = new XmlDocument();
            // With no resolver, XmlDocument does not fetch external resources, such as a DTD, that
            // the file refers to while loading.
            doc.XmlResolver = null;
            doc.Load(path);
            foreach (XmlNode i in doc.ChildNodes)
            {
                if (i.Name == "Project")
                {
                    foreach (XmlNode j in i.ChildNodes)
                    {
                        if (j.Name == "MovieFile")
                        {
                            // The video item starts as a clone of the application's default video
                            // item, with head and foot colours taken from settings. Its end is the
                            // file length reported by VideoStatusManager. A zero length is
                            // replaced by the configured default VideoLength. It is placed at time
                            // zero on the layer that TimelineUtil.GetTimelineY returns for the
                            // items read so far.
                            VideoItem item = (VideoItem)AppSetting.GetInstance().VideoDefault.GetClone();
                            item.HeadColor = AppSetting.GetInstance().VideoHeadColor;
                            item.FootColor = AppSetting.GetInstance().VideoFootColor;
                            item.FilePath = j.InnerText;
                            item.ItemEnd = VideoStatusManager.GetStatus(j.InnerText).Length;
                            if (item.ItemEnd == TimeSpan.FromSeconds(0))
                                item.ItemEnd = AppSetting.GetInstance().VideoLength;
                            
                            item.TimelineX = TimeSpan.FromSeconds(0);
                            item.TimelineY = TimelineUtil.GetTimelineY(ret.TimelineItems, item, 0, item.TimelineX, false);
                            ret.TimelineItems.Add(item);
                        }
                        else if (j.Name == "prjVoiceTL")//ボイスオブジェクトの一覧
                        {
                            foreach (XmlNode prjVoiceTL in j.ChildNodes)
                            {
                                if (prjVoiceTL.Name == "VoiceItem")
                                {
                                    VoiceItem item = new VoiceItem();
                                    foreach (XmlElement voiceItem in prjVoiceTL.ChildNodes)
                                    {
                                        switch (voiceItem.Name)
                                        {
                                            case "CharacterName":
                                                // The first item naming a speaker creates and caches
                                                // the placeholder, and later items with that name
                                                // reuse the same object.
                                                string name = voiceItem.InnerText;
                                                if (CacheDictionary.ContainsKey(name))
                                                {
                                                    item.Character = CacheDictionary[name];
                                                }
                                                else
                                                {
                                                    CharacterSetting character = new CharacterSetting();
                                                    character.Name = name;
                                                    item.Character = character;
                                                    CacheDictionary.Add(name, character);
                                                }
                                                break;
                                            case "OriginalSerihu":
                                                item.Serihu = voiceItem.InnerText;
                                                break;
                                            case "ConvertedSerihu":
                                                item.Hatsuon = voiceItem.InnerText;
                                                break;
                                            case "Param_Vol":
                                                // An empty element such as <Param_Vol/> gives null,
                                                // and any text is parsed as a double. The same rule
                                                // applies to Speed and Rate.
                                                item.Volume = voiceItem.IsEmpty ? null : (double?)double.Parse(voiceItem.InnerText);
                                                break;
                                            case "Param_Speed":
                                                item.Speed = voiceItem.IsEmpty ? null : (double?)double.Parse(voiceItem.InnerText);
                                                break;
                                            case "Param_Rate":
                                                item.Rate = voiceItem.IsEmpty ? null : (double?)double.Parse(voiceItem.InnerText);
                                                break;
                                            case "XPos":
                                                // XPos is in milliseconds, so 1500 places the item
                                                // at 1.5 s. YPos is used directly as the layer
                                                // index.
                                                item.TimelineX = TimeSpan.FromMilliseconds(double.Parse(voiceItem.InnerText));
                                                break;
                                            case "YPos":
                                                item.TimelineY = int.Parse(voiceItem.InnerText);
                                                break;
                                        }
                                    }
                                    // The item is added only after all of its children have been
                                    // read, so every field is set by then.
                                    ret.TimelineItems.Add(item);
                                }
                            }
                        }
                        else if(j.Name == "prjCharacterList")
                        {
                            // Each character starts as a clone of the application's
                            // CharacterDefault, so any field absent from the file keeps the
                            // default value. The voice is found by comparing Arg with the
                            // VoiceList entries; the first match wins, and no match leaves the
                            // cloned voice.
                            foreach (XmlElement xml in j.ChildNodes)
                            {
                                CharacterSetting character = AppSetting.GetInstance().CharacterDefault.GetClone();
                                foreach (XmlElement c in xml.ChildNodes)
                                {
                                    switch (c.Name)
                                    {
                                        case "Name":
                                            character.Name = c.InnerText;
                                            break;
                                        case "Voice":
                                            foreach (VoiceSetting vs in ControlUtil.VoiceList)
                                            {
                                                if (vs.Arg == c.InnerText)
                                                {
                                                    character.Voice = vs;
                                                    break;
                                                }
                                            }
                                            break;
                                        case "Speed":
                                            character.Speed = int.Parse(c.InnerText);
                                            break;
                                        case "Rate":
                                            character.Rate = double.Parse(c.InnerText);
                                            break;
                                        case "Volume":
                                            character.Volume = double.Parse(c.InnerText);
                                            break;
                                    }
                                }

                                // Voice items already added whose placeholder has the same Name
                                // are pointed at this full character. Only items read before this
                                // element are rebound. If prjCharacterList comes before prjVoiceTL
                                // in the file, those later items keep their placeholders.
                                foreach (CommonItem citem in ret.TimelineItems)
                                {
                                    VoiceItem vitem = citem as VoiceItem;
                                    if (vitem != null)
                                    {
                                        if(vitem.Character.Name == character.Name)
                                        {
                                            vitem.Character = character;
                                        }
                                    }
                                }
                                // characters is null on this new project, so the character goes
                                // into tmpCharacters.
                                ret.UsedCharacters.Add(character);
                            }
                        }
                    }
                }
            }
            return ret;
        }

        //旧バージョンのプロジェクトファイルを読み込む(v0.3.0)
        public static YukkuriMovieMakerProject LoadProject_old2(string path)
        {
            // Reads the layout whose root is YukkuriMovieMakerProject, with Header,
            // CharacterSetting and Items sections. Characters and items are parsed separately and
            // joined by name only after the whole document is read, so, unlike LoadProject_old1,
            // section order does not affect the binding.
            YukkuriMovieMakerProject ret = new YukkuriMovieMakerProject();
            // Records, per character object, whether the file asked for a collaboration base item.
            // The items themselves are created after parsing, once every character exists.
            Dictionary<CharacterSetting, bool> usesCharacterObject = new Dictionary<CharacterSetting, bool>();

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            foreach (XmlNode i in doc.ChildNodes)
            {
                if (i.Name == "YukkuriMovieMakerProject")
                {
                    foreach (XmlElement j in i.ChildNodes)
                    {
                        switch (j.Name)
                        {
                            #region ヘッダー
                            case "Header":
                                foreach (XmlElement v in j.ChildNodes)
                                {
                                    if (v.Name == "Profile")
                                    {
                                        foreach (XmlElement d in v.ChildNodes)
                                        {
                                            switch (d.Name)
                                            {
                                                case "X":
                                                    // In Profile, X and Y are width and height. Each
                                                    // value goes through its property setter, so any
                                                    // change from the defaults marks the project
                                                    // unsaved.
                                                    ret.Width = int.Parse(d.InnerText);
                                                    break;
                                                case "Y":
                                                    ret.Height = int.Parse(d.InnerText);
                                                    break;
                                                case "FPS":
                                                    ret.FPS = double.Parse(d.InnerText);
                                                    break;
                                                case "Hz":
                                                    ret.Hz = int.Parse(d.InnerText);
                                                    break;
                                            }
                                        }
                                    }     
                                    // Profile and Profile2 write the same four properties, so
                                    // whichever element comes later in the Header wins.
                                    if (v.Name == "Profile2")
                                    {//コラボ表示のバージョンの記録的なの
                                        // Profile2 is a comma list: width, height, fps, then a
                                        // field at index 3 that is not read, then Hz at index 4.
                                        // For example, "1280,720,30,x,48000" gives 1280x360
                                        // replaced by 1280x720, 30 fps and 48000 Hz. With only
                                        // width and height, the fps is left as it was.
                                        string[] tmp = v.InnerText.Split(',');
                                        if (tmp.Length >= 2)
                                        {
                                            ret.Width = int.Parse(tmp[0]);
                                            ret.Height = int.Parse(tmp[1]);
                                            if (tmp.Length > 2) ret.FPS = double.Parse(tmp[2]);
                                        }
                                        if (tmp.Length > 4)
                                        {
                                            ret.Hz = int.Parse(tmp[4]);
                                        }
                                    }
                                }
                                break;
                            #endregion

                            #region キャラクター
                            case "CharacterSetting":
                                foreach (XmlElement x in j.ChildNodes)
                                {
                                    if(x.Name == "List")
                                    {
                                        foreach (XmlElement w in x.ChildNodes)
                                        {
                                            // Unlike LoadProject_old1, each character starts as a
                                            // fresh CharacterSetting rather than a clone of the
                                            // application default. Its voice is also matched by
                                            // Name instead of Arg.
                                            CharacterSetting ch = new CharacterSetting();
                                            foreach (XmlElement c in w.ChildNodes)
                                            {
                                                switch (c.Name)
                                                {
                                                    case "Name":
                                                        ch.Name = c.InnerText;
                                                        break;
                                                    case "Voice":
                                                        string v = c.InnerText;
                                                        foreach (VoiceSetting vv in ControlUtil.VoiceList)
                                                        {
                                                            if (v == vv.Name)
                                                            {
                                                                ch.Voice = vv;
                                                                break;
                                                            }
                                                        }
                                                            break;
                                                    case "Speed":
                                                        ch.Speed = int.Parse(c.InnerText);
                                                        break;
                                                    case "Rate":
                                                        ch.Rate = double.Parse(c.InnerText);
                                                        break;
                                                    case "Volume":
                                                        ch.Volume = double.Parse(c.InnerText);
                                                        break;
                                                    case "Pan":
                                                        ch.Pan = double.Parse(c.InnerText);
                                                        break;
                                                    case "HeadColor":
                                                        string[] hc = c.InnerText.Split(',');
                                                        // Colours are three comma-separated decimal bytes in
                                                        // red, green, blue order, for example "255,128,0".
                                                        // The same format is used for every colour in these
                                                        // loaders.
                                                        ch.HeadColor = Color.FromRgb(byte.Parse(hc[0]) , byte.Parse(hc[1]), byte.Parse(hc[2]));
                                                        break;
                                                    case "FootColor":
                                                        string[] fc = c.InnerText.Split(',');
                                                        ch.FootColor = Color.FromRgb(byte.Parse(fc[0]), byte.Parse(fc[1]), byte.Parse(fc[2]));
                                                        break;
                                                    case "AddBase":
                                                        // AddBase is stored one lower, so a value of 3
                                                        // becomes layer 2.
                                                        ch.Layer = int.Parse(c.InnerText) - 1;
                                                        break;
                                                    case "JimakuSetting":
                                                        // A JimakuSetting element replaces the character's
                                                        // caption settings with a fresh object before its
                                                        // children fill it in. The UseJimaku child is stored
                                                        // on the character itself, not in that object.
                                                        ch.JimakuItemSetting = new JimakuSetting();
                                                        foreach (XmlElement g in c.ChildNodes)
                                                        {
                                                            switch (g.Name)
                                                            {
                                                                case "UseJimaku":
                                                                    // Only the exact text "true" gives true; "True" or
                                                                    // "1" give false. Every boolean field in these
                                                                    // loaders uses this same comparison.
                                                                    ch.UseJimaku = g.InnerText == "true" ? true : false;
                                                                    break;
                                                                    
                                                                case "X":
                                                                    ch.JimakuItemSetting.DrawX = double.Parse(g.InnerText);
                                                                    break;
                                                                case "Y":
                                                                    ch.JimakuItemSetting.DrawY = double.Parse(g.InnerText);
                                                                    break;
                                                                case "IsBold":
                                                                    ch.JimakuItemSetting.IsBold = g.InnerText == "true" ? true : false;
                                                                    break;
                                                                case "IsItalic":
                                                                    ch.JimakuItemSetting.IsItalic = g.InnerText == "true" ? true : false;
                                                                    break;
                                                                case "Base":
                                                                    ch.JimakuItemSetting.PosBase = (PosBase)int.Parse(g.InnerText);
                                                                    break;
                                                                case "Style":
                                                                    ch.JimakuItemSetting.Style = (TextStyle)int.Parse(g.InnerText);
                                                                    break;
                                                                case "Size":
                                                                    ch.JimakuItemSetting.Size = int.Parse(g.InnerText);
                                                                    break;
                                                                case "Font":
                                                                    ch.JimakuItemSetting.Font = g.InnerText;
                                                                    break;
                                                                case "TextColor":
                                                                    string[] tc = g.InnerText.Split(',');
                                                                    ch.JimakuItemSetting.TextColor = Color.FromRgb(byte.Parse(tc[0]), byte.Parse(tc[1]), byte.Parse(tc[2]));
                                                                    break;
                                                                case "StyleColor":
                                                                    string[] sc = g.InnerText.Split(',');
                                                                    ch.JimakuItemSetting.StyleColor = Color.FromRgb(byte.Parse(sc[0]), byte.Parse(sc[1]), byte.Parse(sc[2]));
                                                                    break;

                                                            }
                                                        }
                                                        break;
                                                    case "CharacterObject":
                                                        foreach (XmlElement b in c.ChildNodes)
                                                        {
                                                            switch (b.Name)
                                                            {
                                                                case "UseCharacterObject":
                                                                    // The flag is keyed by this character object and
                                                                    // acted on only after the whole document has been
                                                                    // parsed.
                                                                    usesCharacterObject.Add(ch, b.InnerText == "true" ? true : false);
                                                                    break;
                                                                case "Name":
                                                                    ch.COBaseSetting.SozaiName = b.InnerText;
                                                                    break;
                                                                case "StartingEffect":
                                                                    ch.COBaseSetting.StartingEffect = double.Parse(b.InnerText);
                                                                    break;
                                                                case "EndingEffect":
                                                                    ch.COBaseSetting.EndingEffect = double.Parse(b.InnerText);
                                                                    break;
                                                                case "Float":
                                                                    ch.COBaseSetting.HuyuuDo = double.Parse(b.InnerText);
                                                                    break;
                                                                case "Zoom":
                                                                    // Zoom is stored as a percentage and converted to a
                                                                    // factor, so 150 becomes 1.5.
                                                                    ch.COBaseSetting.Zoom = double.Parse(b.InnerText) / 100;
                                                                    break;
                                                                case "X":
                                                                    ch.COBaseSetting.DrawX = double.Parse(b.InnerText);
                                                                    break;
                                                                case "Y":
                                                                    ch.COBaseSetting.DrawY = double.Parse(b.InnerText);
                                                                    break;
                                                                case "IsReversed":
                                                                    ch.COBaseSetting.IsReversed = b.InnerText == "true" ? true : false;
                                                                    break;
                                                                case "BlinkStart":
                                                                    ch.COBaseSetting.MepachiStart = double.Parse(b.InnerText);
                                                                    break;
                                                                case "BlinkSpan":
                                                                    ch.COBaseSetting.MepachiSpan = double.Parse(b.InnerText);
                                                                    break;
                                                                case "FloatAmplitude":
                                                                    ch.COBaseSetting.HuyuuA = double.Parse(b.InnerText);
                                                                    break;
                                                                case "FloatSpan":
                                                                    ch.COBaseSetting.HuyuuSpan = double.Parse(b.InnerText);
                                                                    break;
                                                                case "DropShadow":
                                                                    ch.COBaseSetting.DropShadow = b.InnerText == "true" ? true : false;
                                                                    break;
                                                                case "ShadowWidth":
                                                                    ch.COBaseSetting.ShadowWidth = double.Parse(b.InnerText);
                                                                    break;
                                                                case "AnchorPoint":
                                                                    // Braces are removed and the rest is split on
                                                                    // commas. The numbers then fill start, end and
                                                                    // accessory positions in pairs. Example:
                                                                    // "{10,20},{30,40},{50,60}" gives start (10,20), end
                                                                    // (30,40) and accessory (50,60). With only four
                                                                    // numbers the accessory position is left untouched.
                                                                    string[] ee = System.Text.RegularExpressions.Regex.Replace(b.InnerText, "[{}]", "").Split(',');
                                                                    if (ee.Length >= 2)
                                                                    {
                                                                        ch.COBaseSetting.StartingEffectX = double.Parse(ee[0]);
                                                                        ch.COBaseSetting.StartingEffectY = double.Parse(ee[1]);
                                                                    }
                                                                    if (ee.Length >= 4)
                                                                    {
                                                                        ch.COBaseSetting.EndingEffectX = double.Parse(ee[2]);
                                                                        ch.COBaseSetting.EndingEffectY = double.Parse(ee[3]);
                                                                    }
                                                                    if (ee.Length >= 6)
                                                                    {
                                                                        ch.COBaseSetting.AccessoryX = double.Parse(ee[4]);
                                                                        ch.COBaseSetting.AccessoryY = double.Parse(ee[5]);
                                                                    }

                                                                    break;
                                                                case "Accessory":
                                                                    ch.COBaseSetting.Accessory = double.Parse(b.InnerText);
                                                                    break;
                                                                case "InReverse":
                                                                    ch.COBaseSetting.InReverse = b.InnerText == "true" ? true : false;
                                                                    break;
                                                                case "OutReverse":
                                                                    ch.COBaseSetting.OutReverse = b.InnerText == "true" ? true : false;
                                                                    break;
                                                                case "ArukiTakasa":
                                                                    ch.COBaseSetting.ArukiTakasa = double.Parse(b.InnerText);
                                                                    break;
                                                                case "HaneTakasa":
                                                                    ch.COBaseSetting.HaneTakasa = double.Parse(b.InnerText);
                                                                    break;
                                                                case "JumpTakasa":
                                                                    ch.COBaseSetting.JumpTakasa = double.Parse(b.InnerText);
                                                                    break;
                                                                case "ChakuchiMa":
                                                                    ch.COBaseSetting.ChakuchiMa = double.Parse(b.InnerText);
                                                                    break;
                                                                case "CushionDo":
                                                                    ch.COBaseSetting.CushionDo = double.Parse(b.InnerText);
                                                                    break;
                                                                case "ToujouSokudo":
                                                                    ch.COBaseSetting.StartingSpeed = double.Parse(b.InnerText);
                                                                    break;
                                                                case "TaijouSokudo":
                                                                    ch.COBaseSetting.EndingSpeed = double.Parse(b.InnerText);
                                                                    break;
                                                                case "AccessoryReverse":
                                                                    ch.COBaseSetting.IsAccessoryReversed = b.InnerText == "true" ? true : false;
                                                                    break;
                                                                case "SerihunashiHyouji":
                                                                    ch.COBaseSetting.SerihunashiHyouji = b.InnerText == "true" ? true : false;
                                                                    break;
                                                                case "FuchiColor":
                                                                    string[] ff = b.InnerText.Split(',');
                                                                    ch.COBaseSetting.FuchiColor = Color.FromRgb(byte.Parse(ff[0]), byte.Parse(ff[1]), byte.Parse(ff[2]));
                                                                    break;
                                                                case "FuchiWidth":
                                                                    ch.COBaseSetting.FuchiWidth = double.Parse(b.InnerText);
                                                                    break;
                                                                case "AShikisou":
                                                                    ch.COBaseSetting.AShikisou = double.Parse(b.InnerText);
                                                                    break;
                                                                case "AKakudairitsu":
                                                                    ch.COBaseSetting.AZoom = double.Parse(b.InnerText);
                                                                    break;
                                                            }
                                                        }
                                                        break;

                                                    case "AdditionalItems":
                                                        foreach (XmlElement add in c.ChildNodes)
                                                        {
                                                            // Each child is converted by XmlElement2CommonItem.
                                                            // An element whose type attribute it does not
                                                            // recognise yields null, and that null is added as
                                                            // is.
                                                            ch.AdditionalItems.Add(XmlElement2CommonItem(add));
                                                        }
                                                        break;
                                                }
                                            }
                                            // Initialize is called only after every field of the
                                            // base setting has been assigned from the file.
                                            ch.COBaseSetting.Initialize();
                                            // characters is null on this new project, so the
                                            // character goes into tmpCharacters.
                                            ret.UsedCharacters.Add(ch);
                                        }
                                    }
                                }
                                break;
                            #endregion

                            #region アイテム一覧
                            case "Items":
                                foreach (XmlElement x in j.ChildNodes)
                                {
                                    // Timeline items are converted the same way as the additional
                                    // items, so an unrecognised type also adds a null entry here.
                                    ret.TimelineItems.Add(XmlElement2CommonItem(x));
                                }
                                break;
                                #endregion
                        }
                    }
                }
            }

            // XmlElement2CommonItem gives voice and face items placeholder characters that carry
            // only a name. Each placeholder is swapped for the parsed character with that name. If
            // two characters share a name, the later one in UsedCharacters ends up attached. A
            // name that matches no character keeps its placeholder.
            foreach (CharacterSetting character in ret.UsedCharacters)
            {
                foreach (CommonItem citem in ret.TimelineItems)
                {
                    VoiceItem vitem = citem as VoiceItem;
                    FaceSetItem fitem = citem as FaceSetItem;
                    if (vitem != null)
                    {
                        if (vitem.Character.Name == character.Name)
                        {
                            vitem.Character = character;
                        }
                    }
                    if (fitem != null)
                    {
                        if (fitem.Character.Name == character.Name)
                        {
                            fitem.Character = character;
                        }
                    }
                }
            }
            // Each character flagged true gets one CharacterBaseItem on layer 0, running from zero
            // to timelineLength, in a collection created on demand. This loader never sets
            // timelineLength, so the item ends at the ten-second default.
            foreach (KeyValuePair<CharacterSetting,bool> c in usesCharacterObject)
            {
                if (c.Value)
                {
                    if (!ret.COBaseItems.ContainsKey(c.Key))
                    {
                        ret.COBaseItems.Add(c.Key, new ObservableCollection<CommonItem>());
                    }
                    ret.COBaseItems[c.Key].Add(new CharacterBaseItem
                    {
                        TimelineX = TimeSpan.FromSeconds(0),
                        TimelineY = 0,
                        ItemEnd = ret.timelineLength,
                        Character = c.Key
                    });
                }
            }
            return ret;
        }


        /// <summary>
        /// XMLをCommonItemに変換
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        static CommonItem XmlElement2CommonItem(XmlElement xml)
        {
            // Only the typed variable that matches the type attribute becomes non-null, and it
            // points to the same object as item. The type-specific code below can therefore use it
            // without casting.
            CommonItem item = null;
            VoiceItem voiceitem = null;
            JimakuItem jimakuitem = null;
            VideoItem videoitem = null;
            AudioItem audioitem = null;
            ImageItem imageitem = null;
            FaceSetItem facesetitem = null;

            // The type attribute picks one of six classes: Voice, Jimaku, Video, Audio, Image or
            // COFace. Any other value leaves item null, so all parsing is skipped and null is
            // returned.
            switch (xml.Attributes["type"].Value)
            {
                case "Voice":
                    voiceitem = new VoiceItem();
                    item = voiceitem;
                    break;
                case "Jimaku":
                    jimakuitem = new JimakuItem();
                    item = jimakuitem;
                    break;
                case "Video":
                    videoitem = new VideoItem();
                    item = videoitem;
                    break;
                case "Audio":
                    audioitem = new AudioItem();
                    item = audioitem;
                    break;
                case "Image":
                    imageitem = new ImageItem();
                    item = imageitem;
                    break;
                case "COFace":
                    facesetitem = new FaceSetItem();
                    item = facesetitem;
                    break;
            }
            if (item != null)
            {
                // Every item type shares a Common child that holds timeline placement, colours and
                // trimming.
                XmlNode nodes = xml.SelectSingleNode("./Common");

                #region アイテム共通部分
                foreach (XmlElement x in nodes)
                {
                    switch(x.Name)
                    {
                        case "TimeLinePosition":
                            foreach (XmlElement v in x.ChildNodes)
                            {
                                switch (v.Name)
                                {
                                    case "X":
                                        // X is in milliseconds. Y is parsed as a double and
                                        // truncated, so "2.0" or "2.7" both give layer 2.
                                        item.TimelineX = TimeSpan.FromMilliseconds(double.Parse(v.InnerText));
                                        break;
                                    case "Y":
                                        item.TimelineY = (int)double.Parse(v.InnerText);
                                        break;
                                }
                            }
                            break;
                        case "ColorHead":
                            string[] hc = x.InnerText.Split(',');
                            item.HeadColor = Color.FromRgb(byte.Parse(hc[0]), byte.Parse(hc[1]), byte.Parse(hc[2]));
                            break;
                        case "ColorFoot":
                            string[] fc = x.InnerText.Split(',');
                            item.FootColor = Color.FromRgb(byte.Parse(fc[0]), byte.Parse(fc[1]), byte.Parse(fc[2]));
                            break;
                        case "Start":
                            item.ItemOffset = TimeSpan.FromMilliseconds(double.Parse(x.InnerText));
                            break;
                        case "Length":
                            // Length is relative to Start: Start 500 with Length 2000 gives an
                            // ItemOffset of 0.5 s and an ItemEnd of 2.5 s. The result depends on
                            // Start being read first. If Length comes first, ItemEnd is based on
                            // whatever ItemOffset held at that moment.
                            item.ItemEnd = item.ItemOffset + TimeSpan.FromMilliseconds(double.Parse(x.InnerText));
                            break;
                    }
                }
                #endregion

                switch (xml.Attributes["type"].Value)
                {
                    
                    case "Voice":
                        #region アイテム固有（ボイス）
                        // Voice fields come from direct children of the item element (Voice,
                        // UseJimaku and CharacterFaceSet). The Jimaku, Video, Audio and Image
                        // branches instead read inside one named child.
                        foreach (XmlElement x in xml.ChildNodes)
                        {
                            switch (x.Name)
                            {
                                case "Voice":
                                    foreach (XmlElement v in x.ChildNodes)
                                    {
                                        switch (v.Name)
                                        {
                                            case "CharacterName":
                                                // The placeholder holds only the name.
                                                // LoadProject_old2 later replaces it with the parsed
                                                // character of that name.
                                                voiceitem.Character = new CharacterSetting();
                                                voiceitem.Character.Name = v.InnerText;
                                                break;
                                            case "OriginalSerihu":
                                                voiceitem.Serihu = v.InnerText;
                                                break;
                                            case "ConvertedSerihu":
                                                voiceitem.Hatsuon = v.InnerText;
                                                break;
                                            case "Parameter":
                                                foreach (XmlElement d in v.ChildNodes)
                                                {
                                                    switch (d.Name)
                                                    {
                                                        
                                                        case "Volume":
                                                            // An empty element, or one with empty text, gives
                                                            // null; otherwise the text is parsed as a double.
                                                            // Volume, Speed, Rate and Pan all follow this rule.
                                                            voiceitem.Volume = d.IsEmpty || d.InnerText == "" ? null : (double?)double.Parse(d.InnerText);
                                                            break;
                                                        case "Speed":
                                                            voiceitem.Speed = d.IsEmpty || d.InnerText == "" ? null : (double?)double.Parse(d.InnerText);
                                                            break;
                                                        case "Rate":
                                                            voiceitem.Rate = d.IsEmpty || d.InnerText == "" ? null : (double?)double.Parse(d.InnerText);
                                                            break;
                                                        case "Pan":
                                                            voiceitem.Pan = d.IsEmpty || d.InnerText == "" ? null : (double?)double.Parse(d.InnerText);
                                                            break;
                                                        case "Echo":
                                                            foreach (XmlElement e in d.ChildNodes)
                                                            {
                                                                switch (e.Name)
                                                                {
                                                                    case "Time":
                                                                        // Any non-empty echo field switches UseEcho on. If
                                                                        // all of them are empty, UseEcho keeps the value the
                                                                        // new VoiceItem started with.
                                                                        if (e.InnerText != "")
                                                                        {
                                                                            voiceitem.EchoTime = double.Parse(e.InnerText);
                                                                            voiceitem.UseEcho = true;
                                                                        }
                                                                        break;
                                                                    case "Span":
                                                                        if (e.InnerText != "")
                                                                        {
                                                                            voiceitem.EchoSpan = double.Parse(e.InnerText);
                                                                            voiceitem.UseEcho = true;
                                                                        }
                                                                        break;
                                                                    case "Rate":
                                                                        if (e.InnerText != "")
                                                                        {
                                                                            voiceitem.EchoRate = int.Parse(e.InnerText);
                                                                            voiceitem.UseEcho = true;
                                                                        }
                                                                        break;
                                                                }
                                                            }
                                                            break;
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                    break;

                                //字幕の使用設定
                                case "UseJimaku":
                                    // The text has three states: "null" gives UseDefault, "true"
                                    // gives Use, and any other text gives NotUse.
                                    if (x.InnerText == "null")
                                        voiceitem.UseJimaku = UseJimakuSetting.UseDefault;
                                    else if (x.InnerText == "true")
                                        voiceitem.UseJimaku = UseJimakuSetting.Use;
                                    else
                                        voiceitem.UseJimaku = UseJimakuSetting.NotUse;
                                    break;

                                //キャラクター表情
                                case "CharacterFaceSet":
                                    // Face settings are parsed by the shared helper, which is also
                                    // used for COFace items.
                                    voiceitem.FaceSetting = XmlElement2FaceSetSetting(x);
                                    break;
                            }
                        }
                        #endregion
                        break;


                    case "Jimaku":
                        #region アイテム固有（字幕）
                        // Enumerating the node returned by SelectSingleNode visits its child
                        // nodes, the same as iterating ChildNodes in the other branches.
                        foreach (XmlElement x in xml.SelectSingleNode("./Jimaku"))
                        {
                            switch (x.Name)
                            {
                                case "Text":
                                    jimakuitem.JimakuSetting.Text = x.InnerText;
                                    break;
                                case "Font":
                                    jimakuitem.JimakuSetting.Font = x.InnerText;
                                    break;
                                case "Size":
                                    // Size is parsed as a double and truncated, so "24.5" gives
                                    // 24.
                                    jimakuitem.JimakuSetting.Size = (int)double.Parse(x.InnerText) ;
                                    break;
                                case "Style":
                                    jimakuitem.JimakuSetting.Style = (TextStyle)int.Parse(x.InnerText);
                                    break;
                                case "Base":
                                    jimakuitem.JimakuSetting.PosBase = (PosBase)int.Parse(x.InnerText);
                                    break;
                                case "DrawPoint":
                                    foreach (XmlElement v in x.ChildNodes)
                                    {
                                        switch (v.Name)
                                        {
                                            case "X":
                                                jimakuitem.JimakuSetting.DrawX = double.Parse(v.InnerText);
                                                break;
                                            case "Y":
                                                jimakuitem.JimakuSetting.DrawY = double.Parse(v.InnerText);
                                                break;
                                        }
                                    }
                                    break;
                                case "Bold":
                                    jimakuitem.JimakuSetting.IsBold = x.InnerText == "true" ? true : false;
                                    break;
                                case "Italic":
                                    jimakuitem.JimakuSetting.IsItalic = x.InnerText == "true" ? true : false;
                                    break;
                                case "TextColor":
                                    string[] tc = x.InnerText.Split(',');
                                    jimakuitem.JimakuSetting.TextColor = Color.FromRgb(byte.Parse(tc[0]), byte.Parse(tc[1]), byte.Parse(tc[2]));
                                    break;
                                case "StyleColor":
                                    string[] sc = x.InnerText.Split(',');
                                    jimakuitem.JimakuSetting.StyleColor = Color.FromRgb(byte.Parse(sc[0]), byte.Parse(sc[1]), byte.Parse(sc[2]));
                                    break;
                            }
                        }
                        #endregion
                        break;
                    
                    case "Video":
                        #region アイテム固有（動画）
                        // The Video fields come from the ./Video child. Volume and Opacity are
                        // parsed as plain doubles, with none of the empty-to-null handling used
                        // for voice parameters.
                        foreach (XmlElement x in xml.SelectSingleNode("./Video").ChildNodes)
                        {
                            switch (x.Name)
                            {
                                case "FilePath":
                                    videoitem.FilePath = x.InnerText;
                                    break;
                                case "Zoom":
                                    videoitem.Zoom = double.Parse(x.InnerText);
                                    break;
                                case "PlayBackRate":
                                    videoitem.SpeedRate = double.Parse(x.InnerText);
                                    break;
                                case "DrawPoint":
                                    foreach (XmlElement v in x.ChildNodes)
                                    {
                                        switch (v.Name)
                                        {
                                            case "X":
                                                videoitem.DrawX = double.Parse(v.InnerText);
                                                break;
                                            case "Y":
                                                videoitem.DrawY = double.Parse(v.InnerText);
                                                break;
                                        }
                                    }
                                    break;
                                case "Volume":
                                    videoitem.Volume = double.Parse(x.InnerText);
                                    break;
                                case "Opacity":
                                    videoitem.Opacity = double.Parse(x.InnerText);
                                    break;
                            }
                        }
                        #endregion
                        break;

                    case "Audio":
                        #region アイテム固有（音声）
                        // Only FilePath and Volume are read for audio. Timing was already taken
                        // from the Common section.
                        foreach (XmlElement x in xml.SelectSingleNode("./Audio").ChildNodes)
                        {
                            switch (x.Name)
                            {
                                case "FilePath":
                                    audioitem.FilePath = x.InnerText;
                                    break;
                                case "Volume":
                                    audioitem.Volume = double.Parse(x.InnerText);
                                    break;
                            }
                        }
                        #endregion
                        break;

                    case "Image":
                        #region アイテム固有（画像）
                        // Image fields follow the Video layout, with DrawPoint holding X and Y
                        // children, but without volume or playback rate.
                        foreach (XmlElement x in xml.SelectSingleNode("./Image").ChildNodes)
                        {
                            switch (x.Name)
                            {
                                case "FilePath":
                                    imageitem.FilePath = x.InnerText;
                                    break;
                                case "DrawPoint":
                                    foreach (XmlElement v in x.ChildNodes)
                                    {
                                        switch (v.Name)
                                        {
                                            case "X":
                                                imageitem.DrawX = double.Parse(v.InnerText);
                                                break;
                                            case "Y":
                                                imageitem.DrawY = double.Parse(v.InnerText);
                                                break;
                                        }

                                    }
                                    break;
                                case "Zoom":
                                    imageitem.Zoom = double.Parse(x.InnerText);
                                    break;
                                case "Opacity":
                                    imageitem.Opacity = double.Parse(x.InnerText);
                                    break;
                            }
                        }
                        #endregion
                        break;

                    case "COFace":
                        #region アイテム固有（COFace）
                        // Like Voice, COFace reads direct children of the item element. The
                        // character is again a name-only placeholder that LoadProject_old2
                        // replaces by name.
                        foreach (XmlElement x in xml.ChildNodes)
                        {
                            switch (x.Name)
                            {
                                //アタッチしているキャラクター
                                case "CharacterName":
                                    facesetitem.Character = new CharacterSetting();
                                    facesetitem.Character.Name = x.InnerText;
                                    break;
                                case "CharacterFaceSet":
                                    facesetitem.FaceSetting = XmlElement2FaceSetSetting(x);
                                    break;
                            }
                        }
                        #endregion
                        break;
                }
            }
            return item;
        }

        /// <summary>
        /// XMLをFaceSetSettingに変換
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        static FaceSetSetting XmlElement2FaceSetSetting(XmlElement xml)
        {
            // Each recognised child sets one field, and unknown names are ignored, so absent
            // elements keep FaceSetSetting's initial values. Some names differ between file and
            // property: Eyebrow feeds Mayu, Haneru feeds HaneTakasa, Hurueru feeds HurueHaba, and
            // JumpSpeed feeds HaneSpeed. Haneru, Hurueru, JumpSpeed and CushionDo go through
            // int.Parse and need integer text, while ChakuchiMa accepts a decimal.
            FaceSetSetting setting = new FaceSetSetting();
            foreach (XmlElement x in xml.ChildNodes)
            {
                switch (x.Name)
                {
                    case "Face":
                        setting.Face = double.Parse(x.InnerText);
                        break;
                    case "Eye":
                        setting.Eye = double.Parse(x.InnerText);
                        break;
                    case "Eyebrow":
                        setting.Mayu = double.Parse(x.InnerText);
                        break;
                    case "Mouth":
                        setting.Mouth = double.Parse(x.InnerText);
                        break;
                    case "Body":
                        setting.Body = double.Parse(x.InnerText);
                        break;
                    case "All":
                        setting.All = double.Parse(x.InnerText);
                        break;
                    case "Etc":
                        setting.Etc = double.Parse(x.InnerText);
                        break;
                    case "Mark":
                        setting.Mark = double.Parse(x.InnerText);
                        break;
                    case "Haneru":
                        setting.HaneTakasa = int.Parse(x.InnerText);
                        break;
                    case "Hurueru":
                        setting.HurueHaba = int.Parse(x.InnerText);
                        break;
                    case "JumpSpeed":
                        setting.HaneSpeed = int.Parse(x.InnerText);
                        break;
                    case "ChakuchiMa":
                        setting.ChakuchiMa = double.Parse(x.InnerText);
                        break;
                    case "CushionDo":
                        setting.CushionDo = int.Parse(x.InnerText);
                        break;
                    case "Reverse":
                        setting.IsReversed = x.InnerText == "true" ? true : false;
                        break;
                    case "MarkReverse":
                        setting.IsMarkReversed = x.InnerText == "true" ? true : false;
                        break;
                    case "MarkZoom":
                        setting.MarkZoom = double.Parse(x.InnerText);
                        break;
                    case "MarkX":
                        setting.MarkX = double.Parse(x.InnerText);
                        break;
                    case "MarkY":
                        setting.MarkY = double.Parse(x.InnerText);
                        break;
                }
            }
            return setting;
        }

        #endregion

        //キャラクター一覧が変更された時
        private void list_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The sender is the list passed to SetCharacters, the same object as characters. Every
            // change keeps COBaseItems aligned with it: a Move reorders the entries, and other
            // actions add or remove them.
            ObservableCollection<CharacterSetting> list = sender as ObservableCollection<CharacterSetting>;
            // On a Move, entries are rebuilt in the current list order, keeping their item
            // collections. Every listed character already has a key, so the tmp[item] lookup finds
            // each one.
            if (e.Action == NotifyCollectionChangedAction.Move)
            {
                SerializableObservableDictionary<CharacterSetting, ObservableCollection<CommonItem>> tmp = new SerializableObservableDictionary<CharacterSetting, ObservableCollection<CommonItem>>();
                foreach (KeyValuePair<CharacterSetting, ObservableCollection<CommonItem>> item in COBaseItems)
                    tmp.Add(item.Key, item.Value);
                COBaseItems.Clear();
                foreach (CharacterSetting item in characters)
                {
                    COBaseItems.Add(item,tmp[item]);
                }
                
            }
            else
            {
                // New characters get empty collections. A key that is already present is left
                // alone, so a character re-added to the list keeps its items.
                if (e.NewItems != null)
                {
                    foreach (CharacterSetting item in e.NewItems)
                    {
                        if (!coBaseItems.ContainsKey(item))
                        {
                            coBaseItems.Add(item, new ObservableCollection<CommonItem>());
                        }
                    }
                }
                if (e.OldItems != null)
                {
                    foreach(CharacterSetting item in e.OldItems)
                    {
                        // A removed character loses its entry, and its base items, only if it no
                        // longer appears in the list. A Replace with the same object, or a
                        // duplicate that remains, keeps the entry. Reset notifications carry
                        // neither NewItems nor OldItems, so clearing the list leaves COBaseItems
                        // unchanged.
                        if(!list.Contains(item))
                        {
                            if(COBaseItems.ContainsKey(item))
                            {
                                COBaseItems.Remove(item);
                            }
                        }
                    }
                }
                
            }
        }

        #region INotifyPropertyChanged メンバー

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// プロパティが変更される度にPropertyChangedをfireする
        /// </summary>
        /// <param name="propertyName"></param>
        protected void OnPropertyChanged(string propertyName)
        {
            // Handlers run synchronously on the calling thread with this project as sender. With
            // no subscribers the call does nothing.
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }

        #endregion

        #region 処理用変数
        /// <summary>
        /// Starts false, so a new or loaded project counts as unsaved until a caller sets IsSaved
        /// to true.
        /// </summary>
        bool isSaved = false;
        [XmlIgnore] public bool IsSaved
        {
            get { return isSaved; }
            set
            {
                isSaved = value;
                // Marking the project unsaved also clears the backup and exo flags, whose
                // notifications fire before "IsSaved". Setting true leaves those two flags as they
                // were. The setter notifies on every assignment, even when the value is unchanged.
                if (!isSaved)
                {
                    IsBackupCreated = false;
                    IsExoSaved = false;
                }
                OnPropertyChanged("IsSaved");
            }
        }

        bool isBackupCreated = false;
        [XmlIgnore] public bool IsBackupCreated
        {
            get { return isBackupCreated; }
            set
            {
                // Notifies on every assignment. Only IsSaved being set to false resets this flag
                // from inside the class.
                isBackupCreated = value;
                OnPropertyChanged("IsBackupCreated");
            }
        }

        bool isExoSaved = false;
        [XmlIgnore] public bool IsExoSaved
        {
            get { return isExoSaved; }
            set
            {
                // Notifies on every assignment. Like IsBackupCreated, it is reset to false
                // whenever IsSaved is set to false.
                isExoSaved = value;
                OnPropertyChanged("IsExoSaved");
            }
        }
        #endregion
        
        #region アイテムの共通処理
        /// <summary>
        /// An auto-property that is null until assigned and is not written to the project file.
        /// </summary>
        [XmlIgnore] public List<CommonItem> CopyedItems { get; set; }
        #endregion
    }
}
