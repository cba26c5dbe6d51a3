/*
 * Undo and redo commands. PropertyChangeCommand<T> reruns a setter with either the old or the new
 * value. It can also take over a later change to the same property of the same target, so that a
 * run of edits becomes one undo step. GenericCommand just runs whichever of its two actions
 * matches the direction.
 */
using System;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// _act is the setter; Undo passes _undoArg to it and Redo passes _redoArg.
    /// </summary>
    public class PropertyChangeCommand<T> : IUndoRedoCommand, PropertyChangeCommandInterface
    {
        Action<T> _act;
        T _undoArg;
        T _redoArg;
        UndoRedoSettingBase _target;
        string _propertyName;
        public object UndoArg { get { return _undoArg; } }
        public object RedoArg { get { return _redoArg; } }
        public UndoRedoSettingBase Target { get { return _target; } }
        public string PropertyName { get { return _propertyName; } }


        public PropertyChangeCommand(Action<T> act, T undoArg, T redoArg, UndoRedoSettingBase target, string propertyName)
        {
            _act = act;
            _undoArg = undoArg;
            _redoArg = redoArg;
            _target = target;
            _propertyName = propertyName;
        }
        public void Undo()
        {
            _act.Invoke(_undoArg);
        }

        public void Redo()
        {
            _act.Invoke(_redoArg);
        }

        /// <summary>
        /// Merges a following command into this one by taking its redo value while keeping this
        /// undo value. For example, edits from 1 to 2 and then from 2 to 3 merge into one command
        /// that undoes to 1 and redoes to 3.
        /// </summary>
        public bool TryConnect(PropertyChangeCommandInterface target)
        {
            if (target != null)
            {
                try
                {
                    if (target.Target == Target && target.PropertyName == this.PropertyName)
                    {
                        // If the other command carries a different value type, this cast throws.
                        // The catch then makes the method return false, so no merge happens.
                        _redoArg = (T)target.RedoArg;
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }
    }


    /// <summary>
    /// Fits changes that a single setter and value cannot express; the caller supplies the undo and
    /// redo actions as a pair.
    /// </summary>
    public class GenericCommand : IUndoRedoCommand
    {
        Action _undoAct;
        Action _redoAct;

        public GenericCommand(Action undoAct, Action redoAct)
        {
            _undoAct = undoAct;
            _redoAct = redoAct;
        }

        public void Undo()
        {
            _undoAct.Invoke();
        }

        public void Redo()
        {
            _redoAct.Invoke();
        }
    }
}
