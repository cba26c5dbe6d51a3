/*
 * Records setting changes as undoable commands and raises property-change notifications. A derived
 * setter calls PropertySetter, which wraps the change in a PropertyChangeCommand, publishes it
 * through UndoPointCreated when a handler is attached, then applies the new value.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace YukkuriMovieMaker_v3
{
    public class UndoRedoSettingBase : INotifyUndoPointCreated, INotifyPropertyChanged
    {
        public event EventHandler<UndoPointCreatedArgs> UndoPointCreated;

        /// <summary>
        /// act applies a value, undoVal is the prior value, and propertyName defaults to the
        /// calling member's name.
        /// </summary>
        protected void PropertySetter<T>(Action<T> act, T undoVal, T redoVal, [CallerMemberName] string propertyName = null)
        {
            if (UndoPointCreated != null)
            {
                PropertyChangeCommand <T> command = new PropertyChangeCommand<T>(
                    act, undoVal, redoVal, this, propertyName);

                OnNotifyUndoPointCreated(command);
            }
            // Applied even when no handler listens, so the change happens without an undo point.
            act(redoVal);
        }

        private void OnNotifyUndoPointCreated(IUndoRedoCommand command)
        {
            if (UndoPointCreated != null)
            {
                UndoPointCreated(this, new UndoPointCreatedArgs() { Command = command });
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PropertySetter never calls this, so derived setters must raise it themselves.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
