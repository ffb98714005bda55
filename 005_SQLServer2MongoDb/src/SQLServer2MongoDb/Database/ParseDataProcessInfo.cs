/*
 * Builds a ColumnOptions snapshot from a MappingColumnInfo on first request and caches it in a
 * sorted list keyed by column index, so later calls for the same index return that same object.
 * Each snapshot copies the column's selection state, clears the insert and update flags and the
 * compare type when the column is unchecked, and marks a check function present only when its
 * operation is enabled and the function is non-null and valid. A separate entry describes a
 * synthetic _ROW_INDEX column. Whether the lookup and insert run under a lock depends on the flag
 * passed to the constructor.
 */
using System.Collections.Generic;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    ///     ParseDataProcessInfo object: contains checkbox selecting info of columns and process operation
    /// </summary>
    public class ParseDataProcessInfo
    {
        /// <summary>
        /// Entries are added lazily and this class never replaces or removes them, so the first
        /// snapshot taken for an index stays in place even if the column info changes later.
        /// </summary>
        public SortedList<int, ColumnOptions> ClOptions { get; set; } = new SortedList<int, ColumnOptions>();
        public bool IsMultiThread;
        /// <summary>
        /// Set only by the constructor; it alone picks the locked or unlocked path, and
        /// IsMultiThread is not read here.
        /// </summary>
        private bool _multiThread;
        /// <summary>
        /// Makes the contains-check and the Add one atomic step; otherwise two threads could both
        /// miss and the second SortedList.Add would throw on the duplicate key.
        /// </summary>
        private object _lock = new object();

        public ParseDataProcessInfo()
        {
        }

        /// <summary>
        /// Pass true when several threads will call the getters concurrently; the parameterless
        /// constructor leaves locking off.
        /// </summary>
        public ParseDataProcessInfo(bool multiThread)
        {
            this._multiThread = multiThread;
        }

        public ColumnOptions GetColumnOption(MappingColumnInfo columnInfo)
        {
            if (this._multiThread)
            {
                lock (this._lock)
                {
                    if (ClOptions.ContainsKey(columnInfo.Index))
                        return ClOptions[columnInfo.Index];

                    // Example: IsChecked false with IsInsertChecked true yields IsInsertChecked
                    // false; CompareValueType is the converter's SelectedCompareValue only if the
                    // column is checked, HasContentConverter is true and ConverterFunction is
                    // non-null, else 0.
                    var opt = new ColumnOptions
                    {
                        IsChecked = columnInfo.IsChecked,
                        IsCustomColumn = columnInfo.IsCustomColumn,
                        IsDuplicateColumn = columnInfo.IsDuplicateColumn,
                        SQLColumnName = columnInfo.SQLColumnName,
                        SelectedFieldItemText = columnInfo.SelectedFieldItemText,
                        IsInsertChecked = columnInfo.IsChecked ? columnInfo.IsInsertChecked : false,
                        IsInsertNotNullChecked = columnInfo.IsChecked ? columnInfo.IsInsertNotNullChecked : false,
                        IsUpdateChecked = columnInfo.IsChecked ? columnInfo.IsUpdateChecked : false,
                        IsUpdateIfNullChecked = columnInfo.IsChecked ? columnInfo.IsUpdateIfNullChecked : false,
                        CompareValueType = (columnInfo.IsChecked && columnInfo.HasContentConverter && columnInfo.ConverterFunction != null) ? columnInfo.ConverterFunction.SelectedCompareValue : 0,
                    };
                    // Uses the already-masked opt flags, so an unchecked column never reports a
                    // check function even when a valid one exists.
                    opt.HasCheckInsertFunc = opt.IsInsertChecked && columnInfo.CheckInsertFunction != null && columnInfo.CheckInsertFunction.IsValid;
                    opt.HasCheckUpdateFunc = opt.IsUpdateChecked && columnInfo.CheckUpdateFunction != null && columnInfo.CheckUpdateFunction.IsValid;
                    ClOptions.Add(columnInfo.Index, opt);
                    return opt;
                }
            } else
            {
                // Same lookup, construction and caching as the locked branch, without
                // synchronization.
                if (ClOptions.ContainsKey(columnInfo.Index))
                    return ClOptions[columnInfo.Index];

                var opt = new ColumnOptions
                {
                    IsChecked = columnInfo.IsChecked,
                    IsCustomColumn = columnInfo.IsCustomColumn,
                    IsDuplicateColumn = columnInfo.IsDuplicateColumn,
                    SQLColumnName = columnInfo.SQLColumnName,
                    SelectedFieldItemText = columnInfo.SelectedFieldItemText,
                    IsInsertChecked = columnInfo.IsChecked ? columnInfo.IsInsertChecked : false,
                    IsInsertNotNullChecked = columnInfo.IsChecked ? columnInfo.IsInsertNotNullChecked : false,
                    IsUpdateChecked = columnInfo.IsChecked ? columnInfo.IsUpdateChecked : false,
                    IsUpdateIfNullChecked = columnInfo.IsChecked ? columnInfo.IsUpdateIfNullChecked : false,
                    CompareValueType = (columnInfo.IsChecked && columnInfo.HasContentConverter && columnInfo.ConverterFunction != null) ? columnInfo.ConverterFunction.SelectedCompareValue : 0,
                };
                opt.HasCheckInsertFunc = opt.IsInsertChecked && columnInfo.CheckInsertFunction != null && columnInfo.CheckInsertFunction.IsValid;
                opt.HasCheckUpdateFunc = opt.IsUpdateChecked && columnInfo.CheckUpdateFunction != null && columnInfo.CheckUpdateFunction.IsValid;
                ClOptions.Add(columnInfo.Index, opt);
                return opt;
            }
        }

        /// <summary>
        /// Returns the cached _ROW_INDEX entry, creating it on first call under the fixed key
        /// 999999; this key shares ClOptions with the column indexes, so a column whose Index is
        /// 999999 and this method resolve to the same entry.
        /// </summary>
        public ColumnOptions GetIndexColumnOption()
        {
            if (this._multiThread)
            {
                lock (this._lock)
                {
                    if (ClOptions.ContainsKey(999999))
                        return ClOptions[999999];

                    // Marked checked, with every insert and update flag off, compare type 0 and no
                    // check functions.
                    var opt = new ColumnOptions
                    {
                        IsChecked = true,
                        IsCustomColumn = false,
                        IsDuplicateColumn = false,
                        SQLColumnName = "_ROW_INDEX",
                        SelectedFieldItemText = "_ROW_INDEX",
                        IsInsertChecked = false,
                        IsInsertNotNullChecked = false,
                        IsUpdateChecked = false,
                        IsUpdateIfNullChecked = false,
                        CompareValueType = 0,
                        HasCheckInsertFunc = false,
                        HasCheckUpdateFunc = false,
                    };
                    ClOptions.Add(999999, opt);
                    return opt;
                }
            }
            else
            {
                // Unsynchronized copy of the locked branch above.
                if (ClOptions.ContainsKey(999999))
                    return ClOptions[999999];

                var opt = new ColumnOptions
                {
                    IsChecked = true,
                    IsCustomColumn = false,
                    IsDuplicateColumn = false,
                    SQLColumnName = "_ROW_INDEX",
                    SelectedFieldItemText = "_ROW_INDEX",
                    IsInsertChecked = false,
                    IsInsertNotNullChecked = false,
                    IsUpdateChecked = false,
                    IsUpdateIfNullChecked = false,
                    CompareValueType = 0,
                    HasCheckInsertFunc = false,
                    HasCheckUpdateFunc = false,
                };
                ClOptions.Add(999999, opt);
                return opt;
            }
        }
    }

}
