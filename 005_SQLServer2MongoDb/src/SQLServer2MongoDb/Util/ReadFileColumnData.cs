/*
 * Pairs a column name with its SQL data type text.
 */
namespace SQLServer2MongoDb.Util;

public class ReadFileColumnData
{
    public string? ColumnName { get; set; }
    public string? SQLColumnDataType { get; set; }
}
