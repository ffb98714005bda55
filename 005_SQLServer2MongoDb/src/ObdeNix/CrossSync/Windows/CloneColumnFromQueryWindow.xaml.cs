/*
 * Lets the user pick another open query and copy some of its mapped columns into the query passed
 * to the constructor. The query list is built from the displayed tabs. It skips the passed query
 * and keeps only CSV, JSON, Excel, API and MongoDB sources. Choosing a query fills
 * MyDataContext.ColumnList with that query's checked mapping columns as ColumnInfo rows, and each
 * row's IsChecked setter calls back into the window, which recomputes EnableSaveButton. Confirming
 * looks the chosen rows up again in the source query by field name and exposes them through
 * MappingColumnInfos and IsOverride for the caller to read after the window closes.
 */
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace ObdeNix.CrossSync.Windows
{
    public partial class CloneColumnFromQueryWindow : Window
    {
        /// <summary>
        /// The query being edited; it is left out of the list so a query cannot be offered as its
        /// own source.
        /// </summary>
        private QueryViewModel _query = null;

        /// <summary>
        /// Null until a confirm handler runs with a source query selected, so a caller seeing null
        /// knows no columns were confirmed. Holds the entries returned by Find on the source
        /// query's MappingColumnInfos.
        /// </summary>
        public List<SQLServer2MongoDb.Models.MappingColumnInfo> MappingColumnInfos { get; private set; }
        /// <summary>
        /// True when the user answered Yes to the prompt that old columns will be deleted, false
        /// for the other confirm handler; read it together with MappingColumnInfos.
        /// </summary>
        public bool IsOverride { get; private set; }
        private MyDataContext _dataContext = null;

        /// <summary>
        /// _query must be assigned before InitializeQueryListView, which compares each tab's query
        /// Id against it.
        /// </summary>
        public CloneColumnFromQueryWindow(QueryViewModel query)
        {
            InitializeComponent();
            _dataContext = new MyDataContext();
            this.DataContext = _dataContext;
            _query = query;
            InitializeQueryListView();
        }

        /// <summary>
        /// Builds QueryInfo entries (Id plus display name) from the displayed tabs; nothing is
        /// preselected, so the column grid starts empty until the user picks a query.
        /// </summary>
        private void InitializeQueryListView()
        {
            var displayQueryList = SQLServer2MongoDb.Base.Global.LayoutViewModel.DisplayQueryTabs;
            var infoList = new List<QueryInfo>();
            foreach (var name in displayQueryList)
            {
                if (name.Query.Id == _query.Query.Id)
                {
                    continue;
                }
                if (AllowCloneColumn(name))
                {
                    infoList.Add(new QueryInfo(name.Query.Id, name.Query.DisplayName));
                }
            }
            queryListView.ItemsSource = infoList;
            queryListView.SelectionChanged += QueryListView_SelectionChanged;
        }

        /// <summary>
        /// Rebuilds the column grid for the newly selected source query. Clearing the list before
        /// resetting AllChecked means the AllChecked setter's loop runs over no rows, and
        /// UpdateEnableSaveButton then finds nothing checked and disables saving.
        /// </summary>
        private void QueryListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _dataContext.ColumnList.Clear();
            _dataContext.AllChecked = false;
            _dataContext.UpdateEnableSaveButton();
            var selectedItem = queryListView.SelectedItem;
            if (selectedItem == null || !(selectedItem is QueryInfo))
            {
                return;
            }
            var queryId = (selectedItem as QueryInfo).Id;

            var queryViewModel = SQLServer2MongoDb.Base.Global.LayoutViewModel.FindQueryById(queryId);
            if (queryViewModel == null)
            {
                return;
            }
            // Only columns already checked in the source mapping are offered. Each row starts
            // unchecked; because OnCheckChange is assigned last in the initializer, setting
            // IsChecked = false there does not fire the callback. HasConvertFunction is "v" when
            // the source column has a content converter and empty otherwise.
            foreach (var item in queryViewModel.MappingInfo.MappingColumnInfos)
            {
                if (item.IsChecked)
                {
                    _dataContext.ColumnList.Add(new ColumnInfo
                    {
                        Index = item.Index,
                        IsChecked = false,
                        ColumnName = item.SQLColumnName,
                        ColumnDataType = item.SQLColumnDataTypeName,
                        FieldName = item.SelectedFieldItemText,
                        FieldDataType = item.SelectedFieldDataTypeName,
                        HasConvertFunction = item.HasContentConverter? "v" : "",
                        OnCheckChange = HandleColumnCheckChange
                    });
                }
            }
        }

        /// <summary>
        /// Source types whose columns may be cloned: CSV, JSON, Excel, API and MongoDB return true,
        /// any other ServerType returns false, so such queries never appear in the list.
        /// </summary>
        private bool AllowCloneColumn(QueryViewModel query)
        {
            if (query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                return true;
            }

            if (query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.JSON)
            {
                return true;
            }

            if (query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
            {
                return true;
            }
            
            if (query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                return true;
            }
            
            if (query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shared by both confirm handlers after they set IsOverride. With no source query
        /// selected, or one FindQueryById no longer returns, it returns without closing and
        /// MappingColumnInfos keeps its previous value.
        /// </summary>
        private void OnOk()
        {
            var selectedItem = queryListView.SelectedItem;
            if (selectedItem == null || !(selectedItem is QueryInfo))
            {
                return;
            }
            var queryId = (selectedItem as QueryInfo).Id;

            var queryViewModel = SQLServer2MongoDb.Base.Global.LayoutViewModel.FindQueryById(queryId);
            if (queryViewModel == null)
            {
                return;
            }
            MappingColumnInfos = new List<SQLServer2MongoDb.Models.MappingColumnInfo>();
            foreach (var column in _dataContext.ColumnList)
            {
                if (column.IsChecked)
                {
                    // Rows are matched back to the source by field name, not by Index. List.Find
                    // returns the first entry whose SelectedFieldItemText equals FieldName, so if
                    // two source columns map to the same field, both checked rows resolve to the
                    // first one, and a row whose field is no longer present is dropped.
                    var mappingColumnInfo = queryViewModel.MappingInfo.MappingColumnInfos.Find(x => x.SelectedFieldItemText == column.FieldName);
                    if (mappingColumnInfo != null)
                    {
                        MappingColumnInfos.Add(mappingColumnInfo);
                    }
                }
            }
            this.Close();
        }

        /// <summary>
        /// Override path: IsOverride is set only after the user answers Yes; answering No leaves
        /// the window open and nothing set.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("All old columns will be deleted, are you sure?", "Information", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                IsOverride = true;
                this.OnOk();
            }
        }

        /// <summary>
        /// Confirms with IsOverride false and no prompt.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            IsOverride = false;
            this.OnOk();
        }

        /// <summary>
        /// Called from each row's IsChecked setter, including once per row when AllChecked changes,
        /// so the save button tracks whether at least one row is checked.
        /// </summary>
        private void HandleColumnCheckChange(ColumnInfo columnInfo)
        {
            _dataContext.UpdateEnableSaveButton();
        }

        class QueryInfo
        {
            public Guid Id { get; set; }
            public string Name { get; set; }

            public QueryInfo(Guid id, string name)
            {
                this.Id = id;
                this.Name = name;
            }
            public override string ToString()
            {
                return this.Name;
            }
        }
        /// <summary>
        /// Bindable state for the window: the column rows, the select-all flag and whether saving
        /// is allowed.
        /// </summary>
        class MyDataContext : BaseViewModel
        {
            public ObservableCollection<ColumnInfo> ColumnList
            {
                get
                {
                    return _columnList;
                }
                set
                {
                    _columnList = value;
                    OnPropertyChanged("ColumnList");
                }
            }
            private bool _AllChecked;
            /// <summary>
            /// Setting this overwrites every row's IsChecked with the new value, and each row then
            /// fires its callback, so EnableSaveButton is updated as a side effect. Example: with
            /// three rows, AllChecked = true gives three callbacks and EnableSaveButton ends true.
            /// </summary>
            public bool AllChecked
            {
                get
                {
                    return _AllChecked;
                }
                set
                {
                    _AllChecked = value;
                    OnPropertyChanged("AllChecked");
                    HandleCheckAll();
                }
            }

            private bool _enableSaveButton;
            public bool EnableSaveButton
            {
                get
                {
                    return _enableSaveButton;
                }
                set
                {
                    _enableSaveButton = value;
                    OnPropertyChanged("EnableSaveButton");
                }
            }

            private void HandleCheckAll()
            {
                foreach (var column in ColumnList)
                {
                    column.IsChecked = _AllChecked;
                }
            }

            /// <summary>
            /// Stops at the first checked row; an empty list leaves EnableSaveButton false.
            /// </summary>
            public void UpdateEnableSaveButton()
            {
                bool checkedAny = false;
                foreach (var columnInfo in _columnList)
                {
                    if (columnInfo.IsChecked)
                    {
                        checkedAny = true;
                        break;
                    }
                }
                this.EnableSaveButton = checkedAny;
            }

            private ObservableCollection<ColumnInfo> _columnList = new ObservableCollection<ColumnInfo>();
        }

        /// <summary>
        /// One row of the column grid, holding display values taken from a source mapping column.
        /// </summary>
        class ColumnInfo : SQLServer2MongoDb.Models.BaseModel
        {
            /// <summary>
            /// Raised after every IsChecked assignment, even when the value does not change; null
            /// until assigned.
            /// </summary>
            public Action<ColumnInfo> OnCheckChange;

            private int _index;
            public int Index
            {
                get
                {
                    return _index;
                }
                set
                {
                    _index = value;
                    OnPropertyChanged("Index");
                }
            }

            private bool _checked;
            public bool IsChecked
            {
                get
                {
                    return _checked;
                }
                set
                {
                    _checked = value;
                    OnPropertyChanged("IsChecked");

                    if (OnCheckChange != null)
                    {
                        OnCheckChange(this);
                    }
                }
            }

            private string _ColumnName = string.Empty;
            public string ColumnName
            {
                get
                {
                    return _ColumnName;
                }
                set
                {
                    _ColumnName = value;
                    OnPropertyChanged("ColumnName");
                }
            }

            private string _ColumnDataType = string.Empty;
            public string ColumnDataType
            {
                get
                {
                    return _ColumnDataType;
                }
                set
                {
                    _ColumnDataType = value;
                    OnPropertyChanged("ColumnDataType");
                }
            }

            private string _FieldName = string.Empty;
            public string FieldName
            {
                get
                {
                    return _FieldName;
                }
                set
                {
                    _FieldName = value;
                    OnPropertyChanged("FieldName");
                }
            }

            private string _FieldDataType = string.Empty;
            public string FieldDataType
            {
                get
                {
                    return _FieldDataType;
                }
                set
                {
                    _FieldDataType = value;
                    OnPropertyChanged("FieldDataType");
                }
            }

            private string _HasConvertFunction = string.Empty;
            public string HasConvertFunction
            {
                get
                {
                    return _HasConvertFunction;
                }
                set
                {
                    _HasConvertFunction = value;
                    OnPropertyChanged("HasConvertFunction");
                }
            }
        }
    }
}
