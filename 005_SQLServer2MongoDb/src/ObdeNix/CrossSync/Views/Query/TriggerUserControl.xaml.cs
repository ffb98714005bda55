/*
 * Lists one query's triggers for editing: DataContext is a clone of the query's TriggerModel, or a
 * new empty one, while _oldTriggerModel keeps the baseline that edits are compared against.
 * UpdateTrigger() exposes the edited list through Trigger only when it differs from that baseline.
 * PersistChanges writes straight to the query and its settings. Once loaded, the control registers
 * with the assistant registry, which can then add, update and persist triggers through the
 * collection-target members.
 */
using Newtonsoft.Json;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.Models;
using static ObdeNix.CrossSync.Models.TriggerModel;
using SQLServer2MongoDb.Helpers;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObdeNix.CrossSync.Views.Query
{
    /// <summary>
    /// Interaction logic for TriggerUserControl.xaml. The trigger list is the assistant's
    /// trigger collection while its window is open.
    /// </summary>
    public partial class TriggerUserControl : UserControl, IAssistantTriggerCollectionTarget, IAssistantContextProvider
    {
        /// <summary>
        /// Baseline for IsChanged: the query's own trigger model, or an empty one when the query
        /// has none.
        /// </summary>
        private TriggerModel _oldTriggerModel;

        public TriggerModel Trigger { get; private set; }

        /// <summary>
        /// The query whose triggers are listed.
        /// </summary>
        public QueryViewModel Query { get; private set; }

        public TriggerUserControl(QueryViewModel query)
        {
            InitializeComponent();
            Query = query;
            // Registration waits for Loaded, because Window.GetWindow only finds the hosting
            // window once the control is in it.
            Loaded += (s, e) => AssistantContextRegistry.RegisterWhileOpen(Window.GetWindow(this), this);

            if (query.Query.Trigger != null)
            {
                _oldTriggerModel = query.Query.Trigger;
            }
            else
            {
                _oldTriggerModel = new TriggerModel(false);
            }
            this.DataContext = query.Query.Trigger != null ? query.Query.Trigger.Clone(true) : new TriggerModel(true);
        }

        public void UpdateTrigger()
        {
            TriggerModel model = this.DataContext as TriggerModel;
            // Trigger stays null when nothing changed, so callers can tell there is nothing to
            // save.
            if (model != null && model.IsChanged(_oldTriggerModel))
            {
                Trigger = new TriggerModel(false);
                Trigger.CopyFrom(model);
            }
        }

        public AssistantContextInfo GetAssistantContext()
        {
            return new AssistantContextInfo { Query = Query, Module = "Trigger setting", TriggerCollectionTarget = this };
        }

        public bool IsAvailable { get { return IsVisible; } }

        public string CurrentFingerprint { get { return JsonConvert.SerializeObject(CurrentTriggers); } }

        public IEnumerable<TriggerInfoModel> CurrentTriggers { get { return (this.DataContext as TriggerModel).Triggers; } }

        public void AddTrigger(TriggerInfoModel trigger)
        {
            (this.DataContext as TriggerModel).AddTrigger(trigger);
        }

        /// <summary>
        /// Copies the trigger into the listed one with the id, as the Setting dialog does.
        /// </summary>
        public void UpdateTrigger(Guid triggerId, TriggerInfoModel trigger)
        {
            // The trigger is looked up by Id, and a missing one throws rather than being added.
            // The listed entry is updated in place, its detail is refreshed, and the script engine
            // receives the updated trigger.
            var listed = CurrentTriggers == null ? null : CurrentTriggers.FirstOrDefault(x => x.Id == triggerId);
            if (listed == null) throw new InvalidOperationException("The Trigger to update no longer exists.");
            listed.CopyFrom(trigger);
            listed.UpdateDetail();
            CSharpScriptEngine.UpdateTrigger(listed);
        }

        /// <summary>
        /// Saves the listed triggers to the query, as closing the dialog with changes does; the
        /// saved list becomes the baseline, so the close saves only later changes.
        /// </summary>
        public void PersistChanges()
        {
            // The saved model becomes both the query's trigger and the new baseline, so a later
            // UpdateTrigger() reports only edits made after this.
            var saved = new TriggerModel(false);
            saved.CopyFrom(this.DataContext as TriggerModel);
            Query.Query.Trigger = saved;
            // If saving fails, the query already holds the new trigger model, but the baseline is
            // left unchanged.
            if (!AppSetting.Instance.SaveSetting(Query)) throw new InvalidOperationException("The Query configuration could not be persisted.");
            _oldTriggerModel = saved;
        }

        private void TriggerDataGridView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete)
            {
                return;
            }
            // The Delete key is consumed even with no selection; every selected row is removed at
            // once.
            e.Handled = true;
            TriggerModel model = this.DataContext as TriggerModel;
            if (model != null)
            {
                model.DeleteTriggers(triggerDataGridView.SelectedItems);
            }
        }
    }
}
