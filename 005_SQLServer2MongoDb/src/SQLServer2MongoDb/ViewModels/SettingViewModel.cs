using ObdeNix.CrossSync.AI.Apply;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.AI.Models;
using ObdeNix.CrossSync.AI.Security;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.ViewModels;
using ObdeNix.CrossSync.Views.AI;
using ObdeNix.CrossSync.Windows;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Interfaces;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace SQLServer2MongoDb.ViewModels
{
    /// <summary>
    /// View model of SettingUserControl: the general settings (GeneralSetting, saved to
    /// general.release.conf), the connections the jobs use (changed for many jobs at once by the
    /// control), the global functions and the AI provider profiles.
    /// </summary>
    public class SettingViewModel : BaseViewModel, IDialogContent, IAssistantGlobalFunctionCollectionTarget
    {
        private string _searchText = "";

        /// <summary>
        /// The window hosting the control; owner of the windows opened from here. Null when the
        /// control is shown without one.
        /// </summary>
        public DialogWindow Dialog { get; set; }

        public SettingModel SettingData
        {
            get { return GeneralSetting.Instance.SettingData; }
        }

        public ObservableCollection<ChangeConnectionModel> ConnectionList { get; } = new ObservableCollection<ChangeConnectionModel>();

        public ObservableCollection<GlobalFunctionModel> GlobalFunctions { get; } = new ObservableCollection<GlobalFunctionModel>();

        public ICommand OnSave { get; set; }
        public ICommand OnClose { get; set; }
        public ICommand OnAddGlobalFunction { get; set; }
        public ICommand OnAddAiProvider { get; set; }
        public ICommand OnEditAiProvider { get; set; }
        public ICommand OnDeleteAiProvider { get; set; }

        public Action OnCloseClick { get; set; }
        public Action OnYesClick { get; set; }
        public bool ConfirmWhenClose
        {
            get { return false; }
        }

        public SettingViewModel()
        {
            OnSave = new MyICommand(HandleSave);
            OnClose = new MyICommand(() => OnCloseClick?.Invoke());
            OnAddGlobalFunction = new MyICommand(HandleAddGlobalFunction);
            OnAddAiProvider = new MyICommand(() => HandleEditAiProvider(null));
            OnEditAiProvider = new MyICommand<AiProviderProfileModel>(HandleEditAiProvider);
            OnDeleteAiProvider = new MyICommand<AiProviderProfileModel>(HandleDeleteAiProvider);
            SearchGlobalFunction("");
        }

        private void HandleSave()
        {
            GeneralSetting.Instance.Save();
            OnYesClick?.Invoke();
        }

        /// <summary>
        /// One row per distinct source (type, server, database) and per distinct destination
        /// (type, connection, database), each listing the jobs that use it, all ticked.
        /// </summary>
        public void LoadConnectionList()
        {
            ConnectionList.Clear();
            foreach (var query in Global.LayoutViewModel.QueryTabs)
            {
                var src = query.SQLConnectionInfo;
                if (src != null)
                {
                    var row = FindOrAdd(src.ServerType, "Source: " + src.DatabaseName, src.ServerName, false);
                    if (row.SrcConnection == null)
                        row.SrcConnection = src;
                    row.QueryList.Add(new OperationComboboxItemList<Guid>(query.Query.Name, query.Query.Id, true));
                }
                var dest = query.MongoDBConnectionInfo;
                if (dest != null)
                {
                    var row = FindOrAdd(dest.ServerType, "Destination: " + dest.DatabaseName, dest.ConnectionString, true);
                    if (row.DestConnection == null)
                        row.DestConnection = dest;
                    row.QueryList.Add(new OperationComboboxItemList<Guid>(query.Query.Name, query.Query.Id, true));
                }
            }
        }

        private ChangeConnectionModel FindOrAdd(int type, string detail, string location, bool isDestination)
        {
            var row = ConnectionList.FirstOrDefault(x => x.TypeVal == type && x.Detail == detail && x.Location == location
                && (x.DestConnection != null) == isDestination);
            if (row == null)
            {
                row = new ChangeConnectionModel() { TypeVal = type, Detail = detail, Location = location };
                ConnectionList.Add(row);
            }
            return row;
        }

        /// <summary>
        /// Shows the global functions whose name or function names contain the (lower-case)
        /// text; an empty text shows them all.
        /// </summary>
        public void SearchGlobalFunction(string text)
        {
            _searchText = text ?? "";
            CurrentFingerprint = GlobalFunctionApplyCoordinator.Fingerprint(SettingData.GlobalFunctions);
            GlobalFunctions.Clear();
            foreach (var item in SettingData.GlobalFunctions)
            {
                if (_searchText.Length == 0
                    || (item.Name != null && item.Name.ToLower().Contains(_searchText))
                    || item.Functions.Any(x => x.ToLower().Contains(_searchText)))
                {
                    GlobalFunctions.Add(item);
                }
            }
        }

        // The global function list as the assistant's collection. The assistant saves a change
        // first (GlobalFunctionApplyCoordinator.ApplyPersistent) and then hands it here, so
        // these show the saved list again; the fingerprint is the saved list's as last shown.
        public bool IsAvailable { get { return Dialog != null && Dialog.IsVisible; } }

        public string CurrentFingerprint { get; private set; }

        public List<GlobalFunctionModel> CurrentFunctions { get { return SettingData.GlobalFunctions; } }

        public void AddFunction(GlobalFunctionModel function) { SearchGlobalFunction(_searchText); }

        public void UpdateFunction(string functionId, GlobalFunctionModel function) { SearchGlobalFunction(_searchText); }

        public void DeleteFunction(string functionId) { SearchGlobalFunction(_searchText); }

        private void HandleAddGlobalFunction()
        {
            var window = new GlobalFunctionWindow(Dialog);
            window.OnSave = (name, code, close) =>
            {
                var model = new GlobalFunctionModel() { Id = Guid.NewGuid().ToString(), Name = name, Code = code };
                model.UpdateFunctions();
                SettingData.GlobalFunctions.Add(model);
                SaveGlobalFunctions();
                close();
            };
            window.Show();
        }

        public void HandleEditGlobalFunction(GlobalFunctionModel model)
        {
            var window = new GlobalFunctionWindow(Dialog, model);
            window.OnSave = (name, code, close) =>
            {
                model.Name = name;
                model.Code = code;
                model.UpdateFunctions();
                SaveGlobalFunctions();
                close();
            };
            window.Show();
        }

        public void HandleDeleteGlobalFunction(GlobalFunctionModel model)
        {
            SettingData.GlobalFunctions.Remove(model);
            SaveGlobalFunctions();
        }

        public void HandleViewGlobalFunction(GlobalFunctionModel model)
        {
            new ViewQueryUsingGlobalFunction(Dialog, model).ShowDialog();
        }

        /// <summary>
        /// Compiled scripts are dropped so later runs compile against the new function code.
        /// </summary>
        private void SaveGlobalFunctions()
        {
            GeneralSetting.Instance.Save();
            CSharpScriptEngine.ResetAll();
            SearchGlobalFunction(_searchText);
        }

        /// <summary>
        /// The profile is edited on a copy in AiProviderProfileUserControl; on Save the copy takes
        /// the original's place (or is added), a typed or cleared key goes to the secret store
        /// under the profile's credential, and the settings are saved.
        /// </summary>
        private void HandleEditAiProvider(AiProviderProfileModel profile)
        {
            var viewModel = new AiProviderProfileViewModel(profile, profile != null && AiSecretStore.Instance.HasSecret(profile.CredentialId));
            var dialog = new DialogWindow(new AiProviderProfileUserControl() { DataContext = viewModel }, "AI provider", Dialog);
            if (!dialog.ShowCustomDialog(0.6f, 0.7f))
                return;
            if (viewModel.ClearApiKey || !string.IsNullOrWhiteSpace(viewModel.ApiKey))
            {
                AiSecretStore.Instance.ApplyChanges(new Dictionary<string, string>() { { viewModel.Profile.CredentialId, viewModel.ApiKey } }, null);
            }
            if (SettingData.AiProviderProfiles == null)
                SettingData.AiProviderProfiles = new ObservableCollection<AiProviderProfileModel>();
            int index = profile == null ? -1 : SettingData.AiProviderProfiles.IndexOf(profile);
            if (index < 0)
                SettingData.AiProviderProfiles.Add(viewModel.Profile);
            else
                SettingData.AiProviderProfiles[index] = viewModel.Profile;
            GeneralSetting.Instance.Save();
        }

        private void HandleDeleteAiProvider(AiProviderProfileModel profile)
        {
            SettingData.AiProviderProfiles.Remove(profile);
            AiSecretStore.Instance.ApplyChanges(null, new[] { profile.CredentialId });
            GeneralSetting.Instance.Save();
        }
    }
}
