/*
 * Holds the settings edited for inserting and updating rows: the mapped field list, the log texts
 * for inserts and updates, and several flags. Each setter stores the value and raises a change
 * notice under its own name, even when the value is unchanged. AllowUpdateMulti also raises one
 * for IsEnablePriorityColumn.
 */
using System.Collections.ObjectModel;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Models
{
    public class InsertAndUpdateInfomationModel : ValidateBindableBase
    {
        /// <summary>
        /// Starts null, unlike the string fields, so code reading FieldList must handle null until
        /// a list is assigned.
        /// </summary>
        private ObservableCollection<MappingColumnInfo> _fieldList;
        /// <summary>
        /// Both log texts are preset; EnableTimestamp and AutoAddToQuery start true while the other
        /// flags start false.
        /// </summary>
        private string _insertedLog = "Insert successfully";
        private string _updatedLog = "Update successfully";
        private bool enableTimestamp = true;
        private bool _allowKeyValueNull;
        private bool _allowUpdateMulti;
        private bool _isOrderByStartDay;
        private bool _isCurrentDate;
        private bool _autoAddToQuery = true;
        private bool _useCustomKey;
        private string _customDestinationQuery;

        public ObservableCollection<MappingColumnInfo> FieldList
        {
            get { return _fieldList; }
            set
            {
                _fieldList = value;
                OnPropertyChanged("FieldList");
            }
        }

        public string InsertedLog
        {
            get
            {
                return _insertedLog;
            }
            set
            {
                _insertedLog = value;
                OnPropertyChanged("InsertedLog");
            }
        }

        public string UpdatedLog
        {
            get
            {
                return _updatedLog;
            }
            set
            {
                _updatedLog = value;
                OnPropertyChanged("UpdatedLog");
            }
        }

        public bool EnableTimestamp
        {
            get { return enableTimestamp; }
            set
            {
                enableTimestamp = value;
                OnPropertyChanged("EnableTimestamp");
            }
        }

        public bool AllowKeyValueNull
        {
            get { return _allowKeyValueNull; }
            set
            {
                _allowKeyValueNull = value;
                OnPropertyChanged("AllowKeyValueNull");
            }
        }

        public bool AllowUpdateMulti
        {
            get { return _allowUpdateMulti; }
            set
            {
                _allowUpdateMulti = value;
                OnPropertyChanged("AllowUpdateMulti");
                // Without this second notice, a binding on IsEnablePriorityColumn would not
                // refresh when AllowUpdateMulti changes.
                OnPropertyChanged("IsEnablePriorityColumn");
            }
        }

        public bool IsOrderByStartDay
        {
            get { return _isOrderByStartDay; }
            set
            {
                _isOrderByStartDay = value;
                OnPropertyChanged("IsOrderByStartDay");
            }
        }

        public bool IsCurrentDate
        {
            get { return _isCurrentDate; }
            set
            {
                _isCurrentDate = value;
                OnPropertyChanged("IsCurrentDate");
            }
        }
        public bool AutoAddToQuery
        {
            get
            {
                return _autoAddToQuery;
            }
            set
            {
                _autoAddToQuery = value;
                OnPropertyChanged("AutoAddToQuery");
            }
        }

        /// <summary>
        /// Rows are found in the destination by CustomDestinationQuery (a query with the source
        /// columns as parameters) instead of by the key fields.
        /// </summary>
        public bool UseCustomKey
        {
            get { return _useCustomKey; }
            set
            {
                _useCustomKey = value;
                OnPropertyChanged("UseCustomKey");
            }
        }

        /// <summary>
        /// Starts null and is stored as given; nothing here checks it against UseCustomKey.
        /// </summary>
        public string CustomDestinationQuery
        {
            get { return _customDestinationQuery; }
            set
            {
                _customDestinationQuery = value;
                OnPropertyChanged("CustomDestinationQuery");
            }
        }
    }
}
