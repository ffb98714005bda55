/*
 * Loads and saves the list of sync jobs as JSON in query.release.conf under %appdata%\SQL2Mongo.
 * Each job's per-run state (last order value, files synced, next process time) is kept in its own
 * query_<id>.conf, cached in _queryDetailSettings. Load must run first: it sets the paths and, at
 * its end, _isReady, and until then SaveProc and Save write nothing. When the main file exists but
 * reads as empty, or loading throws, Load restores the newest usable copy from the BkConfig
 * folder. The first Load without the marker file also copies per-run fields out of the main file
 * into the detail files. Job-list changes are made under _lockCS, and the detail cache under
 * _lockQueryDetailSetting.
 */
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ObdeNix.CrossSync.Helpers;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using System.Windows;

namespace SQLServer2MongoDb.Settings
{
    public class AppSetting
    {
        #region SubClass

        /// <summary>
        /// These nested shapes read only the per-run fields out of the main settings JSON during
        /// the one-time split into detail files.
        /// </summary>
        private class FileSyncedQuerySettingInfo
        {
            public List<FileSyncedQuerySetting> QueryList { get; set; }

            public FileSyncedQuerySettingInfo()
            {
                QueryList = new List<FileSyncedQuerySetting>();
            }
        }

        private class FileSyncedQuerySetting
        {
            public FileSyncedSQLConnectionModelUI SQLConnectionInfo { get; set; }
            public FileSyncedQueryInfo Query { get; set; }
            /// <summary>
            /// Holds whatever JSON value the deserializer produces and is copied as-is into
            /// QueryDetailModel.
            /// </summary>
            public object LastOrderValue { get; set; }
        }
        private class FileSyncedSQLConnectionModelUI
        {
            public List<string> FilesSynced { get; set; }
        }

        private class FileSyncedQueryInfo
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public FileSyncedSchedule Schedule { get; set; }
        }

        private class FileSyncedSchedule
        {
            public DateTime? NextProcessTime { get; set; }
        }

        #endregion

        private static AppSetting _instance;
        public QuerySettingInfo QuerySetting { get; set; }

        public AppSetting()
        {
            
        }
        /// <summary>
        /// After Load this is the full path of query.release.conf, not the folder. The folder is
        /// kept in _rootPath.
        /// </summary>
        private string _appDataPath;
        /// <summary>
        /// Set only at the end of a Load that does not return false. SaveProc and
        /// Save(QuerySettingInfo) return early while it is false.
        /// </summary>
        private bool _isReady;
        private string _rootPath;
        /// <summary>
        /// Cache of per-job detail models keyed by query id. A model is loaded from its file on
        /// first request, or created empty when the file is missing.
        /// </summary>
        private Dictionary<Guid, QueryDetailModel> _queryDetailSettings = new Dictionary<Guid, QueryDetailModel>();
        public object _lockQueryDetailSetting = new object();
        private object _lockCS = new object();

        
        public static AppSetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AppSetting();
                }
                return _instance;
            }
        }

        /// <summary>
        /// A job whose id is already in the list is ignored, and no save happens in that case.
        /// </summary>
        public void AddNewQuery(QueryViewModel query)
        {
            lock(_lockCS)
            {
                var pQuery = QuerySetting.QueryList.Find(x => x.Query.Id == query.Query.Id);
                if (pQuery != null)
                {
                    return;
                }
                QuerySetting.QueryList.Add(query);
                SaveProc();

            }

        }

        /// <summary>
        /// Jobs with an id already present are skipped. The list is saved once for the whole batch,
        /// even when nothing was added.
        /// </summary>
        public void AddNewQueries(List<QueryViewModel> queries)
        {
            lock (_lockCS)
            {
                foreach (var query in queries)
                {
                    var pQuery = QuerySetting.QueryList.Find(x => x.Query.Id == query.Query.Id);
                    if (pQuery != null)
                    {
                        continue;
                    }

                    QuerySetting.QueryList.Add(query);
                }

                SaveProc();

            }

        }

        /// <summary>
        /// Returns false when no job has the id or when removing or saving throws.
        /// </summary>
        public bool DeleteQuery(Guid id)
        {
            lock (_lockCS)
            {
                try
                {
                    var query = QuerySetting.QueryList.Find(x => x.Query.Id == id);
                    if (query == null)
                    {
                        return false;
                    }

                    QuerySetting.QueryList.Remove(query);
                    SaveProc();
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }

        }

        /// <summary>
        /// Jobs in the group stay in the list with their GroupId cleared. The file is rewritten
        /// only if at least one job was in the group.
        /// </summary>
        public void RemoveQueryGroup(string groupId)
        {
            lock (_lockCS)
            {
                try
                {
                    bool isChanged = false;
                    foreach (var item in QuerySetting.QueryList)
                    {
                        if (item.Query.GroupId == groupId)
                        {
                            item.Query.GroupId = null;
                            isChanged = true;
                        }
                    }

                    if (isChanged)
                    {
                        SaveProc();
                    }
                    return;
                }
                catch (Exception ex)
                {
                    return;
                }
            }
            
        }

        public string AppDataFilePath
        {
            get
            {
                return _appDataPath;
            }
        }

        /// <summary>
        /// isNew marks a first run, when the folder or the file did not exist. In that case empty
        /// content is expected and the list stays empty. If the file existed but read as empty, or
        /// anything in the try threw, the newest BkConfig backup is tried, and Load returns false
        /// when none is usable. The finally block runs before any such return, so the normalisation
        /// and GenDetailQuerySetting happen in every case, but _isReady is set only when Load
        /// returns true.
        /// </summary>
        public bool Load()
        {
            lock(_lockCS)
            {
                bool isNew = false;
                try
                {
                    QuerySetting = new QuerySettingInfo();
                    _appDataPath = Environment.ExpandEnvironmentVariables("%appdata%");
                    _appDataPath = Path.Combine(_appDataPath, "SQL2Mongo");
                    if (!Directory.Exists(_appDataPath))
                    {
                        Directory.CreateDirectory(_appDataPath);
                        isNew = true;
                    }

                    _rootPath = _appDataPath ?? "";
                    _appDataPath = Path.Combine(_appDataPath, "query.release.conf");

                    if (!File.Exists(_appDataPath))
                    {
                        isNew = true;
                    }


                    var setting = LoadSetting();
                    if (!string.IsNullOrEmpty(setting))
                    {
                        // A null result from deserialization is replaced with an empty
                        // QuerySettingInfo in the finally block.
                        QuerySetting = JsonConvert.DeserializeObject<QuerySettingInfo>(setting);
                    }
                    else if (!isNew)
                    {
                        if (false == GetBackupSetting())
                        {
                            LogWriter.WriteLogToFile(LogTypeEnum.Error, "Can't load setting file " + _appDataPath);
                            System.Windows.MessageBox.Show("Can't load setting file " + _appDataPath);
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (false == GetBackupSetting())
                    {
                        LogWriter.WriteLogToFile(LogTypeEnum.Error, "Can't load setting file " + _appDataPath);
                        System.Windows.MessageBox.Show("Can't load setting file " + _appDataPath);
                        return false;
                    }
                }
                finally
                {
                    if (QuerySetting == null)
                    {
                        QuerySetting = new QuerySettingInfo();
                    }
                    if (QuerySetting.QueryList == null)
                    {
                        QuerySetting.QueryList = new List<QueryViewModel>();
                    }
                    foreach (var item in QuerySetting.QueryList)
                    {
                        // For Excel, CSV and JSON sources, DatabaseName holds the file location,
                        // and only its presence is checked.
                        if (item.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel ||
                            item.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV ||
                            item.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.JSON)
                        {
                            if (string.IsNullOrEmpty(item.SQLConnectionInfo.DatabaseName))
                            {
                                System.Windows.Forms.MessageBox.Show(item.Query.Name + ": File location is null");
                            }
                        }
                        else
                        {

                            // SaveProc copies ServerName and ConnectionString into these Bk fields
                            // on every save. Here the Bk values overwrite the live ones when they
                            // are non-empty.
                            if (!string.IsNullOrEmpty(item.SQLConnectionInfo.BkServerName))
                            {
                                item.SQLConnectionInfo.ServerName = item.SQLConnectionInfo.BkServerName;
                            }

                            if (!string.IsNullOrEmpty(item.MongoDBConnectionInfo.BkConnectionString))
                            {
                                item.MongoDBConnectionInfo.ConnectionString = item.MongoDBConnectionInfo.BkConnectionString;
                            }
                            if (string.IsNullOrEmpty(item.SQLConnectionInfo.ServerName))
                            {
                                System.Windows.Forms.MessageBox.Show(item.Query.Name + ": ServerName is null");
                            }
                            if (string.IsNullOrEmpty(item.MongoDBConnectionInfo.ConnectionString))
                            {
                                System.Windows.Forms.MessageBox.Show(item.Query.Name + ": ConnectionString is null");
                            }
                        }
                        
                    }

                    //Gen detail setting
                    GenDetailQuerySetting();

                }

                _isReady = true;

                return true;
            }
            
        }

        /// <summary>
        /// Runs once: an existing marker file in the settings folder skips it. The main file is
        /// read again in an older shape, and each job's LastOrderValue, FilesSynced and
        /// NextProcessTime are written to query_&lt;id&gt;.conf and cached. The marker is created
        /// in the finally block even when there were no jobs or an error occurred, so the split is
        /// not retried. When called from Load, _isReady is still false, so the SaveProc at the end
        /// writes nothing.
        /// </summary>
        private void GenDetailQuerySetting()
        {
            string synInfoFilePath = Path.Combine(_rootPath, "1.4.1.5.txt");
            if (File.Exists(synInfoFilePath))
            {
                return;
            }
            try
            {
                if (QuerySetting.QueryList.Count == 0)
                {
                    return;
                }

                FileSyncedQuerySettingInfo oldModel = null;
                var setting = LoadSetting();
                if (!string.IsNullOrEmpty(setting))
                {
                    oldModel = JsonConvert.DeserializeObject<FileSyncedQuerySettingInfo>(setting);
                }

                // If the JSON has no QueryList, the constructor's empty list remains and the Count
                // check passes with zero.
                if (oldModel != null && oldModel.QueryList.Count > 0)
                {
                    foreach (var item in oldModel.QueryList)
                    {
                        try
                        {
                            string detailSettingFile = Path.Combine(_rootPath, "query_" + item.Query.Id.ToString() + ".conf");
                            var detailSetting = new QueryDetailModel()
                            {
                                LastOrderValue = item.LastOrderValue,
                                FilesSynced = item.SQLConnectionInfo?.FilesSynced,
                                NextProcessTime = item.Query?.Schedule?.NextProcessTime
                            };

                            File.WriteAllText(detailSettingFile, JsonConvert.SerializeObject(detailSetting));

                            // Dictionary.Add throws on an id already cached. The per-item catch
                            // then skips it, after its file has been written.
                            this._queryDetailSettings.Add(item.Query.Id, detailSetting);
                        }
                        catch { }
                        
                    }
                }

                return;
            }
            catch
            {
                return;
            }
            finally
            {
                try
                {
                    System.IO.File.Create(synInfoFilePath).Close();
                }
                catch
                {

                }

                SaveProc();
            }
        }

        /// <summary>
        /// Returns the cached model, or loads it and caches the result. A missing or unreadable
        /// file yields an empty model that is also cached, so later changes go to that object.
        /// </summary>
        public QueryDetailModel GetQueryDetailSetting(Guid queryId)
        {
            lock(_lockQueryDetailSetting)
            {
                if (_queryDetailSettings.ContainsKey(queryId))
                {
                    return _queryDetailSettings[queryId];
                }

                var newItem = LoadQueryDetailSetting(queryId);
                _queryDetailSettings.Add(queryId, newItem);
                return newItem;
            }
           
        }

        /// <summary>
        /// Same lookup as GetQueryDetailSetting without taking a lock. The cache is a plain
        /// Dictionary, so concurrent callers must hold _lockQueryDetailSetting themselves.
        /// </summary>
        public QueryDetailModel GetQueryDetailSettingWithoutLock(Guid queryId)
        {
            if (_queryDetailSettings.ContainsKey(queryId))
            {
                return _queryDetailSettings[queryId];
            }

            var newItem = LoadQueryDetailSetting(queryId);
            _queryDetailSettings.Add(queryId, newItem);
            return newItem;

        }

        /// <summary>
        /// Never returns null: a missing file, blank content, a null deserialization or any
        /// exception each yield a new empty model.
        /// </summary>
        private QueryDetailModel LoadQueryDetailSetting(Guid queryId)
        {
            try
            {
                string detailSettingFile = Path.Combine(_rootPath, "query_" + queryId.ToString() + ".conf");
                if (!File.Exists(detailSettingFile))
                {
                    return new QueryDetailModel();
                }

                var content = File.ReadAllText(detailSettingFile);
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new QueryDetailModel();
                }

                var setting = JsonConvert.DeserializeObject<QueryDetailModel>(content);
                return setting == null ? new QueryDetailModel() : setting;
            }
            catch 
            {
                return new QueryDetailModel();
            }
        }

        /// <summary>
        /// Writes only when HasChanged is set, and clears it after the write. If the write throws,
        /// the exception is ignored and HasChanged stays true, so the next call tries again.
        /// FileMode.Create truncates the old file, so a shorter JSON leaves no leftover bytes.
        /// </summary>
        public void SaveDetailQuery(Guid queryId)
        {
            try
            {
                var setting = GetQueryDetailSetting(queryId);
                lock(_lockQueryDetailSetting)
                {
                    if (!setting.HasChanged)
                    {
                        return;
                    }

                    var info = JsonConvert.SerializeObject(setting);

                    if (info == null)
                    {
                        return;
                    }

                    using (FileStream fileStream = new FileStream(Path.Combine(_rootPath, "query_" + queryId.ToString() + ".conf"), FileMode.Create))
                    {
                        using (StreamWriter writer = new StreamWriter(fileStream))
                        {
                            writer.Write(info);
                        }
                    }

                    setting.HasChanged = false;
                }

                
            }
            catch { }
        }

        /// <summary>
        /// Starts a new thread for every call. Concurrent writes for the same id are serialised by
        /// _lockQueryDetailSetting inside SaveDetailQuery.
        /// </summary>
        public void SaveDetailQueryAsync(Guid queryId)
        {
            new System.Threading.Thread(() =>
            {
                SaveDetailQuery(queryId);
            }).Start();
        }

        /// <summary>
        /// Considers only .conf files in BkConfig under the application directory that are at least
        /// 1024 bytes and whose name parses exactly as dd_MM_yyyy_HH_mm_ss. The latest parsed
        /// timestamp wins, and on a tie the file found first is kept. The winner overwrites
        /// query.release.conf and is then reloaded. Returns true once the copy is done, even if the
        /// copied content turns out empty.
        /// </summary>
        private bool GetBackupSetting()
        {
            string folderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BkConfig");
            if (!Directory.Exists(folderPath))
            {
                return false;
            }

            DateTime? lastCreatedDate = null;
            string getFile = null;
            foreach (var file in Directory.GetFiles(folderPath, "*.conf"))
            {
                DateTime fileCreatedDate;
                if (new FileInfo(file).Length >= 1024)
                {
                    if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "dd_MM_yyyy_HH_mm_ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fileCreatedDate))
                    {
                        if (!lastCreatedDate.HasValue)
                        {
                            lastCreatedDate = fileCreatedDate;
                            getFile = file;
                        }
                        else
                        {
                            if (fileCreatedDate > lastCreatedDate)
                            {
                                lastCreatedDate = fileCreatedDate;
                                getFile = file;
                            }
                        }
                    }
                }

            }

            if (!lastCreatedDate.HasValue || getFile == null)
            {
                return false;
            }

            File.Copy(getFile, AppDataFilePath, true);

            var setting = LoadSetting();
            if (!string.IsNullOrEmpty(setting))
            {
                QuerySetting = JsonConvert.DeserializeObject<QuerySettingInfo>(setting);
            }

            return true;
        }

        /// <summary>
        /// Returns null when the file does not exist, otherwise its whole text.
        /// </summary>
        private string LoadSetting()
        {
            if (!File.Exists(_appDataPath))
            {
                return null;
            }
            return File.ReadAllText(_appDataPath);
        }

        /// <summary>
        /// Every caller in this class holds _lockCS. The live server names and connection strings
        /// are first copied into the Bk fields, so the next Load can restore them. Errors while
        /// creating or writing the file are ignored.
        /// </summary>
        private void SaveProc()
        {
            if (!_isReady)
            {
                return;
            }

            if (!File.Exists(_appDataPath))
            {
                try
                {
                    File.Create(_appDataPath).Close();
                }
                catch
                {
                    return;
                }
            }

            //Set Backup server
            foreach(var item in QuerySetting.QueryList)
            {
                item.SQLConnectionInfo.BkServerName = item.SQLConnectionInfo.ServerName;
                item.MongoDBConnectionInfo.BkConnectionString = item.MongoDBConnectionInfo.ConnectionString;
            }
           

            try
            {
                var info = JsonConvert.SerializeObject(QuerySetting);
                if (info == null)
                {
                    return;
                }
                // FileMode.Create truncates the existing file before the new JSON is written.
                using (FileStream fileStream = new FileStream(_appDataPath, FileMode.Create))

                using (StreamWriter writer = new StreamWriter(fileStream))
                {
                    writer.Write(info);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// The incoming model is deep-cloned so that later edits to the view model do not change
        /// the stored job until the next save. Returns false when no stored job has its id.
        /// </summary>
        public bool SaveSetting(QueryViewModel _query)
        {
            lock(_lockCS)
            {
                var query = QuerySetting.QueryList.Find(x => x.Query.Id == _query.Query.Id);
                if (query == null)
                {
                    return false;
                }

                _query = _query.DeepClone();

                // The parts are copied onto the stored object instead of replacing it in the list,
                // so other references to the stored job stay valid.
                query.MappingInfo = _query.MappingInfo;
                query.MongoDBConnectionInfo = _query.MongoDBConnectionInfo;
                query.SQLConnectionInfo = _query.SQLConnectionInfo;
                query.InsertAndUpdateInfo = _query.InsertAndUpdateInfo;
                query.Query = _query.Query;

                SaveProc();
                return true;
            }
        }

        /// <summary>
        /// Replaces the whole setting object and writes it without taking _lockCS. Unlike SaveProc,
        /// exceptions from serializing or writing reach the caller.
        /// </summary>
        public void Save(QuerySettingInfo querySetting)
        {
            if (!_isReady)
            {
                return;
            }

            QuerySetting = querySetting;

            if (!File.Exists(_appDataPath))
            {
                try
                {
                    File.Create(_appDataPath).Close();
                }
                catch
                {
                    return;
                }
            }

            //Set Backup server
            foreach (var item in querySetting.QueryList)
            {
                item.SQLConnectionInfo.BkServerName = item.SQLConnectionInfo.ServerName;
                item.MongoDBConnectionInfo.BkConnectionString = item.MongoDBConnectionInfo.ConnectionString;
            }

            var info = JsonConvert.SerializeObject(querySetting);
            if (info == null)
            {
                return;
            }

            using (FileStream fileStream = new FileStream(_appDataPath, FileMode.Create))

            using (StreamWriter writer = new StreamWriter(fileStream))
            {
                writer.Write(info);
            }
        }

        /// <summary>
        /// Locked entry point for writing the current list, for callers outside the add, delete and
        /// edit methods.
        /// </summary>
        public void Save()
        {
            lock(_lockCS)
            {
                SaveProc();
            }
        }
    }
}
