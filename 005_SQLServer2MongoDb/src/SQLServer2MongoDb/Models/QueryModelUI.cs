using Newtonsoft.Json;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Settings;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A query's own settings (step 1 of the wizard): id, name, type, group, the query or group it
    /// runs after, logging, and its schedule, triggers, data integrity and scripts.
    /// </summary>
    public class QueryModelUI : ValidateBindableBase
    {
        private Action<bool> _onErrorValueChanged;

        /// <summary>
        /// The callback hears every validation of the query's name and schedule; it may be null.
        /// </summary>
        public QueryModelUI(Action<bool> onErrorValueChanged)
        {
            _onErrorValueChanged = onErrorValueChanged;
            Id = Guid.NewGuid();
            Schedule = new QueryScheduleModelUI(onErrorValueChanged);
            Trigger = new TriggerModel { Triggers = new ObservableCollection<TriggerModel.TriggerInfoModel>() };
            DataIntegrity = new DataIntegrityModel();
            ExecuteScript = new ExecuteScriptModel();
        }

        public Guid Id { get; set; }

        private string _name;
        [Required(ErrorMessage = "Query name is required")]
        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); OnPropertyChanged("DisplayName"); }
        }

        [JsonIgnore]
        public string DisplayName { get { return Name; } }

        private QueryTypeEnum _queryType;
        public QueryTypeEnum QueryType
        {
            get { return _queryType; }
            set { SetProperty(ref _queryType, value); OnPropertyChanged("IsMainQuery"); OnPropertyChanged("QueryTypeText"); }
        }

        [JsonIgnore]
        public bool IsMainQuery { get { return QueryType == QueryTypeEnum.Main; } }

        [JsonIgnore]
        public string QueryTypeText
        {
            get { return QueryType == QueryTypeEnum.Main ? "Main query" : QueryType == QueryTypeEnum.Sub ? "Sub query" : "Data query"; }
        }

        /// <summary>
        /// The group (GroupSetting) the query is shown under.
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// Filled only when the query is saved to a config file, so another machine can make the
        /// group again.
        /// </summary>
        public string GroupName { get; set; }

        private Guid _runAfterQueryId;
        /// <summary>
        /// The query or group this query runs after (Guid.Empty: none); a query that runs after
        /// another has no schedule of its own.
        /// </summary>
        public Guid RunAfterQueryId
        {
            get { return _runAfterQueryId; }
            set { SetProperty(ref _runAfterQueryId, value); OnPropertyChanged("IsEnableSchedule"); }
        }

        private short _runAfterQueryCase;
        /// <summary>
        /// When it runs after: a RunAfterQueryTypeEnum value.
        /// </summary>
        public short RunAfterQueryCase
        {
            get { return _runAfterQueryCase; }
            set { SetProperty(ref _runAfterQueryCase, value); }
        }

        [JsonIgnore]
        public bool IsEnableSchedule { get { return RunAfterQueryId == Guid.Empty; } }

        /// <summary>
        /// The run-after choices: [NONE], every other main query and every group.
        /// </summary>
        [JsonIgnore]
        public List<ComboboxItem<Guid>> MainQueries
        {
            get
            {
                var list = new List<ComboboxItem<Guid>> { ComboboxItem<Guid>.Make(Guid.Empty, "[NONE]") };
                foreach (var query in Global.LayoutViewModel.QueryTabs.Where(x => x.Query.IsMainQuery && x.Query.Id != Id))
                {
                    list.Add(ComboboxItem<Guid>.Make(query.Query.Id, query.Query.DisplayName));
                }
                foreach (var group in GroupSetting.Instance.Setting.Groups)
                {
                    if (Guid.TryParse(group.Id, out Guid groupId)) list.Add(ComboboxItem<Guid>.Make(groupId, group.Name));
                }
                return list;
            }
        }

        private short _writeLogIdx;
        /// <summary>
        /// What the query writes to its log file: a WriteLogTypeEnum value (0: nothing).
        /// </summary>
        public short WriteLogIdx
        {
            get { return _writeLogIdx; }
            set { SetProperty(ref _writeLogIdx, value); }
        }

        /// <summary>
        /// Carry the synced-file settings of the query detail in a config file: 1 yes, 2 no, 10
        /// (the default) not given.
        /// </summary>
        public short IsSaveSyncedFile { get; set; } = 10;
        public short IsMemorySyncedFile { get; set; } = 10;

        public QueryScheduleModelUI Schedule { get; set; }
        public TriggerModel Trigger { get; set; }
        public DataIntegrityModel DataIntegrity { get; set; }
        public ExecuteScriptModel ExecuteScript { get; set; }

        [JsonIgnore]
        public bool IsValidInfomation
        {
            get { return !string.IsNullOrWhiteSpace(Name) && (Schedule == null || !Schedule.Enable || Schedule.IsValidInfomation); }
        }

        public override void ErrorValueChanged(bool isError)
        {
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(isError);
            }
        }

        /// <summary>
        /// Copies every saved value of src, its id too (the query detail, with the last order
        /// value, is found by id).
        /// </summary>
        public void CopyFrom(QueryModelUI src)
        {
            Id = src.Id;
            Name = src.Name;
            QueryType = src.QueryType;
            GroupId = src.GroupId;
            GroupName = src.GroupName;
            RunAfterQueryId = src.RunAfterQueryId;
            RunAfterQueryCase = src.RunAfterQueryCase;
            WriteLogIdx = src.WriteLogIdx;
            IsSaveSyncedFile = src.IsSaveSyncedFile;
            IsMemorySyncedFile = src.IsMemorySyncedFile;
            Schedule = src.Schedule;
            Trigger = src.Trigger;
            DataIntegrity = src.DataIntegrity;
            ExecuteScript = src.ExecuteScript;
        }
    }
}
