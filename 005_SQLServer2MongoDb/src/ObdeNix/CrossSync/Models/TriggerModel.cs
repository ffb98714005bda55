/*
 * Holds the ordered, observable list of trigger definitions for a query and runs them at fixed
 * points of a sync run. UI instances, built with isUI true, wire commands to dialogs that add,
 * copy, edit and delete triggers. Each add or edit ends with SortTriggers, so non-zero Order
 * values stay ascending. Clone, CopyFrom and IsChanged let an edit copy be made, compared and
 * written back. At run time, IsNeedGetTriggerData tells the caller which phases have enabled
 * triggers and whether the full data set must be kept; each Execute method then walks the list in
 * its current order, picks enabled triggers whose TriggerTime matches its phase, dispatches on
 * TriggerType to the ExecuteTrigger methods, and logs a line before and after each one.
 */
using Newtonsoft.Json;
using ObdeNix.CrossSync.Views.Query;
using ObdeNix.CrossSync.Windows;
using SQLServer2MongoDb;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ObdeNix.CrossSync.Models
{
    public partial class TriggerModel : BaseModel
    {
        #region Properties

        /// <summary>
        /// Backing field that may be null; Clone, CopyFrom, IsChanged and the Execute methods
        /// handle a null list rather than assuming an empty one.
        /// </summary>
        private ObservableCollection<TriggerInfoModel> _triggers;
        /// <summary>
        /// Replacing the whole collection raises PropertyChanged for "Triggers", so bindings move
        /// to the new list. Adds and removes inside the list are reported by ObservableCollection
        /// itself.
        /// </summary>
        public ObservableCollection<TriggerInfoModel> Triggers { get => _triggers; set { _triggers = value; OnPropertyChanged("Triggers"); } }

        /// <summary>
        /// The commands and the owner window are kept out of Json serialization; they are runtime
        /// UI objects and are only set on UI instances.
        /// </summary>
        [JsonIgnore]
        public ICommand OnAddNewTriggerClick { get; set; }

        [JsonIgnore]
        public ICommand OnCopyTriggerClick { get; set; }

        [JsonIgnore]
        public ICommand OnDeleteTrigger { get; set; }

        [JsonIgnore]
        public ICommand OnSettingTrigger { get; set; }

        /// <summary>
        /// Owner passed to each dialog this model opens, both DialogWindow2 and CopyTriggerWindow.
        /// </summary>
        [JsonIgnore]
        public Window ParentWindow { get; set; }

        /// <summary>
        /// Keeps the mode given to the constructor, so CopyFrom creates its new TriggerInfoModel
        /// items in the same mode.
        /// </summary>
        private bool _isUI;

        #endregion

        #region ContructorMethod

        /// <summary>
        /// With isUI false none of the four commands is created and all stay null; only a UI
        /// instance can back the dialog buttons.
        /// </summary>
        public TriggerModel(bool isUI = false)
        {
            _isUI = isUI;
            if (isUI)
            {
                OnAddNewTriggerClick = new MyICommand(HandleAddNewTriggerClick);
            }

            if (isUI)
            {
                OnCopyTriggerClick = new MyICommand(HandleCopyTriggerClick);
            }

            if (isUI)
            {
                OnDeleteTrigger = new MyICommand<TriggerInfoModel>(HandleDeleteTriggerClick);
            }

            if (isUI)
            {
                OnSettingTrigger = new MyICommand<TriggerInfoModel>(HandleSettingTriggerClick);
            }
        }
        #endregion


        /// <summary>
        /// Builds a new collection and fills it with each item's own Clone, so adding or removing
        /// entries in the copy does not affect this list. When Triggers is null, the clone's list
        /// stays null. The isUI argument, not this instance's mode, decides whether the clone gets
        /// commands.
        /// </summary>
        public TriggerModel Clone(bool isUI)
        {
            var clone = new TriggerModel(isUI);
            if (Triggers != null)
            {
                clone.Triggers = new ObservableCollection<TriggerInfoModel>();
                foreach (TriggerInfoModel item in Triggers)
                {
                    var info = item.Clone();
                    // Id is assigned from the source after Clone, so each copy carries the same
                    // identifier as the item it came from.
                    info.Id = item.Id;
                    clone.Triggers.Add(info);
                }
            }
            return clone;
        }


        /// <summary>
        /// Replaces this list with copies of src's triggers. src itself must not be null, and a
        /// null src.Triggers sets this list to null.
        /// </summary>
        public void CopyFrom(TriggerModel src)
        {
            if (src.Triggers != null)
            {
                Triggers = new ObservableCollection<TriggerInfoModel>();
                foreach (var item in src.Triggers)
                {
                    // Each new item uses this model's _isUI and is filled through CopyFrom, so it
                    // keeps this instance's UI mode rather than the source's.
                    var info = new TriggerInfoModel(_isUI);
                    info.CopyFrom(item);
                    info.Id = item.Id;
                    Triggers.Add(info);
                }
            }
            else
            {
                Triggers = null;
            }
        }


        /// <summary>
        /// Returns true when the two lists differ in null-ness, in count, or in any item at the
        /// same index. The comparison is positional, so the same triggers in a different order are
        /// checked against different partners. Example: both null gives false; two here against
        /// three in src gives true at the count check.
        /// </summary>
        public bool IsChanged(TriggerModel src)
        {
            if (Triggers != null && src.Triggers == null)
            {
                return true;
            }
            if (Triggers == null && src.Triggers != null)
            {
                return true;
            }

            // Reaching this point with src.Triggers non-null means Triggers is also non-null,
            // because both mixed-null cases have already returned, so reading Count is safe.
            if (src.Triggers != null && Triggers.Count != src.Triggers.Count)
            {
                return true;
            }

            if (src.Triggers != null)
            {
                for (int i = 0; i < src.Triggers.Count; i++)
                {
                    // IsChanged is called on the src item, with this list's item at the same index
                    // as its argument.
                    if (src.Triggers[i].IsChanged(Triggers[i]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Entries whose Order is 0 are never moved by the second pass, so they stay wherever the
        /// first pass left them. Only non-zero orders are put in ascending order among themselves.
        /// </summary>
        /// <summary>
        /// Adds a finished trigger the way the Add Trigger dialog does: the list is created when
        /// missing and sorted by Order afterwards.
        /// </summary>
        public void AddTrigger(TriggerInfoModel trigger)
        {
            if (Triggers == null)
            {
                Triggers = new ObservableCollection<TriggerInfoModel>();
            }
            Triggers.Add(trigger);
            SortTriggers();
        }

        /// <summary>
        /// Sorts the list in place without replacing the collection, so bindings stay on the same
        /// instance. Count is read once, and neither pass changes the number of items.
        /// </summary>
        private void SortTriggers()
        {
            int c = Triggers.Count;
            // First pass: for each entry with a positive Order, every later entry is removed and
            // reinserted at the same index j. This leaves the sequence as it was, while each step
            // raises a Remove and an Add notification.
            for (int i = 0; i < c; i++)
            {
                if (Triggers[i].Order > 0)
                {
                    for (int j = i + 1; j < c; j++)
                    {
                        var info = Triggers[j];
                        Triggers.RemoveAt(j);
                        Triggers.Insert(j, info);
                    }
                }
            }


            // Second pass: for each non-zero entry at i, any later non-zero entry with a smaller
            // Order is swapped into position i, so after step i that position holds the smallest
            // non-zero Order from i onward. Zero entries are skipped as both i and j, so they keep
            // their indices. Example: orders [3,0,1,2]; i=0 swaps with j=2 to give [1,0,3,2]; i=2
            // swaps with j=3 to give [1,0,2,3]. Negative orders count as non-zero here.
            for (int i = 0; i < c; i++) // moving from first to last
            {
                if (Triggers[i].Order != 0) // if the i'th elem is not zero
                {
                    for (int j = i + 1; j < c; j++)
                    {
                        if (Triggers[j].Order != 0 && Triggers[i].Order > Triggers[j].Order) // if the next elem is not zero and lesser than the ith elem
                        {
                            var buf = Triggers[i]; // put the ith elem in a temporary buffer
                            // Setting an item through the indexer raises a Replace notification
                            // for each of the two positions.
                            Triggers[i] = Triggers[j]; // move next elem to current ith place
                            Triggers[j] = buf; // move ith elem in temporary buffer to next place
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Opens the Add New Trigger dialog with an empty TriggerInfoUserControl. The result is
        /// read in the Closed handler, which is attached before ShowCustom so it is in place
        /// however the window is shown.
        /// </summary>
        private void HandleAddNewTriggerClick()
        {
            var view = new TriggerInfoUserControl();
            DialogWindow2 dWindow = new DialogWindow2(view, "Add New Trigger", ParentWindow);
            view.Dialog = dWindow;

            dWindow.Closed += (sender, e) =>
            {
                // Runs on every close, before the null check, so the view's RemoveOpenInVSCodeFile
                // call happens whether or not a trigger came back.
                view.RemoveOpenInVSCodeFile();
                if (view.TriggerInfo != null)
                {
                    if (Triggers == null)
                    {
                        Triggers = new ObservableCollection<TriggerInfoModel>();
                    }

                    // The new trigger goes to the end first; after UpdateDetail, SortTriggers
                    // moves it to its place among non-zero orders, and with Order 0 it stays last.
                    Triggers.Add(view.TriggerInfo);
                    view.TriggerInfo.UpdateDetail();

                    SortTriggers();
                }
            };

            dWindow.ShowCustom(830, 630);
        }

        /// <summary>
        /// Works in two steps. CopyTriggerWindow receives the current list to pick from; only when
        /// it closes with a SelectedTrigger does a second dialog open, prefilled from that trigger.
        /// Closing the picker without a selection ends the flow.
        /// </summary>
        private void HandleCopyTriggerClick()
        {
            CopyTriggerWindow window = new CopyTriggerWindow(Triggers, ParentWindow);
            window.Closed += (copySender, copyEvent) =>
            {
                if (window.SelectedTrigger == null)
                {
                    return;
                }

                var view = new TriggerInfoUserControl(window.SelectedTrigger, true);
                DialogWindow2 dWindow = new DialogWindow2(view, "Copy Trigger", ParentWindow);
                view.Dialog = dWindow;

                dWindow.Closed += (sender, e) =>
                {
                    view.RemoveOpenInVSCodeFile();
                    if (view.TriggerInfo != null)
                    {
                        if (Triggers == null)
                        {
                            Triggers = new ObservableCollection<TriggerInfoModel>();
                        }

                        // Order is reset to 0 before adding. SortTriggers never moves a zero entry
                        // and never swaps a non-zero entry into a zero entry's slot, so the copy
                        // stays at the end of the list.
                        view.TriggerInfo.Order = 0;
                        Triggers.Add(view.TriggerInfo);
                        view.TriggerInfo.UpdateDetail();

                        SortTriggers();
                    }
                };

                dWindow.ShowCustom(830, 630);
            };

            window.ShowCustom();
        }

        /// <summary>
        /// Edits an existing trigger. The dialog works on the view's TriggerInfo, and only when it
        /// closes with a result are the values copied back into the object already in the list.
        /// That object keeps its identity and its position until SortTriggers runs.
        /// </summary>
        private void HandleSettingTriggerClick(TriggerInfoModel trigger)
        {
            var view = new TriggerInfoUserControl(trigger, false);
            DialogWindow2 dWindow = new DialogWindow2(view, "Setting Trigger", ParentWindow);
            view.Dialog = dWindow;

            dWindow.Closed += (sender, e) =>
            {
                view.RemoveOpenInVSCodeFile();
                if (view.TriggerInfo != null)
                {
                    trigger.CopyFrom(view.TriggerInfo);
                    trigger.UpdateDetail();
                    // CSharpScriptEngine.UpdateTrigger receives the updated object after
                    // UpdateDetail. DeleteTriggers makes the same call for each trigger before
                    // removing it.
                    CSharpScriptEngine.UpdateTrigger(trigger);

                    // Sorted again because the edit may have changed Order.
                    SortTriggers();
                }
            };

            dWindow.ShowCustom(830, 630);
        }

        /// <summary>
        /// Wraps the single row in an ArrayList, so deleting one row goes through DeleteTriggers
        /// and its confirmation prompt.
        /// </summary>
        private void HandleDeleteTriggerClick(TriggerInfoModel trigger)
        {
            var cols = new ArrayList();
            cols.Add(trigger);
            DeleteTriggers(cols);
        }

        /// <summary>
        /// Accepts any IList and ignores entries that are not TriggerInfoModel. Nothing happens,
        /// not even a prompt, when the list is null, empty, or holds no triggers.
        /// </summary>
        public void DeleteTriggers(IList selectedItems)
        {
            if (selectedItems == null || selectedItems.Count == 0)
            {
                return;
            }

            // Gathering into a separate list drops duplicates by Contains equality, so the prompt
            // shows the right count and the removal loop does not enumerate selectedItems while
            // Triggers shrinks.
            List<TriggerInfoModel> triggers = new List<TriggerInfoModel>();
            foreach (var item in selectedItems)
            {
                var c = item as TriggerInfoModel;
                if (c != null && !triggers.Contains(c))
                {
                    triggers.Add(c);
                }
            }

            if (triggers.Count == 0)
            {
                return;
            }

            // Example: three distinct triggers give "Are you sure you want to delete the 3
            // selected triggers?", while one trigger gives the singular text.
            var message = triggers.Count == 1 ? "Are you sure you want to delete this trigger?" : string.Format("Are you sure you want to delete the {0} selected triggers?", triggers.Count);
            if (MessageBox.Show(message, "Message", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var trigger in triggers)
                {
                    // Each trigger is checked against Triggers again, so entries not in this list,
                    // or a null list, are skipped.
                    if (Triggers != null && Triggers.Contains(trigger))
                    {
                        CSharpScriptEngine.UpdateTrigger(trigger);
                        Triggers.Remove(trigger);
                    }
                }
            }
        }

        /// <summary>
        /// Scans the triggers once and reports through out flags which phases have enabled triggers
        /// and what the run must prepare. Flags are only ever set to true, so one matching trigger
        /// is enough. The return value does not depend on the flags: it is true when some enabled
        /// trigger has a TriggerTime other than 1, 5 or 9. A list holding only an enabled
        /// TriggerTime 5 trigger returns false yet sets hasTriggerEachItem, so callers must read
        /// the flags even when the result is false.
        /// </summary>
        public bool IsNeedGetTriggerData(out bool isNeedStorageAllData
            , out bool hasTriggerEachItem
            , out bool hasTriggerBeforeEachItem
            , out bool hasTriggerBeforeSyncing
            , out bool hasTriggerAfterSyncing
            , out bool hasTriggerStartQuery
            , out bool hasTriggerCatchDataErr
            , out bool hasTriggerCatchAllErr
            , out bool hasTriggerFinish
            , out bool hasGetConnectionString
            , out bool hasTriggerSyncFolder
            , out bool hasTriggerBeforeExport
            , out bool hasTriggerDownloadGCPFile
            , out bool hasTriggerZipAndUnZipFile)
        {
            // Out parameters must be assigned on every path, including the early return below, so
            // all of them start as false.
            isNeedStorageAllData = false;
            hasTriggerEachItem = false;
            hasTriggerBeforeEachItem = false;
            hasTriggerBeforeSyncing = false;
            hasTriggerAfterSyncing = false;
            hasTriggerStartQuery = false;
            hasTriggerCatchDataErr = false;
            hasTriggerCatchAllErr = false;
            hasTriggerFinish = false;
            hasGetConnectionString = false;
            hasTriggerSyncFolder = false;
            hasTriggerBeforeExport = false;
            hasTriggerDownloadGCPFile = false;
            hasTriggerZipAndUnZipFile = false;

            if (Triggers == null || Triggers.Count == 0)
            {
                return false;
            }

            bool result = false;
            foreach (var item in Triggers)
            {
                // TriggerTime 1, 5 and 9 are the values handled by ExecuteBefore, ExecuteEachItem
                // and ExecuteBeforeEachItem, and triggers with those times never set the return
                // value.
                if (item.IsEnable && item.TriggerTime != 1 && item.TriggerTime != 5 && item.TriggerTime != 9)
                {
                    result = true;
                }

                // The DownloadGCP and ZipAndUnzip flags depend only on TriggerType and are set at
                // any TriggerTime.
                if (item.IsEnable && item.TriggerType == TriggerTypeEnum.DownloadGCP)
                {
                    hasTriggerDownloadGCPFile = true;
                }

                if (item.IsEnable && item.TriggerType == TriggerTypeEnum.ZipAndUnzip)
                {
                    hasTriggerZipAndUnZipFile = true;
                }
                
                // isNeedStorageAllData is set by a C# script at TriggerTime 4 (the
                // ExecuteAfterSyncing phase) or 10 whose Content contains "data.items". It is also
                // set by SendMail and API triggers at TriggerTime 2 or 4 whose text matches the
                // checks below.
                if (item.IsEnable && item.TriggerTime == 4 && item.TriggerType == TriggerTypeEnum.CSharpScript && item.TriggerCSharpScript != null && item.TriggerCSharpScript.Content != null && item.TriggerCSharpScript.Content.Contains("data.items"))
                {
                    isNeedStorageAllData = true;
                }

                if ((item.IsEnable && item.TriggerTime == 4) || (item.IsEnable && item.TriggerTime == 2))
                {
                    // For SendMail, ToMails or Body must contain both "data" and "return ", while
                    // SendStatus only needs "data". Example: a Body of "return data.count;" sets
                    // the flag, but "Hello data" does not.
                    if (item.TriggerType == TriggerTypeEnum.SendMail && item.TriggerSendMail != null && item.TriggerSendMail.ToMails != null && item.TriggerSendMail.ToMails.Contains("data") && item.TriggerSendMail.ToMails.Contains("return "))
                    {
                        isNeedStorageAllData = true;
                    }
                }

                if ((item.IsEnable && item.TriggerTime == 4) || (item.IsEnable && item.TriggerTime == 2))
                {
                    if (item.TriggerType == TriggerTypeEnum.SendMail && item.TriggerSendMail != null && item.TriggerSendMail.Body != null && item.TriggerSendMail.Body.Contains("data") && item.TriggerSendMail.Body.Contains("return "))
                    {
                        isNeedStorageAllData = true;
                    }
                }

                if ((item.IsEnable && item.TriggerTime == 4) || (item.IsEnable && item.TriggerTime == 2))
                {
                    if (item.TriggerType == TriggerTypeEnum.SendMail && item.TriggerSendMail != null && item.TriggerSendMail.SendStatus != null && item.TriggerSendMail.SendStatus.Contains("data"))
                    {
                        isNeedStorageAllData = true;
                    }
                }


                if (item.IsEnable && item.TriggerTime == 10 && item.TriggerType == TriggerTypeEnum.CSharpScript && item.TriggerCSharpScript != null && item.TriggerCSharpScript.Content != null && item.TriggerCSharpScript.Content.Contains("data.items"))
                {
                    isNeedStorageAllData = true;
                }

                // hasGetConnectionString covers more phases than isNeedStorageAllData: TriggerTime
                // 2, 4, 5 or 9, for SendMail or API triggers whose SendStatus contains "data".
                if ((item.IsEnable && item.TriggerTime == 4) || (item.IsEnable && item.TriggerTime == 2) || (item.IsEnable && item.TriggerTime == 5)
                    || (item.IsEnable && item.TriggerTime == 9))
                {
                    if (item.TriggerType == TriggerTypeEnum.SendMail && item.TriggerSendMail != null && item.TriggerSendMail.SendStatus != null && item.TriggerSendMail.SendStatus.Contains("data"))
                    {
                        hasGetConnectionString = true;
                    }
                }



                if ((item.IsEnable && item.TriggerTime == 4) || (item.IsEnable && item.TriggerTime == 2))
                {
                    if (item.TriggerType == TriggerTypeEnum.API && item.TriggerApi != null && item.TriggerApi.Body != null)
                    {
                        // For API triggers, the Body test does not look for "data"; any Body
                        // containing "throw new " or "return " sets isNeedStorageAllData.
                        if (item.TriggerApi.Body.Contains("throw new ") || item.TriggerApi.Body.Contains("return "))
                        {
                            isNeedStorageAllData = true;
                        }
                    }
                }

                if ((item.IsEnable && item.TriggerTime == 4) || (item.IsEnable && item.TriggerTime == 2))
                {
                    if (item.TriggerType == TriggerTypeEnum.API && item.TriggerApi != null && item.TriggerApi.SendStatus != null && item.TriggerApi.SendStatus.Contains("data"))
                    {
                        isNeedStorageAllData = true;
                    }
                }



                if ((item.IsEnable && item.TriggerTime == 4) || (item.IsEnable && item.TriggerTime == 2) || (item.IsEnable && item.TriggerTime == 5)
                    || (item.IsEnable && item.TriggerTime == 9))
                {
                    if (item.TriggerType == TriggerTypeEnum.API && item.TriggerApi != null && item.TriggerApi.SendStatus != null && item.TriggerApi.SendStatus.Contains("data"))
                    {
                        hasGetConnectionString = true;
                    }
                }

                // Each remaining flag pairs one TriggerTime value with a phase. The Execute
                // methods below use 1, 3, 4, 5, 6, 7 and 9 for the same phases as these flags.
                if (item.IsEnable && item.TriggerTime == 5)
                {
                    hasTriggerEachItem = true;
                }

                if (item.IsEnable && item.TriggerTime == 9)
                {
                    hasTriggerBeforeEachItem = true;
                }

                if (item.IsEnable && item.TriggerTime == 3)
                {
                    hasTriggerBeforeSyncing = true;
                }

                if (item.IsEnable && item.TriggerTime == 4)
                {
                    hasTriggerAfterSyncing = true;
                }

                if (item.IsEnable && item.TriggerTime == 1)
                {
                    hasTriggerStartQuery = true;
                }

                if (item.IsEnable && item.TriggerTime == 6)
                {
                    hasTriggerCatchDataErr = true;
                }

                if (item.IsEnable && item.TriggerTime == 7)
                {
                    hasTriggerCatchAllErr = true;
                }

                if (item.IsEnable && item.TriggerTime == 2)
                {
                    hasTriggerFinish = true;
                }

                if (item.IsEnable && item.TriggerTime == 8)
                {
                    hasTriggerSyncFolder = true;
                }
                if (item.IsEnable && item.TriggerTime == 10)
                {
                    hasTriggerBeforeExport = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs enabled TriggerTime 1 triggers in list order, which is the order SortTriggers
        /// leaves. customQueryFilter is passed by ref into the C# script, DownloadGCP, UploadGCP
        /// and ZipAndUnzip handlers, so a change made by one trigger reaches later triggers and the
        /// caller. The API and SendMail handlers get null allData. A TriggerType outside the switch
        /// is logged but does nothing.
        /// </summary>
        public void ExecuteBefore(QueryViewModel query, QueryServiceInfomation queryService, ExecTriggerData data, ref CustomQueryFilter customQueryFilter)
        {
            if (Triggers == null || Triggers.Count == 0)
            {
                return;
            }

            foreach (var item in Triggers)
            {
                if (item.IsEnable && item.TriggerTime == 1)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger query start: " + item.TriggerName));
                    switch (item.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            ExecuteTriggerApi(item, query, queryService, data, null);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            ExecuteTriggerCSharpScript(item, query, queryService, data, null, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.File:
                            ExecuteTriggerFile(item, query, data, queryService);
                            break;
                        case TriggerTypeEnum.SendMail:
                            ExecuteTriggerSendMail(item, query, queryService, data, null);
                            break;
                        case TriggerTypeEnum.DownloadGCP:
                            ExecuteTriggerDownloadGCP(item, query, queryService, data, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.UploadGCP:
                            ExecuteTriggerUploadGCP(item, query, queryService, data, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.ZipAndUnzip:
                            ExecuteTriggerZipAndUnZip(item, query, queryService, data, ref customQueryFilter);
                            break;
                    }
                    query.AddLog(LogItem.Normal("----- Execute trigger query start done!"));
                }
            }
        }

        /// <summary>
        /// Same dispatch for TriggerTime 3, except that data and allData are untyped and
        /// customQueryFilter is a value parameter. Passing it by ref hands over this method's local
        /// copy, so a change reaches later triggers in this call but not the caller.
        /// </summary>
        public void ExecuteBeforeSyncing(QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, CustomQueryFilter customQueryFilter)
        {
            if (Triggers == null || Triggers.Count == 0)
            {
                return;
            }

            foreach (var item in Triggers)
            {
                if (item.IsEnable && item.TriggerTime == 3)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger before syncing: " + item.TriggerName));
                    switch (item.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            ExecuteTriggerApi(item, query, queryService, data, allData);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            ExecuteTriggerCSharpScript(item, query, queryService, data, allData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.File:
                            ExecuteTriggerFile(item, query, data, queryService);
                            break;
                        case TriggerTypeEnum.SendMail:
                            ExecuteTriggerSendMail(item, query, queryService, data, allData);
                            break;
                        case TriggerTypeEnum.DownloadGCP:
                            // The GCP and zip handlers take ExecTriggerData; the as cast gives
                            // them null instead of throwing when data is another type.
                            ExecuteTriggerDownloadGCP(item, query, queryService, data as ExecTriggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.UploadGCP:
                            ExecuteTriggerUploadGCP(item, query, queryService, data as ExecTriggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.ZipAndUnzip:
                            ExecuteTriggerZipAndUnZip(item, query, queryService, data as ExecTriggerData, ref customQueryFilter);
                            break;
                    }
                    query.AddLog(LogItem.Normal("----- Execute trigger before syncing done!"));
                }
            }
        }

        /// <summary>
        /// Same as ExecuteBeforeSyncing but for TriggerTime 4; a filter change made here also stays
        /// within this call.
        /// </summary>
        public void ExecuteAfterSyncing(QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, CustomQueryFilter customQueryFilter)
        {
            if (Triggers == null || Triggers.Count == 0)
            {
                return;
            }

            foreach (var item in Triggers)
            {
                if (item.IsEnable && item.TriggerTime == 4)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger after syncing: " + item.TriggerName));
                    switch (item.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            ExecuteTriggerApi(item, query, queryService, data, allData);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            ExecuteTriggerCSharpScript(item, query, queryService, data, allData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.File:
                            ExecuteTriggerFile(item, query, data, queryService);
                            break;
                        case TriggerTypeEnum.SendMail:
                            ExecuteTriggerSendMail(item, query, queryService, data, allData);
                            break;
                        case TriggerTypeEnum.DownloadGCP:
                            ExecuteTriggerDownloadGCP(item, query, queryService, data as ExecTriggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.UploadGCP:
                            ExecuteTriggerUploadGCP(item, query, queryService, data as ExecTriggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.ZipAndUnzip:
                            ExecuteTriggerZipAndUnZip(item, query, queryService, data as ExecTriggerData, ref customQueryFilter);
                            break;
                    }
                    query.AddLog(LogItem.Normal("----- Execute trigger after syncing done!"));
                }
            }
        }

        /// <summary>
        /// Runs enabled TriggerTime 5 triggers for one row. customQueryFilter starts as null on
        /// each call, is shared only among this row's triggers, and is then dropped.
        /// </summary>
        public void ExecuteEachItem(QueryViewModel query, QueryServiceInfomation queryService, QueryServiceInfomation.RowInfo rowInfo, ExecTriggerData triggerData)
        {
            if (Triggers == null || Triggers.Count == 0)
            {
                return;
            }

            CustomQueryFilter customQueryFilter = null;

            foreach (var item in Triggers)
            {
                if (item.IsEnable && item.TriggerTime == 5)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger each item sync: " + item.TriggerName));
                    switch (item.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            // ForceStop is reset to false before every dispatched trigger, so each
                            // one starts with it cleared whatever the previous trigger or row
                            // left.
                            query.ForceStop = false;
                            // The API and File handlers get null data here and see the row only
                            // through rowInfo. The C# script and SendMail handlers also receive
                            // triggerData.
                            ExecuteTriggerApi(item, query, queryService, null, null, rowInfo);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            query.ForceStop = false;
                            ExecuteTriggerCSharpScript(item, query, queryService, triggerData, null, ref customQueryFilter, rowInfo);
                            break;
                        case TriggerTypeEnum.File:
                            query.ForceStop = false;
                            ExecuteTriggerFile(item, query, null, queryService, rowInfo);
                            break;
                        case TriggerTypeEnum.SendMail:
                            query.ForceStop = false;
                            ExecuteTriggerSendMail(item, query, queryService, triggerData, null, rowInfo);
                            break;
                        case TriggerTypeEnum.DownloadGCP:
                            query.ForceStop = false;
                            ExecuteTriggerDownloadGCP(item, query, queryService, triggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.UploadGCP:
                            query.ForceStop = false;
                            ExecuteTriggerUploadGCP(item, query, queryService, triggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.ZipAndUnzip:
                            query.ForceStop = false;
                            ExecuteTriggerZipAndUnZip(item, query, queryService, triggerData, ref customQueryFilter);
                            break;
                    }
                    query.AddLog(LogItem.Normal("-----  Execute trigger each item sync done!"));
                }
            }
        }

        /// <summary>
        /// Mirrors ExecuteEachItem for TriggerTime 9, with the same ForceStop reset and the same
        /// per-call null filter.
        /// </summary>
        public void ExecuteBeforeEachItem(QueryViewModel query, QueryServiceInfomation queryService, QueryServiceInfomation.RowInfo rowInfo, ExecTriggerData triggerData)
        {
            if (Triggers == null || Triggers.Count == 0)
            {
                return;
            }

            CustomQueryFilter customQueryFilter = null;
            foreach (var item in Triggers)
            {
                if (item.IsEnable && item.TriggerTime == 9)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger before each item sync: " + item.TriggerName));
                    switch (item.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            query.ForceStop = false;
                            ExecuteTriggerApi(item, query, queryService, null, null, rowInfo);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            query.ForceStop = false;
                            ExecuteTriggerCSharpScript(item, query, queryService, triggerData, null, ref customQueryFilter, rowInfo);
                            break;
                        case TriggerTypeEnum.File:
                            query.ForceStop = false;
                            ExecuteTriggerFile(item, query, null, queryService, rowInfo);
                            break;
                        case TriggerTypeEnum.SendMail:
                            query.ForceStop = false;
                            ExecuteTriggerSendMail(item, query, queryService, triggerData, null, rowInfo);
                            break;
                        case TriggerTypeEnum.DownloadGCP:
                            query.ForceStop = false;
                            ExecuteTriggerDownloadGCP(item, query, queryService, triggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.UploadGCP:
                            query.ForceStop = false;
                            ExecuteTriggerUploadGCP(item, query, queryService, triggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.ZipAndUnzip:
                            query.ForceStop = false;
                            ExecuteTriggerZipAndUnZip(item, query, queryService, triggerData, ref customQueryFilter);
                            break;
                    }
                    query.AddLog(LogItem.Normal("-----  Execute trigger before each item sync done!"));
                }
            }
        }

        /// <summary>
        /// Runs enabled TriggerTime 7 triggers, handling only the API, C# script, File and SendMail
        /// types; DownloadGCP, UploadGCP and ZipAndUnzip triggers at this time produce just the two
        /// log lines. ForceStop is not touched here, and every handler, File included, receives
        /// triggerData.
        /// </summary>
        public void ExecuteWhenError(QueryViewModel query, QueryServiceInfomation queryService, ExecTriggerData triggerData, QueryServiceInfomation.RowInfo rowInfo)
        {
            if (Triggers == null || Triggers.Count == 0)
            {
                return;
            }

            CustomQueryFilter customQueryFilter = null;
            foreach (var item in Triggers)
            {
                if (item.IsEnable && item.TriggerTime == 7)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger when an error: " + item.TriggerName));
                    switch (item.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            ExecuteTriggerApi(item, query, queryService, triggerData, null, rowInfo);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            ExecuteTriggerCSharpScript(item, query, queryService, triggerData, null, ref customQueryFilter, rowInfo);
                            break;
                        case TriggerTypeEnum.File:
                            ExecuteTriggerFile(item, query, triggerData, queryService, rowInfo);
                            break;
                        case TriggerTypeEnum.SendMail:
                            ExecuteTriggerSendMail(item, query, queryService, triggerData, null, rowInfo);
                            break;
                    }
                    query.AddLog(LogItem.Normal("-----  Execute trigger when an error done!"));
                }
            }
        }

        /// <summary>
        /// Same as ExecuteWhenError but for TriggerTime 6, with the same log text and the same
        /// handled types.
        /// </summary>
        public void ExecuteWhenDataError(QueryViewModel query, QueryServiceInfomation queryService, ExecTriggerData triggerData, QueryServiceInfomation.RowInfo rowInfo)
        {
            if (Triggers == null || Triggers.Count == 0)
            {
                return;
            }

            CustomQueryFilter customQueryFilter = null;
            foreach (var item in Triggers)
            {
                if (item.IsEnable && item.TriggerTime == 6)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger when an error: " + item.TriggerName));
                    switch (item.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            ExecuteTriggerApi(item, query, queryService, triggerData, null, rowInfo);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            ExecuteTriggerCSharpScript(item, query, queryService, triggerData, null, ref customQueryFilter, rowInfo);
                            break;
                        case TriggerTypeEnum.File:
                            ExecuteTriggerFile(item, query, triggerData, queryService, rowInfo);
                            break;
                        case TriggerTypeEnum.SendMail:
                            ExecuteTriggerSendMail(item, query, queryService, triggerData, null, rowInfo);
                            break;
                    }
                    query.AddLog(LogItem.Normal("-----  Execute trigger when an error done!"));
                }
            }
        }
    }

}
