/*
 * Backs a dialog where the user writes the body of a C# method that a mapping runs, and shows its
 * signature above that body. Each constructor sets one mode: converter for a column, checker bound
 * to a column, update check with no column, or response formatter. It sets state through property
 * setters, and those setters rebuild the signature and the code box's enabled flag. Picking a sub
 * query fills the column lists, shows the reference and condition filter controls, and condition
 * rows report their edits back through a callback. The body can also be edited in an external
 * editor: a file is written, a FileSystemWatcher reads each save back into FunctionContent, and
 * RemoveOpenInVSCodeFile deletes the file and stops the watcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Interfaces;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using ObdeNix.CrossSync.Helpers;
using ObdeNix.CrossSync.Windows;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.ViewModels
{
    /// <summary>
    /// Implements IDialogContent so the host dialog can set OnYesClick and OnCloseClick and can ask
    /// ConfirmWhenClose before it closes.
    /// </summary>
    public class ConvertFieldValueViewModel: BaseViewModel, IDialogContent
    {
        #region "Properties"
        private ConvertFieldValueTypeEnum _convertFieldValueType;
        /// <summary>
        /// Changing the type rebuilds the signature and also rechecks the code box, because only
        /// the SubQuery type has preconditions before the body can be edited.
        /// </summary>
        public ConvertFieldValueTypeEnum ConvertFieldValueType
        {
            get { return _convertFieldValueType; }
            set
            {
                _convertFieldValueType = value;
                OnPropertyChanged("ConvertFieldValueType");
                UpdateEnableCodeTextBox();
                UpdateFunctionHeader();
            }
        }

        /// <summary>
        /// Signature text shown above the body. Only the UpdateFunctionHeader methods set it, and
        /// it is passed with the body to the file builders for the external editor.
        /// </summary>
        private string _functionHeader = null;
        public string FunctionHeader
        {
            get { return _functionHeader; }
            set
            {
                _functionHeader = value;
                OnPropertyChanged("FunctionHeader");
            }
        }

        /// <summary>
        /// Method body the user edits. The watcher callback also overwrites it with the body read
        /// back from the editor file.
        /// </summary>
        private string _functionContent = null;
        public string FunctionContent
        {
            get { return _functionContent; }
            set
            {
                _functionContent = value;
                OnPropertyChanged("FunctionContent");
            }
        }

        private ObservableCollection<ComboboxItem<Guid>> _subQueries;
        public ObservableCollection<ComboboxItem<Guid>> SubQueries
        {
            get { return _subQueries; }
            set
            {
                _subQueries = value;
                OnPropertyChanged("SubQueries");
            }
        }

        /// <summary>
        /// Any assignment, including null, runs UpdateWhenSubQuerySelected, which rebuilds the
        /// header, the column lists and the visibility flags.
        /// </summary>
        private ComboboxItem<Guid> _subQuerySelected = null;
        public ComboboxItem<Guid> SubQuerySelected
        {
            get { return _subQuerySelected; }
            set
            {
                _subQuerySelected = value;
                OnPropertyChanged("SubQuerySelected");
                UpdateWhenSubQuerySelected();
            }
        }

        /// <summary>
        /// Value computed by UpdateEnableCodeTextBox. It is false only in SubQuery mode while the
        /// selections it needs are incomplete.
        /// </summary>
        private bool _isEnableCodeTextBox = true;
        public bool IsEnableCodeTextBox
        {
            get { return _isEnableCodeTextBox; }
            set
            {
                _isEnableCodeTextBox = value;
                OnPropertyChanged("IsEnableCodeTextBox");
            }
        }

        /// <summary>
        /// Starts true. The header methods only ever clear it, for checker mode, custom columns,
        /// HasUpdate mode and Format mode.
        /// </summary>
        private bool _isEnableSelectType = true;
        public bool IsEnableSelectType
        {
            get { return _isEnableSelectType; }
            set
            {
                _isEnableSelectType = value;
                OnPropertyChanged("IsEnableSelectType");
            }
        }

        /// <summary>
        /// Set in UpdateWhenSubQuerySelected. It is true when the selected sub query is a Data
        /// query or sits on a connection that IsEqualMainSubQuery reports as different from the
        /// main one.
        /// </summary>
        private bool _isVisibileConditionFilter;
        public bool IsVisibileConditionFilter
        {
            get { return _isVisibileConditionFilter; }
            set
            {
                _isVisibileConditionFilter = value;
                OnPropertyChanged("IsVisibileConditionFilter");
            }
        }

        /// <summary>
        /// True once a selected sub query is found in the query list. False when nothing is
        /// selected.
        /// </summary>
        private bool _isVisibileReferences;
        public bool IsVisibileReferences
        {
            get { return _isVisibileReferences; }
            set
            {
                _isVisibileReferences = value;
                OnPropertyChanged("IsVisibileReferences");
            }
        }

        /// <summary>
        /// Set true only by the column converter constructor, and only when the selected field type
        /// name is exactly "DateTime".
        /// </summary>
        private bool _visibleCompareValue;
        public bool VisibleCompareValue
        {
            get { return _visibleCompareValue; }
            set
            {
                _visibleCompareValue = value;
                OnPropertyChanged("VisibleCompareValue");
            }
        }

        private int _selectedCompareValue;
        public int SelectedCompareValue
        {
            get { return _selectedCompareValue; }
            set
            {
                _selectedCompareValue = value;
                OnPropertyChanged("SelectedCompareValue");
            }
        }

        /// <summary>
        /// Holds the values captured from condition rows, matched by each row's Id.
        /// HandleWhenKeyComboboxSelectedItem adds or updates entries, and
        /// HandleDeleteConditionFilter removes them.
        /// </summary>
        public List<ConditionFilterInfo> ConditionFilterSelecteds { get; set; } = new List<ConditionFilterInfo>();

        /// <summary>
        /// Any non-default value makes the header take a list of sub query or data query rows. It
        /// also makes the code box require ReferencesTypeColumnIndex.
        /// </summary>
        private ReferencesTypeEnum _referencesType;
        public ReferencesTypeEnum ReferencesType
        {
            get { return _referencesType; }
            set
            {
                _referencesType = value;
                OnPropertyChanged("ReferencesType");
                UpdateEnableCodeTextBox();
                UpdateFunctionHeader();
            }
        }

        /// <summary>
        /// -1 means no column is chosen. Together with a non-default ReferencesType, that disables
        /// the code box in SubQuery mode.
        /// </summary>
        private int _referencesTypeColumnIndex = -1;
        public int ReferencesTypeColumnIndex
        {
            get { return _referencesTypeColumnIndex; }
            set
            {
                _referencesTypeColumnIndex = value;
                OnPropertyChanged("ReferencesTypeColumnIndex");
                UpdateEnableCodeTextBox();
            }
        }

        /// <summary>
        /// Second column index, -1 when unset. UpdateEnableCodeTextBox does not read it.
        /// </summary>
        private int _referencesTypeColumnIndex2 = -1;
        public int ReferencesTypeColumnIndex2
        {
            get { return _referencesTypeColumnIndex2; }
            set
            {
                _referencesTypeColumnIndex2 = value;
                OnPropertyChanged("ReferencesTypeColumnIndex2");
                UpdateEnableCodeTextBox();
            }
        }

        /// <summary>
        /// When true, the header adds the mongoValue and mongoData parameters built by
        /// GetMongoValueType. They go after the value parameter, or first for custom columns.
        /// </summary>
        private bool _useMongoValue = false;
        public bool UseMongoValue
        {
            get { return _useMongoValue; }
            set
            {
                _useMongoValue = value;
                OnPropertyChanged("UseMongoValue");
                UpdateFunctionHeader();
            }
        }

        /// <summary>
        /// Only loaded from and held for the converter settings. Nothing else in this class reads
        /// it.
        /// </summary>
        private bool _useForDelete = false;
        public bool UseForDelete
        {
            get { return _useForDelete; }
            set
            {
                _useForDelete = value;
                OnPropertyChanged("UseForDelete");
            }
        }

        /// <summary>
        /// Called with the new body after the watcher reads it from the editor file.
        /// FileSystemWatcher raises its events on a worker thread, so this runs there and not on
        /// the UI thread.
        /// </summary>
        public Action<string> OnContentChanged;
        #endregion

        #region "Commands"
        public ICommand OnSave { get; set; }
        public ICommand OnClose { get; set; }
        public ICommand OnViewAnother { get; set; }
        public ICommand OnOpenInVSCode { get; set; }
        public ICommand OnAddNewConditionFilter { get; set; }
        public ICommand OnDeleteConditionFilter { get; set; }
        #endregion

        #region "IDialogContent"
        /// <summary>
        /// Backing flag for IsChecker. UpdateFunctionHeader reads it before any other mode check.
        /// </summary>
        private bool _isChecker = false;

        private Action _onCloseClick;
        public Action OnCloseClick 
        { 
            get
            {
                return _onCloseClick;
            }
            set
            {
                _onCloseClick = value;
            }
        }

        private Action _onYesClick;
        public Action OnYesClick 
        {
            get
            {
                return _onYesClick;
            }
            set
            {
                _onYesClick = value;
            }
        }

        /// <summary>
        /// The host should confirm closing only when a body with real text would be lost. An empty
        /// or whitespace-only body closes without asking.
        /// </summary>
        public bool ConfirmWhenClose
        {
            get
            {
                return !string.IsNullOrWhiteSpace(FunctionContent);
            }
        }
        /// <summary>
        /// Every constructor except the first sets this true. Once true, UpdateFunctionHeader
        /// always produces the IsValid signature and nothing else.
        /// </summary>
        public bool IsChecker
        {
            get { return _isChecker; }
            set
            {
                _isChecker = value;
                OnPropertyChanged("IsChecker");
            }
        }
        #endregion

        /// <summary>
        /// Editor for a column's converter. Every setting is loaded from
        /// columnInfo.ConverterFunction, or from its defaults when that is null.
        /// UpdateFunctionHeader runs first, but the later setters for type, references and Mongo
        /// value each run it again, so the final header matches the loaded values. columnInfo and
        /// mappingModel are dereferenced here and in LoadSubQueryList, so neither may be null.
        /// </summary>
        public ConvertFieldValueViewModel(MappingColumnInfo columnInfo, MappingModelUI mappingModel) 
        {
            _columnInfo = columnInfo;
            _mappingModel = mappingModel;
            UpdateFunctionHeader();
            FunctionContent = columnInfo.ConverterFunction != null ? columnInfo.ConverterFunction.Content : "";
            // The saved type and reference kind are stored as integers and cast back to their
            // enums. Each assignment goes through a setter that rebuilds the header.
            ConvertFieldValueType = columnInfo.ConverterFunction != null ? (ConvertFieldValueTypeEnum)columnInfo.ConverterFunction.Type : default(ConvertFieldValueTypeEnum);
            ReferencesType = columnInfo.ConverterFunction != null ? (ReferencesTypeEnum)columnInfo.ConverterFunction.ReferencesType : default(ReferencesTypeEnum);
            ReferencesTypeColumnIndex = columnInfo.ConverterFunction != null ? columnInfo.ConverterFunction.ReferencesColumnIndex : -1;
            ReferencesTypeColumnIndex2 = columnInfo.ConverterFunction != null ? columnInfo.ConverterFunction.ReferencesColumnIndex2 : -1;
            UseMongoValue = columnInfo.ConverterFunction != null ? columnInfo.ConverterFunction.UseMongoValue : false;
            UseForDelete = columnInfo.ConverterFunction != null ? columnInfo.ConverterFunction.UseForDelete : false;
            // The compare value control is offered only for fields whose selected type name is
            // "DateTime".
            VisibleCompareValue = columnInfo.SelectedFieldDataTypeName == "DateTime";
            SelectedCompareValue = columnInfo.ConverterFunction != null ? columnInfo.ConverterFunction.SelectedCompareValue : 0;
            // Fixed And/Or choices that every condition row uses for its operator.
            ConditionFilterOperators = new ObservableCollection<ComboboxItem<SQLOperatorEnum>>();
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.AND, "And"));
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.OR, "Or"));
            ConditionFilterComboboxs = new ObservableCollection<ConditionComboboxItemList<object>>();
            // One condition row always exists from the start. SetConditionFilterValue fills row 0
            // with the first saved filter, and each row reports changes through
            // HandleWhenKeyComboboxSelectedItem.
            ConditionFilterComboboxs.Add(new ConditionComboboxItemList<object>(0, false, HandleWhenKeyComboboxSelectedItem));
            // Reset after the rows are built; it fills again as rows report their selections.
            ConditionFilterSelecteds = new List<ConditionFilterInfo>();

            OnSave = new MyICommand(HandleSave);
            OnClose = new MyICommand(HandleClose);
            // Only this constructor sets OnViewAnother; in the other modes it stays null.
            OnViewAnother = new MyICommand(HandleViewAnother);
            OnOpenInVSCode = new MyICommand(HandleOpenConvertFunInVSCode);
            OnAddNewConditionFilter = new MyICommand(HandleAddNewConditionFilter);
            OnDeleteConditionFilter = new MyICommand<ConditionComboboxItemList<object>>(HandleDeleteConditionFilter);
            // Runs last because restoring the saved sub query and its filters needs the condition
            // row and the commands created above.
            LoadSubQueryList();
        }

        /// <summary>
        /// Checker bound to a column. IsChecker is set before UpdateFunctionHeader, so the header
        /// becomes IsValid, with mongoData only when isInsertChecker is false. The converter
        /// settings are forced to fixed values, and OnViewAnother is not set.
        /// </summary>
        public ConvertFieldValueViewModel(MappingColumnInfo columnInfo, MappingModelUI mappingModel, SimpleConvertInfo converterFunction, bool isInsertChecker)
        {
            _columnInfo = columnInfo;
            _mappingModel = mappingModel;
            // Must be set before the first header build, because UpdateFunctionHeader reads it to
            // choose the IsValid parameters.
            _isInsertChecker = isInsertChecker;
            IsChecker = true;
            UpdateFunctionHeader();
            FunctionContent = converterFunction != null ? converterFunction.Content : "";
            ConvertFieldValueType = ConvertFieldValueTypeEnum.Function;
            ReferencesType = ReferencesTypeEnum.OneToOne;
            ReferencesTypeColumnIndex = -1;
            ReferencesTypeColumnIndex2 = -1;
            UseMongoValue = false;
            UseForDelete = false;
            VisibleCompareValue = false;
            SelectedCompareValue = 0;
            ConditionFilterOperators = new ObservableCollection<ComboboxItem<SQLOperatorEnum>>();
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.AND, "And"));
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.OR, "Or"));
            ConditionFilterComboboxs = new ObservableCollection<ConditionComboboxItemList<object>>();
            ConditionFilterComboboxs.Add(new ConditionComboboxItemList<object>(0, false, HandleWhenKeyComboboxSelectedItem));
            ConditionFilterSelecteds = new List<ConditionFilterInfo>();

            OnSave = new MyICommand(HandleSave);
            OnClose = new MyICommand(HandleClose);
            // Opens the body as an IsValid checker file instead of a Convert file.
            OnOpenInVSCode = new MyICommand(HandleOpenCheckInsertUpdateInVSCode);
            OnAddNewConditionFilter = new MyICommand(HandleAddNewConditionFilter);
            OnDeleteConditionFilter = new MyICommand<ConditionComboboxItemList<object>>(HandleDeleteConditionFilter);
            LoadSubQueryList();
        }

        /// <summary>
        /// Update check with no column. _columnInfo stays null, so every call to
        /// UpdateFunctionHeader from the setters returns at once, and UpdateFunctionHeader2 sets
        /// the HasUpdate signature. LoadSubQueryList reads _columnInfo, so it is not called; an
        /// empty SubQueries list is set instead.
        /// </summary>
        public ConvertFieldValueViewModel(SimpleConvertInfo converterFunction, bool isInsertChecker)
        {
            _isInsertChecker = isInsertChecker;
            IsChecker = true;
            UpdateFunctionHeader2();
            FunctionContent = converterFunction != null ? converterFunction.Content : "";
            ConvertFieldValueType = ConvertFieldValueTypeEnum.Function;
            ReferencesType = ReferencesTypeEnum.OneToOne;
            ReferencesTypeColumnIndex = -1;
            ReferencesTypeColumnIndex2 = -1;
            UseMongoValue = false;
            UseForDelete = false;
            ConditionFilterOperators = new ObservableCollection<ComboboxItem<SQLOperatorEnum>>();
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.AND, "And"));
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.OR, "Or"));
            ConditionFilterComboboxs = new ObservableCollection<ConditionComboboxItemList<object>>();
            ConditionFilterComboboxs.Add(new ConditionComboboxItemList<object>(0, false, HandleWhenKeyComboboxSelectedItem));
            ConditionFilterSelecteds = new List<ConditionFilterInfo>();

            OnSave = new MyICommand(HandleSave);
            OnClose = new MyICommand(HandleClose);
            // Opens the body as a HasUpdate file that is named by a fresh Guid.
            OnOpenInVSCode = new MyICommand(HandleCheckUpdateInVSCode);
            OnAddNewConditionFilter = new MyICommand(HandleAddNewConditionFilter);
            OnDeleteConditionFilter = new MyICommand<ConditionComboboxItemList<object>>(HandleDeleteConditionFilter);
            SubQueries = new ObservableCollection<ComboboxItem<Guid>>();
        }

        /// <summary>
        /// Response formatter with no column. It marks _isFormatStringData and sets the Format
        /// signature through UpdateFunctionHeader3. Like the update check, it leaves SubQueries
        /// empty.
        /// </summary>
        public ConvertFieldValueViewModel(SimpleConvertInfo converterFunction, bool isInsertChecker, bool formatApiResponse)
        {
            _isInsertChecker = isInsertChecker;
            IsChecker = true;
            _isFormatStringData = true;
            UpdateFunctionHeader3();
            FunctionContent = converterFunction != null ? converterFunction.Content : "";
            ConvertFieldValueType = ConvertFieldValueTypeEnum.Function;
            ReferencesType = ReferencesTypeEnum.OneToOne;
            ReferencesTypeColumnIndex = -1;
            ReferencesTypeColumnIndex2 = -1;
            UseMongoValue = false;
            UseForDelete = false;
            ConditionFilterOperators = new ObservableCollection<ComboboxItem<SQLOperatorEnum>>();
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.AND, "And"));
            ConditionFilterOperators.Add(ComboboxItem<SQLOperatorEnum>.Make(SQLOperatorEnum.OR, "Or"));
            ConditionFilterComboboxs = new ObservableCollection<ConditionComboboxItemList<object>>();
            ConditionFilterComboboxs.Add(new ConditionComboboxItemList<object>(0, false, HandleWhenKeyComboboxSelectedItem));
            ConditionFilterSelecteds = new List<ConditionFilterInfo>();

            OnSave = new MyICommand(HandleSave);
            OnClose = new MyICommand(HandleClose);
            OnOpenInVSCode = new MyICommand(HandleOpenFormatInVSCode);
            OnAddNewConditionFilter = new MyICommand(HandleAddNewConditionFilter);
            OnDeleteConditionFilter = new MyICommand<ConditionComboboxItemList<object>>(HandleDeleteConditionFilter);
            SubQueries = new ObservableCollection<ComboboxItem<Guid>>();
        }

        #region "Handle Methods"
        /// <summary>
        /// Rebuilds the header, the main column list, the sub query column list and the visibility
        /// flags after the selection changes. In SubQuery mode for a non-checker column,
        /// UpdateFunctionHeader resets a selection whose id is missing from the query list to null.
        /// That re-enters this method with no selection. The early return below is reached only
        /// when the lookup fails outside that path, and it leaves the code box state unchanged.
        /// </summary>
        private void UpdateWhenSubQuerySelected()
        {
            UpdateFunctionHeader();
            if(MappingColumns == null && _subQuerySelected != null)
            {
                // Built only once, on the first selection. The first entry has value -1 and empty
                // text and stands for no column. Each main mapping column follows as table.column,
                // with its Index as the value.
                MappingColumns = new ObservableCollection<ComboboxItem<int>>();
                MappingColumns.Add(ComboboxItem<int>.Make(-1, ""));
                foreach (MappingColumnInfo columnInfo in _mappingModel.MappingColumnInfos)
                {
                    MappingColumns.Add(ComboboxItem<int>.Make(columnInfo.Index, _mappingModel.SQLConnectionInfo.NaturalTableName + "." + columnInfo.SQLColumnName));
                }
            }
            
            if (_subQuerySelected != null)
            {
                if(SubQueryMappingColumns == null)
                {
                    SubQueryMappingColumns = new ObservableCollection<ComboboxItem<int>>();
                }
                // Cleared on each selection so that switching sub queries does not pile up columns
                // from earlier choices.
                SubQueryMappingColumns.Clear();
                QueryViewModel subQuery = AppSetting.Instance.QuerySetting.QueryList.Find(x => x.Query.Id == _subQuerySelected.Value);
                if (subQuery != null)
                {
                    IsVisibileReferences = true;
                    // Condition filters are shown for Data queries, or for any query on a
                    // connection that differs from the main one. A Sub query on the same
                    // connection hides them.
                    if (subQuery.Query.QueryType == QueryTypeEnum.Data || !_mappingModel.SQLConnectionInfo.IsEqualMainSubQuery(subQuery.SQLConnectionInfo))
                    {
                        IsVisibileConditionFilter = true;
                    }
                    else
                    {
                        IsVisibileConditionFilter = false;
                    }
                    if (IsVisibileConditionFilter)
                    {
                        // Lists the sub query's own columns only when filters are shown. Otherwise
                        // the list stays empty for the fallback below.
                        foreach (MappingColumnInfo columnInfo in subQuery.MappingInfo.MappingColumnInfos)
                        {
                            SubQueryMappingColumns.Add(ComboboxItem<int>.Make(columnInfo.Index, subQuery.SQLConnectionInfo.NaturalTableName + "." + columnInfo.SQLColumnName));
                        }
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {
                IsVisibileReferences = false;
            }

            // When no sub query columns were added, the list is filled with the main columns, the
            // -1 blank entry first. Example: a Sub query on the same connection ends up offering
            // exactly the entries of MappingColumns.
            if(SubQueryMappingColumns != null && SubQueryMappingColumns.Count == 0 && MappingColumns != null)
            {
                foreach (ComboboxItem<int> item in MappingColumns)
                {
                    SubQueryMappingColumns.Add(item);
                }
            }

            UpdateEnableCodeTextBox();
        }

        private ObservableCollection<ConditionComboboxItemList<object>> _conditionFilterComboboxs;
        public ObservableCollection<ConditionComboboxItemList<object>> ConditionFilterComboboxs
        {
            get { return _conditionFilterComboboxs; }
            set { _conditionFilterComboboxs = value; OnPropertyChanged("ConditionFilterComboboxs"); }
        }

        private ObservableCollection<ComboboxItem<SQLOperatorEnum>> _conditionFilterOperators;
        public ObservableCollection<ComboboxItem<SQLOperatorEnum>> ConditionFilterOperators
        {
            get { return _conditionFilterOperators; }
            set { _conditionFilterOperators = value; OnPropertyChanged("ConditionFilterOperators"); }
        }

        private ObservableCollection<ComboboxItem<int>> _subQueryMappingColumns;
        public ObservableCollection<ComboboxItem<int>> SubQueryMappingColumns
        {
            get { return _subQueryMappingColumns; }
            set { _subQueryMappingColumns = value; OnPropertyChanged("SubQueryMappingColumns"); }
        }

        private ObservableCollection<ComboboxItem<int>> _mappingColumns;
        public ObservableCollection<ComboboxItem<int>> MappingColumns
        {
            get { return _mappingColumns; }
            set { _mappingColumns = value; OnPropertyChanged("MappingColumns"); }
        }

        /// <summary>
        /// Callback from a condition row. It copies the row's left, right and operator selections
        /// into the ConditionFilterInfo with the same Id, creating and adding one if none exists,
        /// then rechecks the code box. The argument is cast with as, and every row in this class is
        /// created as ConditionComboboxItemList.
        /// </summary>
        private void HandleWhenKeyComboboxSelectedItem(ComboboxItemList<object> _cbbItem)
        {
            ConditionComboboxItemList<object> cbbItem = _cbbItem as ConditionComboboxItemList<object>;
            ConditionFilterInfo conditionInfo = ConditionFilterSelecteds.Find(x => cbbItem.Id == x.Id);
            if(conditionInfo != null)
            {
                conditionInfo.ConditionLeftSelectedValue = cbbItem.ConditionLeftSelectedValue;
                conditionInfo.ConditionRightSelectedValue = cbbItem.ConditionRightSelectedValue;
                conditionInfo.ConditionOperatorSelectedIndex = cbbItem.SelectedIndex;
            }
            else
            {
                conditionInfo = new ConditionFilterInfo();
                conditionInfo.Id = cbbItem.Id;
                conditionInfo.ConditionLeftSelectedValue = cbbItem.ConditionLeftSelectedValue;
                conditionInfo.ConditionRightSelectedValue = cbbItem.ConditionRightSelectedValue;
                conditionInfo.ConditionOperatorSelectedIndex = cbbItem.SelectedIndex;
                ConditionFilterSelecteds.Add(conditionInfo);
            }
            UpdateEnableCodeTextBox();
        }

        /// <summary>
        /// Forwards to the handler the host dialog set. If no handler is set, Save does nothing.
        /// </summary>
        private void HandleSave()
        {
            if(OnYesClick != null)
            {
                OnYesClick();
            }
        }

        /// <summary>
        /// Forwards to the host's close handler. If none is set, nothing happens.
        /// </summary>
        private void HandleClose()
        {
            if (OnCloseClick != null)
            {
                OnCloseClick();
            }
        }

        /// <summary>
        /// Needs the mapping, its query, the global query tabs and the column, and returns silently
        /// when any of them is missing. Otherwise it shows the other converter functions in a modal
        /// window.
        /// </summary>
        private void HandleViewAnother()
        {
            if (_mappingModel == null || _mappingModel.Query == null || Base.Global.LayoutViewModel.QueryTabs == null || _columnInfo == null)
            {
                return;
            }
            ViewAnotherConvertFunctionWindow view = new ViewAnotherConvertFunctionWindow(_mappingModel.Query, _columnInfo);
            view.ShowDialog();
        }

        /// <summary>
        /// Path of the file last opened in the editor. The four open handlers, the watcher and
        /// RemoveOpenInVSCodeFile all share it, so opening again replaces it.
        /// </summary>
        private string openVSCodeFileName = null;
        /// <summary>
        /// Watcher on the current file's folder. RemoveOpenInVSCodeFile disposes and clears it.
        /// </summary>
        private FileSystemWatcher watcher;
        /// <summary>
        /// Writes the header and body to a file built from the column's field text and the query
        /// id. It starts watching for the Convert( method before launching the editor, so the first
        /// save is caught. It then waits one second before asking the editor to open the file by
        /// name. Only errors from OpenFile are caught and shown in a message box.
        /// </summary>
        private async void HandleOpenConvertFunInVSCode()
        {
            openVSCodeFileName = VSCodeHelper.Instance.CreateConvertFuntionFile(FunctionHeader, FunctionContent, _columnInfo.SelectedFieldItemText, _mappingModel.Query.Query.Id);
            ListenFileChanged(openVSCodeFileName, "Convert(");
            VSCodeHelper.Instance.OpenVSCode();
            await Task.Delay(1000);
            try
            {
                VSCodeHelper.Instance.OpenFile(Path.GetFileName(openVSCodeFileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Same sequence as the converter handler, but it writes a checker file and extracts the
        /// IsValid( method on each save.
        /// </summary>
        private async void HandleOpenCheckInsertUpdateInVSCode()
        {
            openVSCodeFileName = VSCodeHelper.Instance.CreateCheckInsertUpdateFile(FunctionHeader, FunctionContent, _columnInfo.SelectedFieldItemText, _mappingModel.Query.Query.Id);
            ListenFileChanged(openVSCodeFileName, "IsValid(");
            VSCodeHelper.Instance.OpenVSCode();
            await Task.Delay(1000);
            try
            {
                VSCodeHelper.Instance.OpenFile(Path.GetFileName(openVSCodeFileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Same sequence for the Format( method. A new Guid is passed where the other handlers pass
        /// a query id.
        /// </summary>
        private async void HandleOpenFormatInVSCode()
        {
            openVSCodeFileName = VSCodeHelper.Instance.CreateFormatFile(FunctionHeader, FunctionContent, Guid.NewGuid());
            ListenFileChanged(openVSCodeFileName, "Format(");
            VSCodeHelper.Instance.OpenVSCode();
            await Task.Delay(1000);
            try
            {
                VSCodeHelper.Instance.OpenFile(Path.GetFileName(openVSCodeFileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Same sequence for the HasUpdate( method, again with a new Guid in place of a query id.
        /// </summary>
        private async void HandleCheckUpdateInVSCode()
        {
            openVSCodeFileName = VSCodeHelper.Instance.CreateCheckUpdateFile(FunctionHeader, FunctionContent, Guid.NewGuid());
            ListenFileChanged(openVSCodeFileName, "HasUpdate(");
            VSCodeHelper.Instance.OpenVSCode();
            await Task.Delay(1000);
            try
            {
                VSCodeHelper.Instance.OpenFile(Path.GetFileName(openVSCodeFileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Watches the file's folder for LastWrite changes to .cs files and acts only on events for
        /// this exact path. On each change it asks GetFileContent for the body of the method whose
        /// header contains key, removes one level of eight-space indentation, and stores the
        /// result. An IOException, such as when the editor still holds the file, is logged and
        /// retried up to five times, 500 ms apart. Other exceptions are not caught in the loop.
        /// </summary>
        private void ListenFileChanged(string fileName, string key) 
        {
            watcher = new FileSystemWatcher();
            watcher.Path = Path.GetDirectoryName(fileName);
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            watcher.Filter = "*.cs";
            // FileSystemWatcher raises this on a worker thread, and a single save can raise it
            // more than once. Each event reads the file again.
            watcher.Changed += (object source, FileSystemEventArgs e) =>
            {
                if (e.FullPath == fileName)
                {
                    Console.WriteLine(String.Format("File {0} changed at {1}", e.FullPath, DateTime.Now));
                    int attempts = 0;
                    int maxAttempts = 5; // Maximum number of retries
                    // Example: the file stays locked through all five reads. Five IOExceptions are
                    // logged, about 2.5 seconds pass, and FunctionContent keeps its old value.
                    while (attempts < maxAttempts)
                    {
                        try
                        {
                            string content = VSCodeHelper.Instance.GetFileContent(e.FullPath, key);
                            if (content != null)
                            {
                                // Rebuilds the body one line at a time. Example: "
                                // return x;\r" starts with eight spaces and becomes "    return
                                // x;\r\n". "  x\r" has fewer spaces, so only its '\r' is cut and
                                // it becomes "  x\n". A line holding only "\r" is kept and gets
                                // Environment.NewLine added.
                                string[] lines = content.Split('\n');
                                content = "";
                                foreach (string line in lines)
                                {
                                    string temp = line.Trim('\r');
                                    if (temp.Length == 0)
                                    {
                                        content += line + Environment.NewLine;
                                    }
                                    else if (line.StartsWith("        "))
                                    {
                                        content += line.Substring("        ".Length) + "\n";
                                    }
                                    else
                                    {
                                        content += temp + "\n";
                                    }
                                }
                                // Strips leading and trailing CR/LF characters, then any remaining
                                // outer whitespace. The first line's indentation is removed too.
                                content = content.TrimStart(Environment.NewLine.ToCharArray()).TrimEnd(Environment.NewLine.ToCharArray()).Trim();
                                FunctionContent = content;
                                if (OnContentChanged != null)
                                {
                                    OnContentChanged(content);
                                }
                            }
                            // Also ends the loop when content is null, meaning no method matching
                            // key was returned; FunctionContent is then left unchanged.
                            break;
                        }
                        catch (IOException ex)
                        {
                            LogWriter.WriteLogToFile(LogTypeEnum.Error, ex.Message);
                            attempts++;
                            Console.WriteLine(string.Format("File is in use, retrying {0}/{1}...", attempts, maxAttempts));
                            // Blocks only the watcher's event thread, not the UI thread.
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                }
            };
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// The host calls this when it is finished with the dialog. The watcher is disposed at once
        /// on the calling thread. The file is deleted on a background task with up to five
        /// attempts, 100 ms apart, because the editor may still hold it, and openVSCodeFileName is
        /// cleared only after those attempts.
        /// </summary>
        public void RemoveOpenInVSCodeFile()
        {
            if (openVSCodeFileName != null)
            {
                Task.Run(() =>
                {
                    var retryTimes = 5;
                    while (retryTimes-- > 0)
                    {
                        try
                        {
                            // A successful delete reaches the break below. Any exception waits and
                            // tries again until the five attempts are used up.
                            File.Delete(openVSCodeFileName);
                        }
                        catch 
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                        break;
                    }
                    openVSCodeFileName = null;
                });
            }
            if (watcher != null)
            {
                watcher.Dispose();
                watcher = null;
            }
        }

        /// <summary>
        /// Only the SubQuery type can disable the code box. It needs a selected sub query and, when
        /// ReferencesType is not the default, a reference column. When filters are shown, every
        /// condition row also needs both sides chosen, where -1 means not chosen. Example: filters
        /// shown, two rows, and the second row's right value is -1 gives a disabled box, and the
        /// loop returns on that row.
        /// </summary>
        private void UpdateEnableCodeTextBox()
        {
            if (ConvertFieldValueType == ConvertFieldValueTypeEnum.SubQuery)
            {
                if(SubQuerySelected != null)
                {
                    // The reference column check comes before the filter check, so a missing
                    // reference column disables the box even when every filter row is complete.
                    if(this.ReferencesType != default(ReferencesTypeEnum) && ReferencesTypeColumnIndex == -1)
                    {
                        this.IsEnableCodeTextBox = false;
                    }
                    else if (this.IsVisibileConditionFilter)
                    {
                        foreach (ConditionComboboxItemList<object> item in ConditionFilterComboboxs)
                        {
                            if(item.ConditionLeftSelectedValue == -1 || item.ConditionRightSelectedValue == -1)
                            {
                                this.IsEnableCodeTextBox = false;
                                return;
                            }
                        }
                        this.IsEnableCodeTextBox = true;
                    }
                    else
                    {
                        this.IsEnableCodeTextBox = true;
                    }
                }
                else
                {
                    this.IsEnableCodeTextBox = false;
                }
            }
            else
            {
                this.IsEnableCodeTextBox = true;
            }
        }
        #endregion

        #region "Utils"

        /// <summary>
        /// Builds the signature text and returns early when no column is attached. Checker mode
        /// wins first, then custom columns, then any type other than SubQuery, then the selected
        /// sub query's kind and ReferencesType. Example: a nullable int column mapped to a String
        /// field, not SubQuery, with UseMongoValue off, gives "public string Convert(int? value,
        /// SQLServerRowData rowData)".
        /// </summary>
        private void UpdateFunctionHeader()
        {
            if (_columnInfo == null)
            {
                return;
            }

            if (IsChecker)
            {
                // Insert checkers get only the row and the field value. Other checkers also get
                // the current Mongo document as mongoData.
                FunctionHeader = String.Format("public bool IsValid(SQLServerRowData sqlData, object fieldValue{0})", !_isInsertChecker ? ", Dictionary<string, object> mongoData" : "");
                IsEnableSelectType = false;
                return;
            }

            if (_columnInfo.IsCustomColumn)
            {
                // Custom columns have no source value, so the value parameter is dropped and the
                // Mongo parameters come first. Example: a String field with UseMongoValue on gives
                // "public string Convert(string mongoValue, Dictionary<string, object> mongoData,
                // SQLServerRowData rowData)".
                FunctionHeader = String.Format("public {0} Convert({1}SQLServerRowData rowData)", GetMongoReturnTypeName(_columnInfo), UseMongoValue ? GetMongoValueType() + ", " : "");
                IsEnableSelectType = false;
            }
            else if(ConvertFieldValueType != ConvertFieldValueTypeEnum.SubQuery)
            {
                // Plain converter: value, then optional Mongo parameters, then the row. This also
                // covers SubQuery mode whenever the type is not SubQuery.
                FunctionHeader = String.Format("public {0} Convert({1} value{2}, SQLServerRowData rowData)", GetMongoReturnTypeName(_columnInfo), GetSqlParamTypeName(_columnInfo), UseMongoValue ? ", " + GetMongoValueType() : "");
            }
            else if(SubQuerySelected != null)
            {
                QueryViewModel subQuery = AppSetting.Instance.QuerySetting.QueryList.Find(x => x.Query.Id == SubQuerySelected.Value);
                if (subQuery != null)
                {
                    // Sub queries pass SubQueryData and Data queries pass DataQueryData. A
                    // non-default ReferencesType switches to a list of rows, and for Data queries
                    // the column's EnableConverter must be on as well.
                    if (subQuery.Query.QueryType == QueryTypeEnum.Sub)
                    {
                        if (this.ReferencesType != default(ReferencesTypeEnum))
                        {
                            FunctionHeader = String.Format("public {0} Convert({1} value{2}, SQLServerRowData rowData, List<SubQueryData> subQueries)", GetMongoReturnTypeName(_columnInfo), GetSqlParamTypeName(_columnInfo), UseMongoValue ? ", " + GetMongoValueType() : "");
                        }
                        else
                        {
                            FunctionHeader = String.Format("public {0} Convert({1} value{2}, SQLServerRowData rowData, SubQueryData subQuery)", GetMongoReturnTypeName(_columnInfo), GetSqlParamTypeName(_columnInfo), UseMongoValue ? ", " + GetMongoValueType() : "");
                        }
                    }
                    else
                    {
                        if (_columnInfo.EnableConverter && this.ReferencesType != default(ReferencesTypeEnum))
                        {
                            FunctionHeader = String.Format("public {0} Convert({1} value{2}, SQLServerRowData rowData, List<DataQueryData> dataQueries)", GetMongoReturnTypeName(_columnInfo), GetSqlParamTypeName(_columnInfo), UseMongoValue ? ", " + GetMongoValueType() : "");
                        }
                        else
                        {
                            FunctionHeader = String.Format("public {0} Convert({1} value{2}, SQLServerRowData rowData, DataQueryData dataQuery)", GetMongoReturnTypeName(_columnInfo), GetSqlParamTypeName(_columnInfo), UseMongoValue ? ", " + GetMongoValueType() : "");
                        }
                    }
                }
                else
                {
                    // The saved id is gone from the query list, so the selection is reset. The
                    // setter then re-enters UpdateWhenSubQuerySelected with null and hides the
                    // reference controls.
                    SubQuerySelected = null;
                }
            }
        }

        /// <summary>
        /// Fixed signature for the update check, which has no column to derive types from. It also
        /// locks the type selector.
        /// </summary>
        private void UpdateFunctionHeader2()
        {
            FunctionHeader = String.Format("public bool HasUpdate(SQLServerRowData sqlData, Dictionary<string, object> mongoData)");
            IsEnableSelectType = false;
        }

        /// <summary>
        /// Fixed signature for formatting a response string. It also locks the type selector.
        /// </summary>
        private void UpdateFunctionHeader3()
        {
            FunctionHeader = String.Format("public string Format(string responseData)");
            IsEnableSelectType = false;
        }

        /// <summary>
        /// Parameter text for the current Mongo value, typed like the return type, plus the whole
        /// Mongo document. It is used both with and without a leading comma.
        /// </summary>
        private string GetMongoValueType()
        {
            return GetMongoReturnTypeName(_columnInfo) + " mongoValue, Dictionary<string, object> mongoData";
        }

        /// <summary>
        /// Appends a condition row that reports through the same callback, then rechecks whether
        /// the code box stays enabled.
        /// </summary>
        private void HandleAddNewConditionFilter()
        {
            ConditionFilterComboboxs.Add(new ConditionComboboxItemList<object>(0, true, HandleWhenKeyComboboxSelectedItem));
            UpdateEnableCodeTextBox();
        }

        /// <summary>
        /// Removes the row's captured values by Id before removing the row, so
        /// ConditionFilterSelecteds keeps no entry for a deleted row.
        /// </summary>
        private void HandleDeleteConditionFilter(ConditionComboboxItemList<object> cbbItem)
        {
            ConditionFilterSelecteds.RemoveAll(x => x.Id == cbbItem.Id);
            ConditionFilterComboboxs.Remove(cbbItem);
            UpdateEnableCodeTextBox();
        }
        
        /// <summary>
        /// Lists every Sub and Data query as a choice. Each is labelled with its name and, in
        /// brackets, TableName for API connections or NaturalTableName otherwise. It then restores
        /// the saved selection. Selecting it sets IsVisibileConditionFilter, and only after that
        /// are saved filters copied into rows. When filters are hidden or none are saved, the
        /// converter's ConditionFilters is set to null.
        /// </summary>
        private void LoadSubQueryList()
        {
            SubQueries = new ObservableCollection<ComboboxItem<Guid>>();
            foreach (QueryViewModel item in AppSetting.Instance.QuerySetting.QueryList)
            {
                if (item.Query.QueryType == QueryTypeEnum.Sub || item.Query.QueryType == QueryTypeEnum.Data)
                {
                    SubQueries.Add(ComboboxItem<Guid>.Make(item.Query.Id, item.Query.Name + " [" + ((item.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API) ? item.SQLConnectionInfo.TableName : item.SQLConnectionInfo.NaturalTableName) + "]"));
                }
            }

            if (_columnInfo.ConverterFunction != null && _columnInfo.ConverterFunction.SubQueryId != Guid.Empty)
            {
                // FirstOrDefault returns null when the saved id is no longer listed. Setting null
                // hides the references, and IsVisibileConditionFilter keeps its previous value.
                SubQuerySelected = SubQueries.Where(x => x.Value == _columnInfo.ConverterFunction.SubQueryId).FirstOrDefault();
                if (this.IsVisibileConditionFilter && _columnInfo.ConverterFunction.ConditionFilters != null && _columnInfo.ConverterFunction.ConditionFilters.Count > 0)
                {
                    SetConditionFilterValue(0);
                    // Row 0 already exists, so each further filter adds one row first. Example:
                    // three saved filters fill row 0, then add and fill rows 1 and 2, keeping row
                    // index equal to filter index.
                    for (int i = 1; i < _columnInfo.ConverterFunction.ConditionFilters.Count; i++)
                    {
                        HandleAddNewConditionFilter();
                        SetConditionFilterValue(i);
                    }
                }
                else
                {
                    _columnInfo.ConverterFunction.ConditionFilters = null;
                }
            }
            else
            {
                SubQuerySelected = null;
            }
        }

        /// <summary>
        /// Requires ConditionFilterComboboxs[index] and ConditionFilters[index] to exist already.
        /// LoadSubQueryList guarantees that by adding rows in step with the saved filters.
        /// </summary>
        private void SetConditionFilterValue(int index)
        {
            ConditionFilterComboboxs[index].ConditionLeftSelectedValue = _columnInfo.ConverterFunction.ConditionFilters[index].ConditionLeftSelectedValue;
            ConditionFilterComboboxs[index].ConditionRightSelectedValue = _columnInfo.ConverterFunction.ConditionFilters[index].ConditionRightSelectedValue;
            ConditionFilterComboboxs[index].SelectedIndex = _columnInfo.ConverterFunction.ConditionFilters[index].ConditionOperatorSelectedIndex;
        }

        #endregion

        #region "Instance Methods"

        /// <summary>
        /// Null in the update check and formatter modes, which is why UpdateFunctionHeader and the
        /// column handlers check it or are not bound there.
        /// </summary>
        private MappingColumnInfo _columnInfo;
        private MappingModelUI _mappingModel;
        private bool _isInsertChecker = false;

        /// <summary>
        /// The column edited and the query of its mapping, for the assistant (null for the check
        /// before update, which has no column).
        /// </summary>
        public MappingColumnInfo ColumnInfo { get { return _columnInfo; } }
        /// <summary>
        /// Null when the dialog was opened without a mapping model.
        /// </summary>
        public QueryViewModel Query { get { return _mappingModel == null ? null : _mappingModel.Query; } }
        public bool IsInsertChecker { get { return _isInsertChecker; } }

        /// <summary>
        /// Set true only by the formatter constructor.
        /// </summary>
        private bool _isFormatStringData;
        public bool IsFormatStringData
        {
            get { return _isFormatStringData; }
            set { _isFormatStringData = value; }
        }

        /// <summary>
        /// Maps the source column's type name to the C# type written for the value parameter. Names
        /// are matched case-sensitively against the spellings listed, nullable columns get the "?"
        /// form, and unknown names give object. Example: nvarchar with length "1" and nullable
        /// gives "char?", while a length of "50" gives "string".
        /// </summary>
        internal static string GetSqlParamTypeName(MappingColumnInfo columnInfo)
        {
            switch (columnInfo.SQLColumnDataType)
            {
                //string
                case "varchar":
                case "varchar2":
                case "nvarchar":
                case "nvarchar2":
                case "ntext":
                case "nchar":
                case "rowid":
                case "text":
                case "char":
                case "xml":
                case "urowid":
                case "string":
                case "String":
                    // A length of exactly "1" turns a string type into a single char.
                    if (columnInfo.SQLColumnDataTypeLength == "1")
                    {
                        if (!columnInfo.SQLDataTypeIsNullable)
                        {
                            return "char";
                        }
                        return "char?";
                    }
                    return "string";
                //byte[]
                case "long raw":
                case "varbinary":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                case "Binary":
                    // Likewise, a length of exactly "1" turns a binary type into a single byte.
                    if (columnInfo.SQLColumnDataTypeLength == "1")
                    {
                        if (!columnInfo.SQLDataTypeIsNullable)
                        {
                            return "byte";
                        }
                        return "byte?";
                    }
                    return "byte[]";
                //bool
                case "Boolean":
                case "bit":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "bool";
                    }
                    return "bool?";
                //long
                case "int64":
                case "Int64":
                case "bigint":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "long";
                    }
                    return "long?";
                //DateTime
                case "datetime":
                case "DateTime":
                case "datetime2":
                case "date":
                case "Date":
                case "smalldatetime":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "DateTime";
                    }
                    return "DateTime?";
                case "datetimeoffset":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "DateTimeOffset";
                    }
                    return "DateTimeOffset?";
                //decimal
                case "decimal":
                case "numeric":
                case "Decimal":
                case "money":
                case "smallmoney":
                case "Decimal128":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "decimal";
                    }
                    return "decimal?";
                //Binary
                case "timestamp":
                case "image":
                case "filestream":
                case "rowversion":
                    return "byte[]";
                //double
                case "float":
                case "Double":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "double";
                    }
                    return "double?";
                // A number column maps to double, or double? when nullable, whatever its length
                // text says.
                case "number":
                    if (columnInfo.SQLColumnDataTypeLength != null && columnInfo.SQLColumnDataTypeLength.Length > 0 && columnInfo.SQLColumnDataTypeLength.Contains(",") && !columnInfo.SQLColumnDataTypeLength.Contains(", 0"))
                    {
                        if (!columnInfo.SQLDataTypeIsNullable)
                        {
                            return "double";
                        }
                        return "double?";
                    }
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "double";
                    }
                    return "double?";
                //int
                case "int32":
                case "Int32":
                case "int":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "int";
                    }
                    return "int?";
                //float
                case "real":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "float";
                    }
                    return "float?";
                //Int16
                case "smallint":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "short";
                    }
                    return "short?";
                //object
                case "Object":
                case "sql_variant":
                    return "object";
                //TimeSpan
                case "time":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "TimeSpan";
                    }
                    return "TimeSpan?";
                //byte
                case "tinyint":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "byte";
                    }
                    return "byte?";
                //Guid
                case "Guid":
                case "uniqueidentifier":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "Guid";
                    }
                    return "Guid?";
                //MongoDB specific
                case "ObjectId":
                    if (!columnInfo.SQLDataTypeIsNullable)
                    {
                        return "ObjectId";
                    }
                    return "ObjectId?";
                default:
                    return "object";
            }
        }

        /// <summary>
        /// Uses the Mongo type of the field currently selected for the column.
        /// </summary>
        private string GetMongoReturnTypeName(MappingColumnInfo columnInfo) => GetMongoReturnTypeName(columnInfo.SelectedFieldDataTypeItem.MongoFieldDataType);

        /// <summary>
        /// Maps a Mongo field type to the C# type used as the Convert return type and as the
        /// mongoValue parameter type. Null and Auto become object; Date, DateTime and Timestamp all
        /// become DateTime. Any value not listed falls back to BsonValue.
        /// </summary>
        internal static string GetMongoReturnTypeName(FieldDataType dataType)
        {
            switch(dataType)
            {
                case FieldDataType.Binary:
                    return "byte[]";
                case FieldDataType.Boolean:
                    return "bool";
                case FieldDataType.BooleanArray:
                    return "List<bool>";
                case FieldDataType.BsonJavaScript:
                    return "BsonJavaScript";
                case FieldDataType.BsonJavaScriptWithScope:
                    return "BsonJavaScriptWithScope";
                case FieldDataType.BsonRegularExpression:
                    return "BsonRegularExpression";
                case FieldDataType.BsonSymbol:
                    return "BsonSymbol";
                case FieldDataType.Date:
                    return "DateTime";
                case FieldDataType.DateTime:
                    return "DateTime";
                case FieldDataType.DateTimeArray:
                    return "List<DateTime>";
                case FieldDataType.Decimal:
                    return "decimal";
                case FieldDataType.Decimal128:
                    return "Decimal128";
                case FieldDataType.Document:
                    return "BsonDocument";
                case FieldDataType.Double:
                    return "double";
                case FieldDataType.DoubleArray:
                    return "List<double>";
                case FieldDataType.Guid:
                    return "Guid";
                case FieldDataType.Int32:
                    return "int";
                case FieldDataType.Int32Array:
                    return "List<int>";
                case FieldDataType.Int64:
                    return "long";
                case FieldDataType.Int64Array:
                    return "List<long>";
                case FieldDataType.MaxKey:
                    return "BsonMaxKey";
                case FieldDataType.MinKey:
                    return "BsonMinKey";
                case FieldDataType.Null:
                case FieldDataType.Auto:
                    return "object";
                case FieldDataType.Object:
                    return "object";
                case FieldDataType.ObjectArray:
                    return "List<object>";
                case FieldDataType.ObjectId:
                    return "ObjectId";
                case FieldDataType.Regex:
                    return "Regex";
                case FieldDataType.String:
                    return "string";
                case FieldDataType.StringArray:
                    return "List<string>";
                case FieldDataType.Timestamp:
                    return "DateTime";
                case FieldDataType.Undefined:
                    return "BsonUndefined";
                default:
                    return "BsonValue";
            }
        }
        #endregion
    }
}
