/*
 * Base class for view models that raises PropertyChanged and tracks whether any notification has
 * gone out since the last reset. SetProperty always assigns the value and calls OnPropertyChanged,
 * even when the value is unchanged. IsHasChanged becomes true only when at least one handler is
 * attached.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Runtime.Serialization;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Notify sub object property has changed
    /// </summary>
    public class BindableBase : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected BindableBase()
        {
            IsHasChanged = false;
        }

        [field: NonSerialized]
        [IgnoreDataMember]
        public virtual bool IsHasChanged { get; private set; }

        public virtual void SetNoChange()
        {
            IsHasChanged = false;
            // Clears the flag a second time on the UI dispatcher, after work already queued at the
            // same or higher priority has run, so that notifications raised by those pending
            // callbacks do not leave it set; this needs Application.Current to exist.
            Application.Current.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    IsHasChanged = false;
                }));
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handle = PropertyChanged;
            if (handle != null)
            {
                handle(this, new PropertyChangedEventArgs(propertyName));
                IsHasChanged = true;
            }
        }

        protected virtual void SetProperty<T>(ref T member, T val, [CallerMemberName] string propertyName = null)
        {
            member = val;
            OnPropertyChanged(propertyName);
        }
    }
}
