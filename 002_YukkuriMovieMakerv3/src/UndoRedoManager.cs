/*
 * Keeps undo and redo stacks of commands that come from the project's items and settings through
 * their UndoPointCreated events, or from Add and Remove here. Every change passes through Record,
 * which marks the project unsaved, clears the redo stack, and then merges the change into the last
 * step, appends it to the current reserved group, or pushes it as a new step. Undo and Redo move
 * one command between the stacks and run it under the isUndoing flag, so changes that running it
 * triggers are not recorded again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// アンドゥ/やり直しの履歴を管理する。登録したアイテムとキャラクターの UndoPointCreated を
    /// 受け取り、一つの変更を一段のアンドゥとして積む。
    /// </summary>
    public class UndoRedoManager
    {
        YukkuriMovieMakerProject project;
        StackList<IUndoRedoCommand> undoStack = new StackList<IUndoRedoCommand>();
        StackList<IUndoRedoCommand> redoStack = new StackList<IUndoRedoCommand>();
        /// <summary>
        /// The group being filled while IsReserving is true; null means the next reserved change
        /// starts a new group.
        /// </summary>
        List<IUndoRedoCommand> reserved;
        bool isReserving;
        /// <summary>
        /// Set only while Run executes a command, so Record ignores the undo points that command
        /// raises.
        /// </summary>
        bool isUndoing;

        public UndoRedoManager(YukkuriMovieMakerProject project)
        {
            this.project = project;
        }

        /// <summary>
        /// 保持する最大の段数。超えた分は古いものから捨てる。
        /// </summary>
        public int UndoRedoCapacity
        {
            get { return undoStack.Capacity; }
            set { undoStack.Capacity = value; redoStack.Capacity = value; }
        }

        /// <summary>
        /// true の間に記録された変更はすべて一段にまとめられる。
        /// </summary>
        public bool IsReserving
        {
            get { return isReserving; }
            // Clearing reserved on every set means that turning reserving on again, even while it
            // is already on, opens a fresh group instead of extending the previous one.
            set { isReserving = value; reserved = null; }
        }

        public bool IsUndoable { get { return undoStack.Count > 0; } }
        public bool IsRedoable { get { return redoStack.Count > 0; } }

        public void RegisterCharacter(CharacterSetting character)
        {
            Listen(character);
        }

        public void RegisterItem(CommonItem item)
        {
            Listen(item);
        }

        /// <summary>
        /// 対象と、対象が持つ UndoRedoSettingBase の設定(字幕設定、キャラ素材設定、表情設定)を監視する。
        /// 設定が差し替えられたときは新しい設定を監視し直す。キャラクターへの参照はたどらない。
        /// </summary>
        void Listen(UndoRedoSettingBase target)
        {
            if (target == null) return;
            // Removing the handler before adding it stops a target that is registered or reached
            // twice from recording each change twice.
            target.UndoPointCreated -= Target_UndoPointCreated;
            target.UndoPointCreated += Target_UndoPointCreated;
            target.PropertyChanged -= Target_PropertyChanged;
            target.PropertyChanged += Target_PropertyChanged;
            foreach (var p in target.GetType().GetProperties())
            {
                if (isSetting(p))
                    Listen(p.GetValue(target) as UndoRedoSettingBase);
            }
        }

        /// <summary>
        /// 監視する設定を持つプロパティか(キャラクターへの参照は除く)
        /// </summary>
        static bool isSetting(PropertyInfo p)
        {
            // Indexers are excluded because GetValue with no index arguments cannot read them.
            return typeof(UndoRedoSettingBase).IsAssignableFrom(p.PropertyType) && !typeof(CharacterSetting).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0;
        }

        /// <summary>
        /// 設定のプロパティが変わったときだけ、新しい設定を監視する
        /// </summary>
        void Target_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ordinary value changes find no matching property, so p is null and nothing happens.
            var p = sender.GetType().GetProperties().FirstOrDefault(x => x.Name == e.PropertyName && isSetting(x));
            if (p != null) Listen(p.GetValue(sender) as UndoRedoSettingBase);
        }

        void Target_UndoPointCreated(object sender, UndoPointCreatedArgs e)
        {
            Record(e.Command);
        }

        public void Add(CommonItem item, ObservableCollection<CommonItem> target)
        {
            RegisterItem(item);
            // Undo removes the item and redo adds it back. The command is recorded first, and then
            // Redo performs the actual add.
            var command = new GenericCommand(() => target.Remove(item), () => target.Add(item));
            Record(command);
            command.Redo();
        }

        public void Remove(CommonItem item, ObservableCollection<CommonItem> target)
        {
            int index = target.IndexOf(item);
            if (index < 0) return;
            // The index is captured before removal, and undo clamps it to the current count. If
            // the item was at index 5 but only 3 items remain, it is reinserted at 3 instead of
            // throwing.
            var command = new GenericCommand(() => target.Insert(Math.Min(index, target.Count), item), () => target.Remove(item));
            Record(command);
            command.Redo();
        }

        void Record(IUndoRedoCommand command)
        {
            // アンドゥ/やり直しの実行中に連鎖して起きた変更は記録しない
            if (isUndoing) return;
            // 変更が記録されたプロジェクトは未保存になる(終了時の確認とバックアップがこれを見る)
            project.IsSaved = false;
            // Any new change discards redo history, even one that is later merged into the last
            // step.
            redoStack.Clear();
            if (isReserving)
            {
                if (reserved == null)
                {
                    // The group command pushed here captures this list, so changes appended to it
                    // later are still undone together, in reverse order, and redone in order as
                    // one step.
                    var group = reserved = new List<IUndoRedoCommand>();
                    undoStack.Push(new GenericCommand(
                        () => { for (int i = group.Count - 1; i >= 0; i--) group[i].Undo(); },
                        () => group.ForEach(c => c.Redo())));
                }
                // 直前の変更と同じ対象・プロパティならつなげる。前の変更へつなげると戻す順が入れ替わり、
                // 長さやレイヤーの変更が途中で重なって別のレイヤーへ移ることがある
                if (reserved.Count == 0 || !TryConnect(reserved[reserved.Count - 1], command))
                    reserved.Add(command);
                return;
            }
            if (undoStack.Count > 0)
            {
                // Popping and pushing back only reads the top command; the stack is left as it
                // was.
                var last = undoStack.Pop();
                undoStack.Push(last);
                // When the change merges, no new step is added. Whether two commands merge is
                // decided by the property command's own TryConnect.
                if (TryConnect(last, command)) return;
            }
            undoStack.Push(command);
        }

        static bool TryConnect(IUndoRedoCommand last, IUndoRedoCommand command)
        {
            var lastProperty = last as PropertyChangeCommandInterface;
            var newProperty = command as PropertyChangeCommandInterface;
            // Only two property-change commands can merge; any other pairing always returns false,
            // so the change becomes its own step.
            return lastProperty != null && newProperty != null && lastProperty.TryConnect(newProperty);
        }

        public void Undo()
        {
            if (undoStack.Count == 0) return;
            // Dropping the reserved group keeps later reserved changes from being appended to a
            // step that has just moved to the redo stack.
            reserved = null;
            var command = undoStack.Pop();
            Run(command.Undo);
            redoStack.Push(command);
        }

        public void Redo()
        {
            if (redoStack.Count == 0) return;
            reserved = null;
            var command = redoStack.Pop();
            Run(command.Redo);
            undoStack.Push(command);
        }

        void Run(Action action)
        {
            isUndoing = true;
            project.IsSaved = false;
            // The finally resets the flag even if the command throws, so recording is not left
            // switched off.
            try { action(); }
            finally { isUndoing = false; }
        }
    }
}
