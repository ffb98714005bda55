/*
 * Lists every place where each global function in the given model is referenced across the open
 * query tabs. The nested view model does all of the work in its constructor. For each function
 * name and each query tab, it searches for the substring "GlobalFunction." plus the name in
 * several places: mapping converter scripts, per-field check-insert and check-update scripts, the
 * query-level check-update script, the API-response formatting function and C# script triggers.
 * Each match adds a row with the function name and a readable location. The list is built once,
 * when the window is created, and is not refreshed later.
 */
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Base.Global;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System.Collections.ObjectModel;
using System.Windows;


namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for ViewQueryUsingGlobalFunction.xaml
    /// </summary>
    public partial class ViewQueryUsingGlobalFunction : Window
    {
        /// <summary>
        /// The owner is set before the markup loads, and the whole reference scan runs right here
        /// when the DataContext is created.
        /// </summary>
        public ViewQueryUsingGlobalFunction(Window ower, GlobalFunctionModel globalFunctionModel)
        {
            Owner = ower;
            InitializeComponent();
            DataContext = new WindowViewModel(globalFunctionModel);
        }

        /// <summary>
        /// Backing view model for the window; its only state is the list of found references.
        /// </summary>
        class WindowViewModel : BaseViewModel
        {
            /// <summary>
            /// The setter raises change notification, but the constructor adds rows to the existing
            /// collection instead of replacing it.
            /// </summary>
            public ObservableCollection<WindowModel> GlobalFunctionList
            {
                get { return _globalFunctionList; }
                set
                {
                    _globalFunctionList = value;
                    OnPropertyChanged("GlobalFunctionList");
                }
            }
            ObservableCollection<WindowModel> _globalFunctionList = new ObservableCollection<WindowModel>();


            public WindowViewModel(GlobalFunctionModel globalFunctionModel)
            {
                // Rows are ordered by function, then by query tab, then by the kind of source
                // searched. Matching uses a plain substring test, so the name Get also matches
                // text containing GlobalFunction.GetDate.
                foreach (var globalFunctionItem in globalFunctionModel.Functions)
                {
                    // Query tabs are read directly from LayoutViewModel rather than passed into
                    // this constructor.
                    foreach (QueryViewModel queryItem in LayoutViewModel.QueryTabs)
                    {
                        foreach (MappingColumnInfo mappingInfoItem in queryItem.MappingInfo.MappingColumnInfos)
                        {
                            //Convert format
                            if (mappingInfoItem.HasContentConverter && mappingInfoItem.ConverterFunction.Content.Contains("GlobalFunction." + globalFunctionItem))
                            {
                                // This gives a location such as: Query "Orders", Mapping Field
                                // "Total".
                                GlobalFunctionList.Add(new WindowModel()
                                {
                                    Name = globalFunctionItem,
                                    Location = "Query \"" + queryItem.Query.Name + "\", Mapping Field \"" + mappingInfoItem.SelectedFieldItemText + "\""
                                });
                            }
                        }

                        // One column can add two rows, one for its check-insert script and one for
                        // its check-update script.
                        foreach (MappingColumnInfo currentColumn in queryItem.InsertAndUpdateInfo.FieldList)
                        {
                            //Check insert format
                            if (currentColumn.HasContentCheckInsert && currentColumn.CheckInsertFunction.Content.Contains("GlobalFunction." + globalFunctionItem))
                            {
                                GlobalFunctionList.Add(new WindowModel()
                                {
                                    Name = globalFunctionItem,
                                    Location = "Query \"" + queryItem.Query.Name + "\", Check Insert Field \"" + currentColumn.SelectedFieldItemText + "\""
                                });
                            }

                            //Check update format
                            if (currentColumn.HasContentCheckUpdate && currentColumn.CheckUpdateFunction.Content.Contains("GlobalFunction." + globalFunctionItem))
                            {
                                GlobalFunctionList.Add(new WindowModel()
                                {
                                    Name = globalFunctionItem,
                                    Location = "Query \"" + queryItem.Query.Name + "\", Check Update Field \"" + currentColumn.SelectedFieldItemText + "\""
                                });
                            }
                        }

                        //Global field
                        if (queryItem.InsertAndUpdateInfo.HasContentCheckUpdate && queryItem.InsertAndUpdateInfo.CheckUpdateFunction.Content.Contains("GlobalFunction." + globalFunctionItem))
                        {
                            // This checks the query-wide check-update script, which is separate
                            // from the per-field scripts above.
                            GlobalFunctionList.Add(new WindowModel()
                            {
                                Name = globalFunctionItem,
                                Location = "Query \"" + queryItem.Query.Name + "\", Check Update"
                            });
                        }

                        //Format API response data
                        if (queryItem.SQLConnectionInfo.HasFormatAPIResponseConverter && !string.IsNullOrEmpty(queryItem.SQLConnectionInfo.FormatApiResponseDataFunction) && queryItem.SQLConnectionInfo.FormatApiResponseDataFunction.Contains("GlobalFunction." + globalFunctionItem))
                        {
                            // The function text is tested for null or empty before Contains is
                            // called, so a converter flag with no text adds nothing.
                            GlobalFunctionList.Add(new WindowModel()
                            {
                                Name = globalFunctionItem,
                                Location = "Query \"" + queryItem.Query.Name + "\", Format API Response Data"
                            });
                        }

                        //Check trigger format
                        if (queryItem.Query.Trigger != null && queryItem.Query.Trigger.Triggers != null && queryItem.Query.Trigger.Triggers.Count > 0)
                        {
                            // Only triggers of the C# script type are searched; the preceding test
                            // skips a missing trigger set or an empty trigger list.
                            foreach (var triggerItem in queryItem.Query.Trigger.Triggers)
                            {
                                if (triggerItem.TriggerType == TriggerTypeEnum.CSharpScript && triggerItem.TriggerCSharpScript.Content.Contains("GlobalFunction." + globalFunctionItem))
                                {
                                    GlobalFunctionList.Add(new WindowModel()
                                    {
                                        Name = globalFunctionItem,
                                        Location = "Query \"" + queryItem.Query.Name + "\", Trigger \"" + triggerItem.TriggerName + "\""
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A single result row, holding a function name and where it is referenced.
        /// </summary>
        class WindowModel
        {
            public string Name { get; set; }
            public string Location { get; set; }
        }
    }
}
