/*
 * Holds the screen state for how synced rows are inserted and updated. This covers the key,
 * priority and order columns, the order start values, custom queries and per-column check
 * functions. LoadMappingColumnInfos rebuilds every list from the owning MappingModelUI's
 * MappingColumnInfos, cloning each column, then restores earlier key, priority and order choices
 * by matching text or index. Combobox rows call back into the selection handlers, which keep
 * KeyColumnSelecteds and PriorityColumnSelecteds in step, keyed by each row's Guid Id. The
 * check-all setters and HandleFieldCheckChanged copy insert and update flags back to the origin
 * columns by Index, and two flags, _isRaiseCheckAllEvent and _isLoadding, stop them from feeding
 * back into each other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Windows;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Views.Query;
using ObdeNix.CrossSync.Windows;
using Newtonsoft.Json;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Extends InsertAndUpdateInfomationModel with bindable collections, commands and view flags.
    /// JsonIgnore keeps the combobox rows, column lists and commands out of Newtonsoft.Json output,
    /// while the chosen keys and priorities are kept in KeyColumnSelecteds and
    /// PriorityColumnSelecteds, which carry no JsonIgnore.
    /// </summary>
    public class InsertAndUpdateInfomationModelUI : InsertAndUpdateInfomationModel
    {
        private ObservableCollection<MappingColumnInfo> _keyColumns;
        private ObservableCollection<ComboboxItemList<MappingColumnInfo>> _keyColumnComboboxs;
        private bool _isVisibleFilter;
        private ObservableCollection<MappingColumnInfo> _priorityColumns;
        private ObservableCollection<ComboboxItemList<MappingColumnInfo>> _priorityColumnComboboxs;
        private bool _isNoneOrderColumn;
        private string _customOrderQuery;
        private string _customWhereQuery;
        /// <summary>
        /// SyncThread and NumDataSave start at 1 for a new instance. Their setters accept any int,
        /// including zero or negative, with no range check here.
        /// </summary>
        private int _syncThread = 1;
        private int _numDataSave = 1;
        private bool _isMongoDbSrc;
        private bool _isExportFile;
        private bool _enableMemoryOptimization;
        /// <summary>
        /// Filled by the constructor with exactly two entries, AND first and OR second, so a
        /// combobox index of 0 means AND and 1 means OR.
        /// </summary>
        private ObservableCollection<ComboboxItem<SQLOperatorEnum>> _keyColumnOperators;
        private ObservableCollection<MappingColumnInfo> _orderColumns;
        /// <summary>
        /// While false, the four check-all handlers return at once. HandleFieldCheckChanged clears
        /// it so it can set the All*Selected flags to mirror the columns without those setters
        /// pushing the value back onto every column.
        /// </summary>
        private bool _isRaiseCheckAllEvent = true;

        [JsonIgnore]
        public ObservableCollection<ComboboxItem<SQLOperatorEnum>> KeyColumnOperators
        {
            get { return _keyColumnOperators; }
            set
            {
                _keyColumnOperators = value;
                OnPropertyChanged("KeyColumnOperators");
            }
        }

        /// <summary>
        /// Holds clones of the mapping columns whose IsOrderColumn() is true, whether checked or
        /// not, followed by a synthetic [NONE] entry with Index -1 that LoadMappingColumnInfos
        /// appends last.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<MappingColumnInfo> OrderColumns
        {
            get { return _orderColumns; }
            set
            {
                _orderColumns = value;
                OnPropertyChanged("OrderColumns");
            }
        }

        /// <summary>
        /// Holds clones of every checked mapping column, separate from the FieldList and
        /// PriorityColumns clones. IsValidInfomation compares key selections by reference, so key
        /// rows must pick their items from this one list.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<MappingColumnInfo> KeyColumns
        {
            get { return _keyColumns; }
            set
            {
                _keyColumns = value;
                OnPropertyChanged("KeyColumns");
            }
        }

        /// <summary>
        /// Holds one row per key condition. The first row is built with false as its second
        /// argument, in both the constructor and LoadMappingColumnInfos, and every row added
        /// afterwards is built with true.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<ComboboxItemList<MappingColumnInfo>> KeyColumnComboboxs
        {
            get { return _keyColumnComboboxs; }
            set
            {
                _keyColumnComboboxs = value;
                OnPropertyChanged("KeyColumnComboboxs");
            }
        }

        [JsonIgnore]
        public bool IsVisibleFilter
        {
            get { return _isVisibleFilter; }
            set
            {
                _isVisibleFilter = value;
                OnPropertyChanged("IsVisibleFilter");
            }
        }

        /// <summary>
        /// Holds clones of the checked columns that priority rows pick from. Unlike key rows,
        /// priority rows start empty, and IsValidInfomation does not look at them.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<MappingColumnInfo> PriorityColumns
        {
            get { return _priorityColumns; }
            set
            {
                _priorityColumns = value;
                OnPropertyChanged("PriorityColumns");
            }
        }

        [JsonIgnore]
        public ObservableCollection<ComboboxItemList<MappingColumnInfo>> PriorityColumnComboboxs
        {
            get { return _priorityColumnComboboxs; }
            set
            {
                _priorityColumnComboboxs = value;
                OnPropertyChanged("PriorityColumnComboboxs");
            }
        }

        /// <summary>
        /// Set to true when the [NONE] order entry (Index -1) is chosen. It is not JsonIgnore'd,
        /// and GetStartOrderValue returns null whenever it is true.
        /// </summary>
        public bool IsNoneOrderColumn
        {
            get { return _isNoneOrderColumn; }
            set
            {
                _isNoneOrderColumn = value;
                OnPropertyChanged("IsNoneOrderColumn");
            }
        }

        /// <summary>
        /// The constructor binds these commands to the private handlers below. The delete commands
        /// receive the row to remove as their parameter.
        /// </summary>
        [JsonIgnore]
        public ICommand OnAddNewKeyCombobox { get; set; }
        [JsonIgnore]
        public ICommand OnDeleteKeyCombobox { get; set; }
        [JsonIgnore]
        public ICommand OnAddNewPriorityCombobox { get; set; }
        [JsonIgnore]
        public ICommand OnDeletePriorityCombobox { get; set; }
        [JsonIgnore]
        public ICommand OnCheckUpdateButtonClick { get; set; }
        [JsonIgnore]
        public ICommand OnShowFullScreenCustomWhereQuery { get; set; }

        /// <summary>
        /// Each entry's Value is the Guid Id of the key row it came from, Text is the chosen
        /// field's SelectedFieldItemText, and ExData is that row's SelectedIndex.
        /// LoadMappingColumnInfos rebuilds rows from these entries in list order.
        /// </summary>
        public List<ComboboxItem<Guid>> KeyColumnSelecteds { get; set; } = new List<ComboboxItem<Guid>>();

        /// <summary>
        /// Uses the same Id-keyed scheme as the key list. It also stores the row's SelectedIndex
        /// and ExData, which LoadMappingColumnInfos restores as a string.
        /// </summary>
        public List<ComboboxItemMT<Guid>> PriorityColumnSelecteds { get; set; } = new List<ComboboxItemMT<Guid>>();

        public string CustomOrderQuery
        {
            get { return _customOrderQuery; }
            set
            {
                _customOrderQuery = value;
                OnPropertyChanged("CustomOrderQuery");
            }
        }

        public string CustomWhereQuery
        {
            get { return _customWhereQuery; }
            set
            {
                _customWhereQuery = value;
                OnPropertyChanged("CustomWhereQuery");
            }
        }

        public int SyncThread
        {
            get { return _syncThread; }
            set
            {
                _syncThread = value;
                OnPropertyChanged("SyncThread");
            }
        }

        public int NumDataSave
        {
            get { return _numDataSave; }
            set
            {
                _numDataSave = value;
                OnPropertyChanged("NumDataSave");
            }
        }

        [JsonIgnore]
        public bool IsMongoDbSrc
        {
            get { return _isMongoDbSrc; }
            set
            {
                _isMongoDbSrc = value;
                OnPropertyChanged("IsMongoDbSrc");
            }
        }

        public bool IsExportFile
        {
            get { return _isExportFile; }
            set
            {
                _isExportFile = value;
                OnPropertyChanged("IsExportFile");
            }
        }

        public bool EnableMemoryOptimization
        {
            get { return _enableMemoryOptimization; }
            set
            {
                _enableMemoryOptimization = value;
                OnPropertyChanged("EnableMemoryOptimization");
            }
        }

        /// <summary>
        /// This is the owner's callback, reached only through ErrorValueChanged. Every call inside
        /// this class passes true.
        /// </summary>
        System.Action<bool> _onErrorValueChanged;

        /// <summary>
        /// Supplies the columns and connection info. The lists here hold clones, while check flags
        /// and check functions are written back to its own columns. It must be non-null before
        /// LoadMappingColumnInfos, the check handlers or the full-screen query run, since those
        /// dereference it directly.
        /// </summary>
        MappingModelUI _mappingModel;

        /// <summary>
        /// Creates every collection before any command or row can use it. It then adds the single
        /// initial key row, so a fresh instance has one key condition to fill and no priority rows.
        /// </summary>
        public InsertAndUpdateInfomationModelUI(MappingModelUI mappingModel, System.Action<bool> OnErrorValueChanged)
        {
            _onErrorValueChanged = OnErrorValueChanged;
            _mappingModel = mappingModel;
            FieldList = new ObservableCollection<MappingColumnInfo>();
            KeyColumns = new ObservableCollection<MappingColumnInfo>();
            PriorityColumns = new ObservableCollection<MappingColumnInfo>();
            OrderColumns = new ObservableCollection<MappingColumnInfo>();
            OnAddNewKeyCombobox = new MyICommand(HandleAddNewKeyCombobox);
            OnDeleteKeyCombobox = new MyICommand<ComboboxItemList<MappingColumnInfo>>(HandleDeleteKeyCombobox);
            OnAddNewPriorityCombobox = new MyICommand(HandleAddNewPriorityCombobox);
            OnDeletePriorityCombobox = new MyICommand<ComboboxItemList<MappingColumnInfo>>(HandleDeletePriorityCombobox);
            OnCheckUpdateButtonClick = new MyICommand(HandleCheckUpdateButtonClick);
            OnShowFullScreenCustomWhereQuery = new MyICommand(HandleShowFullScreenCustomWhereQuery);
            KeyColumnOperators = new ObservableCollection<ComboboxItem<SQLOperatorEnum>>();
            KeyColumnOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.AND, "And"));
            KeyColumnOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.OR, "Or"));
            KeyColumnComboboxs = new ObservableCollection<ComboboxItemList<MappingColumnInfo>>();
            // IsValidInfomation stays false until this initial row has a SelectedItem.
            KeyColumnComboboxs.Add(new ComboboxItemList<MappingColumnInfo>(0, false, HandleWhenKeyComboboxSelectedItem));
            PriorityColumnComboboxs = new ObservableCollection<ComboboxItemList<MappingColumnInfo>>();
        }

        /// <summary>
        /// The null-conditional call means that a model built without a callback silently drops the
        /// signal.
        /// </summary>
        public override void ErrorValueChanged(bool isError)
        {
            _onErrorValueChanged?.Invoke(isError);
        }

        #region Operator Functions

        /// <summary>
        /// Appends an empty key row and signals, because an empty row makes IsValidInfomation false
        /// until it is filled. LoadMappingColumnInfos also uses this method to recreate rows past
        /// the first, so indexes line up with the backup.
        /// </summary>
        private void HandleAddNewKeyCombobox()
        {
            KeyColumnComboboxs.Add(new ComboboxItemList<MappingColumnInfo>(0, true, HandleWhenKeyComboboxSelectedItem));
            ErrorValueChanged(true);
        }

        /// <summary>
        /// Removes the stored selection only when the row had one, since an unselected row never
        /// added an entry. The row is then removed and the owner signalled. cbbItem must be
        /// non-null.
        /// </summary>
        private void HandleDeleteKeyCombobox(ComboboxItemList<MappingColumnInfo> cbbItem)
        {
            if (cbbItem.SelectedItem != null)
            {
                KeyColumnSelecteds.RemoveAll(x => x.Value == cbbItem.Id);
            }
            KeyColumnComboboxs.Remove(cbbItem);
            ErrorValueChanged(true);
        }

        /// <summary>
        /// Sends no error signal, because priority rows take no part in IsValidInfomation.
        /// </summary>
        private void HandleAddNewPriorityCombobox()
        {
            PriorityColumnComboboxs.Add(new ComboboxItemList<MappingColumnInfo>(0, true, HandleWhenPriorityComboboxSelectedItem));
        }

        /// <summary>
        /// Mirrors HandleDeleteKeyCombobox for priority rows, matching stored entries by the row's
        /// Id.
        /// </summary>
        private void HandleDeletePriorityCombobox(ComboboxItemList<MappingColumnInfo> cbbItem)
        {
            if (cbbItem.SelectedItem != null)
            {
                PriorityColumnSelecteds.RemoveAll(x => x.Value == cbbItem.Id);
            }
            PriorityColumnComboboxs.Remove(cbbItem);
        }

        /// <summary>
        /// Opens the editor seeded with the current CheckUpdateFunction. Only when ShowCustomDialog
        /// returns true is a fresh SimpleConvertInfo built from the edited header and content. Its
        /// setter then recomputes HasContentCheckUpdate.
        /// </summary>
        private void HandleCheckUpdateButtonClick()
        {
            var convertFieldValueVM = new ConvertFieldValueViewModel(CheckUpdateFunction, false);
            var ucConvertFieldValue = new ConvertFieldValueUserControl(convertFieldValueVM);
            var d = new DialogWindow(ucConvertFieldValue, "Check before update to mongo");
            // The handler is attached before the dialog is shown, so RemoveOpenInVSCodeFile runs
            // however the window closes, whether accepted or cancelled.
            d.Closed += (ee, oo) =>
            {
                convertFieldValueVM.RemoveOpenInVSCodeFile();
            };
            if (d.ShowCustomDialog())
            {
                CheckUpdateFunction = new SimpleConvertInfo()
                {
                    Header = convertFieldValueVM.FunctionHeader,
                    Content = convertFieldValueVM.FunctionContent
                };
            }
        }

        private void HandleShowFullScreenCustomWhereQuery()
        {
            // The server type stored as an int is cast to ServerTypeEnum, which needs
            // _mappingModel.SQLConnectionInfo to be non-null.
            var fullScreenViewer = new ViewFullScreenCustomWhereQuery(FieldList, CustomWhereQuery, (ServerTypeEnum)_mappingModel.SQLConnectionInfo.ServerType, null);
            fullScreenViewer.ShowDialog();
            // TextContent is copied back however the dialog was closed.
            CustomWhereQuery = fullScreenViewer.TextContent;
        }

        /// <summary>
        /// Finds the stored entry by the row's Id and updates it in place, or adds one if none
        /// exists. A cleared selection leaves any existing entry as it was. Example: picking
        /// "CustomerId" at index 2 on row G stores {Value=G, Text="CustomerId", ExData=2}, and a
        /// later pick on G rewrites that same entry rather than adding a second one.
        /// </summary>
        private void HandleWhenKeyComboboxSelectedItem(ComboboxItemList<MappingColumnInfo> cbbItem)
        {
            var comboboxItem = KeyColumnSelecteds.Find(x => cbbItem.Id == x.Value);
            if (comboboxItem != null && cbbItem.SelectedItem != null)
            {
                comboboxItem.Text = cbbItem.SelectedItem.SelectedFieldItemText;
                comboboxItem.ExData = cbbItem.SelectedIndex;
            }
            else if (cbbItem.SelectedItem != null)
            {
                comboboxItem = ComboboxItem<Guid>.Make(cbbItem.Id, cbbItem.SelectedItem.SelectedFieldItemText);
                comboboxItem.ExData = cbbItem.SelectedIndex;
                KeyColumnSelecteds.Add(comboboxItem);
            }

            ErrorValueChanged(true);
        }

        /// <summary>
        /// Works like the key handler, but copies ExData and SelectedIndex separately. It raises a
        /// change notification for IsNoneOrderColumn instead of an error signal.
        /// </summary>
        private void HandleWhenPriorityComboboxSelectedItem(ComboboxItemList<MappingColumnInfo> cbbItem)
        {
            var comboboxItem = PriorityColumnSelecteds.Find(x => cbbItem.Id == x.Value);
            if (comboboxItem != null && cbbItem.SelectedItem != null)
            {
                comboboxItem.Text = cbbItem.SelectedItem.SelectedFieldItemText;
                comboboxItem.ExData = cbbItem.ExData;
                comboboxItem.SelectedIndex = cbbItem.SelectedIndex;
            }
            else if (cbbItem.SelectedItem != null)
            {
                comboboxItem = ComboboxItemMT<Guid>.Make(cbbItem.Id, cbbItem.SelectedItem.SelectedFieldItemText, cbbItem.SelectedIndex);
                comboboxItem.ExData = cbbItem.ExData;
                PriorityColumnSelecteds.Add(comboboxItem);
            }
            OnPropertyChanged("IsNoneOrderColumn");
        }

        #endregion

        #region Visible Order Properties handle

        private MappingColumnInfo _orderColumnSelected;
        /// <summary>
        /// The setter always reruns HandleWhenOrderColumnChange after notifying, so the visibility
        /// flags follow every assignment, including those made by LoadMappingColumnInfos and
        /// CopyFrom.
        /// </summary>
        [Required]
        public MappingColumnInfo OrderColumnSelected
        {
            get { return _orderColumnSelected; }
            set
            {
                _orderColumnSelected = value;
                OnPropertyChanged("OrderColumnSelected");
                HandleWhenOrderColumnChange();
            }
        }

        /// <summary>
        /// Maps the chosen order column to the visibility flags. Null hides everything, [NONE] sets
        /// IsNoneOrderColumn, date-like SQL types show the date start, and string types depend on
        /// the converted type. Any other type shows the integer start.
        /// </summary>
        private void HandleWhenOrderColumnChange()
        {
            if (_orderColumnSelected == null)
            {
                IsVisibleStartValueDateTime = false;
                IsVisibleStartValueInt = false;
                IsVisibleCustomOrderQuery = false;
                IsNoneOrderColumn = false;
                return;
            }
            // Custom-query visibility is reset first, so only the string branch below can turn it
            // back on.
            IsVisibleCustomOrderQuery = false;
            if (_orderColumnSelected.Index == -1)
            {
                IsNoneOrderColumn = true;
                // The [NONE] entry returns here, leaving IsVisibleStartValueDateTime and
                // IsVisibleStartValueInt at their earlier values.
                return;
            }
            IsNoneOrderColumn = false;
            // The comparison is case-sensitive, so only the listed spellings match. For example,
            // "DATETIME" falls to default and shows the integer start value.
            switch (_orderColumnSelected.SQLColumnDataType)
            {
                case "date":
                case "Date":
                case "datetime":
                case "DateTime":
                case "datetime2":
                case "timestamp":
                case "Timestamp":
                case "smalldatetime":
                case "datetimeoffset":
                    IsVisibleStartValueDateTime = true;
                    IsVisibleStartValueInt = false;
                    // For API sources whose ServerName contains neither "[fromOrderDate]" nor
                    // "[orderDate]", a warning box appears. The selection still stands. Containing
                    // either token suppresses the warning.
                    if (_mappingModel != null
                        && _mappingModel.IsApiServerType
                        && _mappingModel.SQLConnectionInfo != null
                        && _mappingModel.SQLConnectionInfo.ServerName != null
                        && !_mappingModel.SQLConnectionInfo.ServerName.Contains("[fromOrderDate]")
                        && !_mappingModel.SQLConnectionInfo.ServerName.Contains("[orderDate]")
                    )
                    {
                        System.Windows.MessageBox.Show("Please add [orderDate], [orderValue], [fromOrderDate], [toOrderDate], [fromDate], [toDate] to API url", "Warning", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }
                    break;
                case "char":
                case "nvarchar":
                case "varchar2":
                case "nvarchar2":
                case "varchar":
                case "String":
                    // For a string column, a DateTime conversion shows the custom query and date
                    // start, and an Int32 or Int64 conversion shows the custom query and integer
                    // start. Any other conversion leaves both start flags unchanged, with the
                    // custom query hidden by the reset above.
                    if (_orderColumnSelected.SelectedFieldDataTypeName == "DateTime")
                    {
                        IsVisibleCustomOrderQuery = true;
                        IsVisibleStartValueDateTime = true;
                        IsVisibleStartValueInt = false;
                    }
                    else if (_orderColumnSelected.SelectedFieldDataTypeName == "Int32" || _orderColumnSelected.SelectedFieldDataTypeName == "Int64")
                    {
                        IsVisibleCustomOrderQuery = true;
                        IsVisibleStartValueDateTime = false;
                        IsVisibleStartValueInt = true;
                    }
                    break;
                default:
                    IsVisibleStartValueDateTime = false;
                    IsVisibleStartValueInt = true;
                    break;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// AllInsert, AllInsertNotNull and AllUpdate start true, while AllUpdateIfNull starts
        /// false. Setting any of them through its property applies the value to every column.
        /// LoadMappingColumnInfos writes two backing fields directly so it can show state without
        /// applying it.
        /// </summary>
        private bool _allInsertSelected = true;
        [JsonIgnore]
        public bool AllInsertSelected
        {
            get { return _allInsertSelected; }
            set
            {
                _allInsertSelected = value;
                OnPropertyChanged("AllInsertSelected");
                HandleCheckAllInsertColumn();
            }
        }

        private bool _allInsertNotNullSelected = true;
        [JsonIgnore]
        public bool AllInsertNotNullSelected
        {
            get { return _allInsertNotNullSelected; }
            set
            {
                _allInsertNotNullSelected = value;
                OnPropertyChanged("AllInsertNotNullSelected");
                HandleCheckAllInsertNotNullColumn();
            }
        }

        private bool _allUpdateSelected = true;
        [JsonIgnore]
        public bool AllUpdateSelected
        {
            get { return _allUpdateSelected; }
            set
            {
                _allUpdateSelected = value;
                OnPropertyChanged("AllUpdateSelected");
                HandleCheckAllUpdateColumn();
            }
        }

        private bool _allUpdateIfNullSelected;
        [JsonIgnore]
        public bool AllUpdateIfNullSelected
        {
            get { return _allUpdateIfNullSelected; }
            set
            {
                _allUpdateIfNullSelected = value;
                OnPropertyChanged("AllUpdateIfNullSelected");
                HandleCheckAllUpdateIfNullColumn();
            }
        }

        /// <summary>
        /// Starts true, so the integer start value is shown before any order column is chosen.
        /// </summary>
        private bool _isVisibleStartValueInt = true;
        public bool IsVisibleStartValueInt
        {
            get { return _isVisibleStartValueInt; }
            set
            {
                _isVisibleStartValueInt = value;
                OnPropertyChanged("IsVisibleStartValueInt");
            }
        }

        private bool _isVisibleStartValueDateTime;
        public bool IsVisibleStartValueDateTime
        {
            get { return _isVisibleStartValueDateTime; }
            set
            {
                _isVisibleStartValueDateTime = value;
                OnPropertyChanged("IsVisibleStartValueDateTime");
            }
        }

        private bool _isVisibleCustomOrderQuery;
        public bool IsVisibleCustomOrderQuery
        {
            get { return _isVisibleCustomOrderQuery; }
            set
            {
                _isVisibleCustomOrderQuery = value;
                OnPropertyChanged("IsVisibleCustomOrderQuery");
            }
        }

        private long _startOrderIntValue;
        public long StartOrderIntValue
        {
            get { return _startOrderIntValue; }
            set
            {
                _startOrderIntValue = value;
                OnPropertyChanged("StartOrderIntValue");
            }
        }

        /// <summary>
        /// Nullable, with a non-null default. IsValidInfomation fails when it is null while the
        /// date start is shown.
        /// </summary>
        private DateTime? _startOrderDateTimeValue = new DateTime(1970, 1, 1, 0, 0, 0);

        public DateTime? StartOrderDateTimeValue
        {
            get { return _startOrderDateTimeValue; }
            set
            {
                _startOrderDateTimeValue = value;
                OnPropertyChanged("StartOrderDateTimeValue");
            }
        }

        /// <summary>
        /// GetStartOrderValue's companion. GetOrderOperatorString maps 1 to "&gt;=", 2 to "=", and
        /// 0 or any other value to "&gt;".
        /// </summary>
        private int _orderOperatorSelectedIndex;
        public int OrderOperatorSelectedIndex
        {
            get { return _orderOperatorSelectedIndex; }
            set
            {
                _orderOperatorSelectedIndex = value;
                OnPropertyChanged("OrderOperatorSelectedIndex");
            }
        }

        private bool _hasContentCheckUpdate;
        /// <summary>
        /// Derived from CheckUpdateFunction by that property's setter. A direct assignment here is
        /// overwritten the next time the function is set.
        /// </summary>
        public bool HasContentCheckUpdate
        {
            get { return _hasContentCheckUpdate; }
            set
            {
                _hasContentCheckUpdate = value;
                OnPropertyChanged("HasContentCheckUpdate");
            }
        }

        private SimpleConvertInfo _checkUpdateFunction;
        public SimpleConvertInfo CheckUpdateFunction
        {
            get { return _checkUpdateFunction; }
            set
            {
                _checkUpdateFunction = value;
                OnPropertyChanged("CheckUpdateFunction");
                // A null function or one with empty Content gives false. Only non-empty Content
                // gives true.
                HasContentCheckUpdate = _checkUpdateFunction != null && !string.IsNullOrEmpty(_checkUpdateFunction.Content);
            }
        }

        #endregion

        #region Method

        /// <summary>
        /// Returns null for [NONE] or no selection, the nullable date when the date start is shown,
        /// and otherwise the long boxed. Example: an integer column with StartOrderIntValue 500
        /// returns a boxed 500L.
        /// </summary>
        public object GetStartOrderValue()
        {
            if (IsNoneOrderColumn) return null;
            if (OrderColumnSelected == null) return null;
            if (IsVisibleStartValueDateTime) return StartOrderDateTimeValue;
            else return StartOrderIntValue;
        }

        public string GetOrderOperatorString()
        {
            if (OrderOperatorSelectedIndex == 1) return ">=";
            else if (OrderOperatorSelectedIndex == 2) return "=";
            else return ">";
        }

        /// <summary>
        /// Copies settings from another instance. FieldList, both selection lists and
        /// CheckUpdateFunction are assigned by reference, so the two instances then share them.
        /// Combobox rows, the column lists, _mappingModel and the callback are not copied.
        /// </summary>
        public void CopyFrom(InsertAndUpdateInfomationModelUI src)
        {
            FieldList = src.FieldList;
            InsertedLog = src.InsertedLog;
            UpdatedLog = src.UpdatedLog;
            EnableTimestamp = src.EnableTimestamp;
            KeyColumnSelecteds = src.KeyColumnSelecteds;
            PriorityColumnSelecteds = src.PriorityColumnSelecteds;
            // The setter reruns HandleWhenOrderColumnChange. The lines after it then overwrite the
            // flags it set with the source's own values, so the source's visibility wins.
            OrderColumnSelected = src.OrderColumnSelected;
            IsNoneOrderColumn = src.IsNoneOrderColumn;
            StartOrderDateTimeValue = src.StartOrderDateTimeValue;
            StartOrderIntValue = src.StartOrderIntValue;
            IsVisibleStartValueInt = src.IsVisibleStartValueInt;
            IsVisibleStartValueDateTime = src.IsVisibleStartValueDateTime;
            AllowKeyValueNull = src.AllowKeyValueNull;
            AllowUpdateMulti = src.AllowUpdateMulti;
            IsOrderByStartDay = src.IsOrderByStartDay;
            IsCurrentDate = src.IsCurrentDate;
            AutoAddToQuery = src.AutoAddToQuery;
            UseCustomKey = src.UseCustomKey;
            CustomDestinationQuery = src.CustomDestinationQuery;
            CustomOrderQuery = src.CustomOrderQuery;
            IsVisibleCustomOrderQuery = src.IsVisibleCustomOrderQuery;
            CustomWhereQuery = src.CustomWhereQuery;
            SyncThread = src.SyncThread;
            NumDataSave = src.NumDataSave;
            EnableMemoryOptimization = src.EnableMemoryOptimization;
            OrderOperatorSelectedIndex = src.OrderOperatorSelectedIndex;
            // Going through the setter recomputes HasContentCheckUpdate from the copied function.
            CheckUpdateFunction = src.CheckUpdateFunction;
        }

        /// <summary>
        /// Returns a position counted among checked FieldList items only, skipping unchecked ones.
        /// The first pass looks for an exact case-insensitive match on the SQL name or field text,
        /// and the earliest match wins. The second pass takes the best prefix match. Blank input or
        /// no match gives -1.
        /// </summary>
        public int SearchItemIndex(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return -1;

            int index = 0;

            // The key is lowercased and trimmed, while the names are only lowercased, so names
            // with surrounding spaces match only if the key does too.
            key = key.ToLower().Trim();
            foreach (var item in FieldList)
            {
                if (item.IsChecked)
                {
                    if (item.SQLColumnName != null && item.SQLColumnName.ToLower() == key) return index;
                    if (item.SelectedFieldItemText != null && item.SelectedFieldItemText.ToLower() == key) return index;
                    index++;
                }
            }

            index = 0;

            // Each prefix match scores the key length as a percent of the name length. Only a
            // strictly higher score replaces the best, so ties keep the earliest. Example: "cust"
            // scores 50 against "customer" and about 66.7 against "custid", so "custid" wins.
            int keyLength = key.Length;
            int preferIndex = -1;
            float point = 0;
            foreach (MappingColumnInfo item in FieldList)
            {
                if (item.IsChecked)
                {
                    if (item.SQLColumnName != null && item.SQLColumnName.ToLower().StartsWith(key))
                    {
                        var d = (keyLength * 100f) / item.SQLColumnName.Length;
                        if (d > point)
                        {
                            preferIndex = index;
                            point = d;
                        }
                    }
                    if (item.SelectedFieldItemText != null && item.SelectedFieldItemText.ToLower().StartsWith(key))
                    {
                        var d = (keyLength * 100f) / item.SelectedFieldItemText.Length;
                        if (d > point)
                        {
                            preferIndex = index;
                            point = d;
                        }
                    }
                    index++;
                }
            }

            return preferIndex;
        }

        bool _isLoadding;
        /// <summary>
        /// Rebuilds every list from _mappingModel and restores previous selections. The _isLoadding
        /// flag makes HandleFieldCheckChanged ignore callbacks fired while clones are built.
        /// </summary>
        public void LoadMappingColumnInfos()
        {
            try
            {
                _isLoadding = true;
                // Backups are taken first because the Clear calls below empty the live lists. Each
                // backup is a copy, so later edits to those lists cannot alter it.
                var bkKeyColumnSelected = KeyColumnSelecteds != null ? KeyColumnSelecteds.DeepClone() : null;
                var bkOrderColumnSelected = OrderColumnSelected != null ? OrderColumnSelected.Clone() : null;
                var bkPriorityColumnSelected = PriorityColumnSelecteds != null ? PriorityColumnSelecteds.DeepClone() : null;

                // Checks the MongoConnectionInfo side. JSON, CSV or Excel marks a file export.
                IsExportFile = (_mappingModel != null && _mappingModel.MongoConnectionInfo != null &&
                    (
                        _mappingModel.MongoConnectionInfo.ServerType == (int)ServerTypeEnum.JSON ||
                        _mappingModel.MongoConnectionInfo.ServerType == (int)ServerTypeEnum.CSV ||
                        _mappingModel.MongoConnectionInfo.ServerType == (int)ServerTypeEnum.CSV ||
                        _mappingModel.MongoConnectionInfo.ServerType == (int)ServerTypeEnum.Excel
                    )
                );

                // Checks the same connection's type, which here is MongoDB.
                IsMongoDbSrc = (_mappingModel != null && _mappingModel.MongoConnectionInfo != null
                    && _mappingModel.MongoConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB
                );

                FieldList.Clear();
                KeyColumns.Clear();
                OrderColumns.Clear();
                KeyColumnComboboxs.Clear();
                KeyColumnSelecteds.Clear();
                PriorityColumns.Clear();
                PriorityColumnComboboxs.Clear();
                PriorityColumnSelecteds.Clear();

                bool hasAnyInsert = false;
                bool hasAnyUpdate = false;
                foreach (var item in _mappingModel.MappingColumnInfos)
                {
                    // Order candidates may include unchecked columns, while the key, priority and
                    // field lists take only checked ones. Each list gets its own clone, and only
                    // FieldList clones carry the HandleFieldCheckChanged callback.
                    if (item.IsOrderColumn()) OrderColumns.Add(item.Clone());
                    if (item.IsChecked)
                    {
                        KeyColumns.Add(item.Clone());
                        PriorityColumns.Add(item.Clone());
                        var itemChecked = item.Clone(HandleFieldCheckChanged);
                        FieldList.Add(itemChecked);
                        if (!hasAnyInsert && itemChecked.IsInsertChecked) hasAnyInsert = true;
                        if (!hasAnyUpdate && itemChecked.IsUpdateChecked) hasAnyUpdate = true;
                    }
                }

                // Appended after the real columns, so [NONE] is always the last order choice.
                OrderColumns.Add(new MappingColumnInfo() { Index = -1, SQLColumnName = "[NONE]" });

                // The old object is gone, so the match uses Index plus SQLColumnName. A column no
                // longer present yields null, which hides all start inputs.
                if(bkOrderColumnSelected != null)
                {
                    OrderColumnSelected = OrderColumns.Where(x => x.Index == bkOrderColumnSelected.Index && x.SQLColumnName == bkOrderColumnSelected.SQLColumnName).FirstOrDefault();
                }
                else
                {
                    OrderColumnSelected = null;
                }

                // CSV and JSON sources force the [NONE] order choice whatever was chosen before.
                if (_mappingModel.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV
                    || _mappingModel.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.JSON
                    || _mappingModel.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV
                )
                {
                    OrderColumnSelected = OrderColumns.Where(x => x.Index == -1 && x.SQLColumnName == "[NONE]").FirstOrDefault();
                }

                if(OrderColumnSelected != null && OrderColumnSelected.Index == -1)
                {
                    IsNoneOrderColumn = true;
                }
                else
                {
                    IsNoneOrderColumn = false;
                }

                // The backing fields are written directly so the check-all handlers don't reapply
                // the value to every column. Each flag becomes true when at least one checked
                // column has it. Example: three checked columns with one insert-checked gives
                // true. The two not-null and if-null flags are not recomputed here.
                _allInsertSelected = hasAnyInsert;
                OnPropertyChanged("AllInsertSelected");


                _allUpdateSelected = hasAnyUpdate;
                OnPropertyChanged("AllUpdateSelected");

                // The first key row is rebuilt with false like the constructor's. The backup's
                // Text is matched against KeyColumns, and ExData is parsed with int.Parse, which
                // throws if it does not hold an integer string. A field that no longer exists
                // leaves SelectedItem null, so validation fails.
                KeyColumnComboboxs.Add(new ComboboxItemList<MappingColumnInfo>(0, false, HandleWhenKeyComboboxSelectedItem));
                if (bkKeyColumnSelected != null && bkKeyColumnSelected.Count > 0)
                {
                    KeyColumnComboboxs[0].SelectedItem = KeyColumns.Where(x => x.IsChecked && x.SelectedFieldItemText == bkKeyColumnSelected[0].Text).FirstOrDefault();
                    KeyColumnComboboxs[0].SelectedIndex = int.Parse(bkKeyColumnSelected[0].ExData.ToString());
                    for (int i = 1; i < bkKeyColumnSelected.Count; i++)
                    {
                        // Adds row i through the same handler as the add button, so
                        // KeyColumnComboboxs[i] exists before it is filled.
                        HandleAddNewKeyCombobox();
                        KeyColumnComboboxs[i].SelectedItem = KeyColumns.Where(x => x.IsChecked && x.SelectedFieldItemText == bkKeyColumnSelected[i].Text).FirstOrDefault();
                        KeyColumnComboboxs[i].SelectedIndex = int.Parse(bkKeyColumnSelected[i].ExData.ToString());
                    }
                }

                if (bkPriorityColumnSelected != null && bkPriorityColumnSelected.Count > 0)
                {
                    // Every priority row comes from the add handler, because no default priority
                    // row exists. Backup i fills row i.
                    for (int i = 0; i < bkPriorityColumnSelected.Count; i++)
                    {
                        HandleAddNewPriorityCombobox();
                        PriorityColumnComboboxs[i].SelectedItem = PriorityColumns.Where(x => x.IsChecked && x.SelectedFieldItemText == bkPriorityColumnSelected[i].Text).FirstOrDefault();
                        PriorityColumnComboboxs[i].ExData = bkPriorityColumnSelected[i].ExData != null ? bkPriorityColumnSelected[i].ExData.ToString() : null;
                        PriorityColumnComboboxs[i].SelectedIndex = bkPriorityColumnSelected[i].SelectedIndex;
                    }
                }
            }
            finally
            {
                // Runs even after an exception, so loading never stays suppressed and the owner is
                // always signalled.
                _isLoadding = false;
                ErrorValueChanged(true);
            }
        }

        /// <summary>
        /// Does nothing while loading. For All changes, it copies each field's four flags to its
        /// origin by Index and recomputes the check-all flags and the changed column's
        /// HasContentCheck values. Insert or Update changes open that column's check editor.
        /// </summary>
        private void HandleFieldCheckChanged(MappingColumnInfo columnInfo, ConverterCheckChangeType checkChangeType)
        {
            if (_isLoadding) return;

            if (checkChangeType == ConverterCheckChangeType.All)
            {
                bool anyInsert = false;
                bool anyInsertNotNull = false;
                bool anyUpdate = false;
                bool anyUpdateIfNull = false;
                // This is cleared so the All*Selected assignments below only reflect the columns
                // and do not loop back into the check-all handlers.
                _isRaiseCheckAllEvent = false;
                foreach (var item in FieldList)
                {
                    var origin = _mappingModel.MappingColumnInfos.Find(x => x.Index == item.Index);
                    if (origin != null)
                    {
                        origin.IsInsertChecked = item.IsInsertChecked;
                        origin.IsInsertNotNullChecked = item.IsInsertNotNullChecked;
                        origin.IsUpdateChecked = item.IsUpdateChecked;
                        origin.IsUpdateIfNullChecked = item.IsUpdateIfNullChecked;
                        if (item.IsInsertChecked) anyInsert = true;
                        if (item.IsInsertNotNullChecked) anyInsertNotNull = true;
                        if (item.IsUpdateChecked) anyUpdate = true;
                        if (item.IsUpdateIfNullChecked) anyUpdateIfNull = true;
                    }
                }

                // Each flag is assigned only when it disagrees with the columns. Example:
                // unticking the last insert-checked column sets AllInsertSelected false, and the
                // suppressed handler leaves the other columns untouched.
                if (anyInsert && !AllInsertSelected) AllInsertSelected = true;
                else if (!anyInsert && AllInsertSelected) AllInsertSelected = false;

                if (anyInsertNotNull && !AllInsertNotNullSelected) AllInsertNotNullSelected = true;
                else if (!anyInsertNotNull && AllInsertNotNullSelected) AllInsertNotNullSelected = false;

                if (anyUpdate && !AllUpdateSelected) AllUpdateSelected = true;
                else if (!anyUpdate && AllUpdateSelected) AllUpdateSelected = false;

                if (anyUpdateIfNull && !AllUpdateIfNullSelected) AllUpdateIfNullSelected = true;
                else if (!anyUpdateIfNull && AllUpdateIfNullSelected) AllUpdateIfNullSelected = false;

                _isRaiseCheckAllEvent = true;

                // True only when the column is checked, insert is enabled and its check function
                // has content.
                columnInfo.HasContentCheckInsert = columnInfo.IsChecked
                    && columnInfo.IsInsertChecked
                    && columnInfo.CheckInsertFunction != null
                    && !string.IsNullOrEmpty(columnInfo.CheckInsertFunction.Content);

                columnInfo.HasContentCheckUpdate = columnInfo.IsChecked
                    && columnInfo.IsUpdateChecked
                    && columnInfo.CheckUpdateFunction != null
                    && !string.IsNullOrEmpty(columnInfo.CheckUpdateFunction.Content);
            }
            else if (checkChangeType == ConverterCheckChangeType.Insert)
            {
                HandleCheckerFieldValueClicked(columnInfo, true);
            }
            else if (checkChangeType == ConverterCheckChangeType.Update)
            {
                HandleCheckerFieldValueClicked(columnInfo, false);
            }
        }

        /// <summary>
        /// Opens the check editor seeded with the column's existing insert or update function. On
        /// acceptance, it stores separate SimpleConvertInfo copies on the clone and on the origin,
        /// which is found by SelectedFieldItemText rather than Index. If no origin matches, neither
        /// copy is updated.
        /// </summary>
        public void HandleCheckerFieldValueClicked(MappingColumnInfo columnInfo, bool isInsertChecker)
        {
            var convertFieldValueVM = new ConvertFieldValueViewModel(columnInfo, _mappingModel, isInsertChecker ? columnInfo.CheckInsertFunction : columnInfo.CheckUpdateFunction, isInsertChecker);
            var ucConvertFieldValue = new ConvertFieldValueUserControl(convertFieldValueVM);
            // The title puts the kind second, for example "Check insert field Name" for field
            // Name.
            var d = new DialogWindow(ucConvertFieldValue, string.Format("Check {1} field {0}", columnInfo.SelectedFieldItemText, isInsertChecker ? "insert" : "update"));
            d.Closed += (ee, oo) =>
            {
                convertFieldValueVM.RemoveOpenInVSCodeFile();
            };

            if (d.ShowCustomDialog())
            {
                var origin = _mappingModel.MappingColumnInfos.Find(x => x.SelectedFieldItemText == columnInfo.SelectedFieldItemText);
                if (origin == null) return;
                if (isInsertChecker)
                {
                    columnInfo.CheckInsertFunction = new SimpleConvertInfo()
                    {
                        Header = convertFieldValueVM.FunctionHeader,
                        Content = convertFieldValueVM.FunctionContent,
                    };
                    origin.CheckInsertFunction = new SimpleConvertInfo(columnInfo.CheckInsertFunction);
                }
                else
                {
                    columnInfo.CheckUpdateFunction = new SimpleConvertInfo()
                    {
                        Header = convertFieldValueVM.FunctionHeader,
                        Content = convertFieldValueVM.FunctionContent,
                    };
                    origin.CheckUpdateFunction = new SimpleConvertInfo(columnInfo.CheckUpdateFunction);
                }
            }
        }

        /// <summary>
        /// Skips when FieldList is null or suppressed. Otherwise it applies AllInsertSelected to
        /// each clone and copies all four flags to the origin found by Index, so the origin mirrors
        /// the clone. Clones without an origin change only locally.
        /// </summary>
        private void HandleCheckAllInsertColumn()
        {
            if (FieldList == null) return;
            if (!_isRaiseCheckAllEvent) return;
            foreach (var item in FieldList)
            {
                item.SetIsInsertChecked(AllInsertSelected);
                var origin = _mappingModel.MappingColumnInfos.Find(x => x.Index == item.Index);
                if (origin != null)
                {
                    origin.IsInsertChecked = item.IsInsertChecked;
                    origin.IsInsertNotNullChecked = item.IsInsertNotNullChecked;
                    origin.IsUpdateChecked = item.IsUpdateChecked;
                    origin.IsUpdateIfNullChecked = item.IsUpdateIfNullChecked;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern for the insert-not-null flag, still copying all four flags to
        /// each origin.
        /// </summary>
        private void HandleCheckAllInsertNotNullColumn()
        {
            if (FieldList == null) return;
            if (!_isRaiseCheckAllEvent) return;
            foreach (var item in FieldList)
            {
                item.SetIsInsertNotNullChecked(AllInsertNotNullSelected);
                var origin = _mappingModel.MappingColumnInfos.Find(x => x.Index == item.Index);
                if (origin != null)
                {
                    origin.IsInsertChecked = item.IsInsertChecked;
                    origin.IsInsertNotNullChecked = item.IsInsertNotNullChecked;
                    origin.IsUpdateChecked = item.IsUpdateChecked;
                    origin.IsUpdateIfNullChecked = item.IsUpdateIfNullChecked;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern for the update flag.
        /// </summary>
        private void HandleCheckAllUpdateColumn()
        {
            if (FieldList == null) return;
            if (!_isRaiseCheckAllEvent) return;
            foreach (var item in FieldList)
            {
                item.SetIsUpdateChecked(AllUpdateSelected);
                var origin = _mappingModel.MappingColumnInfos.Find(x => x.Index == item.Index);
                if (origin != null)
                {
                    origin.IsInsertChecked = item.IsInsertChecked;
                    origin.IsInsertNotNullChecked = item.IsInsertNotNullChecked;
                    origin.IsUpdateChecked = item.IsUpdateChecked;
                    origin.IsUpdateIfNullChecked = item.IsUpdateIfNullChecked;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern for the update-if-null flag.
        /// </summary>
        private void HandleCheckAllUpdateIfNullColumn()
        {
            if (FieldList == null) return;
            if (!_isRaiseCheckAllEvent) return;
            foreach (var item in FieldList)
            {
                item.SetIsUpdateIfNullChecked(AllUpdateIfNullSelected);
                var origin = _mappingModel.MappingColumnInfos.Find(x => x.Index == item.Index);
                if (origin != null)
                {
                    origin.IsInsertChecked = item.IsInsertChecked;
                    origin.IsInsertNotNullChecked = item.IsInsertNotNullChecked;
                    origin.IsUpdateChecked = item.IsUpdateChecked;
                    origin.IsUpdateIfNullChecked = item.IsUpdateIfNullChecked;
                }
            }
        }

        #endregion

        #region Validate
        /// <summary>
        /// Requires key rows, a chosen order column ([NONE] counts), at least one checked field, a
        /// date start value when one is shown, and every key row filled with a distinct item.
        /// Example: two rows both set to "Id" give false. FieldList must be non-null.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation
        {
            get
            {
                if (KeyColumnComboboxs == null
                    || OrderColumnSelected == null
                    || FieldList.Count == 0) return false;
                if (IsVisibleStartValueDateTime)
                {
                    if (StartOrderDateTimeValue == null) return false;
                }

                foreach (var cbb in KeyColumnComboboxs)
                {
                    if (cbb.SelectedItem == null) return false;
                    // Duplicates are found by reference equality, which works because every key
                    // row picks from the same KeyColumns clones.
                    if (KeyColumnComboboxs.Where(x => x.SelectedItem == cbb.SelectedItem && x != cbb).Count() > 0) return false;
                }

                return true;
            }
        }

        #endregion
    }
}
