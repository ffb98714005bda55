/*
 * Data shapes used in schema discovery. They hold the connection details a read uses, a column's
 * name with its mapped field data type, and the results of listing objects or their columns. Each
 * result carries a read status, the connection type and a detail message, and its list starts
 * empty.
 */
using System;
using System.Collections.Generic;

namespace ObdeNix.CrossSync.AI.Discovery {
    public class SchemaConnectionInfo { public string ConnectionString { get; set; } public string DatabaseName { get; set; } public string UserName { get; set; } public string Password { get; set; } public string ServiceName { get; set; } }
    public class SchemaColumnInfo { public string Name { get; set; } public SQLServer2MongoDb.Base.Enum.FieldDataType DataType { get; set; } }
    public class SchemaObjectListResult { public SchemaReadStatus Status { get; set; } public string ConnectionType { get; set; } public string Detail { get; set; } public List<string> Objects { get; set; } = new List<string>(); }
    /// <summary>
    /// IsInferredFromSample marks columns that were inferred from sample data instead of read from
    /// declared metadata.
    /// </summary>
    public class SchemaColumnListResult { public SchemaReadStatus Status { get; set; } public string ConnectionType { get; set; } public string ObjectName { get; set; } public bool IsInferredFromSample { get; set; } public string Detail { get; set; } public List<SchemaColumnInfo> Columns { get; set; } = new List<SchemaColumnInfo>(); }
}
