/*
 * Holds one source-to-destination pairing for display: a SQL connection, a MongoDB connection,
 * free-text detail and location, a numeric type code, and a bindable list of query items keyed by
 * Guid.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System.Collections.ObjectModel;

namespace ObdeNix.CrossSync.Models
{
    public class ChangeConnectionModel : BindableBase
    {
        public int TypeVal { get; set; } = -1;
        /// <summary>
        /// Type is derived from TypeVal on every read, with -1 as the unset default; the empty
        /// setter lets two-way bindings assign it without effect.
        /// </summary>
        public string Type { get { return QueryViewModel.GetServerTypeName(TypeVal); } set { } }
        public string Detail { get; set; }
        public string Location { get; set; }
        public SQLConnectionModelUI SrcConnection { get; set; }
        public MongoDBConnectionModelUI DestConnection { get; set; }
        private ObservableCollection<OperationComboboxItemList<System.Guid>> _queryList = new ObservableCollection<OperationComboboxItemList<System.Guid>>();
        /// <summary>
        /// Only QueryList raises a change notification, so replacing any other property does not
        /// refresh bound views.
        /// </summary>
        public ObservableCollection<OperationComboboxItemList<System.Guid>> QueryList { get { return _queryList; } set { _queryList = value; OnPropertyChanged("QueryList"); } }

    }
}
