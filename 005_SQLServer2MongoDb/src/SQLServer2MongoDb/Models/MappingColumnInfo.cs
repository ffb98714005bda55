using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Input;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// One row of a query's mapping: a source column (name, type, length, nullability, position in
    /// the file) and the destination field and type it is written to, with its converter, the
    /// check-insert / check-update functions and the insert/update flags. Custom columns read no
    /// source column (DataIndex -1), join columns come from a joined table, duplicate columns read
    /// the same source column again.
    /// </summary>
    public class MappingColumnInfo : BaseModel
    {
        MappingModelUI _mappingModel;
        Action<MappingColumnInfo, ConverterCheckChangeType> _onCheckChanged;

        /// <summary>
        /// Used by the settings file and for the [NONE] order entry: no destination fields.
        /// </summary>
        public MappingColumnInfo()
        {
            MongoDbFieldDataTypes = ((FieldDataType[])Enum.GetValues(typeof(FieldDataType)))
                .Select(x => new MongoDBFieldInfo { MongoFieldName = x.ToString(), MongoFieldDataType = x }).ToList();
        }

        /// <summary>
        /// A column bound to the destination fields of its mapping. onCheckChanged hears every
        /// change of the insert/update flags (the Insert & Update page's copies).
        /// </summary>
        public MappingColumnInfo(List<MongoDBFieldInfo> mongoDbCollectionFields, MappingModelUI mappingModel, Action<MappingColumnInfo, ConverterCheckChangeType> onCheckChanged) : this()
        {
            MongoDbCollectionFields = mongoDbCollectionFields;
            _mappingModel = mappingModel;
            _onCheckChanged = onCheckChanged;
            OnConvertFieldValueClick = new MyICommand(() => _mappingModel?.HandleConvertFieldValueClicked(this));
            OnCheckInsertClick = new MyICommand(() => _onCheckChanged?.Invoke(this, ConverterCheckChangeType.Insert));
            OnCheckUpdateClick = new MyICommand(() => _onCheckChanged?.Invoke(this, ConverterCheckChangeType.Update));
        }

        /// <summary>
        /// The row buttons of the mapping and insert/update grids: the converter editor, and the
        /// check-insert / check-update editors reached through the check handler.
        /// </summary>
        [JsonIgnore]
        public ICommand OnConvertFieldValueClick { get; }
        [JsonIgnore]
        public ICommand OnCheckInsertClick { get; }
        [JsonIgnore]
        public ICommand OnCheckUpdateClick { get; }

        /// <summary>
        /// While set, changing the column raises no follow-up work (field look-up, counts, check
        /// handlers): used while values are copied in.
        /// </summary>
        [JsonIgnore]
        public bool PreventRaiseEvent { get; set; }

        [JsonIgnore]
        public List<MongoDBFieldInfo> MongoDbCollectionFields { get; set; }

        [JsonIgnore]
        public List<MongoDBFieldInfo> MongoDbFieldDataTypes { get; set; }

        /// <summary>
        /// The rows read from the sub query of this column's converter, kept during a run.
        /// </summary>
        [JsonIgnore]
        public object SubQueryMongoData { get; set; }

        int _index;
        public int Index
        {
            get { return _index; }
            set { SetProperty(ref _index, value); }
        }

        int _dataIndex = -1;
        /// <summary>
        /// The column's position in a file source (CSV, Excel, JSON); -1 for other sources and for
        /// custom columns.
        /// </summary>
        public int DataIndex
        {
            get { return _dataIndex; }
            set { SetProperty(ref _dataIndex, value); }
        }

        bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                SetProperty(ref _isChecked, value);
                if (!PreventRaiseEvent && _mappingModel != null && _mappingModel.MappingColumnInfos != null)
                {
                    _mappingModel.SetNumOfItemChecked();
                }
                RecheckMapping();
            }
        }

        string _sqlColumnName;
        public string SQLColumnName
        {
            get { return _sqlColumnName; }
            set { SetProperty(ref _sqlColumnName, value); }
        }

        string _sqlColumnDataType;
        public string SQLColumnDataType
        {
            get { return _sqlColumnDataType; }
            set
            {
                SetProperty(ref _sqlColumnDataType, value);
                OnPropertyChanged("SQLColumnDataTypeChange");
                OnPropertyChanged("SQLColumnDataTypeName");
            }
        }

        /// <summary>
        /// The source type as the user changes it on the mapping page: it is the column's
        /// SQLColumnDataType.
        /// </summary>
        [JsonIgnore]
        public string SQLColumnDataTypeChange
        {
            get { return SQLColumnDataType; }
            set { SQLColumnDataType = value; }
        }

        string _sqlColumnDataTypeLength;
        public string SQLColumnDataTypeLength
        {
            get { return _sqlColumnDataTypeLength; }
            set { SetProperty(ref _sqlColumnDataTypeLength, value); }
        }

        /// <summary>
        /// The source type with its length, e.g. nvarchar(50); a length of -1 is MAX.
        /// </summary>
        [JsonIgnore]
        public string SQLColumnDataTypeName
        {
            get
            {
                if (string.IsNullOrEmpty(SQLColumnDataTypeLength)) return SQLColumnDataType;
                return string.Format("{0}({1})", SQLColumnDataType, SQLColumnDataTypeLength == "-1" ? "MAX" : SQLColumnDataTypeLength);
            }
        }

        bool _sqlDataTypeIsNullable;
        public bool SQLDataTypeIsNullable
        {
            get { return _sqlDataTypeIsNullable; }
            set { SetProperty(ref _sqlDataTypeIsNullable, value); }
        }

        bool _allowChangeSQLColumnName;
        public bool AllowChangeSQLColumnName
        {
            get { return _allowChangeSQLColumnName; }
            set { SetProperty(ref _allowChangeSQLColumnName, value); }
        }

        bool _allowChangeSQLDataType;
        public bool AllowChangeSQLDataType
        {
            get { return _allowChangeSQLDataType; }
            set { SetProperty(ref _allowChangeSQLDataType, value); }
        }

        int _byteSize;
        /// <summary>
        /// Width in bytes of the column in a fixed-width file.
        /// </summary>
        public int ByteSize
        {
            get { return _byteSize; }
            set { SetProperty(ref _byteSize, value); }
        }

        bool _vByteSize;
        /// <summary>
        /// Shows ByteSize: the source is a fixed-width file.
        /// </summary>
        public bool VByteSize
        {
            get { return _vByteSize; }
            set { SetProperty(ref _vByteSize, value); }
        }

        bool _isCustomColumn;
        public bool IsCustomColumn
        {
            get { return _isCustomColumn; }
            set { SetProperty(ref _isCustomColumn, value); }
        }

        bool _isJoinColumn;
        public bool IsJoinColumn
        {
            get { return _isJoinColumn; }
            set { SetProperty(ref _isJoinColumn, value); }
        }

        bool _isDuplicateColumn;
        public bool IsDuplicateColumn
        {
            get { return _isDuplicateColumn; }
            set { SetProperty(ref _isDuplicateColumn, value); }
        }

        MongoDBFieldInfo _selectedFieldItem;
        [JsonIgnore]
        public MongoDBFieldInfo SelectedFieldItem
        {
            get { return _selectedFieldItem; }
            set { SetProperty(ref _selectedFieldItem, value); }
        }

        string _selectedFieldItemText;
        /// <summary>
        /// The destination field's name. A new name that is one of the destination fields selects
        /// that field and its data type.
        /// </summary>
        public string SelectedFieldItemText
        {
            get { return _selectedFieldItemText; }
            set
            {
                bool isChanged = _selectedFieldItemText != value;
                SetProperty(ref _selectedFieldItemText, value);
                RecheckMapping();
                if (!isChanged || PreventRaiseEvent || MongoDbCollectionFields == null) return;
                var item = MongoDbCollectionFields.Find(x => x.MongoFieldName == value);
                if (item != null)
                {
                    SelectedFieldItem = item;
                    SelectedFieldDataTypeItem = MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == item.MongoFieldDataType);
                }
            }
        }

        /// <summary>
        /// The same destination field name, as the AI drafts and the sync service call it.
        /// </summary>
        [JsonIgnore]
        public string MongoFieldName
        {
            get { return SelectedFieldItemText; }
            set { SelectedFieldItemText = value; }
        }

        MongoDBFieldInfo _selectedFieldDataTypeItem;
        /// <summary>
        /// The destination data type, an item of MongoDbFieldDataTypes.
        /// </summary>
        public MongoDBFieldInfo SelectedFieldDataTypeItem
        {
            get { return _selectedFieldDataTypeItem; }
            set
            {
                SetProperty(ref _selectedFieldDataTypeItem, value);
                OnPropertyChanged("SelectedFieldDataTypeName");
                RecheckMapping();
            }
        }

        [JsonIgnore]
        public string SelectedFieldDataTypeName
        {
            get { return SelectedFieldDataTypeItem != null ? SelectedFieldDataTypeItem.MongoFieldName : null; }
        }

        /// <summary>
        /// The destination data type (String when none is selected).
        /// </summary>
        [JsonIgnore]
        public FieldDataType MongoFieldDataType
        {
            get { return SelectedFieldDataTypeItem != null ? SelectedFieldDataTypeItem.MongoFieldDataType : FieldDataType.String; }
            set { SelectedFieldDataTypeItem = MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == value); }
        }

        [JsonIgnore]
        public bool IsMongoIntegerField
        {
            get { return MongoFieldDataType == FieldDataType.Int32 || MongoFieldDataType == FieldDataType.Int64; }
        }

        /// <summary>
        /// The source column holds text (char, varchar, nvarchar, text, string ...).
        /// </summary>
        [JsonIgnore]
        public bool IsStringColumn
        {
            get
            {
                var type = (SQLColumnDataType ?? "").ToLower();
                return type.Contains("char") || type.Contains("text") || type == "string" || type.Contains("clob");
            }
        }

        ConvertInfo _converterFunction;
        public ConvertInfo ConverterFunction
        {
            get { return _converterFunction; }
            set
            {
                SetProperty(ref _converterFunction, value);
                OnPropertyChanged("HasContentConverter");
                OnPropertyChanged("EnableConverter");
            }
        }

        [JsonIgnore]
        public bool HasContentConverter
        {
            get { return ConverterFunction != null && !string.IsNullOrWhiteSpace(ConverterFunction.Content); }
        }

        /// <summary>
        /// The converter is in use: a function with a body, or a sub-query look-up.
        /// </summary>
        [JsonIgnore]
        public bool EnableConverter
        {
            get { return ConverterFunction != null && (ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery || HasContentConverter); }
        }

        bool _enableConvertButton = true;
        [JsonIgnore]
        public bool EnableConvertButton
        {
            get { return _enableConvertButton; }
            set { SetProperty(ref _enableConvertButton, value); }
        }

        SimpleConvertInfo _checkInsertFunction;
        public SimpleConvertInfo CheckInsertFunction
        {
            get { return _checkInsertFunction; }
            set { SetProperty(ref _checkInsertFunction, value); }
        }

        SimpleConvertInfo _checkUpdateFunction;
        public SimpleConvertInfo CheckUpdateFunction
        {
            get { return _checkUpdateFunction; }
            set { SetProperty(ref _checkUpdateFunction, value); }
        }

        bool _hasContentCheckInsert;
        public bool HasContentCheckInsert
        {
            get { return _hasContentCheckInsert; }
            set { SetProperty(ref _hasContentCheckInsert, value); }
        }

        bool _hasContentCheckUpdate;
        public bool HasContentCheckUpdate
        {
            get { return _hasContentCheckUpdate; }
            set { SetProperty(ref _hasContentCheckUpdate, value); }
        }

        bool _isInsertChecked = true;
        public bool IsInsertChecked
        {
            get { return _isInsertChecked; }
            set { SetIsInsertChecked(value); RaiseCheckChanged(); }
        }

        bool _isInsertNotNullChecked;
        public bool IsInsertNotNullChecked
        {
            get { return _isInsertNotNullChecked; }
            set { SetIsInsertNotNullChecked(value); RaiseCheckChanged(); }
        }

        bool _isUpdateChecked = true;
        public bool IsUpdateChecked
        {
            get { return _isUpdateChecked; }
            set { SetIsUpdateChecked(value); RaiseCheckChanged(); }
        }

        bool _isUpdateIfNullChecked;
        public bool IsUpdateIfNullChecked
        {
            get { return _isUpdateIfNullChecked; }
            set { SetIsUpdateIfNullChecked(value); RaiseCheckChanged(); }
        }

        /// <summary>
        /// The Set* methods change a flag without telling the check handler (used by "check all").
        /// </summary>
        public void SetIsInsertChecked(bool value) { SetProperty(ref _isInsertChecked, value, "IsInsertChecked"); }
        public void SetIsInsertNotNullChecked(bool value) { SetProperty(ref _isInsertNotNullChecked, value, "IsInsertNotNullChecked"); }
        public void SetIsUpdateChecked(bool value) { SetProperty(ref _isUpdateChecked, value, "IsUpdateChecked"); }
        public void SetIsUpdateIfNullChecked(bool value) { SetProperty(ref _isUpdateIfNullChecked, value, "IsUpdateIfNullChecked"); }

        /// <summary>
        /// The checked flag, the field or its type decide IsErrorField, so a change by the user
        /// has the mapping page check again whether it may go on (CanNextStep4).
        /// </summary>
        void RecheckMapping()
        {
            if (!PreventRaiseEvent && _mappingModel != null && _mappingModel.MappingColumnInfos != null)
            {
                _mappingModel.ErrorValueChanged(IsErrorField);
            }
        }

        void RaiseCheckChanged()
        {
            if (!PreventRaiseEvent && _onCheckChanged != null)
            {
                _onCheckChanged(this, ConverterCheckChangeType.All);
            }
        }

        /// <summary>
        /// A sub query neither inserts nor updates: every insert/update flag off.
        /// </summary>
        public void ResetInsertUpdateChecked()
        {
            SetIsInsertChecked(false);
            SetIsInsertNotNullChecked(false);
            SetIsUpdateChecked(false);
            SetIsUpdateIfNullChecked(false);
        }

        /// <summary>
        /// A checked column without a destination field or data type.
        /// </summary>
        [JsonIgnore]
        public bool IsErrorField
        {
            get { return IsChecked && (string.IsNullOrWhiteSpace(SelectedFieldItemText) || SelectedFieldDataTypeItem == null); }
        }

        /// <summary>
        /// Can order the rows read (the last value synced is kept): a source column of a number or
        /// date type, or a text column converted to a number or a date.
        /// </summary>
        public bool IsOrderColumn()
        {
            if (IsCustomColumn || IsJoinColumn || string.IsNullOrEmpty(SQLColumnDataType)) return false;
            var type = SQLColumnDataType.ToLower();
            if (type.Contains("int") || type.Contains("date") || type.Contains("time") || type == "number" || type == "numeric" || type == "decimal")
            {
                return true;
            }
            return IsStringColumn && EnableConverter && (IsMongoIntegerField || MongoFieldDataType == FieldDataType.DateTime);
        }

        /// <summary>
        /// The id of the query whose mapping holds the column (Guid.Empty when none).
        /// </summary>
        public Guid GetQueryId()
        {
            if (_mappingModel == null || _mappingModel.Query == null || _mappingModel.Query.Query == null) return Guid.Empty;
            return _mappingModel.Query.Query.Id;
        }

        /// <summary>
        /// A blank column added by the user at Index, reading file position dataIndex; its name and
        /// type can be changed, its type starts as string.
        /// </summary>
        public void AddNew(int index, int dataIndex)
        {
            PreventRaiseEvent = true;
            Index = index;
            DataIndex = dataIndex;
            SQLColumnName = "";
            SQLColumnDataType = "string";
            SQLDataTypeIsNullable = true;
            AllowChangeSQLColumnName = true;
            AllowChangeSQLDataType = true;
            SelectedFieldDataTypeItem = MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == FieldDataType.String);
            PreventRaiseEvent = false;
        }

        /// <summary>
        /// Reads one row of the source's column table (INFORMATION_SCHEMA.COLUMNS, Oracle's
        /// dba_tab_columns, or the table the file, API and MongoDB readers make: INDEX,
        /// COLUMN_NAME, DATA_TYPE, IS_NULLABLE, ALLOW_CHANGE_NAME, BYTESIZE). The destination field
        /// of the same name is selected. A row without a name is skipped (false); index counts the
        /// columns taken.
        /// </summary>
        public bool Parse(int serverType, DataRow dataRow, ref int index)
        {
            string name = Read(dataRow, "COLUMN_NAME");
            if (string.IsNullOrEmpty(name)) return false;
            PreventRaiseEvent = true;
            Index = index++;
            SQLColumnName = name;
            SQLColumnDataType = Read(dataRow, "DATA_TYPE") ?? "string";
            SQLColumnDataTypeLength = serverType == (int)ServerTypeEnum.Oracle ? Read(dataRow, "DATA_LENGTH") : Read(dataRow, "CHARACTER_MAXIMUM_LENGTH");
            string nullable = serverType == (int)ServerTypeEnum.Oracle ? Read(dataRow, "NULLABLE") : Read(dataRow, "IS_NULLABLE");
            SQLDataTypeIsNullable = nullable == null || nullable.Equals("YES", StringComparison.OrdinalIgnoreCase)
                || nullable.Equals("Y", StringComparison.OrdinalIgnoreCase) || nullable.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);
            DataIndex = int.TryParse(Read(dataRow, "INDEX"), out int dataIndex) ? dataIndex : -1;
            AllowChangeSQLColumnName = Read(dataRow, "ALLOW_CHANGE_NAME") == "1";
            AllowChangeSQLDataType = serverType == (int)ServerTypeEnum.CSV || serverType == (int)ServerTypeEnum.Excel
                || serverType == (int)ServerTypeEnum.JSON || serverType == (int)ServerTypeEnum.API || serverType == (int)ServerTypeEnum.MongoDB;
            ByteSize = int.TryParse(Read(dataRow, "BYTESIZE"), out int byteSize) ? byteSize : 0;
            IsChecked = true;
            if (MongoDbCollectionFields != null)
            {
                SelectedFieldItem = MongoDbCollectionFields.Find(x => x.MongoFieldName == name);
            }
            if (SelectedFieldItem != null)
            {
                SelectedFieldItemText = SelectedFieldItem.MongoFieldName;
                SelectedFieldDataTypeItem = MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == SelectedFieldItem.MongoFieldDataType);
            }
            PreventRaiseEvent = false;
            return true;
        }

        static string Read(DataRow dataRow, string column)
        {
            if (!dataRow.Table.Columns.Contains(column) || dataRow[column] == DBNull.Value) return null;
            return dataRow[column].ToString();
        }

        /// <summary>
        /// Copies every saved value of src (not its owner, fields or check handler).
        /// </summary>
        public void CopyFrom(MappingColumnInfo src)
        {
            bool prevent = PreventRaiseEvent;
            PreventRaiseEvent = true;
            Index = src.Index;
            DataIndex = src.DataIndex;
            IsChecked = src.IsChecked;
            SQLColumnName = src.SQLColumnName;
            SQLColumnDataType = src.SQLColumnDataType;
            SQLColumnDataTypeLength = src.SQLColumnDataTypeLength;
            SQLDataTypeIsNullable = src.SQLDataTypeIsNullable;
            AllowChangeSQLColumnName = src.AllowChangeSQLColumnName;
            AllowChangeSQLDataType = src.AllowChangeSQLDataType;
            ByteSize = src.ByteSize;
            VByteSize = src.VByteSize;
            IsCustomColumn = src.IsCustomColumn;
            IsJoinColumn = src.IsJoinColumn;
            IsDuplicateColumn = src.IsDuplicateColumn;
            SelectedFieldItem = src.SelectedFieldItem;
            SelectedFieldItemText = src.SelectedFieldItemText;
            SelectedFieldDataTypeItem = src.SelectedFieldDataTypeItem;
            ConverterFunction = src.ConverterFunction != null ? new ConvertInfo(src.ConverterFunction) : null;
            CheckInsertFunction = src.CheckInsertFunction != null ? new SimpleConvertInfo(src.CheckInsertFunction) : null;
            CheckUpdateFunction = src.CheckUpdateFunction != null ? new SimpleConvertInfo(src.CheckUpdateFunction) : null;
            HasContentCheckInsert = src.HasContentCheckInsert;
            HasContentCheckUpdate = src.HasContentCheckUpdate;
            SetIsInsertChecked(src.IsInsertChecked);
            SetIsInsertNotNullChecked(src.IsInsertNotNullChecked);
            SetIsUpdateChecked(src.IsUpdateChecked);
            SetIsUpdateIfNullChecked(src.IsUpdateIfNullChecked);
            PreventRaiseEvent = prevent;
        }

        public MappingColumnInfo Clone()
        {
            return Clone(_onCheckChanged, _mappingModel, MongoDbCollectionFields);
        }

        public MappingColumnInfo Clone(Action<MappingColumnInfo, ConverterCheckChangeType> onCheckChanged)
        {
            return Clone(onCheckChanged, _mappingModel, MongoDbCollectionFields);
        }

        public MappingColumnInfo Clone(Action<MappingColumnInfo, ConverterCheckChangeType> onCheckChanged, MappingModelUI mappingModel, List<MongoDBFieldInfo> mongoDbCollectionFields)
        {
            var column = new MappingColumnInfo(mongoDbCollectionFields, mappingModel, onCheckChanged);
            column.CopyFrom(this);
            return column;
        }

        /// <summary>
        /// A custom column after src: it reads no source column (its value comes from its
        /// converter), is checked and inserted, not updated.
        /// </summary>
        public void SetCustomColumnInfo(MappingColumnInfo src)
        {
            PreventRaiseEvent = true;
            Index = src.Index + 1;
            DataIndex = -1;
            IsCustomColumn = true;
            SQLColumnName = "[Custom column]";
            SQLColumnDataType = "none";
            SQLDataTypeIsNullable = true;
            SelectedFieldDataTypeItem = MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == FieldDataType.String);
            IsChecked = true;
            SetIsInsertChecked(true);
            SetIsUpdateChecked(false);
            PreventRaiseEvent = false;
        }

        /// <summary>
        /// A join column after src: the same source column settings, named and typed by the user
        /// (a column of a joined table), with no destination field yet.
        /// </summary>
        public void SetJoinColumnInfo(MappingColumnInfo src)
        {
            CopyFrom(src);
            PreventRaiseEvent = true;
            Index = src.Index + 1;
            IsJoinColumn = true;
            IsDuplicateColumn = false;
            AllowChangeSQLColumnName = true;
            AllowChangeSQLDataType = true;
            ConverterFunction = null;
            SelectedFieldItem = null;
            SelectedFieldItemText = "";
            PreventRaiseEvent = false;
        }
    }
}
