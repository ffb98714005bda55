/*
 * Holds a set of options plus an editable list of filter rows, each a field name, a value and an
 * operation index, and turns those rows into a query-filter dictionary. CloneUI makes the editable
 * copy: it fills the six operator choices, copies state with CopyFrom, wires the add and delete
 * commands, and ensures at least one row; Clone copies state only. The add and delete commands
 * keep the first row's operation selector off. RemoveEmptyFilter validates and prunes rows,
 * IsChanged compares with another instance, and GetQueryFilter maps each row through GetFilterKey
 * and GetFilterValue.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Util;
using System.Windows.Input;
using SQLServer2MongoDb.ViewModels;
using System.Windows;
using SQLServer2MongoDb.Database;
using System.Linq;
using static SQLServer2MongoDb.Services.QueryServiceInfomation;
using System.Dynamic;

namespace SQLServer2MongoDb.Models
{
    public class DataIntegrityModel : BaseModel
    {
        /// <summary>
        /// In each row Text is the field name, Value is the raw value text and
        /// OperationSelectedIndex indexes OperationList.
        /// </summary>
        private ObservableCollection<OperationComboboxItemList<string>> _filterItems = new ObservableCollection<OperationComboboxItemList<string>>();
        private bool _addFieldToCollection = true;
        private string _deletedField = "deleted";
        private string _log = "Delete successfully";
        /// <summary>
        /// Empty unless the model comes from CloneUI, and left out of JSON, so a deserialized or
        /// Clone() model has no operator choices.
        /// </summary>
        private ObservableCollection<string> _operationList = new ObservableCollection<string>();
        private bool _enable;
        private bool _deleteDocument;
        private bool _enableDebug;

        public bool Enable
        {
            get { return _enable; }
            set
            {
                _enable = value;
                OnPropertyChanged("Enable");
            }
        }

        public ObservableCollection<OperationComboboxItemList<string>> FilterItems
        {
            get
            {
                return _filterItems;
            }
            set
            {
                _filterItems = value;
                OnPropertyChanged("FilterItems");
            }
        }

        public bool AddFieldToCollection
        {
            get
            {
                return _addFieldToCollection;
            }
            set
            {
                _addFieldToCollection = value;
                OnPropertyChanged("AddFieldToCollection");
            }
        }

        public bool DeleteDocument
        {
            get
            {
                return _deleteDocument;
            }
            set
            {
                _deleteDocument = value;
                OnPropertyChanged("DeleteDocument");
            }
        }

        public string DeletedField
        {
            get
            {
                return _deletedField;
            }
            set
            {
                _deletedField = value;
                OnPropertyChanged("DeletedField");
            }
        }

        public string Log
        {
            get
            {
                return _log;
            }
            set
            {
                _log = value;
                OnPropertyChanged("Log");
            }
        }

        public bool EnableDebug
        {
            get { return _enableDebug; }
            set
            {
                _enableDebug = value;
                OnPropertyChanged("EnableDebug");
            }
        }

        [JsonIgnore]
        public ICommand OnAddNewFilter { get; set; }
        [JsonIgnore]
        public ICommand OnDeleteFilter { get; set; }
        [JsonIgnore]
        public ObservableCollection<string> OperationList
        {
            get
            {
                return _operationList;
            }
            set
            {
                _operationList = value;
                OnPropertyChanged("OperationList");
            }
        }

        public void AssignEventHandle()
        {
            // CloneUI calls this after CopyFrom; a model built by Clone or deserialized has null
            // commands until this is called.
            OnAddNewFilter = new MyICommand(HandleAddNewFilter);
            OnDeleteFilter = new MyICommand<OperationComboboxItemList<string>>(HandleDeleteFilter);
        }

        private void HandleAddNewFilter()
        {
            // A new row has empty text and value; its operation selector is on only when some row
            // already exists, so a row added to an empty list matches UpdateFilterOperation.
            FilterItems.Add(new OperationComboboxItemList<string>("", "", FilterItems.Count > 0));
        }

        private void HandleDeleteFilter(OperationComboboxItemList<string> item)
        {
            // Index -1 means the row is not in the list, and the call does nothing.
            int index = FindFilterItemIndex(item);
            if (index == -1)
                return;
            FilterItems.RemoveAt(index);
            // Removing the first row would leave the new first row with its selector on, so the
            // flags are reset.
            UpdateFilterOperation();
        }

        private int FindFilterItemIndex(OperationComboboxItemList<string> item)
        {
            int index = 0;
            foreach (OperationComboboxItemList<string> filter in FilterItems)
            {
                // Casting both to object forces a reference comparison, so another row with equal
                // Text and Value is not matched and any == overload on the row type is bypassed.
                if ((object)filter == (object)item)
                    return index;
                index++;
            }

            return -1;
        }

        public DataIntegrityModel CloneUI()
        {
            DataIntegrityModel model = new DataIntegrityModel();
            // The position of each symbol is the OperationSelectedIndex that GetFilterKey maps,
            // from 0 for "=" to 5 for "!=".
            model.OperationList = new ObservableCollection<string>();
            model.OperationList.Add("=");
            model.OperationList.Add(">");
            model.OperationList.Add("<");
            model.OperationList.Add(">=");
            model.OperationList.Add("<=");
            model.OperationList.Add("!=");
            model.CopyFrom(this);
            model.AssignEventHandle();
            // An empty source still yields one blank row to fill in.
            if (model.FilterItems.Count == 0)
                model.HandleAddNewFilter();
            return model;
        }

        public DataIntegrityModel Clone()
        {
            DataIntegrityModel model = new DataIntegrityModel();
            model.CopyFrom(this);
            return model;
        }

        public void CopyFrom(DataIntegrityModel src)
        {
            Enable = src.Enable;
            AddFieldToCollection = src.AddFieldToCollection;
            DeleteDocument = src.DeleteDocument;
            DeletedField = src.DeletedField;
            Log = src.Log;
            EnableDebug = src.EnableDebug;
            // Rows are rebuilt as new objects so edits to the copy leave the source rows
            // untouched; OperationList and the commands are not copied.
            FilterItems.Clear();
            foreach (OperationComboboxItemList<string> item in src.FilterItems)
            {
                OperationComboboxItemList<string> newItem = new OperationComboboxItemList<string>(item.Text, item.Value, item.EnableOperationSelect);
                newItem.OperationSelectedIndex = item.OperationSelectedIndex;
                FilterItems.Add(newItem);
            }
        }

        public bool IsChanged(DataIntegrityModel src)
        {
            // A null source counts as changed. Rows are compared by position on Text, Value and
            // OperationSelectedIndex only, so reordered rows report a change while
            // EnableOperationSelect differences do not.
            if (src == null ||
                Enable != src.Enable ||
                AddFieldToCollection != src.AddFieldToCollection ||
                DeleteDocument != src.DeleteDocument ||
                DeletedField != src.DeletedField ||
                Log != src.Log ||
                EnableDebug != src.EnableDebug ||
                FilterItems.Count != src.FilterItems.Count)
            {
                return true;
            }
            for (int i = 0; i < FilterItems.Count; i++)
            {
                if (FilterItems[i].Text != src.FilterItems[i].Text ||
                    FilterItems[i].Value != src.FilterItems[i].Value ||
                    FilterItems[i].OperationSelectedIndex != src.FilterItems[i].OperationSelectedIndex)
                {
                    return true;
                }
            }
            return false;
        }

        public void RemoveEmptyFilter()
        {
            List<int> emptyIndexes = new List<int>();
            for (int i = 0; i < FilterItems.Count; i++)
            {
                // This check runs before any removal, so when it throws the list is unchanged. A
                // row with a field name but blank value stops the whole call; a row with a blank
                // name is dropped whatever its value.
                if (!string.IsNullOrWhiteSpace(FilterItems[i].Text) && string.IsNullOrWhiteSpace(FilterItems[i].Value))
                    throw new Exception("Please enter value for " + FilterItems[i].Text);
                if (string.IsNullOrWhiteSpace(FilterItems[i].Text))
                    emptyIndexes.Add(i);
            }
            // Removing from the highest index down keeps pending indexes valid: with blank rows at
            // 0 and 2, index 2 goes first, then 0.
            for (int i = emptyIndexes.Count - 1; i >= 0; i--)
            {
                FilterItems.RemoveAt(emptyIndexes[i]);
            }

            UpdateFilterOperation();
        }

        private void UpdateFilterOperation()
        {
            foreach (OperationComboboxItemList<string> filter in this.FilterItems)
            {
                filter.EnableOperationSelect = true;
            }
            if (FilterItems.Count > 0)
                FilterItems[0].EnableOperationSelect = false;
        }

        /// <summary>
        /// Each row becomes one entry, and each row's Value must be non-null because GetFilterValue
        /// trims it. Dictionary.Add throws ArgumentException when two rows yield the same key, as
        /// two "=" rows on one field do. By contrast, "age" with "&gt;" and "age" with "&lt;" give
        /// the distinct keys _gt__3age and _lt__3age.
        /// </summary>
        public Dictionary<string, object> GetQueryFilter(object defaultDeltedValue)
        {
            Dictionary<string, object> filters = new Dictionary<string, object>();
            foreach (OperationComboboxItemList<string> filter in FilterItems)
            {
                filters.Add(GetFilterKey(filter.Text, filter.OperationSelectedIndex), GetFilterValue(filter.Value));
            }

            return filters;
        }

        public List<string> GetSelectFields(QueryViewModel query)
        {
            List<string> selectedFileds = new List<string>();
            // Returns the Text of each selected key column of the given query, in order with
            // duplicates kept; this model's own state is not read.
            foreach (ComboboxItem<Guid> col in query.InsertAndUpdateInfo.KeyColumnSelecteds)
            {
                selectedFileds.Add(col.Text);
            }
            return selectedFileds;
        }

        private string GetFilterKey(string key, int operation)
        {
            // Index 0 leaves the field name bare, and 1 to 4 add a prefix for >, <, >= and <=. Any
            // other index, including 5 and -1, falls through to the != prefix.
            switch (operation)
            {
                case 0:
                    return key;
                case 1:
                    return "_gt__3" + key;
                case 2:
                    return "_lt__3" + key;
                case 3:
                    return "_gte__3" + key;
                case 4:
                    return "_lte__3" + key;
            }
            return "_ne__3" + key;
        }

        private object GetFilterValue(string value)
        {
            // The trimmed text is tried as bool in any letter case, then double, then int, then
            // DateTime, and otherwise kept as string. Double.TryParse accepts plain integers, so
            // "42" comes back as 42.0 rather than an int. Number and date parsing both use the
            // current culture.
            value = value.Trim();
            if (value.ToLower() == "true")
                return true;
            if (value.ToLower() == "false")
                return false;
            Double dbStr;
            if (Double.TryParse(value, out dbStr))
                return dbStr;
            int intValue;
            if (int.TryParse(value, out intValue))
                return intValue;
            DateTime dtValue;
            if (DateTime.TryParse(value, out dtValue))
                return dtValue;
            return value;
        }
    }
}
