/*
 * Pairs a value with a data type name. The second constructor takes the column's MongoDataValue
 * and the mapping's SelectedFieldDataTypeName, or "String" when no mapping is given; the
 * parameterless one leaves DataType null.
 */
using SQLServer2MongoDb.Models;

namespace SQLServer2MongoDb.Services
{
    public class ExportDataValueInfo
    {
        public object Value { get; set; }

        public string DataType { get; set; }

        public ExportDataValueInfo()
        {
            Value = null;
        }

        public ExportDataValueInfo(ColumnDataObj column, MappingColumnInfo mColumn)
        {
            Value = column.MongoDataValue;
            DataType = mColumn != null ? mColumn.SelectedFieldDataTypeName : "String";
        }
    }
}
