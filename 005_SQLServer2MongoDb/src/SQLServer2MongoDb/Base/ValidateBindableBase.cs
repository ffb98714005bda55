/*
 * Base for WPF view models that raises property-change notifications, keeps a dirty flag and
 * exposes data-annotation validation through IDataErrorInfo. Setters call SetProperty, which
 * notifies and marks the object changed; bindings then query the indexer per property, which reads
 * the value by reflection, validates it and reports the outcome through ErrorValueChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;

namespace SQLServer2MongoDb.Base
{
    public abstract class ValidateBindableBase : IDataErrorInfo, INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected ValidateBindableBase()
        {
            IsHasChanged = false;
        }

        [field: NonSerialized]
        [IgnoreDataMember]
        public virtual bool IsHasChanged { get; private set; }
		
        public virtual void SetNoChange()
        {
            IsHasChanged = false;
            // The reset is queued again on the dispatcher so it runs after notifications already
            // waiting there, which would otherwise set the flag back to true.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.IsHasChanged = false;
            }));
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                // The flag only turns true when at least one handler is subscribed, so an object
                // with no listeners never counts as changed.
                IsHasChanged = true;
            }
        }
        protected virtual void SetProperty<T>(ref T member, T val, [CallerMemberName] string propertyName = null)
        {
            // There is no equality check: assigning the same value still notifies and marks the
            // object changed.
            member = val;
            OnPropertyChanged(propertyName);
        }
        
        string IDataErrorInfo.Error
        {
            get
            {
                throw new NotSupportedException("IDataErrorInfo.Error is not supported, use IDataErrorInfo.this[propertyName] instead.");
            }
        }
        string IDataErrorInfo.this[string propertyName]
        {
            get
            {
                if (string.IsNullOrEmpty(propertyName))
                {
                    throw new ArgumentException("Invalid property name", propertyName);
                }
                string error = string.Empty;
                var value = GetValue(propertyName);
                var results = new List<ValidationResult>(1);
                var result = Validator.TryValidateProperty(value, new ValidationContext(this, null, null) { MemberName = propertyName }, results);

                if (!result && results.Count > 0)
                {
                    // Only the first validation message is returned; an empty string means the
                    // property is valid.
                    error = results.First().ErrorMessage;
                }

                // Called on every lookup, so subclasses see the error state of whichever property
                // was just queried.
                ErrorValueChanged(!string.IsNullOrEmpty(error));

                return error;
            }
        }

        private object GetValue(string propertyName)
        {
            return GetType().GetProperty(propertyName).GetValue(this);
        }

        public virtual void ErrorValueChanged(bool isError) { }
    }
}
