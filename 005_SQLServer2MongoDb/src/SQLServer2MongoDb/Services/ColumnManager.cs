/*
 * Builds compact per-column settings for the subset of a query's mapping columns that a transfer
 * run needs, and defines holders for the values read and written for each column. Each
 * ColumnDataManager constructor first filters MappingColumnInfos, keeping their original order. It
 * then copies the selected entries' flags into a BaseColumnDataObj array, recording where each
 * came from. ColumnDataObj pairs one of those settings objects with a row's SQL, new Mongo and old
 * Mongo values. MongoDataValueCls collects Mongo field values by key alongside an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Database;

namespace SQLServer2MongoDb.Services
{
    /// <summary>
    /// Per-row value holder for one column; D keeps a reference to the column's settings object
    /// instead of copying its flags.
    /// </summary>
    public class ColumnDataObj
    {
        public object SQLDataValue;
        public object MongoDataValue;
        public object OldMongoDataValue;
        public BaseColumnDataObj D;
        public ColumnDataObj(BaseColumnDataObj baseColumnData)
        {
            D = baseColumnData;
        }
    }

    public class BaseColumnDataObj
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
        public bool IsAutoDataType;
        /// <summary>
        /// Stays 0 unless the column is checked, has a content converter and that converter is
        /// non-null.
        /// </summary>
        public int CompareValueType;
        /// <summary>
        /// Index of the source entry in MappingColumnInfos as returned by FindIndex, so it is -1
        /// when no entry matches.
        /// </summary>
        public int MappingColumnIdx = -1;

        public BaseColumnDataObj(int mappingColumnIdx)
        {
            MappingColumnIdx = mappingColumnIdx;
        }
    }

    public class ColumnDataManager
    {
        public BaseColumnDataObj[] BaseColumnData;

        /// <summary>
        /// Keeps a column when its SQL name is in selectColumnNames, when it is a checked custom
        /// column, or when it is the selected order column and an order column is in use. For
        /// example, with columns A, B, C, selectColumnNames {A} and C a checked custom column, the
        /// array becomes [A, C] with MappingColumnIdx 0 and 2.
        /// </summary>
        public ColumnDataManager(QueryViewModel _query, SortedSet<string> selectColumnNames)
        {
            List<SQLServer2MongoDb.Models.MappingColumnInfo> ls = new List<Models.MappingColumnInfo>();

            short c = 0;
            foreach (var columnInfo in _query.MappingInfo.MappingColumnInfos)
            {
                if (selectColumnNames.Contains(columnInfo.SQLColumnName)
                    || (columnInfo.IsChecked && columnInfo.IsCustomColumn)
                    || (!_query.InsertAndUpdateInfo.IsNoneOrderColumn
                        && columnInfo.SQLColumnName == _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)) ls.Add(columnInfo);

                c++;
            }
            c = 0;
            BaseColumnData = new BaseColumnDataObj[ls.Count];
            foreach (var columnInfo in ls)
            {
                BaseColumnData[c] = new BaseColumnDataObj(_query.MappingInfo.MappingColumnInfos.FindIndex(x => x == columnInfo));
                var baseColumn = BaseColumnData[c];
                baseColumn.IsChecked = columnInfo.IsChecked;
                baseColumn.IsCustomColumn = columnInfo.IsCustomColumn;
                baseColumn.IsDuplicateColumn = columnInfo.IsDuplicateColumn;
                baseColumn.SQLColumnName = columnInfo.SQLColumnName;
                baseColumn.SelectedFieldItemText = columnInfo.SelectedFieldItemText;
                // Insert and update options count only for checked columns, so an unchecked column
                // ends up with all four of them false.
                baseColumn.IsInsertChecked = columnInfo.IsChecked ? columnInfo.IsInsertChecked : false;
                baseColumn.IsInsertNotNullChecked = columnInfo.IsChecked ? columnInfo.IsInsertNotNullChecked : false;
                baseColumn.IsUpdateChecked = columnInfo.IsChecked ? columnInfo.IsUpdateChecked : false;
                baseColumn.IsUpdateIfNullChecked = columnInfo.IsChecked ? columnInfo.IsUpdateIfNullChecked : false;
                baseColumn.CompareValueType = (columnInfo.IsChecked && columnInfo.HasContentConverter && columnInfo.ConverterFunction != null) ? columnInfo.ConverterFunction.SelectedCompareValue : 0;
                // Reads IsInsertChecked as set above, so an unchecked column or one with insert
                // off never gets a check function even if a valid one exists. The same holds for
                // the update check on the next line.
                baseColumn.HasCheckInsertFunc = baseColumn.IsInsertChecked && columnInfo.CheckInsertFunction != null && columnInfo.CheckInsertFunction.IsValid;
                baseColumn.HasCheckUpdateFunc = baseColumn.IsUpdateChecked && columnInfo.CheckUpdateFunction != null && columnInfo.CheckUpdateFunction.IsValid;
                // Exact, case-sensitive comparison with the literal "Auto".
                baseColumn.IsAutoDataType = columnInfo.SelectedFieldDataTypeName == "Auto";
                c++;
            }
        }

        /// <summary>
        /// Same copying as the other constructor, but columns are chosen by whether their DataIndex
        /// is a key in SupportColumnsInfo rather than by SQL column name.
        /// </summary>
        public ColumnDataManager(QueryViewModel _query, Dictionary<int, ColumnImportInfo> SupportColumnsInfo)
        {
            List<SQLServer2MongoDb.Models.MappingColumnInfo> ls = new List<Models.MappingColumnInfo>();

            short c = 0;
            foreach (var columnInfo in _query.MappingInfo.MappingColumnInfos)
            {
                if (SupportColumnsInfo.ContainsKey(columnInfo.DataIndex)
                    || (columnInfo.IsChecked && columnInfo.IsCustomColumn)
                    || (!_query.InsertAndUpdateInfo.IsNoneOrderColumn
                        && columnInfo.SQLColumnName == _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)) ls.Add(columnInfo);

                c++;
            }
            c = 0;
            BaseColumnData = new BaseColumnDataObj[ls.Count];
            foreach (var columnInfo in ls)
            {
                // The stored index points back into the full MappingColumnInfos list, not into the
                // filtered list, so callers can reach the complete mapping entry.
                BaseColumnData[c] = new BaseColumnDataObj(_query.MappingInfo.MappingColumnInfos.FindIndex(x => x == columnInfo));
                var baseColumn = BaseColumnData[c];
                baseColumn.IsChecked = columnInfo.IsChecked;
                baseColumn.IsCustomColumn = columnInfo.IsCustomColumn;
                baseColumn.IsDuplicateColumn = columnInfo.IsDuplicateColumn;
                baseColumn.SQLColumnName = columnInfo.SQLColumnName;
                baseColumn.SelectedFieldItemText = columnInfo.SelectedFieldItemText;
                baseColumn.IsInsertChecked = columnInfo.IsChecked ? columnInfo.IsInsertChecked : false;
                baseColumn.IsInsertNotNullChecked = columnInfo.IsChecked ? columnInfo.IsInsertNotNullChecked : false;
                baseColumn.IsUpdateChecked = columnInfo.IsChecked ? columnInfo.IsUpdateChecked : false;
                baseColumn.IsUpdateIfNullChecked = columnInfo.IsChecked ? columnInfo.IsUpdateIfNullChecked : false;
                baseColumn.CompareValueType = (columnInfo.IsChecked && columnInfo.HasContentConverter && columnInfo.ConverterFunction != null) ? columnInfo.ConverterFunction.SelectedCompareValue : 0;
                baseColumn.HasCheckInsertFunc = baseColumn.IsInsertChecked && columnInfo.CheckInsertFunction != null && columnInfo.CheckInsertFunction.IsValid;
                baseColumn.HasCheckUpdateFunc = baseColumn.IsUpdateChecked && columnInfo.CheckUpdateFunction != null && columnInfo.CheckUpdateFunction.IsValid;
                baseColumn.IsAutoDataType = columnInfo.SelectedFieldDataTypeName == "Auto";
                c++;
            }
        }
    }

    /// <summary>
    /// Mongo field values keyed by string, kept apart from the document id held in MongoId.
    /// </summary>
    public class MongoDataValueCls
    {
        public Dictionary<string, dynamic> MongoValues { get; set; }
        public dynamic MongoId { get; set; }
        public string FirstValueKey { get; set; }
        public MongoDataValueCls()
        {
            // Creates the dictionary up front so MongoValues is non-null on every new instance.
            MongoValues = new Dictionary<string, dynamic>();
        }
    }
}
