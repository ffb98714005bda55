/*
 * Provides combo box item types and bindable selection holders. ComboboxItem and ComboboxItemMT
 * are plain value/label pairs whose ToString returns the label. ComboboxItemList and
 * ConditionComboboxItemList store selection state; each of their notifying setters raises
 * PropertyChanged through BindableBase and then passes the list to the optional OnSelectedItem
 * callback. OperationComboboxItemList only raises notifications. ConditionFilterInfo is a plain
 * record of the condition indices keyed by Id.
 */
using System;
using SQLServer2MongoDb.Base;
using Newtonsoft.Json;

namespace SQLServer2MongoDb.Util
{
    public class ComboboxItem<T>
    {
        public T Value { get; set; }
        public string Text { get; set; }
        public object ExData { get; set; }

        /// <summary>
        /// When text is null or empty the label falls back to value.ToString(); for example,
        /// Make(3, "") gives Text "3". A null reference-type value with empty text throws at that
        /// call.
        /// </summary>
        public static ComboboxItem<T> Make(T value, string text)
        {
            return new ComboboxItem<T>
            {
                Value = value,
                Text = string.IsNullOrEmpty(text) ? value.ToString() : text
            };
        }

        /// <summary>
        /// Returning Text makes controls that render items through ToString show the label instead
        /// of the type name.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }

    public class ComboboxItemMT<T>
    {
        public T Value { get; set; }
        public string Text { get; set; }
        public object ExData { get; set; }
        public int SelectedIndex { get; set; }

        /// <summary>
        /// Uses the same label fallback as ComboboxItem.Make; selectedIndex is stored as given,
        /// with no range check.
        /// </summary>
        public static ComboboxItemMT<T> Make(T value, string text, int selectedIndex)
        {
            return new ComboboxItemMT<T>
            {
                Value = value,
                Text = string.IsNullOrEmpty(text) ? value.ToString() : text,
                SelectedIndex = selectedIndex
            };
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public class ComboboxItemList<T> : BindableBase
    {
        /// <summary>
        /// Each new instance gets a fresh Guid unless the setter, for example during
        /// deserialization, overwrites it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        private T _selectedItem;
        /// <summary>
        /// -1 marks "nothing selected" until a value is assigned.
        /// </summary>
        private int _selectedIndex = -1;
        private string _exData;
        public T SelectedItem
        {
            get { return _selectedItem; }
            // The setter has no equality check, so assigning the current value still raises
            // PropertyChanged and calls the callback. Notification comes first, so the callback
            // already sees the new value.
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");

                if (OnSelectedItem != null)
                {
                    OnSelectedItem(this);
                }
            }
        }
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                _selectedIndex = value;
                OnPropertyChanged("SelectedIndex");

                if (OnSelectedItem != null)
                {
                    OnSelectedItem(this);
                }
            }
        }

        public string ExData
        {
            get { return _exData; }
            set
            {
                _exData = value;
                OnPropertyChanged("ExData");

                if (OnSelectedItem != null)
                {
                    OnSelectedItem(this);
                }
            }
        }

        public bool AllowDelete { get; set; }

        /// <summary>
        /// JsonIgnore keeps the delegate out of Newtonsoft JSON output, so the callback has to be
        /// assigned again after deserializing.
        /// </summary>
        [JsonIgnore]
        public virtual Action<ComboboxItemList<T>> OnSelectedItem { get; set; }

        public ComboboxItemList()
        {
        }

        public ComboboxItemList(int selectedIndex, bool allowDelete, Action<ComboboxItemList<T>> onSelectedItem = null)
        {
            // SelectedIndex is set before OnSelectedItem. With the auto-implemented callback
            // property, this assignment raises PropertyChanged but calls no callback yet.
            SelectedIndex = selectedIndex;
            AllowDelete = allowDelete;
            OnSelectedItem = onSelectedItem;
        }

    }


    ////////////////////////////////////////////// Condition //////////////////////////////////////////////
    public class ConditionComboboxItemList<T> : ComboboxItemList<T>
    {
        /// <summary>
        /// Both sides start at -1, meaning nothing chosen, matching _selectedIndex.
        /// </summary>
        private int _conditionLeftSelectedValue = -1;
        private int _conditionRightSelectedValue = -1;
        public int ConditionLeftSelectedValue
        {
            get { return _conditionLeftSelectedValue; }
            set
            {
                // A change to either condition side calls the same callback as a selection change,
                // so the callback's argument alone does not say which property changed.
                _conditionLeftSelectedValue = value;
                OnPropertyChanged("ConditionLeftSelectedValue");

                if (OnSelectedItem != null)
                {
                    OnSelectedItem(this);
                }
            }
        }

        public int ConditionRightSelectedValue
        {
            get { return _conditionRightSelectedValue; }
            set
            {
                _conditionRightSelectedValue = value;
                OnPropertyChanged("ConditionRightSelectedValue");

                if (OnSelectedItem != null)
                {
                    OnSelectedItem(this);
                }
            }
        }
        /// <summary>
        /// This constructor implicitly runs the parameterless base constructor, so Id still gets a
        /// fresh Guid. It keeps the base ordering, so the callback is not yet set when
        /// SelectedIndex is assigned.
        /// </summary>
        public ConditionComboboxItemList(int selectedIndex, bool allowDelete, Action<ComboboxItemList<T>> onSelectedItem = null)
        {
            SelectedIndex = selectedIndex;
            AllowDelete = allowDelete;
            OnSelectedItem = onSelectedItem;
        }
    }

    public class OperationComboboxItemList<T> : BindableBase
    {
        private int _operationSelectedIndex;
        private bool _enableOperationSelect;
        public T Value { get; set; }
        public string Text { get; set; }
        public int OperationSelectedIndex
        {
            get { return _operationSelectedIndex; }
            // Unlike ComboboxItemList, these setters only raise PropertyChanged and call no
            // callback.
            set
            {
                _operationSelectedIndex = value;
                OnPropertyChanged("OperationSelectedIndex");
            }

        }
        public bool EnableOperationSelect
        {
            get { return _enableOperationSelect; }
            set
            {
                _enableOperationSelect = value;
                OnPropertyChanged("EnableOperationSelect");
            }
        }
        public OperationComboboxItemList(string text, T value, bool enableOperationSelect = false)
        {
            Text = text;
            Value = value;
            EnableOperationSelect = enableOperationSelect;
        }

    }

    /// <summary>
    /// Holds the Id and the left, right and operator indices of a condition as plain properties,
    /// with no change notification.
    /// </summary>
    public class ConditionFilterInfo
    {
        public Guid Id { get; set; }
        public int ConditionLeftSelectedValue { get; set; }
        public int ConditionRightSelectedValue { get; set; }
        public int ConditionOperatorSelectedIndex { get; set; }

    }

}
