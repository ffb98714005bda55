/*
 * Backs the column-mapping page of a transfer query: it reads the source's columns and the
 * target's fields, pairs them into MappingColumnInfo rows, and lets the user add, clone,
 * duplicate, remove, filter and auto-map those rows. LoadMappingColumnInfos drives a load in a
 * fixed order: target fields first, then source columns, then the filtered and lazily paged
 * display lists, and last, clones of both connections kept as snapshots. The next load compares
 * those snapshots with the live connections to decide whether to keep, merge or reread the
 * mapping. The add, clone, remove, duplicate, custom and join paths end with SetNumOfItemChecked
 * and SearchColumn, so the count text, the owner's error callback and the visible rows follow the
 * full list. Work on pool threads reaches the UI through the dispatcher.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Views;
using SQLServer2MongoDb.Views.Query;
using SQLServer2MongoDb.Windows;
using ObdeNix.CrossSync.Windows;
using MongoDB.Bson;
using SQLServer2MongoDb.Models;
using MySql.Data.MySqlClient;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Adds UI-only state to the saved mapping model; the [JsonIgnore] members keep connection
    /// references, flags, commands and display lists out of the serialized mapping.
    /// </summary>
    public class MappingModelUI : MappingModel
    {
        /// <summary>
        /// _sqlConnectionInfo is the source side and _mongoConnectionInfo the target side; the
        /// target switches below handle MongoDB, SQL Server, MySQL, Excel, CSV and JSON targets.
        /// </summary>
        SQLConnectionModelUI _sqlConnectionInfo;
        MongoDBConnectionModelUI _mongoConnectionInfo;
        /// <summary>
        /// _query supplies update mode, query type and the forced-reload flag to the load logic;
        /// the add, clone and convert paths also accept it being null.
        /// </summary>
        QueryViewModel _query;

        /// <summary>
        /// Snapshots of both connections as of the last completed load, made by Clone; comparing
        /// them with the live objects tells a load whether the source or target changed. They start
        /// null and are first filled when LoadMappingColumnInfos starts, or handed in by
        /// LoadSQLTableColumnInfos.
        /// </summary>
        SQLConnectionModelUI _lastSqlConnectionInfo;
        MongoDBConnectionModelUI _lastMongoConnectionInfo;


        [JsonIgnore]
        public SQLConnectionModelUI SQLConnectionInfo { get { return _sqlConnectionInfo; } }
        [JsonIgnore]
        public MongoDBConnectionModelUI MongoConnectionInfo { get { return _mongoConnectionInfo; } }
        [JsonIgnore]
        public QueryViewModel Query { get { return _query; } }


        /// <summary>
        /// Set while a load or the clone refresh runs; LoadMappingColumnInfos returns at once when
        /// it is already true, so a second load cannot start over the first.
        /// </summary>
        bool _isLoading = false;
        [JsonIgnore]
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }

        /// <summary>
        /// Display text built by SetNumOfItemChecked, for example Select 3/10 column.
        /// </summary>
        string _numOfItemChecked;
        [JsonIgnore]
        public string NumOfItemChecked
        {
            get { return _numOfItemChecked; }
            set
            {
                _numOfItemChecked = value;
                OnPropertyChanged("NumOfItemChecked");
            }
        }

        /// <summary>
        /// IsApiServerType and IsMongoDbServerType, like the Allow flags below, are recomputed from
        /// the source ServerType every time GetSQLServerColumn runs.
        /// </summary>
        bool _isApiServerType;
        [JsonIgnore]
        public bool IsApiServerType
        {
            get { return _isApiServerType; }
            set
            {
                _isApiServerType = value;
                OnPropertyChanged("IsApiServerType");
            }
        }

        bool _isMongoDbServerType;
        [JsonIgnore]
        public bool IsMongoDbServerType
        {
            get { return _isMongoDbServerType; }
            set
            {
                _isMongoDbServerType = value;
                OnPropertyChanged("IsMongoDbServerType");
            }
        }

        /// <summary>
        /// True for API, MongoDB, CSV and JSON sources, and also for an Excel source read with
        /// NoFileHeader.
        /// </summary>
        bool _allowAddNewField;
        [JsonIgnore]
        public bool AllowAddNewField
        {
            get { return _allowAddNewField; }
            set
            {
                _allowAddNewField = value;
                OnPropertyChanged("AllowAddNewField");
            }
        }

        /// <summary>
        /// True for CSV, Excel and JSON sources, the same set that gets real DataIndex values when
        /// fields are added; other sources get DataIndex -1.
        /// </summary>
        bool _allowChangeDataIndex;
        [JsonIgnore]
        public bool AllowChangeDataIndex
        {
            get { return _allowChangeDataIndex; }
            set
            {
                _allowChangeDataIndex = value;
                OnPropertyChanged("AllowChangeDataIndex");
            }
        }

        /// <summary>
        /// True only for MySQL, SQL Server and Oracle sources, the ones whose columns come from a
        /// database catalog query.
        /// </summary>
        bool _allowMakeJoinColumn;
        [JsonIgnore]
        public bool AllowMakeJoinColumn
        {
            get { return _allowMakeJoinColumn; }
            set
            {
                _allowMakeJoinColumn = value;
                OnPropertyChanged("AllowMakeJoinColumn");
            }
        }

        /// <summary>
        /// Height given to the column list: 30 units per matching row plus 10, raised to at least
        /// 360 by LazyLoadMappingColumn. It has no [JsonIgnore], so Json.NET writes it with the
        /// model.
        /// </summary>
        double _listBoxHeight = 360;
        public double ListBoxHeight
        {
            get { return _listBoxHeight; }
            set
            {
                _listBoxHeight = value;
                OnPropertyChanged("ListBoxHeight");
            }
        }

        /// <summary>
        /// Every row that passes the current search key and selected-only filter, in mapping order;
        /// DisplayMappingColumnInfos holds the leading part of it that is actually shown.
        /// </summary>
        List<MappingColumnInfo> _allDisplayMappingColumnInfos;
        [JsonIgnore]
        public List<MappingColumnInfo> AllDisplayMappingColumnInfos
        {
            get { return _allDisplayMappingColumnInfos; }
            set
            {
                _allDisplayMappingColumnInfos = value;
                OnPropertyChanged("AllDisplayMappingColumnInfos");
            }
        }

        /// <summary>
        /// Filled only from AllDisplayMappingColumnInfos, by LazyLoadMappingColumn and
        /// HandleWhenScrollChange, which add rows in that list's order so the shown rows stay a
        /// prefix of it.
        /// </summary>
        ObservableCollection<MappingColumnInfo> _displayMappingColumnInfos;
        [JsonIgnore]
        public ObservableCollection<MappingColumnInfo> DisplayMappingColumnInfos
        {
            get { return _displayMappingColumnInfos; }
            set
            {
                _displayMappingColumnInfos = value;
                OnPropertyChanged("DisplayMappingColumnInfos");
            }
        }

        /// <summary>
        /// Target fields offered for mapping. LoadSQLServerColumn and
        /// LoadMongoDbCollectionFieldsFromSQL may append to this same list through the backing
        /// field, so callers set it before source columns are built.
        /// </summary>
        List<MongoDBFieldInfo> _mongoDbCollectionFields;
        [JsonIgnore]
        public List<MongoDBFieldInfo> MongoDbCollectionFields
        {
            get { return _mongoDbCollectionFields; }
            set
            {
                _mongoDbCollectionFields = value;
                OnPropertyChanged("MongoDbCollectionFields");
            }
        }

        /// <summary>
        /// Owner's callback, invoked with true after loads, refreshes and count changes.
        /// </summary>
        Action<bool> _onErrorValueChanged;

        public override void ErrorValueChanged(bool isError)
        {
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(isError);
            }
        }

        /// <summary>
        /// Starts true and is reset after each load: false when the target is SQL Server, true
        /// otherwise.
        /// </summary>
        bool _allowEditMongoDBFieldName = true;

        [JsonIgnore]
        public bool AllowEditMongoDBFieldName
        {
            get { return _allowEditMongoDBFieldName; }
            set
            {
                _allowEditMongoDBFieldName = value;
                OnPropertyChanged("AllowEditMongoDBFieldName");
            }
        }

        /// <summary>
        /// Recomputed by UpdateForFastExport on every load; when true, source column names become
        /// editable and empty mappings are filled in by name after the load.
        /// </summary>
        bool _enableFastExport;

        [JsonIgnore]
        public bool EnableFastExport
        {
            get { return _enableFastExport; }
            set
            {
                _enableFastExport = value;
                OnPropertyChanged("EnableFastExport");
            }
        }


        /// <summary>
        /// Both commands are created in the constructor and call the matching Handle methods.
        /// </summary>
        [JsonIgnore]
        public ICommand OnAddNewFieldClick { get; set; }
        [JsonIgnore]
        public ICommand OnCloneFromClick { get; set; }

        /// <summary>
        /// Change reference
        /// </summary>
        public void CopyFrom(MappingModelUI src)
        {
            // Assigns the column list itself, so both models share one list afterwards; display
            // lists, connections and snapshots are left as they were.
            this.MappingColumnInfos = src.MappingColumnInfos;
            this.SQLTableName = src.SQLTableName;
            this.MongoCollectionName = src.MongoCollectionName;
        }

        /// <summary>
        /// Nothing is loaded here; AllDisplayMappingColumnInfos and DisplayMappingColumnInfos stay
        /// null until LoadMappingColumnInfos creates them, and SearchColumn dereferences them, so a
        /// load runs before the add and search paths.
        /// </summary>
        public MappingModelUI(QueryViewModel query, SQLConnectionModelUI sqlConnectionInfo, MongoDBConnectionModelUI mongoConnectionInfo, Action<bool> OnErrorValueChanged) : base()
        {
            this._query = query;
            this._onErrorValueChanged = OnErrorValueChanged;
            this._sqlConnectionInfo = sqlConnectionInfo;
            this._mongoConnectionInfo = mongoConnectionInfo;
            this.OnAddNewFieldClick = new MyICommand(() => { this.HandleAddNewFieldClick(); });
            this.OnCloneFromClick = new MyICommand(() => { this.HandleCloneFromClick(); });
        }

        public void HandleAddNewFieldClick()
        {
            // The new row's Index follows the last row's, or is 1 for an empty list; for example a
            // last Index of 7 gives 8.
            var lastCol = MappingColumnInfos != null && MappingColumnInfos.Count > 0 ? MappingColumnInfos[MappingColumnInfos.Count - 1] : null;
            bool isCsv = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV;
            bool isExcel = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel;
            bool isAllowSortField = isCsv || isExcel || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.JSON;
            // For CSV, Excel and JSON sources DataIndex is one past the highest in use, so
            // DataIndex values 0, 1 and 4 give 5, and an empty list gives 0; other sources get -1.
            int dataIndex = isAllowSortField ? (MappingColumnInfos.Count > 0 ? MappingColumnInfos.Max(x => x.DataIndex) + 1 : 0) : -1;

            var newCol = new MappingColumnInfo(MongoDbCollectionFields, this, null);
            newCol.AddNew(lastCol != null ? lastCol.Index + 1 : 1, dataIndex);
            // With the FloppyBitce2 delimiter on a CSV source the new column gets VByteSize; the
            // same check recurs in AddNewField, the clone path and LoadSQLServerColumn.
            if (_sqlConnectionInfo.Delimiter == (int)DelimiterTypeEnum.FloppyBitce2 && _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                newCol.VByteSize = true;
            }
            // Columns of a Sub query get ResetInsertUpdateChecked, matching the other creation
            // paths that test for Sub.
            if (_query != null && _query.Query.QueryType == QueryTypeEnum.Sub)
            {
                newCol.ResetInsertUpdateChecked();
            }
            this.MappingColumnInfos.Add(newCol);
            // For header-less file sources TotalColumn tracks the row count on both the live
            // connection and the snapshot, so the TotalColumn comparisons in GetSQLServerColumn
            // see them as equal after rows are added.
            if (isAllowSortField && _sqlConnectionInfo.NoFileHeader)
            {
                _sqlConnectionInfo.TotalColumn = MappingColumnInfos.Count;
                if (_lastSqlConnectionInfo != null)
                {
                    _lastSqlConnectionInfo.TotalColumn = MappingColumnInfos.Count;
                }
            }
            // Refreshes the count text and reapplies the last search key so the new row shows up
            // in the display lists.
            SetNumOfItemChecked();
            SearchColumn(_lastSearchColumnKey);
        }

        /// <summary>
        /// Opens a text dialog that takes either a JSON object, whose keys become field names and
        /// whose values hint at types, or one name per line. For example {"qty": 5} gives one
        /// column typed int32, because Json.NET reads 5 as Int64; the lines qty and code give two
        /// untyped columns.
        /// </summary>
        public void HandleAddNewFieldsClick()
        {
            var view = new ViewFullScreenCustomWhereQuery(null, "", ServerTypeEnum.MongoDB, "Add New Fields");
            view.ShowDialog();
            var txt = view.TextContent;
            // Blank or whitespace-only text adds nothing and leaves counts and display untouched.
            if (string.IsNullOrWhiteSpace(txt))
            {
                return;
            }
            Dictionary<string, object> values = null;
            // Text that is not a JSON object, including plain names, throws here and falls through
            // to line splitting.
            try
            {
                values = JsonConvert.DeserializeObject<Dictionary<string, object>>(txt);
            }
            catch { values = null; }
            if (values == null)
            {
                values = new Dictionary<string, object>();
                // Splitting on both CR and LF with empty entries removed handles either line
                // ending; names are not trimmed, and repeats are added once, so a, b, a gives a
                // and b.
                var names = txt.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var name in names)
                {
                    if (!values.ContainsKey(name))
                    {
                        values.Add(name, null);
                    }
                }
            }
            // Fields are added in dictionary order; names already present in MappingColumnInfos
            // are added again as further rows.
            foreach (var model in values)
            {
                AddNewField(model.Key, model.Value);
            }

            // The same TotalColumn sync as in the single-field path, done once after the whole
            // batch.
            if ((_sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV
                    || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel
                    || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.JSON
                ) && _sqlConnectionInfo.NoFileHeader)
            {
                _sqlConnectionInfo.TotalColumn = MappingColumnInfos.Count;
                if (_lastSqlConnectionInfo != null)
                {
                    _lastSqlConnectionInfo.TotalColumn = MappingColumnInfos.Count;
                }
            }
            SetNumOfItemChecked();
            SearchColumn(_lastSearchColumnKey);
        }

        /// <summary>
        /// Builds one row as HandleAddNewFieldClick does, but names it, types it from the sample
        /// value and checks it. Index and DataIndex are recomputed from the list on each call, so a
        /// batch of three after a last Index of 7 gets 8, 9 and 10. Count and display are refreshed
        /// by the caller once.
        /// </summary>
        void AddNewField(string fieldName, object value)
        {
            var lastCol = MappingColumnInfos != null && MappingColumnInfos.Count > 0 ? MappingColumnInfos[MappingColumnInfos.Count - 1] : null;
            bool isCsv = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV;
            bool isExcel = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel;
            bool isAllowSortField = isCsv || isExcel || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.JSON;
            int dataIndex = isAllowSortField ? (MappingColumnInfos.Count > 0 ? MappingColumnInfos.Max(x => x.DataIndex) + 1 : 0) : -1;

            var newCol = new MappingColumnInfo(MongoDbCollectionFields, this, null);
            newCol.AddNew(lastCol != null ? lastCol.Index + 1 : 1, dataIndex);
            newCol.SQLColumnName = fieldName;
            // The type is recognised by runtime type name: Int64, Json.NET's integer, gives int32;
            // DateTime, a date string Json.NET parsed, gives datetime. Doubles, strings and nulls
            // keep whatever AddNew set.
            if (value != null && value.GetType().Name == "Int64")
            {
                newCol.SQLColumnDataType = "int32";
            }
            else if (value != null && value.GetType().Name == "DateTime")
            {
                newCol.SQLColumnDataType = "datetime";
            }
            if (_sqlConnectionInfo.Delimiter == (int)DelimiterTypeEnum.FloppyBitce2 && _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
            {
                newCol.VByteSize = true;
            }
            if (_query != null && _query.Query.QueryType == QueryTypeEnum.Sub)
            {
                newCol.ResetInsertUpdateChecked();
            }
            // Rows from the batch dialog start checked, unlike the single-field path, which leaves
            // IsChecked as AddNew set it.
            newCol.IsChecked = true;
            this.MappingColumnInfos.Add(newCol);
        }

        /// <summary>
        /// Copies columns from another query's mapping chosen in CloneColumnFromQueryWindow; a null
        /// result changes nothing. With IsOverride the list is replaced by an empty one first;
        /// otherwise incoming columns are merged into the current list, which is created if null.
        /// </summary>
        async void HandleCloneFromClick()
        {
            if (_query == null)
            {
                return;
            }
            CloneColumnFromQueryWindow win = new CloneColumnFromQueryWindow(_query);
            win.ShowDialog();
            if (win.MappingColumnInfos != null)
            {
                if (win.IsOverride)
                {
                    MappingColumnInfos = new List<MappingColumnInfo>();
                }
                else
                {
                    if (MappingColumnInfos == null)
                    {
                        MappingColumnInfos = new List<MappingColumnInfo>();
                    }
                }
                bool isCsv = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV;
                bool isExcel = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel;
                bool isAllowSortField = isCsv || isExcel || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.JSON;
                foreach (var column in win.MappingColumnInfos)
                {
                    // A plain row (not custom, duplicate or join) with the same SQLColumnName is
                    // updated in place: only its target field text and data type change, with
                    // events held off by PreventRaiseEvent. The type item is looked up by enum
                    // value in this row's own MongoDbFieldDataTypes, and becomes null when none
                    // matches.
                    var existColumn = MappingColumnInfos.Find(x => !x.IsCustomColumn && !x.IsDuplicateColumn && !x.IsJoinColumn && x.SQLColumnName == column.SQLColumnName);
                    if (existColumn != null)
                    {
                        existColumn.PreventRaiseEvent = true;
                        existColumn.SelectedFieldItemText = column.SelectedFieldItemText;
                        existColumn.SelectedFieldDataTypeItem = column.SelectedFieldDataTypeItem != null ? existColumn.MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == column.SelectedFieldDataTypeItem.MongoFieldDataType) : null;
                        existColumn.PreventRaiseEvent = false;
                    }
                    else
                    {
                        // Other columns are cloned against this model and its target fields and
                        // appended; PreventRaiseEvent stays true on them until the background pass
                        // below clears it.
                        var col = column.Clone(null, this, MongoDbCollectionFields);
                        if (_sqlConnectionInfo.Delimiter == (int)DelimiterTypeEnum.FloppyBitce2 && _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
                        {
                            col.VByteSize = true;
                        }
                        col.PreventRaiseEvent = true;
                        MappingColumnInfos.Add(col);
                    }
                }
                // As in the add-field paths, both the live connection and the
                // _lastSqlConnectionInfo snapshot are updated.
                if (isAllowSortField && _sqlConnectionInfo.NoFileHeader)
                {
                    _sqlConnectionInfo.TotalColumn = MappingColumnInfos.Count;
                    if (_lastSqlConnectionInfo != null)
                    {
                        _lastSqlConnectionInfo.TotalColumn = MappingColumnInfos.Count;
                    }
                }

                // Clearing makes the display count differ from MappingColumnInfos, so SearchColumn
                // with an empty key rebuilds instead of taking its early return, unless the
                // mapping is empty.
                AllDisplayMappingColumnInfos.Clear();
                SetNumOfItemChecked();
                SearchColumn(_lastSearchColumnKey);

                // On a pool thread: set IsLoading, wait one second, then on the dispatcher
                // re-resolve each row's type item from its own list and renumber Index 1 to n in
                // list order, clearing PreventRaiseEvent on every row; finally clear IsLoading and
                // signal the owner.
                await Task.Run(() =>
                {
                    Global.MainWindow.Dispatcher.Invoke(() =>
                     {
                         IsLoading = true;
                     });
                    Thread.Sleep(1000);
                    Global.MainWindow.Dispatcher.Invoke(() =>
                     {
                         int index = 1;
                         foreach (var col in MappingColumnInfos)
                         {
                             col.PreventRaiseEvent = true;
                             if (col.SelectedFieldDataTypeItem != null)
                             {
                                 col.SelectedFieldDataTypeItem = col.MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == col.SelectedFieldDataTypeItem.MongoFieldDataType);
                             }
                             col.Index = index++;
                             col.PreventRaiseEvent = false;
                         }
                     });

                    Global.MainWindow.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        ErrorValueChanged(true);
                    });
                });
            }
        }

        /// <summary>
        /// Copies a row's new DataIndex to the duplicate rows after it. Custom and join rows are
        /// stepped over, and the walk stops at the first plain row that is not a duplicate. For
        /// example rows A, A-dup, custom C, A-dup2, B: changing A sets A-dup and A-dup2, then stops
        /// at B. A row not in the list does nothing.
        /// </summary>
        public void HandleWhenDataIndexChanged(MappingColumnInfo mappingColumnInfo)
        {
            var idx = MappingColumnInfos.IndexOf(mappingColumnInfo);
            if (idx == -1)
            {
                return;
            }
            for (int i = idx + 1; i < MappingColumnInfos.Count; i++)
            {
                if (!MappingColumnInfos[i].IsCustomColumn && !MappingColumnInfos[i].IsJoinColumn)
                {
                    if (!MappingColumnInfos[i].IsDuplicateColumn)
                    {
                        break;
                    }
                    MappingColumnInfos[i].DataIndex = mappingColumnInfo.DataIndex;
                }
            }
        }

        /// <summary>
        /// Fast export is on only when the query's target connection has the visibility delegate,
        /// the delegate returns true and FastExport is set; any missing piece turns it off.
        /// </summary>
        void UpdateForFastExport()
        {
            if (_query == null || _query.MongoDBConnectionInfo == null || _query.MongoDBConnectionInfo._checkVisibleFastExport == null
                || !_query.MongoDBConnectionInfo._checkVisibleFastExport() || !_query.MongoDBConnectionInfo.FastExport)
            {
                EnableFastExport = false;
                return;
            }
            EnableFastExport = true;
        }

        /// <summary>
        /// Entry point for loading the page. It returns early if a load is running, or if a mapping
        /// exists, neither connection differs from its snapshot, the query is not in update mode
        /// and no reload is forced. Otherwise target fields are loaded before source columns,
        /// because the column builders bind rows to MongoDbCollectionFields and LoadSQLServerColumn
        /// may append to it.
        /// </summary>
        public async void LoadMappingColumnInfos()
        {
            if (IsLoading)
            {
                return;
            }
            SQLTableName = _sqlConnectionInfo.TableName;
            MongoCollectionName = _mongoConnectionInfo.CollectionName;

            // Runs before the unchanged test, so EnableFastExport is refreshed even when the load
            // returns early.
            UpdateForFastExport();

            // On the first call the snapshots are clones of the live connections; with no mapping
            // yet, the null check below still lets the load go on.
            if (_lastSqlConnectionInfo == null)
            {
                _lastSqlConnectionInfo = _sqlConnectionInfo.Clone();
            }
            if (_lastMongoConnectionInfo == null)
            {
                _lastMongoConnectionInfo = _mongoConnectionInfo.Clone();
            }
            if (MappingColumnInfos != null
                && !_lastSqlConnectionInfo.IsChange(_sqlConnectionInfo)
                && !_lastMongoConnectionInfo.IsChange(_mongoConnectionInfo)
                && !_query.IsUpdateMode
                && !this._query.SQLConnectionInfo.IsForceReloadMapping
                )
            {
                return;
            }

            if (this.AllDisplayMappingColumnInfos == null)
            {
                this.AllDisplayMappingColumnInfos = new List<MappingColumnInfo>();
            }
            if (this.DisplayMappingColumnInfos == null)
            {
                this.DisplayMappingColumnInfos = new ObservableCollection<MappingColumnInfo>();
            }
            // Clearing the full display list makes the later SearchColumnAsync rebuild it, as in
            // the clone path.
            this.AllDisplayMappingColumnInfos.Clear();
            IsLoading = true;
            MongoDbCollectionFields = await LoadMongoDbCollectionFieldInfosAsync();
            MappingColumnInfos = await LoadSQLTableColumnInfosAsync();
            // SearchColumnAsync filters on a pool thread and fills the visible list on the
            // dispatcher; awaiting it keeps the count and snapshot steps after the display lists
            // are rebuilt.
            await SearchColumnAsync(_lastSearchColumnKey);
            SetNumOfItemChecked();
            // Snapshots are refreshed only after a completed load, so the next load compares
            // against the settings this mapping was built from.
            _lastSqlConnectionInfo = _sqlConnectionInfo.Clone();
            _lastMongoConnectionInfo = _mongoConnectionInfo.Clone();
            IsLoading = false;
            AllowEditMongoDBFieldName = this._mongoConnectionInfo.ServerType != (int)ServerTypeEnum.SQLServer;
            if (_lastMongoConnectionInfo != null)
            {
                // Copies the Excel template when the snapshot's template differs from the live one
                // or the live ExcelTemplatePath is blank.
                if (_lastMongoConnectionInfo.ExcelTemplate != _mongoConnectionInfo.ExcelTemplate
                    || string.IsNullOrWhiteSpace(_mongoConnectionInfo.ExcelTemplatePath)
                )
                {
                    _mongoConnectionInfo.CopyExcelTemplate(true);
                }
            }
            ErrorValueChanged(true);
            // With fast export on, rows left without a target field are bound by source column
            // name right after loading.
            if (this.EnableFastExport)
            {
                this.MapEmptyFields();
            }
        }

        /// <summary>
        /// The load of a job with no mapping page (a Data job's Finish): the snapshot is the source
        /// as saved (as it is now for a new job), and there are no target fields. With no page to
        /// reload on, a changed source is read afresh. The task ends when the columns are set.
        /// </summary>
        public Task LoadSQLTableColumnInfos(SQLConnectionModelUI lastSqlConnectionInfo)
        {
            return Task.Factory.StartNew(() =>
            {
                _lastSqlConnectionInfo = lastSqlConnectionInfo;
                MongoDbCollectionFields = new List<MongoDBFieldInfo>();
                // In update mode a source that differs from the snapshot goes straight to a fresh
                // read; otherwise LoadSQLTableColumnInfosProc chooses between keeping, merging and
                // rereading. With the empty field list, binding by name finds nothing unless
                // LoadSQLServerColumn derives fields for a file or MongoDB target.
                MappingColumnInfos = _query.IsUpdateMode && lastSqlConnectionInfo.IsChange(_sqlConnectionInfo) ? LoadSQLServerColumn() : LoadSQLTableColumnInfosProc();
            });
        }

        /// <summary>
        /// Runs LoadSQLTableColumnInfosProc on a pool thread so the catalog or file read does not
        /// block the UI thread.
        /// </summary>
        Task<List<MappingColumnInfo>> LoadSQLTableColumnInfosAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                return LoadSQLTableColumnInfosProc();
            });
        }

        /// <summary>
        /// Decides what the mapping becomes. In update mode, when the source is unchanged, a reload
        /// is forced or the mapping is empty, it merges: current rows are kept, then source columns
        /// whose SQLColumnName is not present are appended. Otherwise, in update mode with rows,
        /// CSV and JSON sources on the same DatabaseName and any API or MongoDB source keep the
        /// current list instance. Every other case is a fresh read.
        /// </summary>
        List<MappingColumnInfo> LoadSQLTableColumnInfosProc()
        {
            if (_query.IsUpdateMode)
            {
                if (!_lastSqlConnectionInfo.IsChange(_sqlConnectionInfo)
                    || _query.SQLConnectionInfo.IsForceReloadMapping
                    || MappingColumnInfos.Count == 0
                    )
                {
                    List<MappingColumnInfo> newMappingColumnInfos = LoadSQLServerColumn();
                    bool isExcel = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel;
                    List<MappingColumnInfo> outMappingColumnInfos = new List<MappingColumnInfo>();
                    //Process with existing field
                    foreach (var mappingColumnInfo in MappingColumnInfos)
                    {
                        // Each current row is cloned against the current target fields, and its
                        // field and type items are looked up again by name and enum value so they
                        // point into the new lists; a name with no target field leaves
                        // SelectedFieldItem null.
                        var column = mappingColumnInfo.Clone(null, this, MongoDbCollectionFields);
                        column.PreventRaiseEvent = true;
                        // The type is read before SelectedFieldItem is reassigned, so the lookup
                        // uses the type the row had; a row with no type item defaults to String
                        // for the lookup.
                        FieldDataType bkType = column.SelectedFieldDataTypeItem != null ? column.SelectedFieldDataTypeItem.MongoFieldDataType : FieldDataType.String;
                        if (!string.IsNullOrEmpty(column.SelectedFieldItemText))
                        {
                            column.SelectedFieldItem = column.MongoDbCollectionFields.Find(x => x.MongoFieldName == column.SelectedFieldItemText);
                        }
                        if (column.SelectedFieldDataTypeItem != null)
                        {
                            column.SelectedFieldDataTypeItem = column.MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == bkType);
                        }
                        column.PreventRaiseEvent = false;
                        // Current rows get editable source names under fast export or for an Excel
                        // source; new rows below only under fast export.
                        if (this.EnableFastExport || isExcel)
                        {
                            column.AllowChangeSQLColumnName = true;
                        }
                        outMappingColumnInfos.Add(column);
                    }

                    int newColumnCount = 0;

                    foreach (var newMappingColumnInfo in newMappingColumnInfos)
                    {
                        // Only SQLColumnName decides newness; current rows a and b against source
                        // columns a, b and c append c and count one new column.
                        if (outMappingColumnInfos.Find(x => x.SQLColumnName == newMappingColumnInfo.SQLColumnName) == null)
                        {
                            newColumnCount++;
                            //New field
                            var column = newMappingColumnInfo.Clone(null, this, MongoDbCollectionFields);
                            column.PreventRaiseEvent = true;
                            FieldDataType bkType = column.SelectedFieldDataTypeItem != null ? column.SelectedFieldDataTypeItem.MongoFieldDataType : FieldDataType.String;
                            if (!string.IsNullOrEmpty(column.SelectedFieldItemText))
                            {
                                column.SelectedFieldItem = column.MongoDbCollectionFields.Find(x => x.MongoFieldName == column.SelectedFieldItemText);
                            }
                            if (column.SelectedFieldDataTypeItem != null)
                            {
                                column.SelectedFieldDataTypeItem = column.MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == bkType);
                            }
                            column.PreventRaiseEvent = false;
                            if (this.EnableFastExport)
                            {
                                column.AllowChangeSQLColumnName = true;
                            }
                            outMappingColumnInfos.Add(column);
                        }
                    }

                    // Only non-Main queries are told about new columns; the message box is queued
                    // with BeginInvoke because this runs on a pool thread.
                    if (newColumnCount > 0 && _query.Query.QueryType != QueryTypeEnum.Main)
                    {
                        Util.Util.DispatcherBeginInvoke(() =>
                        {
                            System.Windows.Forms.MessageBox.Show(string.Format("Found {0} new columns. Please goto parent query setting for update mapping columns", newColumnCount));
                        });
                    }
                    return outMappingColumnInfos;
                }
            }
            // Reached when no merge was done: outside update mode, or in update mode after the
            // source changed. In update mode with rows, CSV and JSON sources still on the same
            // DatabaseName keep their rows as they are.
            if (_query.IsUpdateMode && MappingColumnInfos.Count > 0 && _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV
                && _sqlConnectionInfo.DatabaseName == _lastSqlConnectionInfo.DatabaseName
                )
            {
                return MappingColumnInfos;
            }
            if (_query.IsUpdateMode && MappingColumnInfos.Count > 0 && _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.JSON
                && _sqlConnectionInfo.DatabaseName == _lastSqlConnectionInfo.DatabaseName
                )
            {
                return MappingColumnInfos;
            }
            if (_query.IsUpdateMode && MappingColumnInfos.Count > 0 && _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.API)
            {
                return MappingColumnInfos;
            }
            if (_query.IsUpdateMode && MappingColumnInfos.Count > 0 && _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                return MappingColumnInfos;
            }
            // Fresh read, replacing the list with rows built from the source's current columns.
            return LoadSQLServerColumn();
        }

        /// <summary>
        /// Builds a fresh column list from the source's column table. The forced-reload flag is
        /// cleared first, so a failed read still counts as done. A null table keeps the current
        /// mapping, and an empty table gives an empty list.
        /// </summary>
        List<MappingColumnInfo> LoadSQLServerColumn()
        {
            _query.SQLConnectionInfo.IsForceReloadMapping = false;
            DataTable dataTable = GetSQLServerColumn();

            if (dataTable == null)
            {
                return MappingColumnInfos ?? new List<MappingColumnInfo>();
            }
            if (dataTable.Rows.Count == 0)
            {
                return new List<MappingColumnInfo>();
            }

            // For a CSV, Excel or JSON target with no known fields, the source columns become the
            // target field list, typed by ConvertSQLTypeToFieldDataTypeExport.
            if (_mongoConnectionInfo != null && _mongoDbCollectionFields.Count == 0)
            {
                if (_mongoConnectionInfo.ServerType == (int)ServerTypeEnum.CSV
                        || _mongoConnectionInfo.ServerType == (int)ServerTypeEnum.Excel
                        || _mongoConnectionInfo.ServerType == (int)ServerTypeEnum.JSON
                        )
                {
                    LoadMongoDbCollectionFieldsFromSQL(dataTable);
                }
            }

            // For a MongoDB target, any source column missing from the target fields is appended,
            // so each source column has a same-named field to bind to. Known names match after
            // lowercasing; others must equal a FieldDataType name exactly, so bigint gives Int64,
            // Decimal128 gives Decimal128, and decimal128 falls back to String.
            if (_mongoConnectionInfo != null && _mongoConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
            {
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    string columnName = dataRow["COLUMN_NAME"].ToString();
                    string dataType = dataRow["DATA_TYPE"].ToString();
                    if (_mongoDbCollectionFields.Find(x => x.MongoFieldName == columnName) == null)
                    {
                        FieldDataType fieldDataType = FieldDataType.String;
                        switch (dataType.ToLower())
                        {
                            case "int":
                            case "integer":
                            case "smallint":
                            case "tinyint":
                            case "int32":
                                fieldDataType = FieldDataType.Int32;
                                break;
                            case "bigint":
                            case "int64":
                                fieldDataType = FieldDataType.Int64;
                                break;
                            case "datetime":
                                fieldDataType = FieldDataType.DateTime;
                                break;
                            case "date":
                                fieldDataType = FieldDataType.Date;
                                break;
                            case "json":
                                fieldDataType = FieldDataType.Object;
                                break;
                            case "boolean":
                                fieldDataType = FieldDataType.Boolean;
                                break;
                            case "object":
                                fieldDataType = FieldDataType.Object;
                                break;
                            default:
                                foreach (FieldDataType dataDataType in (FieldDataType[])Enum.GetValues(typeof(FieldDataType)))
                                {
                                    if (dataDataType.ToString() == dataType)
                                    {
                                        fieldDataType = dataDataType;
                                        break;
                                    }
                                }
                                break;
                        }
                        this._mongoDbCollectionFields.Add(new MongoDBFieldInfo { MongoFieldName = columnName, MongoFieldDataType = fieldDataType });
                    }
                }
            }

            // Rows are parsed with one running index passed by ref; rows Parse rejects are
            // skipped, and Parse decides how the index moves.
            int index = 1;
            List<MappingColumnInfo> outMappingColumnInfos = new List<MappingColumnInfo>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                MappingColumnInfo mappingColumnInfo = new MappingColumnInfo(MongoDbCollectionFields, this, null);
                if (!mappingColumnInfo.Parse(_sqlConnectionInfo.ServerType, dataRow, ref index))
                    continue;
                if (_sqlConnectionInfo.Delimiter == (int)DelimiterTypeEnum.FloppyBitce2 && _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV)
                {
                    mappingColumnInfo.VByteSize = true;
                }
                if (this.EnableFastExport)
                {
                    mappingColumnInfo.AllowChangeSQLColumnName = true;
                }
                if (_query != null && _query.Query.QueryType == QueryTypeEnum.Sub)
                {
                    mappingColumnInfo.ResetInsertUpdateChecked();
                }
                outMappingColumnInfos.Add(mappingColumnInfo);
            }
            return outMappingColumnInfos;
        }

        /// <summary>
        /// Appends to the current target field list instead of replacing it; rows whose name or
        /// type is DBNull are skipped.
        /// </summary>
        void LoadMongoDbCollectionFieldsFromSQL(DataTable dataTable)
        {
            foreach (DataRow dataRow in dataTable.Rows)
            {
                if (dataRow["COLUMN_NAME"] != (object)DBNull.Value
                    && dataRow["DATA_TYPE"] != (object)DBNull.Value
                    )
                {
                    _mongoDbCollectionFields.Add(new MongoDBFieldInfo
                    {
                        MongoFieldName = dataRow["COLUMN_NAME"].ToString(),
                        MongoFieldDataType = ConvertSQLTypeToFieldDataTypeExport(dataRow["DATA_TYPE"].ToString()),
                    });
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted literal, so it's becomes it''s.
        /// With escapeBackslash, used for MySQL, backslashes are doubled as well, so a\b becomes
        /// a\\b. Null comes back as null.
        /// </summary>
        static string EscapeSqlLiteral(string value, bool escapeBackslash = false)
        {
            if (value == null)
            {
                return null;
            }
            if (escapeBackslash)
            {
                value = value.Replace("\\", "\\\\");
            }
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Reads the source's column list as a table with at least COLUMN_NAME and DATA_TYPE. It
        /// also sets the UI flags that depend on the source type. Null means either "keep the
        /// current mapping" or that an error was shown. LoadSQLServerColumn then keeps the current
        /// mapping.
        /// </summary>
        DataTable GetSQLServerColumn()
        {
            try
            {
                // The capability flags are recomputed from the source type before any early
                // return, so they follow the current source even when the mapping is kept.
                IsApiServerType = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.API;
                IsMongoDbServerType = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB;
                AllowAddNewField = IsApiServerType || IsMongoDbServerType
                    || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV
                    || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.JSON
                    ;
                AllowChangeDataIndex = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV
                    || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel
                    || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.JSON
                    ;
                AllowMakeJoinColumn = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL
                    || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer
                    || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle
                    ;
                // Header-less file sources may always add fields, which lets Excel, not in the
                // list above, add fields too.
                if (_sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV
                        || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel
                        || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.JSON
                    )
                {
                    if (_sqlConnectionInfo.NoFileHeader)
                    {
                        AllowAddNewField = true;
                    }
                }

                switch (_sqlConnectionInfo.ServerType)
                {
                    case (int)ServerTypeEnum.SQLServer:
                        // Lists the table's columns within the connection's catalog in ordinal
                        // order; both names are quote-escaped before being placed in the literals.
                        string cmd = string.Format(@"SELECT *
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME = '{0}' AND TABLE_CATALOG = '{1}'
                    ORDER BY ORDINAL_POSITION", EscapeSqlLiteral(_sqlConnectionInfo.NaturalTableName), EscapeSqlLiteral(_sqlConnectionInfo.DatabaseName));
                        return SQLServerHelper.GetDataTable(_sqlConnectionInfo, cmd);
                    case (int)ServerTypeEnum.MySQL:
                        // MySQL treats the database as TABLE_SCHEMA, and by default reads
                        // backslash as an escape character in string literals, which is why
                        // backslashes are escaped here as well.
                        string mysqlcmd = string.Format(@"select * from information_schema.columns
                    where TABLE_SCHEMA = '{1}' and TABLE_NAME = '{0}'
                    ORDER BY ordinal_position", EscapeSqlLiteral(_sqlConnectionInfo.NaturalTableName, true), EscapeSqlLiteral(_sqlConnectionInfo.DatabaseName, true));
                        return MySQLHelper.GetDataTable(_sqlConnectionInfo, mysqlcmd);
                    case (int)ServerTypeEnum.Oracle:
                        // Oracle stores unquoted owner names in upper case, so the database name
                        // is uppercased to match OWNER; columns come back in COLUMN_ID order.
                        string oraclecmd = string.Format(@"select * from dba_tab_columns WHERE TABLE_NAME = '{0}' AND OWNER = '{1}' order by COLUMN_ID", EscapeSqlLiteral(_sqlConnectionInfo.NaturalTableName), EscapeSqlLiteral(_sqlConnectionInfo.DatabaseName.ToUpper()));
                        return OracleServerHelper.GetDataTable(_sqlConnectionInfo, oraclecmd);
                    case (int)ServerTypeEnum.Excel:
                        // Excel has no skip test and is read on every call; TotalColumn is passed
                        // only for header-less sheets, -1 otherwise.
                        return ExcelHelper.ReadColumns(_sqlConnectionInfo.GetFileReadPath(),
                            _sqlConnectionInfo.NaturalTableName, _sqlConnectionInfo.FileEncoding,
                            _sqlConnectionInfo.StartRowIndex,
                            _sqlConnectionInfo.NoFileHeader ? _sqlConnectionInfo.TotalColumn : -1, _sqlConnectionInfo.UseOleDB, true);
                    case (int)ServerTypeEnum.CSV:
                        // In update mode, a CSV file with identical read settings is not read
                        // again (a Data job's, which has no mapping page, is).
                        if (_query.IsUpdateMode && _query.Query.QueryType != QueryTypeEnum.Data
                            && _lastSqlConnectionInfo.DatabaseName == _sqlConnectionInfo.DatabaseName
                            && _lastSqlConnectionInfo.Delimiter == _sqlConnectionInfo.Delimiter
                            && _lastSqlConnectionInfo.StartRowIndex == _sqlConnectionInfo.StartRowIndex
                            && _lastSqlConnectionInfo.TotalColumn == _sqlConnectionInfo.TotalColumn
                            && _lastSqlConnectionInfo.NoFileHeader == _sqlConnectionInfo.NoFileHeader
                            && _lastSqlConnectionInfo.FileEncoding == _sqlConnectionInfo.FileEncoding
                            )
                        {
                            return null;
                        }
                        // Outside Data jobs, a changed TotalColumn with rows already present keeps
                        // the current mapping instead of rereading; for example snapshot 5 and
                        // live 7 with rows returns null.
                        if (_query.Query.QueryType != QueryTypeEnum.Data && _lastSqlConnectionInfo.TotalColumn != _sqlConnectionInfo.TotalColumn 
                            && MappingColumnInfos != null && MappingColumnInfos.Count > 0)
                        {
                            return null;
                        }
                        // As for Excel, the column count is passed only for header-less files and
                        // -1 otherwise; the delimiter tells the reader how to split each line.
                        return CSVHelper.ReadColumns(_sqlConnectionInfo.GetFileReadPath(),
                            _sqlConnectionInfo.NaturalTableName, _sqlConnectionInfo.FileEncoding,
                            _sqlConnectionInfo.Delimiter,
                            _sqlConnectionInfo.StartRowIndex,
                            _sqlConnectionInfo.NoFileHeader ? _sqlConnectionInfo.TotalColumn : -1,
                            true
                            );
                    case (int)ServerTypeEnum.JSON:
                        // The JSON checks mirror the CSV ones without the delimiter; JPath is
                        // passed through to the field reader.
                        if (_query.IsUpdateMode && _query.Query.QueryType != QueryTypeEnum.Data
                            && _lastSqlConnectionInfo.DatabaseName == _sqlConnectionInfo.DatabaseName
                            && _lastSqlConnectionInfo.StartRowIndex == _sqlConnectionInfo.StartRowIndex
                            && _lastSqlConnectionInfo.TotalColumn == _sqlConnectionInfo.TotalColumn
                            && _lastSqlConnectionInfo.NoFileHeader == _sqlConnectionInfo.NoFileHeader
                            && _lastSqlConnectionInfo.FileEncoding == _sqlConnectionInfo.FileEncoding
                            )
                        {
                            return null;
                        }
                        if (_query.Query.QueryType != QueryTypeEnum.Data && _lastSqlConnectionInfo.TotalColumn != _sqlConnectionInfo.TotalColumn
                            && MappingColumnInfos != null && MappingColumnInfos.Count > 0)
                        {
                            return null;
                        }
                        return JsonHelper.ReadFields(_sqlConnectionInfo.GetFileReadPath(),
                            _sqlConnectionInfo.NaturalTableName, _sqlConnectionInfo.FileEncoding,
                            _sqlConnectionInfo.StartRowIndex,
                            _sqlConnectionInfo.NoFileHeader ? _sqlConnectionInfo.TotalColumn : -1, _sqlConnectionInfo.JPath,
                            true);
                    case (int)ServerTypeEnum.API:
                        // In update mode API and MongoDB sources are never read again, so the
                        // saved mapping stands; a Data job, which has no mapping page, reads them.
                        if (_query.IsUpdateMode && _query.Query.QueryType != QueryTypeEnum.Data)
                        {
                            return null;
                        }
                        // Reads fields with the connection's server address, token endpoint,
                        // custom headers, credentials, sort, encoding and delimiter, plus the
                        // response converter only when one is configured.
                        return ApiHelper.ReadFields(null, _sqlConnectionInfo.ServerName, _sqlConnectionInfo.ApiGetTokenAddress, _sqlConnectionInfo.CustomApiHeaderList,
                                    _sqlConnectionInfo.ServiceName, _sqlConnectionInfo.UserName, _sqlConnectionInfo.PassWord, _sqlConnectionInfo.ApiUserNameField, _sqlConnectionInfo.ApiPasswordField,
                                    _sqlConnectionInfo.SortFileBy, _sqlConnectionInfo.FileEncoding, _sqlConnectionInfo.Delimiter,
                                    _sqlConnectionInfo.DatabaseName, _sqlConnectionInfo.HasFormatAPIResponseConverter ? _sqlConnectionInfo.FormatApiResponseDataFunction : null,
                                    true);
                    case (int)ServerTypeEnum.MongoDB:
                        if (_query.IsUpdateMode && _query.Query.QueryType != QueryTypeEnum.Data)
                        {
                            return null;
                        }
                        return MongoDbHelper.ReadFields(_sqlConnectionInfo);
                }
            }
            catch (Exception ex)
            {
                // BeginInvoke queues the message so a pool thread does not wait for the user; the
                // method then falls through to return null, as it also does for source types with
                // no case.
                Util.Util.DispatcherBeginInvoke(() =>
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                });
            }
            return null;
        }

        /// <summary>
        /// Reads the target's field list on a pool thread: MongoDB samples documents, SQL Server
        /// and MySQL read INFORMATION_SCHEMA, Excel reads its template file, other targets give an
        /// empty list. Errors in the SQL Server, MySQL and Excel branches are swallowed and return
        /// what was gathered; the MongoDB branch only closes its connection, so its errors surface
        /// through the task.
        /// </summary>
        Task<List<MongoDBFieldInfo>> LoadMongoDbCollectionFieldInfosAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                List<MongoDBFieldInfo> outMongoDBFieldInfos = new List<MongoDBFieldInfo>();
                switch (_mongoConnectionInfo.ServerType)
                {
                    case (int)ServerTypeEnum.MongoDB:
                        MongoDb mongoDatabase = MongoDbHelper.ConnectMongoDb(_mongoConnectionInfo, null);
                        try
                        {
                            // Fields are the union of element names across the documents GetAll(0,
                            // 10) returns; the first document carrying a name fixes its type, so a
                            // field that is null in the first document and a string later stays
                            // Null.
                            var list = mongoDatabase.GetCollection(_mongoConnectionInfo.CollectionName).GetAll(0, 10);

                            if (list.Count == 0)
                            {
                                return outMongoDBFieldInfos;
                            }
                            foreach (var item in list)
                            {
                                foreach (var element in item.Elements)
                                {
                                    if (outMongoDBFieldInfos.Where(x => x.MongoFieldName == element.Name).Count() > 0)
                                    {
                                        continue;
                                    }
                                    outMongoDBFieldInfos.Add(new MongoDBFieldInfo { MongoFieldName = element.Name, MongoFieldDataType = ConvertBsonTypeToFieldDataType(element) });
                                }
                            }

                        }
                        finally
                        {
                            mongoDatabase.Close();
                        }
                        break;
                    case (int)ServerTypeEnum.SQLServer:
                        System.Data.SqlClient.SqlConnection cnn = null;
                        try
                        {
                            cnn = SQLServerHelper.ConnectToDb(_mongoConnectionInfo);
                            // The schema comes from the bracketed CollectionName: [dbo].[Orders]
                            // splits on ']' to [dbo, and Substring(1) drops the bracket, giving
                            // dbo.
                            string sqlSchema = _mongoConnectionInfo.CollectionName.Split(new char[] { ']' })[0];
                            sqlSchema = sqlSchema.Substring(1);
                            // The N prefix makes the table name a Unicode literal; the table name
                            // itself comes from GetSQLTableName.
                            var dataTable = SQLServerHelper.GetDataTable((QueryServiceInfomation)null, cnn, string.Format(@"SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = '{1}' AND TABLE_NAME = N'{0}'", EscapeSqlLiteral(_mongoConnectionInfo.GetSQLTableName()), EscapeSqlLiteral(sqlSchema), _mongoConnectionInfo.CollectionName));
                            if (dataTable == null || dataTable.Rows.Count == 0)
                            {
                                return outMongoDBFieldInfos;
                            }
                            foreach (DataRow dataRow in dataTable.Rows)
                            {
                                outMongoDBFieldInfos.Add(new MongoDBFieldInfo { MongoFieldName = dataRow["COLUMN_NAME"].ToString(), MongoFieldDataType = ConvertSQLTypeToFieldDataType(dataRow["DATA_TYPE"].ToString()) });
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            if (cnn != null)
                            {
                                cnn.Close();
                                cnn.Dispose();
                            }
                        }
                        break;
                    case (int)ServerTypeEnum.MySQL:
                        MySqlConnection cnn1 = null;
                        try
                        {
                            cnn1 = MySQLHelper.ConnectToDb(_mongoConnectionInfo);
                            // For a MySQL target, CollectionName is the table and DatabaseName the
                            // schema, both escaped for MySQL literals.
                            var dataTable = MySQLHelper.GetDataTable((QueryServiceInfomation)null, cnn1, string.Format(@"select * from information_schema.columns  where TABLE_SCHEMA = '{1}' and TABLE_NAME = '{0}' ORDER BY ordinal_position", EscapeSqlLiteral(_mongoConnectionInfo.CollectionName, true), EscapeSqlLiteral(_mongoConnectionInfo.DatabaseName, true)));
                            if (dataTable == null || dataTable.Rows.Count == 0)
                            {
                                return outMongoDBFieldInfos;
                            }
                            foreach (DataRow dataRow in dataTable.Rows)
                            {
                                outMongoDBFieldInfos.Add(new MongoDBFieldInfo { MongoFieldName = dataRow["COLUMN_NAME"].ToString(), MongoFieldDataType = ConvertSQLTypeToFieldDataType(dataRow["DATA_TYPE"].ToString()) });
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            if (cnn1 != null)
                            {
                                cnn1.Close();
                                cnn1.Dispose();
                            }
                        }
                        break;
                    case (int)ServerTypeEnum.Excel:
                        try
                        {
                            // The Excel target is read only when the template path is set and the
                            // file exists; otherwise the field list stays empty.
                            if (!string.IsNullOrEmpty(_mongoConnectionInfo.ExcelTemplate) && System.IO.File.Exists(_mongoConnectionInfo.ExcelTemplate))
                            {
                                var dataTable = ExcelHelper.ReadColumns(_mongoConnectionInfo.ExcelTemplate,
                                                _mongoConnectionInfo.DatabaseName, _mongoConnectionInfo.FileEncoding,
                                                _mongoConnectionInfo.StartRowIndex, -1, false, false);
                                if (dataTable == null || dataTable.Rows.Count == 0)
                                {
                                    return outMongoDBFieldInfos;
                                }
                                foreach (DataRow dataRow in dataTable.Rows)
                                {
                                    outMongoDBFieldInfos.Add(new MongoDBFieldInfo
                                    {
                                        MongoFieldName = dataRow["COLUMN_NAME"].ToString(),
                                        MongoFieldDataType = ConvertSQLTypeToFieldDataType2(dataRow["DATA_TYPE"].ToString()),
                                    });
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        break;
                    default:
                        break;
                }

                return outMongoDBFieldInfos;
            });
        }

        /// <summary>
        /// Maps a sampled BSON value's type to the app's field type; types not listed give
        /// BsonValue.
        /// </summary>
        FieldDataType ConvertBsonTypeToFieldDataType(MongoDB.Bson.BsonElement element)
        {
            switch (element.Value.BsonType)
            {
                case MongoDB.Bson.BsonType.Decimal128:
                    return FieldDataType.Decimal128;
                case MongoDB.Bson.BsonType.Double:
                    return FieldDataType.Double;
                case MongoDB.Bson.BsonType.Int32:
                    return FieldDataType.Int32;
                case MongoDB.Bson.BsonType.Int64:
                    return FieldDataType.Int64;
                case MongoDB.Bson.BsonType.String:
                    return FieldDataType.String;
                case MongoDB.Bson.BsonType.MinKey:
                    return FieldDataType.MinKey;
                case MongoDB.Bson.BsonType.MaxKey:
                    return FieldDataType.MaxKey;
                case MongoDB.Bson.BsonType.Null:
                    return FieldDataType.Null;
                case MongoDB.Bson.BsonType.Array:
                    var bsonArray = element.Value.AsBsonArray;
                    // An array is typed by its first element of a listed type, skipping others:
                    // [null, 3] gives Int32Array. An empty array, or one with no listed types,
                    // gives ObjectArray.
                    foreach (var item in bsonArray)
                    {
                        if (item.BsonType == MongoDB.Bson.BsonType.Int32)
                        {
                            return FieldDataType.Int32Array;
                        }
                        if (item.BsonType == MongoDB.Bson.BsonType.Int64)
                        {
                            return FieldDataType.Int64Array;
                        }
                        if (item.BsonType == MongoDB.Bson.BsonType.String)
                        {
                            return FieldDataType.StringArray;
                        }
                        if (item.BsonType == MongoDB.Bson.BsonType.ObjectId)
                        {
                            return FieldDataType.ObjectIdArray;
                        }
                        if (item.BsonType == MongoDB.Bson.BsonType.Double)
                        {
                            return FieldDataType.DoubleArray;
                        }
                        if (item.BsonType == MongoDB.Bson.BsonType.DateTime)
                        {
                            return FieldDataType.DateTimeArray;
                        }
                        if (item.BsonType == MongoDB.Bson.BsonType.Boolean)
                        {
                            return FieldDataType.BooleanArray;
                        }
                    }
                    return FieldDataType.ObjectArray;
                case MongoDB.Bson.BsonType.Binary:
                    return FieldDataType.Binary;
                case MongoDB.Bson.BsonType.Timestamp:
                    return FieldDataType.Timestamp;
                case MongoDB.Bson.BsonType.DateTime:
                    return FieldDataType.DateTime;
                case MongoDB.Bson.BsonType.Undefined:
                    return FieldDataType.Undefined;
                case MongoDB.Bson.BsonType.RegularExpression:
                    return FieldDataType.BsonRegularExpression;
                case MongoDB.Bson.BsonType.ObjectId:
                    return FieldDataType.ObjectId;
                case MongoDB.Bson.BsonType.Document:
                    return FieldDataType.Document;
                case MongoDB.Bson.BsonType.Symbol:
                    return FieldDataType.BsonSymbol;
                case MongoDB.Bson.BsonType.JavaScript:
                    return FieldDataType.BsonJavaScript;
                case MongoDB.Bson.BsonType.JavaScriptWithScope:
                    return FieldDataType.BsonJavaScriptWithScope;
                case MongoDB.Bson.BsonType.Boolean:
                    return FieldDataType.Boolean;
                default:
                    return FieldDataType.BsonValue;
            }
        }

        /// <summary>
        /// Used for SQL Server and MySQL targets; matching is case-sensitive and unknown names give
        /// BsonValue, so VARCHAR or double are not recognised. datetimeoffset and time become
        /// DateTime, and decimals keep Decimal.
        /// </summary>
        FieldDataType ConvertSQLTypeToFieldDataType(string sqlDataType)
        {
            switch (sqlDataType)
            {
                case "varchar":
                case "nvarchar":
                case "longtext":
                case "tinytext":
                case "ntext":
                case "nchar":
                case "text":
                case "char":
                case "xml":
                case "mediumtext":
                    return FieldDataType.String;
                case "long raw":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                case "varbinary":
                    return FieldDataType.Binary;
                case "bit":
                    return FieldDataType.Boolean;
                case "bigint":
                    return FieldDataType.Int64;
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                    return FieldDataType.DateTime;
                case "date":
                    return FieldDataType.Date;
                case "datetimeoffset":
                    return FieldDataType.DateTime;
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    return FieldDataType.Decimal;
                case "image":
                case "filestream":
                case "rowversion":
                case "timestamp":
                    return FieldDataType.Binary;
                case "float":
                    return FieldDataType.Double;
                case "int":
                    return FieldDataType.Int32;
                case "real":
                    return FieldDataType.Double;
                case "smallint":
                    return FieldDataType.Int32;
                case "sql_variant":
                    return FieldDataType.Object;
                case "time":
                    return FieldDataType.DateTime;
                case "tinyint":
                    return FieldDataType.Int32;
                case "uniqueidentifier":
                    return FieldDataType.Guid;
                default:
                    return FieldDataType.BsonValue;
            }
        }

        /// <summary>
        /// Used for Excel template columns, which carry lower-case type names; anything unknown
        /// becomes String.
        /// </summary>
        FieldDataType ConvertSQLTypeToFieldDataType2(string sqlDataType)
        {
            switch (sqlDataType)
            {
                case "string":
                    return FieldDataType.String;
                case "int32":
                    return FieldDataType.Int32;
                case "datetime":
                    return FieldDataType.DateTime;
                case "date":
                    return FieldDataType.Date;
                case "boolean":
                    return FieldDataType.Boolean;
                case "object":
                    return FieldDataType.Object;
                default:
                    return FieldDataType.String;
            }
        }


        /// <summary>
        /// The most permissive map: SQL names and capitalised type names are both accepted, binary,
        /// GUID and sql_variant become String, decimals and money become Double, and date and
        /// timestamp become DateTime. Unknown names give String. Used for file-type targets and for
        /// fields created by auto-mapping.
        /// </summary>
        FieldDataType ConvertSQLTypeToFieldDataTypeExport(string sqlDataType)
        {
            switch (sqlDataType)
            {
                case "varchar":
                case "nvarchar":
                case "tinytext":
                case "longtext":
                case "ntext":
                case "nchar":
                case "text":
                case "char":
                case "xml":
                case "String":
                case "string":
                case "mediumtext":
                    return FieldDataType.String;
                case "object":
                    return FieldDataType.Object;
                case "long raw":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                case "varbinary":
                    return FieldDataType.String;
                case "Boolean":
                case "boolean":
                case "bit":
                    return FieldDataType.Boolean;
                case "Int64":
                case "int64":
                case "bigint":
                    return FieldDataType.Int64;
                case "datetime":
                case "DateTime":
                case "Date":
                case "datetime2":
                case "timestamp":
                case "smalldatetime":
                    return FieldDataType.DateTime;
                case "date":
                    return FieldDataType.DateTime;
                case "datetimeoffset":
                    return FieldDataType.DateTime;
                case "decimal":
                case "numeric":
                case "money":
                case "Float":
                case "Double":
                case "double":
                case "smallmoney":
                    return FieldDataType.Double;
                case "image":
                case "filestream":
                case "rowversion":
                    return FieldDataType.String;
                case "float":
                    return FieldDataType.Double;
                case "int":
                    return FieldDataType.Int32;
                case "real":
                    return FieldDataType.Double;
                case "integer":
                case "smallint":
                case "Int32":
                case "int32":
                    return FieldDataType.Int32;
                case "sql_variant":
                    return FieldDataType.String;
                case "time":
                    return FieldDataType.DateTime;
                case "tinyint":
                    return FieldDataType.Int32;
                case "uniqueidentifier":
                    return FieldDataType.String;
                default:
                    return FieldDataType.String;
            }
        }

        /// <summary>
        /// Edits a column's value converter. When the column's query has an open wizard dialog,
        /// that dialog owns this one; Guid.Empty means no owner. Without an owner the dialog is
        /// modal and the converter is saved when ShowCustomDialog returns true. With an owner it is
        /// modeless, page changes in that wizard are blocked until it closes, and the converter is
        /// saved in Closing.
        /// </summary>
        public void HandleConvertFieldValueClicked(MappingColumnInfo columnInfo)
        {
            var viewModel = new ConvertFieldValueViewModel(columnInfo, this);
            var control = new ConvertFieldValueUserControl(viewModel);
            var queryId = columnInfo.GetQueryId();
            var owner = queryId == Guid.Empty ? null : CreateQueryWizardUserControl.FindQueryDialog(queryId);
            var dialog = new DialogWindow(control, string.Format("Convert field {0} value", columnInfo.SelectedFieldItemText), owner);
            // Runs the view model's cleanup on close in both the modal and the modeless path.
            dialog.Closed += (ss, oo) =>
            {
                viewModel.RemoveOpenInVSCodeFile();
            };
            if (owner == null)
            {
                if (dialog.ShowCustomDialog(1100, 550))
                {
                    // Both paths build the same ConvertInfo from the view model; with no sub query
                    // selected, SubQueryId is Guid.Empty.
                    columnInfo.ConverterFunction = new ConvertInfo
                    {
                        Header = viewModel.FunctionHeader,
                        Content = viewModel.FunctionContent,
                        Type = viewModel.ConvertFieldValueType,
                        SubQueryId = viewModel.SubQuerySelected != null ? viewModel.SubQuerySelected.Value : Guid.Empty,
                        ConditionFilters = viewModel.ConditionFilterSelecteds,
                        IsVisibileConditionFilter = viewModel.IsVisibileConditionFilter,
                        ReferencesType = viewModel.ReferencesType,
                        ReferencesColumnIndex = viewModel.ReferencesTypeColumnIndex,
                        ReferencesColumnIndex2 = viewModel.ReferencesTypeColumnIndex2,
                        UseMongoValue = viewModel.UseMongoValue,
                        UseForDelete = viewModel.UseForDelete,
                        SelectedCompareValue = viewModel.SelectedCompareValue
                    };
                }
            }
            else
            {
                CreateQueryWizardUserControl.SetCanChangePage(queryId, false);
                // A cancelled close leaves the dialog open and the page locked; otherwise the
                // owner is reactivated and page changes are allowed again before the OK test, so
                // closing without OK also unlocks the wizard.
                dialog.Closing += (s, e) =>
                {
                    if (e.Cancel)
                    {
                        return;
                    }
                    owner.Activate();
                    CreateQueryWizardUserControl.SetCanChangePage(queryId, true);
                    if (!dialog.IsOkClicked)
                    {
                        return;
                    }
                    columnInfo.ConverterFunction = new ConvertInfo
                    {
                        Header = viewModel.FunctionHeader,
                        Content = viewModel.FunctionContent,
                        Type = viewModel.ConvertFieldValueType,
                        SubQueryId = viewModel.SubQuerySelected != null ? viewModel.SubQuerySelected.Value : Guid.Empty,
                        ConditionFilters = viewModel.ConditionFilterSelecteds,
                        IsVisibileConditionFilter = viewModel.IsVisibileConditionFilter,
                        ReferencesType = viewModel.ReferencesType,
                        ReferencesColumnIndex = viewModel.ReferencesTypeColumnIndex,
                        ReferencesColumnIndex2 = viewModel.ReferencesTypeColumnIndex2,
                        UseMongoValue = viewModel.UseMongoValue,
                        UseForDelete = viewModel.UseForDelete,
                        SelectedCompareValue = viewModel.SelectedCompareValue
                    };
                };
                dialog.ShowCustom(1100, 550);
            }
        }

        public void SetNumOfItemChecked()
        {
            // Counts checked rows over the full list, not the filtered display, so 3 of 10 checked
            // gives Select 3/10 column.
            int checkedItemCount = 0;
            foreach (var mappingColumnInfo in this.MappingColumnInfos)
            {
                if (mappingColumnInfo.IsChecked)
                {
                    checkedItemCount++;
                }
            }
            this.NumOfItemChecked = string.Format("Select {0}/{1} column", checkedItemCount, this.MappingColumnInfos.Count);
            // Rows added or removed decide too whether the page may go on (CanNextStep4).
            ErrorValueChanged(true);
        }

        public bool ClearConverterFunctionContentConfirm(string columnName)
        {
            try
            {
                // Yes gives true; if the message box throws, the method also returns true.
                return System.Windows.Forms.MessageBox.Show("Do you want to clear converter function for column " + columnName, "Message", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
                    == System.Windows.Forms.DialogResult.Yes;
            }
            catch { return true; }
        }

        /// <summary>
        /// Reports whether two checked rows map to the same non-empty target field name, compared
        /// case-sensitively. The inner loop stops at the first partner but the outer loop runs on,
        /// so dupplice ends as the partner found for the last checked row that has one: checked
        /// rows a and b both mapped to x give true with dupplice a.
        /// </summary>
        public bool CheckDuppliceField(out MappingColumnInfo dupplice)
        {
            dupplice = null;
            if(MappingColumnInfos == null)
            {
                return false;
            }
            foreach(var col in MappingColumnInfos)
            {
                if (col.IsChecked)
                {
                    foreach(var col2 in MappingColumnInfos)
                    {
                        if(col != col2 && col2.IsChecked && !string.IsNullOrEmpty(col.SelectedFieldItemText) && col.SelectedFieldItemText == col2.SelectedFieldItemText)
                        {
                            dupplice = col2;
                            break;
                        }
                    }
                }
            }
            if(dupplice == null)
            {
                return false;
            }
            return true;
        }

        public void MapEmptyFields()
        {
            // Applies the name-based auto-mapping to every row of the mapping.
            MapEmptyFields(MappingColumnInfos);
        }

        /// <summary>
        /// Only rows with blank target text and a target field list are changed. Each binds to the
        /// field named like its source column, or else to a new MongoDBFieldInfo that is not added
        /// to MongoDbCollectionFields, typed from SQLColumnDataType; a column price of type money
        /// gets Double.
        /// </summary>
        public void MapEmptyFields(IEnumerable<MappingColumnInfo> columns)
        {
            if(columns == null)
            {
                return;
            }
            foreach (var item in columns)
            {
                // map field name
                if (string.IsNullOrWhiteSpace(item.SelectedFieldItemText) && item.MongoDbCollectionFields != null)
                {
                    item.SelectedFieldItem = item.MongoDbCollectionFields.Find(x => x.MongoFieldName == item.SQLColumnName);
                    if (item.SelectedFieldItem == null)
                    {
                        item.SelectedFieldItem = new MongoDBFieldInfo { MongoFieldName = item.SQLColumnName, MongoFieldDataType = this.ConvertSQLTypeToFieldDataTypeExport(item.SQLColumnDataType) };
                    }
                    item.SelectedFieldItemText = item.SelectedFieldItem.MongoFieldName;
                }
            }
        }
        /// <summary>
        /// Finds the row by its Index value, not its list position, and returns false if none has
        /// it. The field is bound by source column name, but the text is set to name, so the text
        /// may differ from the bound field's name. Clearing the text first makes the assignment a
        /// change from empty even when name equals the old text.
        /// </summary>
        public bool MapEmptyField(string name ,int index)
        {
            var item = MappingColumnInfos.Find(x => x.Index == index);
            if(item == null)
            {
                return false;
            }
            item.SelectedFieldItem = item.MongoDbCollectionFields.Find(x => x.MongoFieldName == item.SQLColumnName);
            if (item.SelectedFieldItem == null)
            {
                item.SelectedFieldItem = new MongoDBFieldInfo { MongoFieldName = item.SQLColumnName, MongoFieldDataType = this.ConvertSQLTypeToFieldDataTypeExport(item.SQLColumnDataType) };
            }
            item.SelectedFieldItemText = "";
            item.SelectedFieldItemText = name;
            return true;
        }

        /// <summary>
        /// Changes only IsChecked; the count text and display lists are not refreshed here.
        /// </summary>
        public void SetCheckStatus(bool isCheck)
        {
            foreach (var mappingColumnInfo in this.MappingColumnInfos)
            {
                mappingColumnInfo.IsChecked = isCheck;
            }
        }
        public void SetCheckStatus(IEnumerable<MappingColumnInfo> columns, bool isCheck)
        {
            if(columns == null)
            {
                return;
            }
            foreach (var mappingColumnInfo in columns)
            {
                mappingColumnInfo.IsChecked = isCheck;
            }
        }
        /// <summary>
        /// Works on a copy of the given columns, so the list being changed may itself be passed in.
        /// Columns not in the mapping are ignored, and nothing is refreshed unless at least one was
        /// removed.
        /// </summary>
        public void RemoveColumns(IEnumerable<MappingColumnInfo> columns)
        {
            if(columns == null)
            {
                return;
            }
            bool isRemoved = false;
            foreach(var col in columns.ToList())
            {
                if (MappingColumnInfos.Remove(col))
                {
                    isRemoved = true;
                }
            }
            if (!isRemoved)
            {
                return;
            }
            SetNumOfItemChecked();
            SearchColumn(_lastSearchColumnKey);
        }
        /// <summary>
        /// Index is 1-based while Insert takes a list position, so with Index matching position the
        /// copy lands right after the original: the row with Index 3 at position 2 gets its copy at
        /// position 3. Every row is then renumbered 1 to n.
        /// </summary>
        public void DuplicateColumn(int index)
        {
            var oriColumnInfo = MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if (oriColumnInfo != null)
            {
                MappingColumnInfo columnInfo = new MappingColumnInfo(MongoDbCollectionFields, this, null);
                columnInfo.CopyFrom(oriColumnInfo);
                columnInfo.IsDuplicateColumn = true;
                MappingColumnInfos.Insert(index, columnInfo);
                int nextIndex = 1;
                foreach (var item in MappingColumnInfos)
                {
                    item.Index = nextIndex++;
                }
                SetNumOfItemChecked();
                SearchColumn(_lastSearchColumnKey);
            }
        }

        /// <summary>
        /// Inserts a custom column built from the row with this Index just after it, then renumbers
        /// like DuplicateColumn.
        /// </summary>
        public void MakeCustomColumn(int index)
        {
            var oriColumnInfo = MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if (oriColumnInfo != null)
            {
                MappingColumnInfo columnInfo = new MappingColumnInfo(MongoDbCollectionFields, this, null);
                columnInfo.SetCustomColumnInfo(oriColumnInfo);
                if (_query != null && _query.Query.QueryType == QueryTypeEnum.Sub)
                {
                    columnInfo.ResetInsertUpdateChecked();
                }
                MappingColumnInfos.Insert(index, columnInfo);
                int nextIndex = 1;
                foreach (var item in MappingColumnInfos)
                {
                    item.Index = nextIndex++;
                }
                SetNumOfItemChecked();
                SearchColumn(_lastSearchColumnKey);
            }
        }
        /// <summary>
        /// Inserts a join column built from the row with this Index just after it, then renumbers
        /// like DuplicateColumn.
        /// </summary>
        public void MakeJoinColumn(int index)
        {
            var oriColumnInfo = MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if (oriColumnInfo != null)
            {
                MappingColumnInfo columnInfo = new MappingColumnInfo(MongoDbCollectionFields, this, null);
                columnInfo.SetJoinColumnInfo(oriColumnInfo);
                if (_query != null && _query.Query.QueryType == QueryTypeEnum.Sub)
                {
                    columnInfo.ResetInsertUpdateChecked();
                }
                MappingColumnInfos.Insert(index, columnInfo);
                int nextIndex = 1;
                foreach (var item in MappingColumnInfos)
                {
                    item.Index = nextIndex++;
                }
                SetNumOfItemChecked();
                SearchColumn(_lastSearchColumnKey);
            }
        }

        bool _showSelectedColumn;
        /// <summary>
        /// Toggles the selected-only filter and reapplies the last search key so the display lists
        /// follow it.
        /// </summary>
        public void UpdateShowSelectedColumn(bool isShow)
        {
            _showSelectedColumn = isShow;

            SearchColumn(_lastSearchColumnKey);
        }

        double _lastScrollHeight;
        /// <summary>
        /// Grows the shown rows as the user scrolls, at 30 units per row plus 10. Nothing is added
        /// while the shown rows already pass the scroll height; otherwise rows are appended until
        /// they reach about two rows past it. With 20 rows shown and a height of 900, rows are
        /// added until 32 are shown.
        /// </summary>
        public void HandleWhenScrollChange(double h)
        {
            if (this.DisplayMappingColumnInfos == null || AllDisplayMappingColumnInfos == null)
            {
                return;
            }
            _lastScrollHeight = h;
            // The height is still recorded during a lazy reload, so LazyLoadMappingColumn sizes
            // its first batch from the latest scroll.
            if (_isLoadingLazy)
            {
                return;
            }
            if (DisplayMappingColumnInfos.Count * 30 + 10 > _lastScrollHeight)
            {
                return;
            }
            foreach (var item in AllDisplayMappingColumnInfos)
            {
                if (!DisplayMappingColumnInfos.Contains(item))
                {
                    DisplayMappingColumnInfos.Add(item);
                    if ((DisplayMappingColumnInfos.Count - 2) * 30 + 10 > _lastScrollHeight)
                    {
                        return;
                    }
                }
            }
        }

        bool _isLoadingLazy;

        /// <summary>
        /// Resets the shown rows from the filtered list. ListBoxHeight covers all filtered rows, at
        /// least 360: 100 rows give 3010, 10 rows give 360. Lists of 40 or fewer are shown whole;
        /// larger ones stop once more than 20 rows are shown and they pass the last scroll height,
        /// so 100 rows with a height of 0 show 21.
        /// </summary>
        void LazyLoadMappingColumn()
        {
            _isLoadingLazy = true;
            ListBoxHeight = AllDisplayMappingColumnInfos.Count * 30 + 10;
            if (ListBoxHeight < 360)
            {
                ListBoxHeight = 360;
            }
            DisplayMappingColumnInfos.Clear();
            foreach (var mappingColumnInfo in AllDisplayMappingColumnInfos)
            {
                if (AllDisplayMappingColumnInfos.Count > 40 && DisplayMappingColumnInfos.Count > 20
                    && DisplayMappingColumnInfos.Count * 30 + 10 > _lastScrollHeight)
                {
                    break;
                }
                DisplayMappingColumnInfos.Add(mappingColumnInfo);
            }
            _isLoadingLazy = false;
        }

        string _lastSearchColumnKey;
        /// <summary>
        /// Rebuilds the filtered list from MappingColumnInfos and then the shown rows. The key is
        /// stored even on an early return, so later refreshes reuse it. With isAsync, set when
        /// called from a pool thread, the shown rows are filled on the dispatcher.
        /// </summary>
        public void SearchColumn(string searchKey, bool isAsync = false)
        {
            _lastSearchColumnKey = searchKey;
            if (string.IsNullOrWhiteSpace(searchKey))
            {
                // With no key and no selected-only filter, equal counts are taken to mean the
                // display already holds every row, so nothing is rebuilt; the load and clone paths
                // clear AllDisplayMappingColumnInfos first to force a rebuild.
                if (!_showSelectedColumn && AllDisplayMappingColumnInfos.Count == MappingColumnInfos.Count)
                {
                    return;
                }
                if (AllDisplayMappingColumnInfos == null)
                {
                    return;
                }
                AllDisplayMappingColumnInfos.Clear();
                foreach (var mappingColumnInfo in MappingColumnInfos)
                {
                    if (!_showSelectedColumn)
                    {
                        AllDisplayMappingColumnInfos.Add(mappingColumnInfo);
                        continue;
                    }
                    if (mappingColumnInfo.IsChecked)
                    {
                        AllDisplayMappingColumnInfos.Add(mappingColumnInfo);
                    }
                }
            }
            else
            {
                // The match is case-insensitive on the trimmed key against the source column name
                // or the target field text; " Cust " matches customer_id and a target named
                // CustName.
                searchKey = searchKey.Trim().ToLower();
                AllDisplayMappingColumnInfos.Clear();
                foreach (var mappingColumnInfo in MappingColumnInfos)
                {
                    if (mappingColumnInfo.SQLColumnName.ToLower().Contains(searchKey)
                        || (!string.IsNullOrWhiteSpace(mappingColumnInfo.SelectedFieldItemText) && mappingColumnInfo.SelectedFieldItemText.ToLower().Contains(searchKey))
                    )
                    {
                        if (!_showSelectedColumn)
                        {
                            AllDisplayMappingColumnInfos.Add(mappingColumnInfo);
                            continue;
                        }
                        if (mappingColumnInfo.IsChecked)
                        {
                            AllDisplayMappingColumnInfos.Add(mappingColumnInfo);
                        }

                    }
                }
            }
            if (isAsync)
            {
                Util.Util.DispatcherInvoke(() =>
                {
                    LazyLoadMappingColumn();
                });
            }
            else
            {
                LazyLoadMappingColumn();
            }
        }
        /// <summary>
        /// Runs the filter on a pool thread with isAsync set, so only the shown rows are filled on
        /// the dispatcher.
        /// </summary>
        public Task SearchColumnAsync(string searchKey)
        {
            return Task.Factory.StartNew(() =>
            {
                this.SearchColumn(searchKey, true);
            });
        }

        /// <summary>
        /// False as soon as any row is an error field; otherwise true only if at least one row is
        /// checked, so an empty mapping is invalid.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation
        {
            get
            {
                bool hasCheckItem = false;
                foreach (var col in this.MappingColumnInfos)
                {
                    if (col.IsErrorField)
                    {
                        return false;
                    }
                    if (col.IsChecked)
                    {
                        hasCheckItem = true;
                    }
                }
                return hasCheckItem;
            }
        }
    }
}
