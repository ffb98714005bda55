/*
 * Lists the files a query has synced, with their sync times, and lets the user filter the list,
 * remove single entries, empty the list, or clear the stored sync history. The constructor fills
 * two collections from the given file list and time map: SyncedFiles keeps the full set and
 * DisplaySyncedFiles the filtered set shown to the user. It also loads the two save flags from the
 * query's detail settings, looked up by queryId. Button_Click_2 is the only handler that changes
 * the stored settings and saves them. The other handlers change only the view model, which callers
 * reach through ViewModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for SyncedFilesWindow.xaml
    /// </summary>
    public partial class SyncedFilesWindow : Window
    {
        /// <summary>
        /// Each setter raises a change notification, so assigning a new collection or flag updates
        /// the bindings.
        /// </summary>
        public class SyncedFilesWindowViewModel : BaseViewModel
        {
            private ObservableCollection<SyncedFileModel> _syncedFiles = new ObservableCollection<SyncedFileModel>();
            public ObservableCollection<SyncedFileModel> SyncedFiles
            {
                get { return _syncedFiles; }
                set
                {
                    _syncedFiles = value;
                    OnPropertyChanged("SyncedFiles");
                }
            }

            private ObservableCollection<SyncedFileModel> _displaySyncedFiles = new ObservableCollection<SyncedFileModel>();
            public ObservableCollection<SyncedFileModel> DisplaySyncedFiles
            {
                get { return _displaySyncedFiles; }
                set
                {
                    _displaySyncedFiles = value;
                    OnPropertyChanged("DisplaySyncedFiles");
                }
            }

            /// <summary>
            /// Both flags default to true; the constructor overwrites them only when settings exist
            /// for the query.
            /// </summary>
            private bool _saveFileSynced = true;
            public bool SaveFileSynced 
            {
                get { return _saveFileSynced; }
                set
                {
                    _saveFileSynced = value;
                    OnPropertyChanged("SaveFileSynced");
                }
            }

            private bool _saveFileSyncedToMemory = true;
            public bool SaveFileSyncedToMemory
            {
                get { return _saveFileSyncedToMemory; }
                set
                {
                    _saveFileSyncedToMemory = value;
                    OnPropertyChanged("SaveFileSyncedToMemory");
                }
            }
        }

        public class SyncedFileModel : BaseModel
        {
            /// <summary>
            /// One-based position set by the constructor; removing entries does not renumber the
            /// rest.
            /// </summary>
            private int _index = 1;
            public int Index
            {
                get { return _index; }
                set
                {
                    _index = value;
                    OnPropertyChanged("Index");
                }
            }

            private string _filePath;
            public string FilePath
            {
                get { return _filePath; }
                set
                {
                    _filePath = value;
                    OnPropertyChanged("FilePath");
                }
            }

            /// <summary>
            /// Sync time text taken from the time map, or "NONE" when the file has no entry there.
            /// </summary>
            private string _time;
            public string Time
            {
                get { return _time; }
                set
                {
                    _time = value;
                    OnPropertyChanged("Time");
                }
            }
        }

        private SyncedFilesWindowViewModel _viewModel;
        public SyncedFilesWindowViewModel ViewModel
        {
            get { return _viewModel; }
        }

        /// <summary>
        /// The query whose stored settings Button_Click_2 clears.
        /// </summary>
        private Guid _queryId = Guid.Empty;
        public SyncedFilesWindow(List<string> fileSynceds, Dictionary<string, string> fileTimeSynceds, Guid queryId)
        {
            Owner = Global.MainWindow;
            InitializeComponent();

            _viewModel = new SyncedFilesWindowViewModel();
            if (fileSynceds != null)
            {
                // Numbers entries in list order, e.g. files a and b get Index 1 and 2.
                int count = 1;
                foreach (string file in fileSynceds)
                {
                    string time = "NONE";
                    if (fileTimeSynceds != null && fileTimeSynceds.ContainsKey(file))
                    {
                        time = fileTimeSynceds[file];
                    }

                    // Separate objects go into each list, so at first a displayed entry is not the
                    // same instance as its full-list entry.
                    _viewModel.SyncedFiles.Add(new SyncedFileModel() { FilePath = file, Index = count, Time = time });
                    _viewModel.DisplaySyncedFiles.Add(new SyncedFileModel() { FilePath = file, Index = count, Time = time });
                    count++;
                }
            }

            _queryId = queryId;
            // When no settings exist for the id, both save flags keep their default of true.
            QueryDetailModel currentDetailModel = AppSetting.Instance.GetQueryDetailSettingWithoutLock(queryId);
            if (currentDetailModel != null)
            {
                _viewModel.SaveFileSynced = currentDetailModel.SaveFilesSynced;
                _viewModel.SaveFileSyncedToMemory = currentDetailModel.SaveFileSyncedToMemory;
            }

            this.DataContext = _viewModel;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null) { return; }

            // The row's model arrives through the button's Tag; anything else is ignored.
            SyncedFileModel selectedFile = button.Tag as SyncedFileModel;
            if (selectedFile == null) { return; }

            // Matches by FilePath because the clicked entry may be a copy. Only the first match is
            // removed, so other entries with the same path stay.
            List<SyncedFileModel> files = _viewModel.SyncedFiles.Where(x => x.FilePath == selectedFile.FilePath).ToList();
            if (files.Count > 0)
            {
                _viewModel.SyncedFiles.Remove(files[0]);
                // Removes the clicked instance itself from the displayed list.
                _viewModel.DisplaySyncedFiles.Remove(selectedFile);
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Runs only on Enter and compares trimmed text in lower case, so the search
                // ignores case.
                string searchKey = (sender as TextBox).Text.Trim().ToLower();
                // An empty search restores the full list only when the counts differ. After that,
                // DisplaySyncedFiles holds the SyncedFiles instances themselves.
                if (searchKey.Length == 0 && _viewModel.SyncedFiles.Count != _viewModel.DisplaySyncedFiles.Count)
                {
                    _viewModel.DisplaySyncedFiles.Clear();
                    foreach (var item in _viewModel.SyncedFiles)
                    {
                        _viewModel.DisplaySyncedFiles.Add(item);
                    }
                }
                else if (searchKey.Length > 0)
                {
                    _viewModel.DisplaySyncedFiles.Clear();
                    foreach (var item in _viewModel.SyncedFiles)
                    {
                        // Substring match, e.g. key "log" keeps "data/Log1.csv" because both sides
                        // are lowercased.
                        if (item.FilePath.ToLower().Contains(searchKey))
                        {
                            _viewModel.DisplaySyncedFiles.Add(item);
                        }
                    }
                }
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Confirms only when the full list has entries. It empties both lists but leaves the
            // stored settings as they are.
            if (_viewModel.SyncedFiles.ToList().Count > 0)
            {
                if (MessageBox.Show("Are you sure you want to delete all synced files?", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    _viewModel.SyncedFiles.Clear();
                    _viewModel.DisplaySyncedFiles.Clear();
                }
            }
        }

        /// <summary>
        /// Clears the synced-file lists stored in the query settings, those kept in memory and
        /// this window's, and saves them, so closing the window doesn't write them back.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                QueryDetailModel setting = AppSetting.Instance.GetQueryDetailSettingWithoutLock(_queryId);
                // A missing setting or a null list makes these false, so the matching Clear calls
                // below are skipped.
                bool hasFileSynced = setting != null && setting.FilesSynced != null;
                bool hasFilesTimeSynced = setting != null && setting.FilesTimeSynced != null;

                // Asks for confirmation only when at least one stored or in-memory list has entries; with
                // nothing to clear it does nothing.
                if ((hasFileSynced && setting.FilesSynced.Count > 0) || (hasFilesTimeSynced && setting.FilesTimeSynced.Count > 0) || (setting != null && setting.RuntimeSyncedFiles.Count > 0))
                {
                    if (MessageBox.Show("Are you sure you want to clear all synced files?", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                    {
                        if (hasFileSynced)
                            setting.FilesSynced.Clear();

                        if (hasFilesTimeSynced)
                            setting.FilesTimeSynced.Clear();
                        setting.RuntimeSyncedFiles.Clear();
                        _viewModel.SyncedFiles.Clear();
                        _viewModel.DisplaySyncedFiles.Clear();

                        // Flags the settings as changed before asking AppSetting to save this
                        // query's details.
                        setting.HasChanged = true;
                        AppSetting.Instance.SaveDetailQuery(_queryId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the lookup, clearing or saving is shown in a message box instead
                // of propagating.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
