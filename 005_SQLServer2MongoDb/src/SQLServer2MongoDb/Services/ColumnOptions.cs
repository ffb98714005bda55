/*
 * Holds one column's settings as plain public fields; ParseDataProcessInfo fills an instance per
 * column index and caches it.
 */
namespace SQLServer2MongoDb.Services
{
    /// <summary>
    /// Settings that user checks will be stored
    /// </summary>
    public class ColumnOptions
    {
        public string SQLColumnName;
        public string SelectedFieldItemText;
        public bool IsChecked;
        public bool IsInsertChecked;
        public bool IsInsertNotNullChecked;
        public bool IsUpdateChecked;
        public bool IsUpdateIfNullChecked;
        public bool IsCustomColumn;
        public bool IsDuplicateColumn;
        public bool HasCheckInsertFunc;
        public bool HasCheckUpdateFunc;
        /// <summary>
        /// Zero unless the column is checked and has a converter; then the converter's selected
        /// compare value.
        /// </summary>
        public int CompareValueType;
    }
}
