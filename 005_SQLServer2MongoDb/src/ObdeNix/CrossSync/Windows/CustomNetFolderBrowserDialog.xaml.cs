/*
 * Shows a modal WPF dialog for choosing a remote folder, either on an FTP server or through an
 * HTTP API, and hands back the chosen path. When the window loads, the view model fetches the
 * top-level folders (an FTP detailed listing or a GET_ROOT post) into TreeViewItems. Each node
 * starts with a disabled "Loading" child so the tree draws an expander. Expanding a node fetches
 * that path's subfolders on a worker thread, then SetSubDir finds the node by FullPath and swaps
 * the placeholder for real children. The TreeView's selection is mirrored into the view model,
 * cleared by Cancel, and returned by ShowCustomDialog once the window closes; load errors appear
 * in message boxes and are not rethrown.
 */
using ObdeNix.Common.Base;
using ObdeNix.Common.Controllers;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Windows;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Net;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for CustomNetFolderBrowserDialog.xaml
    /// </summary>
    public partial class CustomNetFolderBrowserDialog : Window
    {
        /// <summary>
        /// Bound as the DataContext and shared by every event handler, so selection and tree state
        /// live only here.
        /// </summary>
        private CustomNetFolderBrowserDialogViewModel _viewModel;

        /// <summary>
        /// Only stores the connection details; no network call happens until Window_Loaded fires.
        /// </summary>
        public CustomNetFolderBrowserDialog(ExportLocationTypeEnum exportLocation, string address, string username, string password)
        {
            InitializeComponent();
            _viewModel = new CustomNetFolderBrowserDialogViewModel(exportLocation, address, username, password);
            DataContext = _viewModel;
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, so the selection read afterwards is final. OK
        /// and the title-bar close both keep the current selection; only Cancel clears it, which
        /// makes this return null.
        /// </summary>
        public string ShowCustomDialog()
        {
            ShowDialog();
            if (_viewModel.SelectedItem == null)
            {
                return null;
            }
            return _viewModel.SelectedItem.FullPath;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Root folders are fetched after the window is loaded, so the bound tree exists when
            // TreeViewItems fills.
            _viewModel.Load();
        }

        /// <summary>
        /// The "as" cast also yields null for any selected object that is not a
        /// BrowserTreeViewItem, so both branches can leave SelectedItem empty.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue != null)
            {
                _viewModel.SelectedItem = e.NewValue as BrowserTreeViewItem;
            }
            else
            {
                _viewModel.SelectedItem = null;
            }
        }

        /// <summary>
        /// Leaves SelectedItem untouched so ShowCustomDialog returns its FullPath.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cleared before closing so ShowCustomDialog returns null for a cancelled dialog.
            _viewModel.SelectedItem = null;
            Close();
        }

        /// <summary>
        /// Expanded bubbles up from nested containers; OriginalSource is the TreeViewItem that was
        /// actually expanded, and its DataContext is the bound node whose children must be loaded.
        /// </summary>
        private void TreeView_Expanded(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == null)
            {
                return;
            }

            var treeViewItem = e.OriginalSource as TreeViewItem;
            if (treeViewItem == null)
            {
                return;
            }

            var item = treeViewItem.DataContext as BrowserTreeViewItem;
            if (item == null)
            {
                return;
            }

            // Load(item) is async void, so this handler returns at once and the children arrive
            // later on the UI thread.
            _viewModel.Load(item);
        }

        /// <summary>
        /// Holds the connection settings and the bound tree, and routes each load request to the
        /// FTP or API path according to the export location.
        /// </summary>
        private class CustomNetFolderBrowserDialogViewModel : BaseViewModel
        {
            /// <summary>
            /// Other enum values make both Load overloads do nothing, so the tree stays empty.
            /// </summary>
            private ExportLocationTypeEnum _exportLocation = ExportLocationTypeEnum.UploadToAPI;
            private string _address = null;
            private string _username = null;
            private string _password = null;
            private BrowserTreeViewItem _selectedItem = null;
            /// <summary>
            /// The getter is derived from the selection; the setter ignores its value and only
            /// raises the change notification.
            /// </summary>
            public bool EnableCreateNewFolderButton
            {
                get
                {
                    return _selectedItem != null;
                }
                set
                {
                    OnPropertyChanged("EnableCreateNewFolderButton");
                }
            }

            public BrowserTreeViewItem SelectedItem
            {
                get
                {
                    return _selectedItem;
                }
                set
                {
                    _selectedItem = value;
                    // Raising the button notification here keeps the Create New Folder button's
                    // enabled state in step with the selection.
                    OnPropertyChanged("EnableCreateNewFolderButton");
                }
            }

            /// <summary>
            /// Root nodes bound to the TreeView; SetRoots only appends to it, and Find walks it to
            /// locate nodes for SetSubDir.
            /// </summary>
            public ObservableCollection<BrowserTreeViewItem> TreeViewItems { get; set; } = new ObservableCollection<BrowserTreeViewItem>();

            public CustomNetFolderBrowserDialogViewModel(ExportLocationTypeEnum exportLocation, string address, string username, string password)
            {
                _exportLocation = exportLocation;
                _address = address;
                _username = username;
                _password = password;
            }

            /// <summary>
            /// Runs synchronously, so the root FTP listing blocks the UI thread for up to its 3000
            /// ms timeout.
            /// </summary>
            public void Load()
            {
                switch (_exportLocation)
                {
                    case ExportLocationTypeEnum.UploadToAPI:
                        LoadAPI();
                        break;
                    case ExportLocationTypeEnum.SaveToFTP:
                        LoadFTP();
                        break;
                }
            }

            /// <summary>
            /// Both branches catch their own exceptions, so an async void caller never sees a
            /// failure.
            /// </summary>
            public async void Load(BrowserTreeViewItem selectedItem)
            {
                switch (_exportLocation)
                {
                    case ExportLocationTypeEnum.UploadToAPI:
                        await LoadAPI(selectedItem);
                        break;
                    case ExportLocationTypeEnum.SaveToFTP:
                        await LoadFTP(selectedItem);
                        break;
                }
            }

            /// <summary>
            /// Lists the server's top directory and adds each subdirectory as a root node.
            /// </summary>
            private void LoadFTP()
            {
                FtpWebResponse response = null;
                StreamReader reader = null;

                try
                {

                    var url = _address.StartsWith("ftp://") ? _address : "ftp://" + _address;

                    var request = (FtpWebRequest)WebRequest.Create(url);
                    request.Credentials = new NetworkCredential(_username, _password);
                    // The detailed listing returns Unix-style lines that
                    // ListDirectoryDetailsOutput can parse for the directory flag and name.
                    request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                    request.Timeout = 3000;

                    response = (FtpWebResponse)request.GetResponse();

                    reader = new System.IO.StreamReader(response.GetResponseStream());
                    List<string> roots = new List<string>();
                    string line = reader.ReadLine();
                    // Reading stops at end of stream or at the first empty line.
                    while (!string.IsNullOrEmpty(line))
                    {
                        ListDirectoryDetailsOutput content = new ListDirectoryDetailsOutput(line);
                        // Files and lines that failed to parse are dropped.
                        if (content.IsDirectory && !content.ParsingError)
                        {
                            roots.Add(content.Name);
                        }

                        line = reader.ReadLine();
                    }

                    //Close objects
                    reader.Close();
                    response.Close();

                    // isDrive false swaps the drive icon set by the constructor for the folder
                    // icon.
                    SetRoots(roots, false);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }

                    if (response != null)
                    {
                        response.Close();
                    }
                }
            }

            /// <summary>
            /// Posts the credentials with action GET_ROOT and expects Data to be a JSON array of
            /// root path strings.
            /// </summary>
            private void LoadAPI()
            {
                try
                {
                    var body = new
                    {
                        username = _username,
                        password = _password,
                        action = "GET_ROOT"
                    };

                    var result = HttpController.SendPostRequest(null, _address, body, null, 5000);
                    if (result.Result == ObdeNix.Common.Base.RESULT_ENUM.RS_OK)
                    {
                        // A deserialization failure, a null result or an empty list all surface as
                        // the same "API address invalid" message.
                        try
                        {
                            var roots = JsonConvert.DeserializeObject<List<string>>(result.Data.ToString());
                            if (roots == null || roots.Count == 0)
                            {
                                throw new Exception("API address invalid");
                            }
                            // The default isDrive true keeps the drive icon; entries carrying the
                            // marker handled in BrowserTreeViewItem(string) get a volume label in
                            // their display name.
                            SetRoots(roots);
                        }
                        catch
                        {
                            throw new Exception("API address invalid");
                        }
                    }
                    else
                    {
                        // On a non-OK result, Data is shown to the user as the error text.
                        throw new Exception(result.Data.ToString());
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            /// <summary>
            /// Lists one FTP subdirectory on a worker thread and fills that node's children. The
            /// task returns either the folder list or an exception message string, so failures
            /// reach the UI thread as a string and are rethrown there.
            /// </summary>
            private async Task LoadFTP(BrowserTreeViewItem selectedItem)
            {
                try
                {
                    // The path is captured before the await, so SetSubDir looks up the node by the
                    // same path that was requested.
                    var rootDir = selectedItem.FullPath;
                    var ftpAddress = _address.StartsWith("ftp://") ? _address : "ftp://" + _address; ;
                    var result = await Task.Run<object>(() =>
                    {
                        FtpWebResponse response = null;
                        StreamReader reader = null;
                        try
                        {
                            var request = (FtpWebRequest)WebRequest.Create(ftpAddress + "/" + selectedItem.FullPath.Replace("\\", "/").Replace(Path.DirectorySeparatorChar.ToString(), "/"));
                            request.Credentials = new NetworkCredential(_username, _password);
                            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                            request.Timeout = 3000;

                            response = (FtpWebResponse)request.GetResponse();

                            reader = new System.IO.StreamReader(response.GetResponseStream());
                            List<string> roots = new List<string>();
                            string line = reader.ReadLine();
                            while (!string.IsNullOrEmpty(line))
                            {
                                ListDirectoryDetailsOutput content = new ListDirectoryDetailsOutput(line);
                                if (content.IsDirectory && !content.ParsingError)
                                {
                                    roots.Add(content.Name);
                                }

                                line = reader.ReadLine();
                            }
                            return roots;
                        }
                        catch(Exception ex)
                        {
                            return ex.Message;
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Close();
                            }

                            if (response != null)
                            {
                                response.Close();
                            }
                        }
                    });

                    // A string result can only come from the catch block above, so it is treated
                    // as an error.
                    if(result is string)
                    {
                        throw new Exception(result.ToString());
                    }
                    else
                    {
                        SetSubDir(result as List<string>, rootDir);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            /// <summary>
            /// Loads a node's subfolders from the API with action GET_DIR, running the post on a
            /// worker thread.
            /// </summary>
            private async Task LoadAPI(BrowserTreeViewItem selectedItem)
            {
                try
                {
                    // Only a node whose disabled "Loading" placeholder is still present is
                    // fetched. SetSubDir clears that placeholder, so later expansions of the same
                    // node make no request.
                    var firstItem = selectedItem.Members.FirstOrDefault(x => x.IsEnable == false);
                    if (firstItem == null)
                    {
                        //Not found item is loading
                        return;
                    }

                    var body = new
                    {
                        username = _username,
                        password = _password,
                        action = "GET_DIR",
                        path = selectedItem.FullPath
                    };
                    // Captured here for the same reason as in the FTP overload: SetSubDir must
                    // find the node by the path that was requested.
                    var rootDir = selectedItem.FullPath;
                    var result = await Task.Run<FQResult>(() =>
                    {
                        return HttpController.SendPostRequest(null, _address, body, null, 5000);
                    });
                    if (result.Result == ObdeNix.Common.Base.RESULT_ENUM.RS_OK)
                    {
                        try
                        {
                            var subDirs = JsonConvert.DeserializeObject<List<string>>(result.Data.ToString());
                            // Unlike the root call, an empty list is accepted here and leaves the
                            // node with no children.
                            if (subDirs == null)
                            {
                                throw new Exception("API address invalid");
                            }

                            SetSubDir(subDirs, rootDir);
                        }
                        catch
                        {
                            throw new Exception("API address invalid");
                        }
                    }
                    else
                    {
                        throw new Exception(result.Data.ToString());
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            /// <summary>
            /// Builds one root node per string; nothing is cleared first, so calling this twice
            /// would duplicate roots.
            /// </summary>
            private void SetRoots(List<string> items, bool isDrive = true)
            {
                foreach (string dir in items)
                {
                    var item = new BrowserTreeViewItem(dir);
                    if (!isDrive)
                    {
                        item.Icon = "pack://application:,,,/Resources/folder_icon.png";
                    }
                    TreeViewItems.Add(item);
                }
            }

            /// <summary>
            /// Replaces the target node's children with the fetched folders. If no enabled node has
            /// this path, the result is discarded.
            /// </summary>
            private void SetSubDir(List<string> items, string rootPath)
            {
                var rootItem = Find(rootPath);
                if (rootItem == null)
                {
                    return;
                }

                // Clearing removes the "Loading" placeholder together with any earlier children.
                rootItem.Members.Clear();
                foreach (var item in items)
                {
                    // Only the last path segment is kept, so the API may return full paths:
                    // "D:\Data\Logs" becomes "Logs".
                    var name = Path.GetFileName(item);
                    // The Windows recycle bin and System Volume Information folders are hidden.
                    if (name == "$RECYCLE.BIN" || name == "System Volume Information")
                    {
                        continue;
                    }
                    rootItem.AddFolder(name);
                }
            }

            private BrowserTreeViewItem Find(string fullPath)
            {
                return Find(TreeViewItems, fullPath);
            }

            /// <summary>
            /// Depth-first search that returns the first enabled node with a matching FullPath.
            /// Disabled placeholders are skipped, together with anything beneath them.
            /// </summary>
            private BrowserTreeViewItem Find(ObservableCollection<BrowserTreeViewItem> items, string fullPath)
            {
                foreach (var item in items)
                {
                    if (item.IsEnable)
                    {
                        if (item.FullPath == fullPath)
                        {
                            return item;
                        }

                        var rs = Find(item.Members, fullPath);
                        if (rs != null)
                        {
                            return rs;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Holds one parsed line of an FTP ListDirectoryDetails reply in Unix "ls -l" layout. Any
        /// parse failure sets ParsingError instead of throwing, and callers use only IsDirectory
        /// and Name.
        /// </summary>
        private class ListDirectoryDetailsOutput
        {
            public bool IsDirectory { get; set; }
            public bool IsFile
            {
                get
                {
                    return !IsDirectory;
                }
            }
            public bool OwnerRead { get; set; }
            public bool OwnerWrite { get; set; }
            public bool OwnerExecute { get; set; }
            public bool GroupRead { get; set; }
            public bool GroupWrite { get; set; }
            public bool GroupExecute { get; set; }
            public bool OtherRead { get; set; }
            public bool OtherWrite { get; set; }
            public bool OtherExecute { get; set; }
            public int NumberOfLinks { get; set; }
            public int Size { get; set; }
            public DateTime ModifiedDate { get; set; }
            public string Name { get; set; }
            public bool ParsingError { get; set; }
            public Exception ParsingException { get; set; }

            public ListDirectoryDetailsOutput(string ftpResponseLine)
            {
                try
                {
                    // Splitting on spaces with empty entries removed turns the sample line below
                    // into nine tokens: permissions, links, owner, group, size, month, day, time
                    // and name.
                    string[] parts = ftpResponseLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    //# ftpResponseLine=-rw-r--r--    1 root     other         531 Jan 29 03:26 README

                    //attributes to check if directory
                    var permissions = parts[0];
                    // Any first character other than '-' counts as a directory, so 'd' and also
                    // 'l' entries are treated as folders.
                    this.IsDirectory = !object.Equals(permissions.ElementAt(0), '-');

                    //permissions
                    this.OwnerRead = !object.Equals(permissions.ElementAt(1), '-');
                    // The nine permission characters after the type flag each map to one flag and
                    // are true for any character other than '-'; a permission string shorter than
                    // ten characters throws and marks the line as a parsing error.
                    this.OwnerWrite = !object.Equals(permissions.ElementAt(2), '-');
                    this.OwnerExecute = !object.Equals(permissions.ElementAt(3), '-');

                    this.GroupRead = !object.Equals(permissions.ElementAt(4), '-');
                    this.GroupWrite = !object.Equals(permissions.ElementAt(5), '-');
                    this.GroupExecute = !object.Equals(permissions.ElementAt(6), '-');

                    this.OtherRead = !object.Equals(permissions.ElementAt(7), '-');
                    this.OtherWrite = !object.Equals(permissions.ElementAt(8), '-');
                    this.OtherExecute = !object.Equals(permissions.ElementAt(9), '-');

                    //object
                    this.NumberOfLinks = int.Parse(parts[1]);

                    // Owner and group tokens are skipped. A size beyond the Int32 range makes
                    // int.Parse throw, which marks the whole line as a parsing error and drops it
                    // from the listing.
                    this.Size = int.Parse(parts[4]);

                    //dateTime
                    var stringDateTime = parts[5] //month in string
                                        + " " + parts[6] //date in number
                                        + " " + parts[7]; //HH:mm

                    //add this year
                    if (parts[7].Contains(":")) stringDateTime += " " + DateTime.Now.Year.ToString();

                    // Recent entries show a time and get the current year appended, so "Jan 29
                    // 03:26" is parsed with "MMM d H:mm yyyy". Older entries show a year in place
                    // of the time and match "MMM d yyyy". Tokens after the eighth are joined back
                    // with single spaces, so names keep inner spaces, but runs of spaces collapse
                    // to one.
                    this.ModifiedDate = DateTime.ParseExact(s: stringDateTime, formats: new[] { "MMM d H:mm yyyy", "MMM d yyyy" }, provider: CultureInfo.InvariantCulture, style: DateTimeStyles.AllowWhiteSpaces);

                    //file name, may contain space
                    //concat the file name parts with space
                    this.Name = string.Join(" ", parts.Skip(8));

                    //flag checking
                    this.ParsingError = false;
                }
                catch (Exception exc) //safty
                {
                    // Short lines, non-numeric counts and unparseable dates all end up here; the
                    // loaders skip any entry flagged this way.
                    this.ParsingException = exc;
                    this.ParsingError = true;
                }
            }
        }

        /// <summary>
        /// A bindable tree node. IsEnable false marks the "Loading" placeholder, which Find skips
        /// and LoadAPI(selectedItem) checks for to decide whether a fetch is still needed.
        /// </summary>
        private class BrowserTreeViewItem : BaseModel
        {
            public string Name { get; set; }
            public string FullPath { get; set; }
            public bool IsEnable
            {
                get
                {
                    return _isEnable;
                }
                set
                {
                    _isEnable = value;
                    // Raises its change notification so the view updates when a node's enabled
                    // state changes.
                    OnPropertyChanged("IsEnable");
                }
            }
            /// <summary>
            /// Defaults to the folder icon; the root-node constructor replaces it with the drive
            /// icon.
            /// </summary>
            public string Icon { get; set; } = "pack://application:,,,/Resources/folder_icon.png";
            public ObservableCollection<BrowserTreeViewItem> Members { get; set; } = new ObservableCollection<BrowserTreeViewItem>();
            private bool _isEnable = true;
            public BrowserTreeViewItem()
            {
            }

            /// <summary>
            /// Used for subfolders: the node starts with a "Loading" placeholder child so it can be
            /// expanded, and that expansion triggers the real fetch.
            /// </summary>
            public BrowserTreeViewItem(string name, string fullPath)
            {
                Name = name;
                FullPath = fullPath;
                Members.Add(new BrowserTreeViewItem()
                {
                    Name = "Loading",
                    IsEnable = false,
                    Icon = "pack://application:,,,/Resources/loading.gif"
                });
            }

            /// <summary>
            /// Used for roots. If the name contains the marker, the text before the marker gives
            /// the path and the text after it gives a volume label. For example, "C:\~~--~-Data"
            /// gives index 3, display name "Data (C:)" (the character just before the marker is
            /// dropped) and FullPath "C:\". A label of "-" or an empty label gives just "C:".
            /// </summary>
            public BrowserTreeViewItem(string name)
            {
                if (name.Contains("~~--~-"))
                {
                    int index = name.IndexOf("~~--~-");
                    string volumeName = name.Substring(index + "~~--~-".Length);
                    if (volumeName == "-" || volumeName.Length == 0)
                    {
                        Name = name.Substring(0, index - 1);
                    }
                    else
                    {
                        Name = volumeName + " (" + name.Substring(0, index - 1) + ")";
                    }
                    FullPath = name.Substring(0, index);
                }
                else
                {
                    this.Name = name;
                    this.FullPath = name;
                }

                // Every root gets the drive icon here; SetRoots overrides it for FTP roots.
                Icon = "pack://application:,,,/Resources/ssd_icon.png";

                Members.Add(new BrowserTreeViewItem()
                {
                    Name = "Loading",
                    IsEnable = false,
                    Icon = "pack://application:,,,/Resources/loading.gif"
                });
            }

            public void AddFolder(string name)
            {
                // The child path is built with Path.Combine from this node's FullPath, which the
                // FTP loader later turns into a slash-separated URL.
                this.Members.Add(new BrowserTreeViewItem(name, Path.Combine(FullPath, name)));
            }
        }
    }
}
