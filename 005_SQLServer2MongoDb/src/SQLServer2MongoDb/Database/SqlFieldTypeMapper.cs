/*
 * Turns a SQL column type name into a FieldDataType with one switch. It folds names from more than
 * one database into shared types and sends anything unlisted to BsonValue.
 */
using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Maps SQL column data type names onto SQLServer2MongoDb's FieldDataType.
    /// Unknown type names map to BsonValue.
    /// </summary>
    public static class SqlFieldTypeMapper
    {
        public static FieldDataType Map(string sqlDataType)
        {
            // The switch compares exactly, including case, so "VARCHAR" and "varchar(50)" match
            // nothing and fall to default, as does null.
            switch (sqlDataType)
            {
                case "varchar":
                case "nvarchar":
                case "longtext":
                case "tinytext":
                case "ntext":
                case "nchar":
                case "text":
                case "char":
                case "xml":
                case "mediumtext":
                    return FieldDataType.String;
                // These six names map to Binary, as do image, filestream, rowversion and timestamp
                // further down.
                case "long raw":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                case "varbinary":
                    return FieldDataType.Binary;
                case "bit":
                    return FieldDataType.Boolean;
                case "bigint":
                    return FieldDataType.Int64;
                // Date-and-time names map to DateTime, as do datetimeoffset and time below; only
                // "date" maps to Date.
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                    return FieldDataType.DateTime;
                case "date":
                    return FieldDataType.Date;
                case "datetimeoffset":
                    return FieldDataType.DateTime;
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    return FieldDataType.Decimal;
                case "image":
                case "filestream":
                case "rowversion":
                case "timestamp":
                    return FieldDataType.Binary;
                case "float":
                    return FieldDataType.Double;
                case "int":
                    return FieldDataType.Int32;
                case "real":
                    return FieldDataType.Double;
                // smallint and tinyint widen to Int32; bigint alone gives Int64, and float and
                // real both give Double.
                case "smallint":
                    return FieldDataType.Int32;
                case "sql_variant":
                    return FieldDataType.Object;
                case "time":
                    return FieldDataType.DateTime;
                case "tinyint":
                    return FieldDataType.Int32;
                case "uniqueidentifier":
                    return FieldDataType.Guid;
                // Unlisted names such as "json" or "geography" give BsonValue.
                default:
                    return FieldDataType.BsonValue;
            }
        }
    }
}
