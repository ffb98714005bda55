/*
 * Runs a multi-page wizard for creating or editing a query, bound to a QueryViewModel. It also
 * keeps a static table from query id to the DialogWindow hosting the wizard, so other code can
 * find that dialog, drop it, or show and hide its Next and Back buttons. On Loaded the control
 * sets up its view model as DataContext and registers its dialog. It does this only when it sits
 * in a Grid that is the dialog's content, which is the layout SetCanChangePage relies on. Page
 * Enter handlers refresh the view model's connection, mapping and insert/update parts, and page
 * changes rewrite each page's description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using SQLServer2MongoDb.Database;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using SQLServer2MongoDb.Windows;
using ObdeNix.CrossSync.AI.Context;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for CreateQueryWizardUserControl.xaml
    /// </summary>
    public partial class CreateQueryWizardUserControl : UserControl, IAssistantContextProvider
    {
        /// <summary>
        /// Shared by every wizard instance and keyed by query Id; entries are added in the Loaded
        /// handler and removed only through RemoveQueryDialog.
        /// </summary>
        public static Dictionary<Guid, DialogWindow> OpenedQueryDialog = new Dictionary<Guid, DialogWindow>();

        /// <summary>
        /// Returns null when no dialog is registered for the id.
        /// </summary>
        public static Window FindQueryDialog(Guid id)
        {
            if (OpenedQueryDialog.ContainsKey(id))
            {
                return OpenedQueryDialog[id];
            }

            return null;
        }

        public static void RemoveQueryDialog(Guid id)
        {
            if (OpenedQueryDialog.ContainsKey(id))
            {
                OpenedQueryDialog.Remove(id);
            }
        }

        /// <summary>
        /// Does nothing unless the registered dialog's Content is a Grid whose first child is a
        /// CreateQueryWizardUserControl; an unknown id is also ignored.
        /// </summary>
        public static void SetCanChangePage(Guid id, bool canChange)
        {
            if (OpenedQueryDialog.ContainsKey(id))
            {
                var window = OpenedQueryDialog[id];

                if (window.Content == null || !(window.Content is Grid))
                {
                    return;
                }

                var content = window.Content as Grid;

                if (content.Children.Count == 0 || !(content.Children[0] is CreateQueryWizardUserControl))
                {
                    return;
                }
                var control = content.Children[0] as CreateQueryWizardUserControl;
                (control).UpdateCanChangePage(canChange);
            }
        }

        private ViewModels.QueryViewModel _query;

        /// <summary>
        /// The query may be null here; a new view model is created only later, in the Loaded
        /// handler.
        /// </summary>
        public CreateQueryWizardUserControl(ViewModels.QueryViewModel query = null)
        {

            _query = query;
            InitializeComponent();

            Loaded += CreateQueryWizardUserControl_Loaded;
        }

        public void UpdateCanChangePage(bool canChange)
        {
            // Hidden rather than Collapsed keeps the buttons' layout space, so the wizard footer
            // does not shift.
            Wizard.NextButtonVisibility = canChange ? Visibility.Visible: Visibility.Hidden;
            Wizard.BackButtonVisibility = canChange ? Visibility.Visible : Visibility.Hidden;
        }

        private void CreateQueryWizardUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can run again when the control is re-added to the visual tree; this check
            // keeps the view model already in use.
            if(_query == null)
            {
                _query = new ViewModels.QueryViewModel();
            }
            DataContext = _query;

            if (Parent != null && Parent is Grid)
            {
                var grid = Parent as Grid;
                if(grid.Parent != null && grid.Parent is DialogWindow)
                {
                    // A second wizard for the same query id replaces the earlier entry instead of
                    // making Add throw on a duplicate key.
                    if (!OpenedQueryDialog.ContainsKey(_query.Query.Id))
                    {
                        OpenedQueryDialog.Add(_query.Query.Id, grid.Parent as DialogWindow);
                    }
                    else
                    {
                        OpenedQueryDialog[_query.Query.Id] = grid.Parent as DialogWindow;
                    }
                    // While an existing query is edited, the assistant's changes go to this copy.
                    if (_query.IsUpdateMode)
                    {
                        AssistantContextRegistry.RegisterWhileOpen(grid.Parent as DialogWindow, this);
                    }
                }
            }
        }

        /// <summary>
        /// Gives the assistant the live view model this wizard edits, under a fixed module label.
        /// </summary>
        public AssistantContextInfo GetAssistantContext()
        {
            return new AssistantContextInfo { Query = _query, Module = "Query setting" };
        }

        private void SQLServer_Enter(object sender, RoutedEventArgs e)
        {
            var wizardViewModel = DataContext as ViewModels.QueryViewModel;
            // In update mode an empty table list means the tables have not been fetched yet, so
            // ShowUpdateTable fills it before the page refresh below.
            if (wizardViewModel != null && wizardViewModel.IsUpdateMode && wizardViewModel.SQLConnectionInfo.TableAndViewList.Count == 0)
            {

                wizardViewModel.SQLConnectionInfo.ShowUpdateTable();
            }
            if (wizardViewModel != null && wizardViewModel.SQLConnectionInfo != null)
            {
                wizardViewModel.SQLConnectionInfo.UpdateWhenEnterPage();
            }
        }

        private void MongoDb_Enter(object sender, RoutedEventArgs e)
        {
           
            var wizardViewModel = DataContext as ViewModels.QueryViewModel;
            // Same rule as the SQL Server page: in update mode an empty collection list triggers
            // ShowUpdateTable before the page refresh and OnTabEnter.
            if (wizardViewModel != null && wizardViewModel.IsUpdateMode && wizardViewModel.MongoDBConnectionInfo.CollectionList.Count == 0)
            {
                wizardViewModel.MongoDBConnectionInfo.ShowUpdateTable();
            }
            if (wizardViewModel != null && wizardViewModel.MongoDBConnectionInfo != null)
            {
                wizardViewModel.MongoDBConnectionInfo.UpdateWhenEnterPage();
            }
            if (wizardViewModel != null && wizardViewModel.MongoDBConnectionInfo != null)
            {
                wizardViewModel.MongoDBConnectionInfo.OnTabEnter();
            }
        }

        private void Mapping_Enter(object sender, RoutedEventArgs e)
        {
            var wizardViewModel = DataContext as ViewModels.QueryViewModel;
            if (wizardViewModel != null)
            {
                // Undo history is cleared before the column infos reload, so undo cannot step back
                // into the state from before the reload.
                mappingUserControl.ClearMappingUndo();
                wizardViewModel.MappingInfo.LoadMappingColumnInfos();
                mappingUserControl.HandleWhenScrollChange();
            }

        }

        private void InsertAndUpdate_Enter(object sender, RoutedEventArgs e)
        {
            var wizardViewModel = DataContext as ViewModels.QueryViewModel;
            if (wizardViewModel != null)
            {
                wizardViewModel.InsertAndUpdateInfo.LoadMappingColumnInfos();
            }
        }

        private void Wizard_Cancel(object sender, RoutedEventArgs e)
        {
            var wizardViewModel = DataContext as ViewModels.QueryViewModel;
            if (wizardViewModel != null)
            {
                wizardViewModel.Close();
            }
        }

        private void Wizard_Finish(object sender, Xceed.Wpf.Toolkit.Core.CancelRoutedEventArgs e)
        {
            var wizardViewModel = DataContext as ViewModels.QueryViewModel;
            if (wizardViewModel != null)
            {
                wizardViewModel.Finish();
            }
        }
        /// <summary>
        /// The step prefix is taken from the current description before it is rewritten, so
        /// repeated visits do not stack suffixes. For example, "Step 2 - Orders (insert)" becomes
        /// "Step 2", and then "Step 2 - &lt;current name&gt; (&lt;type in lower case&gt;)".
        /// InfoPage keeps its description unchanged.
        /// </summary>
        private void Wizard_PageChanged(object sender, RoutedEventArgs e)
        {
            var wizard = sender as Xceed.Wpf.Toolkit.Wizard;
            var wizardViewModel = DataContext as ViewModels.QueryViewModel;
            if(wizardViewModel != null)
            {
                wizardViewModel.CurrentPage = wizard.CurrentPage.Name;

                if(wizardViewModel.CurrentPage == "InfoPage")
                {
                    return;
                }

                var step = GetPageStep(wizard.CurrentPage.Description);
                wizard.CurrentPage.Description = string.Format("{0} - {1} ({2})", step, wizardViewModel.Query.Name, wizardViewModel.Query.QueryTypeText.ToLower());
            }
        }

        private void Mapping_Leave(object sender, RoutedEventArgs e)
        {
            var wizardViewModel = DataContext as ViewModels.QueryViewModel;
            if(wizardViewModel != null)
            {
                Models.MappingColumnInfo columnInfo;
                // On a duplicate, CheckDuppliceField returns true with the offending column in the
                // out parameter. Setting CurrentPage back to Mapping keeps the user on that page.
                if (wizardViewModel.MappingInfo.CheckDuppliceField(out columnInfo))
                {
                    Wizard.CurrentPage = Mapping;
                    System.Windows.Forms.MessageBox.Show(string.Format("Error: field index {0} is dupplice", columnInfo.Index), "Message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
        }

        /// <summary>
        /// Cuts at the first '-' and trims. "Step 3 - Sales (update)" gives "Step 3", while text
        /// with no '-' is returned whole.
        /// </summary>
        private string GetPageStep(string desc)
        {
            if(desc.Contains("-"))
            {
                return desc.Substring(0, desc.IndexOf("-")).Trim();
            }
            return desc;
        }

        /// <summary>
        /// Empties rootGrid and detaches the view model.
        /// </summary>
        public void Destroy()
        {
            rootGrid.Children.Clear();
            if (DataContext != null)
            {
                DataContext = null;
            }
        }
    }
}
