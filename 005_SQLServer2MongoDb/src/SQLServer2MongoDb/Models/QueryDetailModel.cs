/*
 * Records the saved progress of one query, keyed by QueryId: the last ordering value reached, when
 * it should run next, and which files have been synced. Every setter except QueryId's sets
 * HasChanged, even when the new value equals the old one, and nothing in this class clears it.
 * Newtonsoft.Json skips HasChanged and RuntimeSyncedFiles.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SQLServer2MongoDb.Models
{
    public class QueryDetailModel
    {
        private object _lastOrderValue;
        private DateTime? _nextProcessTime;
        /// <summary>
        /// Both file collections start null, so readers must check before enumerating unless a
        /// value has been assigned.
        /// </summary>
        private List<string> _filesSynced;
        private Dictionary<string, string> _filesTimeSynced;
        private bool _saveFilesSynced = true;
        private bool _saveFileSyncedToMemory = true;

        [JsonIgnore]
        public bool HasChanged = false;

        public Guid QueryId { get; set; } = Guid.Empty;
        public object LastOrderValue
        {
            get { return _lastOrderValue; }
            set
            {
                _lastOrderValue = value;
                HasChanged = true;
            }
        }
        public DateTime? NextProcessTime { get { return _nextProcessTime; } set { _nextProcessTime = value; HasChanged = true; } }
        public List<string> FilesSynced { get { return _filesSynced; } set { _filesSynced = value; HasChanged = true; } }
        public Dictionary<string, string> FilesTimeSynced { get { return _filesTimeSynced; } set { _filesTimeSynced = value; HasChanged = true; } }
        public bool SaveFilesSynced { get { return _saveFilesSynced; } set { _saveFilesSynced = value; HasChanged = true; } }
        public bool SaveFileSyncedToMemory { get { return _saveFileSyncedToMemory; } set { _saveFileSyncedToMemory = value; HasChanged = true; } }

        [JsonIgnore]
        public List<string> RuntimeSyncedFiles { get; set; } = new List<string>();

        /// <summary>
        /// Only the two file collections and two flags are copied, by reference, so both models
        /// then share the same list and dictionary; QueryId, LastOrderValue, NextProcessTime and
        /// RuntimeSyncedFiles keep their current values.
        /// </summary>
        public void CopyFrom(QueryDetailModel src)
        {
            this.FilesSynced = src.FilesSynced;
            this.FilesTimeSynced = src.FilesTimeSynced;
            this.SaveFilesSynced = src.SaveFilesSynced;
            this.SaveFileSyncedToMemory = src.SaveFileSyncedToMemory;
            this.HasChanged = true;
        }
    }
}
