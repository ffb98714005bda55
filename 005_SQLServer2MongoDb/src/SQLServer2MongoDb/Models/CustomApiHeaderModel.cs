/*
 * Holds one key/value pair that can be bound in the UI and serialized with Json.NET, and reports
 * edits through a callback. Each setter calls ChangedEvent only when the new value differs from
 * the stored one. It calls it before storing the value, so the handler still sees the old value.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using System;

namespace SQLServer2MongoDb.Models
{
    public class CustomApiHeaderModel : BindableBase
    {
        private string _value;
        private string _key;

        [JsonIgnore] public Action ChangedEvent { get; set; }

        public string Value
        {
            get { return _value; }
            set
            {
                if (value != _value)
                    ChangedEvent?.Invoke();
                _value = value;
                OnPropertyChanged("Value");
            }
        }

        public string Key
        {
            get { return _key; }
            set
            {
                if (value != _key)
                    ChangedEvent?.Invoke();
                _key = value;
                OnPropertyChanged("Key");
            }
        }

        public static CustomApiHeaderModel Make(string value, string key, Action changedEvent)
        {
            // The initializer sets Value and Key before ChangedEvent, so building through Make
            // fires no callback.
            return new CustomApiHeaderModel
            {
                Value = value,
                Key = key,
                ChangedEvent = changedEvent
            };
        }

        public bool IsChanged(CustomApiHeaderModel src)
        {
            // Compares only Key and Value; a null src throws.
            return Value != src.Value || Key != src.Key;
        }

        public CustomApiHeaderModel Clone()
        {
            // The clone gets no ChangedEvent, so edits to it notify nobody until one is assigned.
            return new CustomApiHeaderModel
            {
                Key = Key,
                Value = Value
            };
        }
    }
}
