/*
 * Modal WPF picker that shows local drives as a tree, lists a folder's subfolders and files only
 * when it is expanded, and reports the chosen path and whether it is a file. The window makes a
 * private view model its DataContext. Loaded fills the drive roots, each Expanded event passes the
 * bound node to the view model, and selection changes keep SelectedItem current. Each unlisted
 * drive or folder holds one disabled placeholder child, which makes it expandable and marks it as
 * not yet listed; listing replaces the placeholder with real entries. ShowCustomDialog reads the
 * selection after the modal ShowDialog returns, so Cancel clears it first. A nested parser for
 * Unix-style directory listing lines sits alongside.
 */
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for CustomFileAndFolderBrowserDialog.xaml
    /// </summary>
    public partial class CustomFileAndFolderBrowserDialog : Window
    {
        private ViewModel _viewModel;

        /// <summary>
        /// The tree and button bindings resolve against the view model; nothing is listed until
        /// Window_Loaded.
        /// </summary>
        public CustomFileAndFolderBrowserDialog(string defaultFolder)
        {
            InitializeComponent();

            _viewModel = new ViewModel(defaultFolder);
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// Item1 is the selected node's full path and Item2 is true only for a file; both are
        /// null/false after Cancel or with no selection, while OK or closing the window any other
        /// way keeps the current selection.
        /// </summary>
        public Tuple<string, bool> ShowCustomDialog()
        {
            ShowDialog();

            var selectedFolder = this._viewModel.SelectedItem != null ? this._viewModel.SelectedItem.FullPath : null;
            var isFileSelected = this._viewModel.SelectedItem != null ? this._viewModel.SelectedItem.IsFile : false;
            return new Tuple<string, bool>(selectedFolder, isFileSelected);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this._viewModel.Load();
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue != null)
            {
                // The "as" cast yields null for any value that is not a BrowserTreeViewItem, so
                // the selection is cleared in that case too.
                this._viewModel.SelectedItem = e.NewValue as BrowserTreeViewItem;
            }
            else
            {
                this._viewModel.SelectedItem = null;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this._viewModel.SelectedItem = null;
            Close();
        }

        /// <summary>
        /// Expanded bubbles up from nested items, so OriginalSource is the TreeViewItem container
        /// actually expanded and its DataContext is the bound node; anything else is ignored.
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
            var browserTreeViewItem = treeViewItem.DataContext as BrowserTreeViewItem;

            if (browserTreeViewItem == null)
            {
                return;
            }

            this._viewModel.Load(browserTreeViewItem);
        }

        private class ViewModel : BaseViewModel
        {
            private string _defaultFolder;
            private BrowserTreeViewItem _selectedItem;
            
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
                get { return _selectedItem; }
                // Raises the notification for the button binding; no notification is raised for
                // SelectedItem itself.
                set
                {
                    this._selectedItem = value;
                    OnPropertyChanged("EnableCreateNewFolderButton");
                }
            }
            public ObservableCollection<BrowserTreeViewItem> TreeViewItems { get; set; } = new ObservableCollection<BrowserTreeViewItem>();

            public ViewModel(string defaultFolder)
            {
                _defaultFolder = defaultFolder;
            }

            public void Load()
            {
               LoadFileAndFolder();
            }

            /// <summary>
            /// The awaited task contains no await, so the listing finishes before the Expanded
            /// handler returns.
            /// </summary>
            public async void Load(BrowserTreeViewItem selectedItem)
            {
              await LoadFileAndFolder(selectedItem);
            }

            /// <summary>
            /// Builds one root per removable, fixed or RAM drive, encoding each as its name, the
            /// separator, then its label, e.g. "C:\~~--~-System"; the BrowserTreeViewItem(string)
            /// constructor splits it back apart.
            /// </summary>
            private void LoadFileAndFolder()
            {
                try
                {
                    var drives = new List<string>();
                    foreach (var drive in DriveInfo.GetDrives())
                    {
                        if (drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Ram)
                        {
                            // Reading VolumeLabel on a drive that is not ready throws, so such
                            // drives get "-", which the constructor shows as an unlabeled drive.
                            var name = drive.IsReady && drive.VolumeLabel != null ? drive.VolumeLabel : "-";
                            drives.Add(drive.Name + "~~--~-" + name);
                        }

                    }
                    SetRoots(drives);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            }

            /// <summary>
            /// Lists a node only while it still holds a disabled placeholder, so re-expanding an
            /// already listed node, or an empty one, does no disk access; errors such as denied
            /// access are shown in a message box.
            /// </summary>
            private async Task LoadFileAndFolder(BrowserTreeViewItem selectedItem)
            {
                try
                {
                    if (selectedItem.Members.FirstOrDefault(x => !x.IsEnable) != null)
                    {
                        var directories = Directory.GetDirectories(selectedItem.FullPath);
                        var files = Directory.GetFiles(selectedItem.FullPath);
                        this.SetSubDir(directories, files, selectedItem.FullPath);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

            /// <summary>
            /// Roots get the drive icon set by the constructor unless isDrive is false, which
            /// switches them to the folder icon.
            /// </summary>
            private void SetRoots(List<string> items, bool isDrive = true)
            {
                foreach (var item in items)
                {
                    var treeItem = new BrowserTreeViewItem(item);
                    if (!isDrive)
                    {
                        treeItem.Icon = "pack://application:,,,/Resources/folder_icon.png";
                    }
                    this.TreeViewItems.Add(treeItem);
                }
            }

            /// <summary>
            /// Looks the node up again by path in the tree; if no match is found nothing changes.
            /// Clearing Members removes the placeholder, then folders are added before files, each
            /// in the order the directory calls returned them.
            /// </summary>
            private void SetSubDir(string[] folders, string[] files, string rootPath)
            {
                var selectedItem = this.Find(rootPath);
                if (selectedItem == null)
                {
                    return;
                }
                selectedItem.Members.Clear();

                foreach (var folder in folders)
                {
                    var folderName = System.IO.Path.GetFileName(folder);
                    // These system folders are skipped by exact name only.
                    if (folderName == "$RECYCLE.BIN" || folderName == "System Volume Information")
                    {
                        continue;
                    }
                    selectedItem.AddFolder(folderName);
                }

                foreach (var file in files)
                {
                    var fileName = System.IO.Path.GetFileName(file);
                    selectedItem.AddFile(fileName);
                }
            }

            private BrowserTreeViewItem Find(string fullPath)
            {
                return this.Find(this.TreeViewItems, fullPath);
            }

            /// <summary>
            /// Depth-first search returning the first node whose FullPath equals the given path,
            /// with a case-sensitive comparison; a null collection (a file's Members) ends that
            /// branch.
            /// </summary>
            private BrowserTreeViewItem Find(ObservableCollection<BrowserTreeViewItem> items, string fullPath)
            {
                if (items == null)
                {
                    return null;
                }
                foreach (var item in items)
                {
                    // Placeholders are disabled and have no path or children, so they are skipped.
                    if (item.IsEnable)
                    {
                        if (item.FullPath == fullPath)
                        {
                            return item;
                        }
                        else
                        {
                            var subItem = this.Find(item.Members, fullPath);
                            if (subItem != null)
                            {
                                return subItem;
                            }
                        }
                    }

                }
                return null;
            }
        }

        /// <summary>
        /// Parses one line of a Unix-style long directory listing into permission flags, link
        /// count, size, date and name, recording failures instead of throwing.
        /// </summary>
        private class ListDirectoryDetailsOutput
        {

            public bool IsDirectory { get; set; }
            public bool IsFile { get { return !this.IsDirectory; } }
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

            /// <summary>
            /// Fields are split on runs of spaces: 0 permissions, 1 link count, 2 and 3 skipped, 4
            /// size, 5 to 7 date, 8 onward the name, e.g. "drwxr-xr-x 2 u g 4096 Jan 05 12:30 my
            /// dir".
            /// </summary>
            public ListDirectoryDetailsOutput(string ftpResponseLine)
            {
                try
                {
                    var props = ftpResponseLine.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    var permissions = props[0];

                    // Any first character other than '-' counts as a directory, so "d" and "l"
                    // both give true.
                    IsDirectory = !Equals(permissions.ElementAt(0), '-');

                    OwnerRead = !Equals(permissions.ElementAt(1), '-');
                    OwnerWrite = !Equals(permissions.ElementAt(2), '-');
                    OwnerExecute = !Equals(permissions.ElementAt(3), '-');

                    GroupRead = !Equals(permissions.ElementAt(4), '-');
                    GroupWrite = !Equals(permissions.ElementAt(5), '-');
                    GroupExecute = !Equals(permissions.ElementAt(6), '-');

                    OtherRead = !Equals(permissions.ElementAt(7), '-');
                    OtherWrite = !Equals(permissions.ElementAt(8), '-');
                    OtherExecute = !Equals(permissions.ElementAt(9), '-');

                    // int.Parse throws on a non-number, and a size above int.MaxValue throws too;
                    // either ends parsing with ParsingError set.
                    NumberOfLinks = int.Parse(props[1]);

                    Size = int.Parse(props[4]);

                    // A token with ':' is a time, e.g. "12:30"; otherwise the third token is taken
                    // as the year, e.g. "Jan 05 2019".
                    var dateString = props[5] + " " + props[6] + " " + props[7];
                    // Some FTPs do not return year so this will ensure that it is in there
                    if (props[7].Contains(":"))
                    {
                        dateString = dateString + " " + DateTime.Now.Year.ToString();
                    }
                    // When a time is given, the current year is appended, so "Jan 05 12:30" becomes
                    // "Jan 05 12:30 <current year>", parsed with invariant month names.
                    ModifiedDate = DateTime.ParseExact(dateString, new[] { "MMM d HH:mm yyyy", "MMM d yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces);

                    // Rejoins the name tokens with single spaces, so "my  dir" with two spaces
                    // comes back as "my dir".
                    Name = props[8] + string.Concat(props.Skip(9).Select(p => " " + p));

                    ParsingError = false;
                }
                catch (Exception ex)
                {
                    // Properties assigned before the failure keep their values; callers are
                    // expected to check ParsingError.
                    ParsingException = ex;
                    ParsingError = true;
                }
            }
        }

        /// <summary>
        /// One tree node: a drive, folder, file, or the disabled "Loading" placeholder that an
        /// unlisted folder holds until SetSubDir replaces it.
        /// </summary>
        private class BrowserTreeViewItem : SQLServer2MongoDb.Models.BaseModel
        {
            private bool _isEnable = true;
            public string Name { get; set; }
            public string FullPath { get; set; }
            public bool IsFile { get; set; }
            public bool IsEnable
            {
                get
                {
                    return this._isEnable;
                }
                set
                {
                    _isEnable = value;
                    OnPropertyChanged("IsEnable");
                }
            }
            public string Icon { get; set; } = "pack://application:,,,/Resources/folder_icon.png";
            public ObservableCollection<BrowserTreeViewItem> Members { get; set; } = new ObservableCollection<BrowserTreeViewItem>();




            /// <summary>
            /// Used only for placeholders, which keep a null FullPath.
            /// </summary>
            public BrowserTreeViewItem()
            {

            }

            /// <summary>
            /// A folder starts with a placeholder child so the tree shows an expander; a file has
            /// null Members and the file icon.
            /// </summary>
            public BrowserTreeViewItem(string name, string fullPath, bool isFile = false)
            {
                this.Name = name;
                this.FullPath = fullPath;
                this.IsFile = isFile;
                if (!isFile)
                {
                    Members.Add(new BrowserTreeViewItem() { Name = "Loading", IsEnable = false, Icon = "pack://application:,,,/Resources/loading.gif" });
                }
                else
                {
                    this.Members = null;
                    this.Icon = "pack://application:,,,/Resources/file_icon.png";
                }
            }

            /// <summary>
            /// Splits "C:\~~--~-System" into the label "System" and the path "C:\", giving Name
            /// "System (C:)"; a label of "-" or empty gives Name "C:". Text without the separator
            /// is used as both name and path.
            /// </summary>
            public BrowserTreeViewItem(string name)
            {
                const string separator = "~~--~-";
                if (name.Contains(separator))
                {
                    var index = name.IndexOf(separator);
                    var newName = name.Substring(index + separator.Length);
                    if (newName == "-" || newName.Length == 0)
                    {
                        // index - 1 drops the character just before the separator, the trailing
                        // backslash in "C:\".
                        this.Name = name.Substring(0, index - 1);
                    }
                    else
                    {
                        this.Name = newName + " (" + name.Substring(0, index - 1) + ")";
                    }
                    // FullPath keeps everything before the separator, trailing backslash included,
                    // so Path.Combine builds children such as "C:\Users".
                    this.FullPath = name.Substring(0, index);
                }
                else
                {
                    this.Name = name;
                    this.FullPath = name;
                }
                this.Icon = "pack://application:,,,/Resources/ssd_icon.png";
                Members.Add(new BrowserTreeViewItem() { Name = "Loading", IsEnable = false, Icon = "pack://application:,,,/Resources/loading.gif" });
            }

            public void AddFolder(string name)
            {
                // Folders get a placeholder child from the three-argument constructor and are
                // listed when first expanded.
                this.Members.Add(new BrowserTreeViewItem(name, System.IO.Path.Combine(this.FullPath, name), false));
            }

            public void AddFile(string name)
            {
                this.Members.Add(new BrowserTreeViewItem(name, System.IO.Path.Combine(this.FullPath, name), true));
            }
        }
    }
}
