using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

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
        /// Lists the source's tables (or sheets, files, collections) again, with the current one
        /// ticked, e.g. when a saved query is opened for editing. Oracle, Excel and API sources are not
        /// listed (their helpers have no listing).
        /// </summary>
        public async void ShowUpdateTable()
        {
            TestConnectDbResult result;
            switch (ServerType)
            {
                case (int)ServerTypeEnum.SQLServer:
                    result = await SQLServerHelper.TestConnection(this);
                    break;
                case (int)ServerTypeEnum.MySQL:
                    result = await MySQLHelper.TestConnection(this);
                    break;
                case (int)ServerTypeEnum.CSV:
                    result = await CSVHelper.GetSheetsAsync(GetFileReadPath(), FileEncoding, false);
                    break;
                case (int)ServerTypeEnum.JSON:
                    result = await JsonHelper.GetFileAsync(GetFileReadPath(), FileEncoding, false);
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
                    return;
            }

            if (result.ErrorMsg != null)
            {
                System.Windows.Forms.MessageBox.Show(result.ErrorMsg);
                return;
            }
            if (result.SQLServerTimeZone != null) SQLServerTimeZone = result.SQLServerTimeZone;
            string current = string.IsNullOrEmpty(ForceTableName) ? TableName : ForceTableName;
            foreach (var table in result.TableAndViewList.SelectMany(x => x.Children).Where(x => x.Name == current))
            {
                table.IsChecked = true;
            }
            TableAndViewList = result.TableAndViewList;
        }

        #endregion
    }
}
