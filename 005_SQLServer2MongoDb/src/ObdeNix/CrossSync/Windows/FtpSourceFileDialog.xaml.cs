/*
 * Lets the user browse an FTP server and pick one source file for the Excel, CSV or JSON server
 * type, then downloads that file to a local preview copy. The window forwards load, button and
 * tree events to a private view model. The view model lists folders lazily on background threads
 * with FtpWebRequest and parses each listing line. Connecting, picking a saved connection taken
 * from other open query tabs, and confirming each replace the previous preview file with a fresh
 * download in its own temp folder. ShowCustomDialog returns the connection details and paths after
 * a successful OK, or null after removing the preview otherwise.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using SQLServer2MongoDb.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace ObdeNix.CrossSync.Windows
{
    public partial class FtpSourceFileDialog : Window
    {
        private readonly ViewModel _viewModel;
        /// <summary>
        /// Set only after PrepareSelectedFile succeeds in OkButton_Click; closing the window in any
        /// other way leaves it false.
        /// </summary>
        private bool _accepted;

        public FtpSourceFileDialog(int serverType, string address, string userName, string passWord, string remoteFilePath, SQLConnectionModelUI currentConnection)
        {
            InitializeComponent();
            _viewModel = new ViewModel(serverType, address, userName, passWord, remoteFilePath, currentConnection);
            DataContext = _viewModel;
        }

        /// <summary>
        /// On cancel, the preview file is deleted and null is returned. On accept, the preview file
        /// stays on disk and its path is handed to the caller.
        /// </summary>
        public FtpSourceFileResult ShowCustomDialog()
        {
            ShowDialog();
            if (!_accepted)
            {
                _viewModel.DeletePreviewFile();
                return null;
            }

            return new FtpSourceFileResult()
            {
                Address = _viewModel.Address,
                UserName = _viewModel.UserName,
                PassWord = _viewModel.PassWord,
                RemoteFilePath = _viewModel.SelectedRemoteFilePath,
                PreviewFilePath = _viewModel.PreviewFilePath
            };
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Connects automatically only when the constructor supplied a non-blank address.
            if (!string.IsNullOrWhiteSpace(_viewModel.Address))
            {
                await _viewModel.Connect();
            }
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.Connect();
        }

        private void ChooseFTPConnection_Click(object sender, MouseButtonEventArgs e)
        {
            _viewModel.ChooseFTPConnection();
        }

        private async void TreeView_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanded is a routed event, so expansions of nested items also arrive here;
            // OriginalSource identifies the item that actually opened.
            if (!(e.OriginalSource is TreeViewItem treeViewItem))
            {
                return;
            }

            // Files and already listed folders are ignored, so each folder is fetched at most
            // once; a folder whose load failed keeps IsLoaded false and is retried on the next
            // expansion.
            if (!(treeViewItem.Header is FtpBrowserItem folder) || folder.IsFile || folder.IsLoaded)
            {
                return;
            }

            await _viewModel.LoadFolder(folder);
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A null or foreign selection clears SelectedItem but leaves SelectedRemoteFilePath
            // unchanged.
            _viewModel.SelectedItem = e.NewValue as FtpBrowserItem;
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validation and download errors throw out of PrepareSelectedFile; their message
                // goes to the status line and the window stays open.
                await _viewModel.PrepareSelectedFile();
                _accepted = true;
                Close();
            }
            catch (Exception ex)
            {
                _viewModel.SetError(ex.Message);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _accepted = false;
            Close();
        }

        /// <summary>
        /// Backs the window's bindings. CanConnect and CanChoose are computed values, so every
        /// field they depend on raises their change notifications by hand.
        /// </summary>
        private class ViewModel : BaseViewModel
        {
            private readonly int _serverType;
            private readonly SQLConnectionModelUI _currentConnection;
            private string _address;
            private string _userName;
            private string _passWord;
            private string _status;
            private bool _isBusy;
            private bool _isConnected;
            private FtpBrowserItem _selectedItem;
            private Brush _statusColor = Brushes.Gray;

            public ObservableCollection<FtpBrowserItem> TreeViewItems { get; private set; }
            public string Address
            {
                get => _address;
                set
                {
                    _address = value;
                    // A new address invalidates the earlier connection, so the connected flag and
                    // status are reset; CanConnect is raised because it reads Address.
                    ResetConnectionResult();
                    OnPropertyChanged(nameof(Address));
                    OnPropertyChanged(nameof(CanConnect));
                }
            }
            public string UserName
            {
                get => _userName;
                set
                {
                    _userName = value;
                    ResetConnectionResult();
                    OnPropertyChanged(nameof(UserName));
                }
            }
            public string PassWord
            {
                get => _passWord;
                set
                {
                    _passWord = value;
                    ResetConnectionResult();
                    OnPropertyChanged(nameof(PassWord));
                }
            }
            public bool IsConnecting => _isBusy;
            public bool IsConnected => _isConnected;
            public Brush StatusColor
            {
                get => _statusColor;
                set
                {
                    _statusColor = value;
                    OnPropertyChanged(nameof(StatusColor));
                }
            }
            public string Status
            {
                get => _status;
                set
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
            public bool CanConnect
            {
                // Computed from the busy flag and Address; the setter ignores its value and only
                // raises the notification.
                get { return !_isBusy && !string.IsNullOrWhiteSpace(Address); }
                set { OnPropertyChanged(nameof(CanConnect)); }
            }
            public bool CanChoose
            {
                // True when idle and connected and either a file node is selected or a path is
                // already held, for example the remote path passed to the constructor.
                get { return !_isBusy && _isConnected && ((_selectedItem != null && _selectedItem.IsFile) || !string.IsNullOrWhiteSpace(SelectedRemoteFilePath)); }
                set { OnPropertyChanged(nameof(CanChoose)); }
            }
            public FtpBrowserItem SelectedItem
            {
                get => _selectedItem;
                set
                {
                    _selectedItem = value;
                    // Selecting a folder keeps the previously chosen file path, so OK still refers
                    // to the last file picked.
                    if (_selectedItem != null && _selectedItem.IsFile)
                    {
                        SelectedRemoteFilePath = _selectedItem.FullPath;
                    }
                    OnPropertyChanged(nameof(CanChoose));
                }
            }
            public string SelectedRemoteFilePath { get; private set; }
            public string PreviewFilePath { get; private set; }

            public ViewModel(int serverType, string address, string userName, string passWord, string remoteFilePath, SQLConnectionModelUI currentConnection)
            {
                _serverType = serverType;
                _currentConnection = currentConnection;
                _address = address;
                _userName = userName;
                _passWord = passWord;
                // A path supplied here is downloaded as a preview on the next successful Connect.
                SelectedRemoteFilePath = remoteFilePath;
                TreeViewItems = new ObservableCollection<FtpBrowserItem>();
            }

            public void ChooseFTPConnection()
            {
                // Builds the list from other open query tabs, shows the display names in a
                // chooser, and loads the picked server's details into the form.
                List<FtpConnectionInfo> connections = GetFTPConnections();
                if (connections.Count == 0)
                {
                    SetError("No saved FTP connections found");
                    return;
                }

                List<string> displayNames = new List<string>();
                foreach (FtpConnectionInfo connection in connections)
                {
                    displayNames.Add(connection.DisplayName);
                }

                ChooseListWindow window = new ChooseListWindow(displayNames, "Choose FTP Connection");
                window.ShowDialog();
                if (window.SelectedItem == null)
                {
                    return;
                }

                // Matches by exact display name and takes the first hit in list order.
                FtpConnectionInfo selectedConnection = connections.Find(x => x.DisplayName == window.SelectedItem);
                if (selectedConnection == null)
                {
                    return;
                }

                // The old preview belongs to the previous server, so it is removed before the
                // fields change; each property setter below also resets the connected state.
                DeletePreviewFile();
                Address = selectedConnection.Address;
                UserName = selectedConnection.UserName;
                PassWord = selectedConnection.PassWord;
                SelectedRemoteFilePath = null;
                SelectedItem = null;
                SetConnected(false);
                TreeViewItems.Clear();
                Status = string.Empty;
                StatusColor = Brushes.Gray;
                OnPropertyChanged(nameof(CanChoose));
            }

            private List<FtpConnectionInfo> GetFTPConnections()
            {
                List<FtpConnectionInfo> connections = new List<FtpConnectionInfo>();
                // Returns an empty list when there is no layout or no tabs, which
                // ChooseFTPConnection reports as no saved connections.
                if (Global.LayoutViewModel == null || Global.LayoutViewModel.QueryTabs == null)
                {
                    return connections;
                }

                foreach (QueryViewModel queryViewModel in Global.LayoutViewModel.QueryTabs)
                {
                    // The tab holding the very connection object this dialog edits is excluded by
                    // reference, for both its SQL and MongoDB sides.
                    bool isCurrentQuery = ReferenceEquals(queryViewModel.SQLConnectionInfo, _currentConnection);
                    if (queryViewModel.SQLConnectionInfo != null &&
                        !isCurrentQuery &&
                        queryViewModel.SQLConnectionInfo.IsFTPSource)
                    {
                        AddFTPConnection(connections,
                            queryViewModel.SQLConnectionInfo.FTPAddress,
                            queryViewModel.SQLConnectionInfo.FTPUserName,
                            queryViewModel.SQLConnectionInfo.FTPPassWord);
                    }

                    // A tab's MongoDB connection whose ExportLocation equals 2 contributes its
                    // APIAddress together with its FTP credentials.
                    if (!isCurrentQuery &&
                        queryViewModel.MongoDBConnectionInfo != null &&
                        queryViewModel.MongoDBConnectionInfo.ExportLocation == 2)
                    {
                        AddFTPConnection(connections,
                            queryViewModel.MongoDBConnectionInfo.APIAddress,
                            queryViewModel.MongoDBConnectionInfo.FTPUserName,
                            queryViewModel.MongoDBConnectionInfo.FTPPassWord);
                    }
                }

                return connections;
            }

            private static void AddFTPConnection(List<FtpConnectionInfo> connections, string address, string userName, string passWord)
            {
                if (string.IsNullOrWhiteSpace(address))
                {
                    return;
                }

                // Address and user name are trimmed and compared without case, so a blank-padded
                // address with user User and the same address with user user count as one entry;
                // its display name is the address, then a dash, then the user.
                string normalizedAddress = address.Trim();
                string normalizedUserName = userName == null ? string.Empty : userName.Trim();
                if (connections.Exists(x => x.Address.Equals(normalizedAddress, StringComparison.OrdinalIgnoreCase) &&
                    x.UserName.Equals(normalizedUserName, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                connections.Add(new FtpConnectionInfo
                {
                    Address = normalizedAddress,
                    UserName = normalizedUserName,
                    PassWord = passWord ?? string.Empty,
                    DisplayName = string.IsNullOrWhiteSpace(normalizedUserName) ? normalizedAddress : normalizedAddress + " - " + normalizedUserName
                });
            }

            public async Task Connect()
            {
                if (string.IsNullOrWhiteSpace(Address))
                {
                    SetError("FTP address is required");
                    return;
                }

                // The busy flag, connection state, status and tree are reset before listing, so a
                // failed attempt leaves an empty, disconnected view.
                SetBusy(true);
                SetConnected(false);
                Status = string.Empty;
                StatusColor = Brushes.Gray;
                TreeViewItems.Clear();
                try
                {
                    // The root listing runs on a thread-pool thread; after the await, the items
                    // are added to the bound collection on the calling thread.
                    List<FtpBrowserItem> items = await Task.Run(() => GetItems(string.Empty));
                    foreach (FtpBrowserItem item in items)
                    {
                        TreeViewItems.Add(item);
                    }
                    SetConnected(true);
                    Status = string.Empty;
                    StatusColor = Brushes.Green;
                    // A path chosen earlier, or passed to the constructor, is downloaded again so
                    // a preview exists right after connecting.
                    if (!string.IsNullOrWhiteSpace(SelectedRemoteFilePath))
                    {
                        try
                        {
                            DeletePreviewFile();
                            PreviewFilePath = await Download(SelectedRemoteFilePath);
                        }
                        catch (Exception ex)
                        {
                            // A preview failure does not undo the connection; the status turns
                            // orange rather than red.
                            Status = "Connected, but selected file cannot be loaded: " + ex.Message;
                            StatusColor = Brushes.DarkOrange;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any listing failure marks the view as disconnected and shows the message in
                    // red; the finally block always clears the busy flag.
                    SetConnected(false);
                    SetError(ex.Message);
                }
                finally
                {
                    SetBusy(false);
                }
            }

            public async Task LoadFolder(FtpBrowserItem folder)
            {
                // Repeats the window's guard so that direct callers also never list a file or
                // reload a loaded folder.
                if (folder == null || folder.IsFile || folder.IsLoaded)
                {
                    return;
                }

                folder.IsBusy = true;
                try
                {
                    // Members is cleared only after the listing succeeds, so on failure the
                    // Loading placeholder stays and IsLoaded remains false.
                    List<FtpBrowserItem> items = await Task.Run(() => GetItems(folder.FullPath));
                    folder.Members.Clear();
                    foreach (FtpBrowserItem item in items)
                    {
                        folder.Members.Add(item);
                    }
                    folder.IsLoaded = true;
                }
                catch (Exception ex)
                {
                    SetError(ex.Message);
                }
                finally
                {
                    folder.IsBusy = false;
                }
            }

            public async Task PrepareSelectedFile()
            {
                // These checks throw before any state changes, so the busy flag and status are
                // left untouched.
                if (string.IsNullOrWhiteSpace(SelectedRemoteFilePath))
                {
                    throw new Exception("Please select a file");
                }

                if (!IsSupportedFile(SelectedRemoteFilePath))
                {
                    throw new Exception("The selected file type is not supported");
                }

                SetBusy(true);
                Status = "Downloading selected file...";
                StatusColor = Brushes.Gray;
                try
                {
                    // Any earlier preview is removed first, so at most one preview file is
                    // tracked. A failed download propagates to the caller after the finally block
                    // clears the busy flag.
                    DeletePreviewFile();
                    PreviewFilePath = await Download(SelectedRemoteFilePath);
                    Status = "File downloaded successfully";
                    StatusColor = Brushes.Green;
                }
                finally
                {
                    SetBusy(false);
                }
            }

            public void DeletePreviewFile()
            {
                // Nothing is tracked, so there is nothing to delete.
                if (string.IsNullOrWhiteSpace(PreviewFilePath))
                {
                    return;
                }

                if (!File.Exists(PreviewFilePath))
                {
                    // The file is already gone, so only the tracked path is dropped.
                    PreviewFilePath = null;
                    return;
                }

                try
                {
                    // The folder path is read before the file is deleted, so the now-empty
                    // download folder can be removed as well.
                    string folderPath = Path.GetDirectoryName(PreviewFilePath);
                    File.Delete(PreviewFilePath);
                    DeletePreviewFolder(folderPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                finally
                {
                    // Cleared even when deletion failed, so the file is no longer tracked either
                    // way.
                    PreviewFilePath = null;
                }
            }

            public void SetError(string message)
            {
                Status = message;
                StatusColor = Brushes.Red;
            }

            /// <summary>
            /// IsConnecting, CanConnect and CanChoose all derive from _isBusy, so each one is
            /// announced again.
            /// </summary>
            private void SetBusy(bool value)
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsConnecting));
                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(CanChoose));
            }

            private void SetConnected(bool value)
            {
                _isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(CanChoose));
            }

            /// <summary>
            /// Used by the address and credential setters, because a listing made under other
            /// settings no longer applies.
            /// </summary>
            private void ResetConnectionResult()
            {
                SetConnected(false);
                Status = string.Empty;
                StatusColor = Brushes.Gray;
            }

            private List<FtpBrowserItem> GetItems(string remoteFolder)
            {
                // Sends a LIST-with-details request and reads the reply line by line; lines that
                // neither parser recognises are skipped.
                FtpWebRequest request = CreateRequest(remoteFolder, WebRequestMethods.Ftp.ListDirectoryDetails);
                List<FtpBrowserItem> items = new List<FtpBrowserItem>();
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (TryParseListItem(line, out bool isDirectory, out string name))
                        {
                            // Skips the current-folder and parent-folder entries that some servers
                            // include in listings.
                            if (name == "." || name == "..")
                            {
                                continue;
                            }

                            string itemPath = CombineRemotePath(remoteFolder, name);
                            // Folders are always kept so they can be browsed; files are kept only
                            // when IsSupportedFile accepts their extension.
                            if (isDirectory || IsSupportedFile(itemPath))
                            {
                                items.Add(new FtpBrowserItem(name, itemPath, !isDirectory));
                            }
                        }
                    }
                }

                // Folders come before files, and each group is sorted by name ignoring case; for
                // example, b.csv, folder A and a.csv end up as A, a.csv, b.csv.
                items.Sort((left, right) => left.IsFile == right.IsFile
                    ? string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase)
                    : (left.IsFile ? 1 : -1));
                return items;
            }

            private Task<string> Download(string remoteFilePath)
            {
                return Task.Run(() =>
                {
                    // Each download gets its own GUID-named folder under the temp folder's
                    // ObdeNix.CrossSync\FtpPreview. Two remote files with the same name therefore
                    // never overwrite each other, and DeletePreviewFolder can remove exactly that
                    // folder once it is empty.
                    string folder = Path.Combine(Path.Combine(Path.GetTempPath(), "ObdeNix.CrossSync", "FtpPreview"), Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(folder);
                    // The last path segment becomes the local name, so dir/sub/data.csv gives
                    // data.csv; a path ending in a slash yields an empty name and falls back to
                    // preview.
                    string fileName = Path.GetFileName(remoteFilePath.Replace('/', Path.DirectorySeparatorChar));
                    if (string.IsNullOrWhiteSpace(fileName))
                    {
                        fileName = "preview";
                    }
                    string localPath = Path.Combine(folder, fileName);

                    try
                    {
                        FtpWebRequest request = CreateRequest(remoteFilePath, WebRequestMethods.Ftp.DownloadFile);
                        using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                        using (Stream responseStream = response.GetResponseStream())
                        using (FileStream fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            responseStream.CopyTo(fileStream);
                        }
                        return localPath;
                    }
                    catch (Exception)
                    {
                        // On failure, the partial file and its folder are removed before the
                        // exception is rethrown to the awaiting caller.
                        if (File.Exists(localPath))
                        {
                            File.Delete(localPath);
                        }
                        DeletePreviewFolder(folder);
                        throw;
                    }
                });
            }

            private static void DeletePreviewFolder(string folderPath)
            {
                // Returns when the path is blank or the folder does not exist.
                if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                {
                    return;
                }

                string previewRoot = Path.Combine(Path.GetTempPath(), "ObdeNix.CrossSync", "FtpPreview");
                // Only folders that sit directly under the preview root are ever deleted.
                if (!string.Equals(Path.GetDirectoryName(folderPath), previewRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // With recursive set to false, Directory.Delete throws an IOException when the
                // folder still contains files.
                Directory.Delete(folderPath, false);
            }

            private FtpWebRequest CreateRequest(string remotePath, string method)
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(BuildFtpUrl(remotePath));
                // Credentials are attached only when a user name or password is given; otherwise
                // FtpWebRequest logs in anonymously.
                if (!string.IsNullOrWhiteSpace(UserName) || !string.IsNullOrWhiteSpace(PassWord))
                {
                    request.Credentials = new NetworkCredential(UserName ?? string.Empty, PassWord ?? string.Empty);
                }
                request.Method = method;
                // Binary mode keeps the file bytes unchanged, passive mode has the client open the
                // data connection, and KeepAlive false closes the control connection after each
                // request; both timeouts are 10000 ms, that is, 10 seconds.
                request.UseBinary = true;
                request.UsePassive = true;
                request.KeepAlive = false;
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                return request;
            }

            private string BuildFtpUrl(string remotePath)
            {
                string address = Address.Trim();
                if (!address.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
                {
                    address = "ftp://" + address;
                }

                address = address.TrimEnd('/');
                if (string.IsNullOrWhiteSpace(remotePath))
                {
                    return address + "/";
                }

                string[] parts = remotePath.Replace('\\', '/').Trim('/').Split('/');
                for (int i = 0; i < parts.Length; i++)
                {
                    // Each segment is escaped on its own, so characters such as spaces are encoded
                    // while the joining slashes stay path separators.
                    parts[i] = Uri.EscapeDataString(parts[i]);
                }

                return address + "/" + string.Join("/", parts);
            }

            private bool IsSupportedFile(string filePath)
            {
                string extension = Path.GetExtension(filePath);
                // Excel accepts .xls and .xlsx only, compared without case.
                if (_serverType == (int)ServerTypeEnum.Excel)
                {
                    return extension.Equals(".xls", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase);
                }

                if (_serverType == (int)ServerTypeEnum.CSV)
                {
                    // CSV and JSON both accept .txt and names with no extension; any other server
                    // type accepts no files, so only folders would be listed.
                    return string.IsNullOrEmpty(extension) ||
                        extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".txt", StringComparison.OrdinalIgnoreCase);
                }

                if (_serverType == (int)ServerTypeEnum.JSON)
                {
                    return string.IsNullOrEmpty(extension) ||
                        extension.Equals(".json", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".txt", StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }

            private static string CombineRemotePath(string parent, string name)
            {
                // A blank parent means the root: with a blank parent, x.csv stays x.csv, while
                // /dir/ and x.csv give dir/x.csv.
                if (string.IsNullOrWhiteSpace(parent))
                {
                    return name.Trim('/');
                }

                return parent.Trim('/') + "/" + name.Trim('/');
            }

            private static bool TryParseListItem(string line, out bool isDirectory, out string name)
            {
                isDirectory = false;
                name = null;

                // Unix-style line: a type letter d or -, nine permission characters, link count,
                // owner, group, size, month, day, a time or a year, then the name. The name group
                // takes the rest of the line, so names with spaces survive. Entries with any other
                // type letter, such as links, do not match.
                Match unixMatch = Regex.Match(line, @"^(?<type>[d-])[rwxstST-]{9}\s+\d+\s+\S+\s+\S+\s+\d+\s+\S+\s+\d+\s+(?:\d{1,2}:\d{2}|\d{4})\s+(?<name>.+)$");
                if (unixMatch.Success)
                {
                    isDirectory = unixMatch.Groups["type"].Value == "d";
                    name = unixMatch.Groups["name"].Value;
                    return true;
                }

                // Windows-style line: a dashed date, a time with AM or PM, then either <DIR> or a
                // size, then the rest as the name.
                Match windowsMatch = Regex.Match(line, @"^\s*\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}(?:AM|PM)\s+(?<type><DIR>|\d+)\s+(?<name>.+)$", RegexOptions.IgnoreCase);
                if (windowsMatch.Success)
                {
                    isDirectory = windowsMatch.Groups["type"].Value.Equals("<DIR>", StringComparison.OrdinalIgnoreCase);
                    name = windowsMatch.Groups["name"].Value;
                    return true;
                }

                // Unrecognised lines report false with isDirectory false and name null.
                return false;
            }
        }

        /// <summary>
        /// Tree node for one remote file or folder; a folder's Members hold its children once they
        /// are listed.
        /// </summary>
        private class FtpBrowserItem : BaseModel
        {
            private bool _isBusy;
            private readonly bool _isEnable;

            public string Name { get; private set; }
            public string FullPath { get; private set; }
            public bool IsFile { get; private set; }
            /// <summary>
            /// Set by LoadFolder after a successful listing, so the folder is not fetched again.
            /// </summary>
            public bool IsLoaded { get; set; }
            public bool IsEnable => _isEnable;
            public string Icon { get; private set; }
            public ObservableCollection<FtpBrowserItem> Members { get; private set; }

            public bool IsBusy
            {
                get => _isBusy;
                set
                {
                    _isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }

            public FtpBrowserItem(string name, string fullPath, bool isFile, bool isEnable = true)
            {
                Name = name;
                FullPath = fullPath;
                IsFile = isFile;
                _isEnable = isEnable;
                Icon = isFile
                    ? "pack://application:,,,/Resources/file_icon.png"
                    : "pack://application:,,,/Resources/folder_icon.png";
                Members = new ObservableCollection<FtpBrowserItem>();
                if (!isFile)
                {
                    // The disabled placeholder child gives an unlisted folder something to expand;
                    // LoadFolder replaces it with the real listing.
                    Members.Add(new FtpBrowserItem("Loading", string.Empty, true, false));
                }
            }
        }

        private class FtpConnectionInfo
        {
            public string Address { get; set; }
            public string UserName { get; set; }
            public string PassWord { get; set; }
            public string DisplayName { get; set; }
        }
    }

    /// <summary>
    /// Returned by ShowCustomDialog after a successful OK; PreviewFilePath points to the downloaded
    /// copy left in its temp folder.
    /// </summary>
    public class FtpSourceFileResult
    {
        public string Address { get; set; }
        public string UserName { get; set; }
        public string PassWord { get; set; }
        public string RemoteFilePath { get; set; }
        public string PreviewFilePath { get; set; }
    }
}
