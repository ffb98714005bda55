/*
 * Describes how one SQL table maps to one MongoDB collection, holding the table name, the
 * collection name and a list of per-column mapping entries. Each setter stores the new value and
 * then calls the inherited OnPropertyChanged with that property's name.
 */
using SQLServer2MongoDb.Base;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Models
{
    public class MappingModel : ValidateBindableBase
    {
        private List<MappingColumnInfo> _mappingColumnInfos;
        public List<MappingColumnInfo> MappingColumnInfos
        {
            get
            {
                return _mappingColumnInfos;
            }
            set
            {

                _mappingColumnInfos = value;
                // There is no equality check, so assigning the same value still notifies; the name
                // is a string literal that must be updated if the property is renamed.
                OnPropertyChanged("MappingColumnInfos");
            }
        }

        private string _sqlTableName;
        public string SQLTableName
        {
            get
            {
                return _sqlTableName;
            }
            set
            {

                _sqlTableName = value;
                OnPropertyChanged("SQLTableName");
            }
        }

        private string _mongoCollectionName;
        public string MongoCollectionName
        {
            get
            {
                return _mongoCollectionName;
            }
            set
            {
                _mongoCollectionName = value;
                OnPropertyChanged("MongoCollectionName");
            }
        }
    }
}
