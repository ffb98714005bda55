using System.Collections.Generic;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// State of one file (or sheet) being read: its name, the wanted columns (file position, 1-based,
    /// to mapping data index) and whether the file name is added to each row as a field.
    /// </summary>
    public class ReadExcelProcessInfo
    {
        public string FileName { get; set; }
        public string SheetName { get; set; }
        public bool IsFoundFirstRow { get; set; }
        public bool AddFileNameField { get; set; }
        public Dictionary<int, int> SupportColumnsIndex { get; set; }
        public Dictionary<int, ColumnImportInfo> SupportColumnsInfo { get; set; }
    }
}
