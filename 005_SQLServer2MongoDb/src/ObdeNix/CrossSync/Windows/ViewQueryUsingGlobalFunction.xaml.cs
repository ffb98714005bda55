/*
 * Builds a read-only list of every place where each of a global function model's functions is used
 * across the open query tabs. For each function name, the view model searches every tab for the
 * text "GlobalFunction.<name>" in several places: mapping converter scripts, per-field
 * check-insert and check-update scripts, the tab's check-update script, the API response
 * formatter, and C# script triggers. Every script that contains the name adds one row giving the
 * function and a readable location. A script that uses the name several times still adds only one
 * row, but a function used in several places adds several rows.
 */
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Base;
using static SQLServer2MongoDb.Base.Global;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for ViewQueryUsingGlobalFunction.xaml
    /// </summary>
    public partial class ViewQueryUsingGlobalFunction : Window
    {
        /// <summary>
        /// Setting Owner before InitializeComponent makes the window belong to the calling window.
        /// </summary>
        public ViewQueryUsingGlobalFunction(Window ower, GlobalFunctionModel globalFunctionModel)
        {
            Owner = ower;

            InitializeComponent();

            // The bindings in the view read GlobalFunctionList from this view model, which does
            // all of its searching in the constructor.
            this.DataContext = new WindowViewModel(globalFunctionModel);
        }

        /// <summary>
        /// WindowViewModel Class
        /// </summary>
        class WindowViewModel : BaseViewModel
        {
            /// <summary>
            /// Only replacing the whole collection raises PropertyChanged; rows added with Add show
            /// up through the collection's own change notifications.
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
            private ObservableCollection<WindowModel> _globalFunctionList = new ObservableCollection<WindowModel>();

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="globalFunctionModel"></param>
            public WindowViewModel(GlobalFunctionModel globalFunctionModel)
            {
                // The function name is the outer loop, so rows are grouped by function first, then
                // by query tab in QueryTabs order.
                foreach (var item in globalFunctionModel.Functions)
                {
                    foreach (var queryTab in Global.LayoutViewModel.QueryTabs)
                    {
                        foreach (var mappingColumn in queryTab.MappingInfo.MappingColumnInfos)
                        {
                            // A plain case-sensitive substring test on the script text; a script
                            // is only read when its HasContent flag is true.
                            if (mappingColumn.HasContentConverter == true
                                && mappingColumn.ConverterFunction.Content.Contains($"GlobalFunction.{item}"))
                            {
                                this.GlobalFunctionList.Add(new WindowModel() { Name = item, Location = $"Query \"{queryTab.Query.Name}\", Mapping Field \"{mappingColumn.SelectedFieldItemText}\"" });
                            }
                        }

                        foreach (var insertAndUpdateColumn in queryTab.InsertAndUpdateInfo.FieldList)
                        {
                            if (insertAndUpdateColumn.HasContentCheckInsert == true
                                   && insertAndUpdateColumn.CheckInsertFunction.Content.Contains($"GlobalFunction.{item}"))
                            {
                                this.GlobalFunctionList.Add(new WindowModel() { Name = item, Location = $"Query \"{queryTab.Query.Name}\", Check Insert Field \"{insertAndUpdateColumn.SelectedFieldItemText}\"" });
                            }

                            if (insertAndUpdateColumn.HasContentCheckUpdate == true
                                  && insertAndUpdateColumn.CheckUpdateFunction.Content.Contains($"GlobalFunction.{item}"))
                            {
                                this.GlobalFunctionList.Add(new WindowModel() { Name = item, Location = $"Query \"{queryTab.Query.Name}\", Check Update Field \"{insertAndUpdateColumn.SelectedFieldItemText}\"" });
                            }
                        }

                        // This is the tab-level check-update script, apart from the per-field ones
                        // above, and it is labelled just "Check Update".
                        if (queryTab.InsertAndUpdateInfo.HasContentCheckUpdate == true
                            && queryTab.InsertAndUpdateInfo.CheckUpdateFunction.Content.Contains($"GlobalFunction.{item}"))
                        {
                            this.GlobalFunctionList.Add(new WindowModel() { Name = item, Location = $"Query \"{queryTab.Query.Name}\", Check Update" });
                        }

                        // The null-or-empty test runs before Contains so a blank formatter is
                        // skipped.
                        if (queryTab.SQLConnectionInfo.HasFormatAPIResponseConverter == true
                               && !string.IsNullOrEmpty(queryTab.SQLConnectionInfo.FormatApiResponseDataFunction)
                               && queryTab.SQLConnectionInfo.FormatApiResponseDataFunction.Contains($"GlobalFunction.{item}"))
                        {
                            this.GlobalFunctionList.Add(new WindowModel() { Name = item, Location = $"Query \"{queryTab.Query.Name}\", Format API Response Data" });
                        }

                        // Trigger may be null; only C# script triggers are searched, and other
                        // trigger types are ignored.
                        if (queryTab.Query.Trigger?.Triggers != null && queryTab.Query.Trigger.Triggers.Count > 0)
                        {
                            foreach (var triggerItem in queryTab.Query.Trigger.Triggers)
                            {
                                if (triggerItem.TriggerType == TriggerTypeEnum.CSharpScript && triggerItem.TriggerCSharpScript.Content.Contains($"GlobalFunction.{item}"))
                                {
                                    this.GlobalFunctionList.Add(new WindowModel() { Name = item, Location = $"Query \"{queryTab.Query.Name}\", Trigger \"{triggerItem.TriggerName}\"" });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// WindowModel Class
        /// </summary>
        class WindowModel
        {
            /// <summary>
            /// Name is the function name without the "GlobalFunction." prefix, and Location
            /// describes the query and the field or feature that uses it.
            /// </summary>
            public string Name { get; set; }

            public string Location { get; set; }
        }
    }
}
