using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Helpers;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObdeNix.CrossSync.Views.Query
{
    /// <summary>
    /// Interaction logic for TriggerUserControl.xaml
    /// </summary>
    public partial class TriggerUserControl : UserControl
    {
        private TriggerModel _oldTriggerModel;

        public TriggerModel Trigger { get; private set; }

        public TriggerUserControl(QueryViewModel query)
        {
            InitializeComponent();

            // Without an existing trigger, an empty model is the baseline, so UpdateTrigger
            // reports a result only if something was filled in.
            if (query.Query.Trigger != null)
            {
                _oldTriggerModel = query.Query.Trigger;
            }
            else
            {
                _oldTriggerModel = new TriggerModel(false);
            }
            // Editing a clone keeps the query's trigger unchanged until the caller reads Trigger.
            this.DataContext = query.Query.Trigger != null ? query.Query.Trigger.Clone(true) : new TriggerModel(true);
        }

        public void UpdateTrigger()
        {
            TriggerModel model = this.DataContext as TriggerModel;
            // Trigger stays null when nothing changed.
            if (model != null && model.IsChanged(_oldTriggerModel))
            {
                Trigger = new TriggerModel(false);
                Trigger.CopyFrom(model);
            }
        }

        private void TriggerDataGridView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete)
            {
                return;
            }
            // Marking Delete as handled stops the grid's own row removal. Deletion goes only
            // through the model.
            e.Handled = true;
            TriggerModel model = this.DataContext as TriggerModel;
            if (model != null)
            {
                model.DeleteTriggers(triggerDataGridView.SelectedItems);
            }
        }
    }
}
