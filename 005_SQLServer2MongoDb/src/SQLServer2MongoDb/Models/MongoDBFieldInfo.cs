using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// One destination field (name and data type), or one entry of the data-type list, where the
    /// name is the type's name.
    /// </summary>
    public class MongoDBFieldInfo
    {
        public string MongoFieldName { get; set; }
        public FieldDataType MongoFieldDataType { get; set; }
    }
}
