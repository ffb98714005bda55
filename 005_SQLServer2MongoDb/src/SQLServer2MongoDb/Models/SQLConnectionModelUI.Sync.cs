using ObdeNix.CrossSync.Windows;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The parts of the source that need the query, its detail setting (query_&lt;id&gt;.conf) or
    /// the database helpers.
    /// </summary>
    public partial class SQLConnectionModelUI
    {
        #region Synced files

        // The files read by a folder sync. With SaveFilesSynced they are kept in the detail
        // setting (FilesSynced, with the time each was read in FilesTimeSynced), saved with it;
        // with SaveFileSyncedToMemory they are also kept in memory until the program ends. A file
        // is skipped when it is in a list that is switched on.

        private static T WithDetail<T>(Guid queryId, Func<QueryDetailModel, T> func)
        {
            lock (AppSetting.Instance._lockQueryDetailSetting)
            {
                return func(AppSetting.Instance.GetQueryDetailSettingWithoutLock(queryId));
            }
        }

        /// <summary>
        /// The saved list of synced files (null when none was kept).
        /// </summary>
        public List<string> GetFilesSynced(Guid queryId)
        {
            return WithDetail(queryId, detail => detail.FilesSynced);
        }

        /// <summary>
        /// A copy of the saved list, to show and edit.
        /// </summary>
        public List<string> GetFilesSyncedInFile(Guid queryId)
        {
            return WithDetail(queryId, detail => detail.FilesSynced == null ? null : new List<string>(detail.FilesSynced));
        }

        /// <summary>
        /// A copy of the saved read times (file → time).
        /// </summary>
        public Dictionary<string, string> GetFilesTimeSyncedInFile(Guid queryId)
        {
            return WithDetail(queryId, detail => detail.FilesTimeSynced == null ? null : new Dictionary<string, string>(detail.FilesTimeSynced));
        }

        /// <summary>
        /// Replaces the saved lists (null clears them) and forgets the files kept in memory.
        /// </summary>
        public void SetFilesSynced(List<string> files, Dictionary<string, string> times, Guid queryId)
        {
            WithDetail(queryId, detail =>
            {
                detail.FilesSynced = files;
                detail.FilesTimeSynced = times;
                detail.RuntimeSyncedFiles.Clear();
                return true;
            });
        }

        /// <summary>
        /// Records a file read now.
        /// </summary>
        public void AddFileSynced(string file, Guid queryId)
        {
            AddFileSynced(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), queryId);
        }

        /// <summary>
        /// Records a file read at the given time (null: unknown).
        /// </summary>
        public void AddFileSynced(string file, string time, Guid queryId)
        {
            WithDetail(queryId, detail =>
            {
                if (detail.SaveFilesSynced)
                {
                    if (detail.FilesSynced == null) detail.FilesSynced = new List<string>();
                    if (!detail.FilesSynced.Contains(file)) detail.FilesSynced.Add(file);
                    if (time != null)
                    {
                        if (detail.FilesTimeSynced == null) detail.FilesTimeSynced = new Dictionary<string, string>();
                        detail.FilesTimeSynced[file] = time;
                    }
                    detail.HasChanged = true;
                }
                if (detail.SaveFileSyncedToMemory && !detail.RuntimeSyncedFiles.Contains(file))
                {
                    detail.RuntimeSyncedFiles.Add(file);
                }
                return true;
            });
        }

        public bool ContainsFileSynced(string file, Guid queryId)
        {
            return WithDetail(queryId, detail =>
                (detail.SaveFilesSynced && detail.FilesSynced != null && detail.FilesSynced.Contains(file))
                || (detail.SaveFileSyncedToMemory && detail.RuntimeSyncedFiles.Contains(file)));
        }

        #endregion

        #region Order value in the query or URL

        /// <summary>
        /// Fills the placeholders of a query or API URL: [orderValue] with the query's last order
        /// value; for a date, [orderDate] and [fromOrderDate] with it and [toOrderDate] with the
        /// next midnight after it; [now] and [toNowDate] with now, [fromDate] with today's midnight
        /// and [toDate] with 23:59:59 today. Dates are written "yyyy-MM-dd HH:mm:ss" in local time;
        /// isUrl escapes every value for a URL. Without a last order value its placeholders stay.
        /// </summary>
        public string GetFormatOrderValue(QueryViewModel query, string text, bool isUrl = false)
        {
            if (string.IsNullOrEmpty(text)) return text;
            Func<object, string> format = value =>
            {
                string s = value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                return isUrl ? Uri.EscapeDataString(s) : s;
            };

            DateTime now = DateTime.Now;
            text = text.Replace("[now]", format(now))
                .Replace("[toNowDate]", format(now))
                .Replace("[fromDate]", format(now.Date))
                .Replace("[toDate]", format(now.Date.AddDays(1).AddSeconds(-1)));

            object orderValue = query.LastOrderValue;
            if (orderValue != null)
            {
                text = text.Replace("[orderValue]", format(orderValue));
                if (orderValue is DateTime orderDate)
                {
                    text = text.Replace("[orderDate]", format(orderDate))
                        .Replace("[fromOrderDate]", format(orderDate))
                        .Replace("[toOrderDate]", format(orderDate.Date.AddDays(1)));
                }
            }
            return text;
        }

        /// <summary>
        /// The URL a sub query's API source is read from; the caller then fills the parent row's
        /// [column] placeholders.
        /// </summary>
        public string GetFormatSubApiUrl(QueryViewModel query)
        {
            return GetFormatOrderValue(query, ServerName, true);
        }

        #endregion

        #region Tables

        /// <summary>
        /// The connection test of the source page (its button), also run when a saved query is
        /// opened for editing: a failure is shown in a message box.
        /// </summary>
        public async void ShowUpdateTable()
        {
            string error = await TestConnection();
            if (error != null)
            {
                System.Windows.Forms.MessageBox.Show(error);
            }
        }

        /// <summary>
        /// Connects with the helper of the source type and lists what can be read: tables and
        /// views, collections, the sheets of a workbook, or the file itself. IsConnected follows
        /// the result. Each listed item, when ticked, becomes the source table (TableName,
        /// NaturalTableName, IsTable); the current one (ForceTableName first) is ticked again, and
        /// a table no longer listed is dropped. An API source is not tested. Returns the error, or
        /// null.
        /// </summary>
        public async Task<string> TestConnection()
        {
            TestConnectDbResult result;
            try
            {
                switch (ServerType)
                {
                    case (int)ServerTypeEnum.SQLServer:
                        result = await SQLServerHelper.TestConnection(this);
                        break;
                    case (int)ServerTypeEnum.MySQL:
                        result = await MySQLHelper.TestConnection(this);
                        break;
                    case (int)ServerTypeEnum.Oracle:
                        result = await OracleServerHelper.TestConnection(this);
                        break;
                    case (int)ServerTypeEnum.Excel:
                        result = await ExcelHelper.GetSheetsAsync(await Task.Run(() => GetFileReadPath()), UseOleDB);
                        break;
                    case (int)ServerTypeEnum.CSV:
                        result = await CSVHelper.GetSheetsAsync(await Task.Run(() => GetFileReadPath()), FileEncoding, false);
                        break;
                    case (int)ServerTypeEnum.JSON:
                        result = await JsonHelper.GetFileAsync(await Task.Run(() => GetFileReadPath()), FileEncoding, false);
                        break;
                    case (int)ServerTypeEnum.MongoDB:
                        var mongo = await MongoDbHelper.TestConnection(this);
                        mongo.Db?.Close();
                        result = new TestConnectDbResult { ErrorMsg = mongo.ErrorMsg };
                        if (mongo.ErrorMsg == null)
                        {
                            var root = SQLTableAndViewModel.MakeRoot("Collection");
                            root.Children.AddRange(mongo.CollectionList.Select(x => SQLTableAndViewModel.MakeTable("", x.Name)));
                            result.TableAndViewList.Add(root);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // The FTP download of a file source.
                result = new TestConnectDbResult { ErrorMsg = ex.Message };
            }

            IsConnected = result.ErrorMsg == null;
            if (!IsConnected)
            {
                TableAndViewList = null;
                return result.ErrorMsg;
            }
            if (result.SQLServerTimeZone != null) SQLServerTimeZone = result.SQLServerTimeZone;
            TableAndViewList = result.TableAndViewList.Select(x =>
            {
                var root = SQLTableAndViewModel.MakeRoot(x.Name);
                root.Children.AddRange(x.Children.Select(child => SQLTableAndViewModel.MakeChild(child, OnTableChecked)));
                return root;
            }).ToList();

            string current = string.IsNullOrEmpty(ForceTableName) ? TableName : ForceTableName;
            var table = TableAndViewList.SelectMany(x => x.Children).FirstOrDefault(x => x.Name == current);
            if (table != null)
            {
                table.IsChecked = true;
            }
            else
            {
                TableName = null;
            }
            return null;
        }

        /// <summary>
        /// One table at a time: ticking one unticks the others; unticking the chosen one leaves
        /// none.
        /// </summary>
        private void OnTableChecked(SQLTableAndViewModel table)
        {
            if (!table.IsChecked)
            {
                if (TableName == table.Name) TableName = null;
                return;
            }
            foreach (var other in TableAndViewList.SelectMany(x => x.Children).Where(x => x != table && x.IsChecked))
            {
                other.ResetChecked();
            }
            NaturalTableName = table.NaturalName;
            IsTable = table.IsTable;
            TableName = table.Name;
        }

        #endregion

        #region Page commands

        /// <summary>
        /// A local file for a file source (read from this computer, not from FTP).
        /// </summary>
        private void HandleBrowseFile()
        {
            var dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Filter = ServerType == (int)ServerTypeEnum.Excel ? "Excel files (*.xlsx;*.xls)|*.xlsx;*.xls"
                : ServerType == (int)ServerTypeEnum.JSON ? "JSON files (*.json;*.txt)|*.json;*.txt|All files (*.*)|*.*"
                : "CSV files (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                IsFTPSource = false;
                DatabaseName = dialog.FileName;
            }
        }

        /// <summary>
        /// A file on an FTP server: its server and account become the FTP fields and its path
        /// DatabaseName. The dialog's preview copy is not kept, as the file is read fresh each time
        /// (GetFileReadPath).
        /// </summary>
        private void HandleChooseFtpFile()
        {
            var result = new FtpSourceFileDialog(ServerType, FTPAddress, FTPUserName, FTPPassWord, IsFTPSource ? DatabaseName : null, this).ShowCustomDialog();
            if (result == null) return;
            IsFTPSource = true;
            FTPAddress = result.Address;
            FTPUserName = result.UserName;
            FTPPassWord = result.PassWord;
            DatabaseName = result.RemoteFilePath;
            if (!string.IsNullOrEmpty(result.PreviewFilePath))
            {
                try { Directory.Delete(Path.GetDirectoryName(result.PreviewFilePath), true); } catch (IOException) { }
            }
        }

        private void HandleAddApiHeader()
        {
            if (CustomApiHeaderList == null) CustomApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();
            CustomApiHeaderList.Add(CustomApiHeaderModel.Make("", "", null));
        }

        #endregion
    }
}
