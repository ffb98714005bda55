/*
 * Builds the input dictionary for per-column converter scripts and keeps per-row state for moving
 * SQL Server rows into MongoDB. GetMongoDataValueAfter collects the row's checked field values,
 * their previous values on updates, any multi-record data and an insert flag, optionally runs a
 * linked sub query, then passes everything to CSharpScriptEngine.ExcuteQueryConverter.
 * ConvertMultiRecordDataToDict flattens BsonDocument lists or DataTables into plain dictionaries
 * for that input. RowInfo carries one row's SQL data, column values, last sub query result and
 * error state, with lookups by SQL column or Mongo field name and a value comparison.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MongoDB.Bson;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Returns null when the column has no enabled converter that uses Mongo values, or when a
        /// required sub query yields no data; otherwise returns whatever the converter script
        /// returns.
        /// </summary>
        private object GetMongoDataValueAfter(MappingColumnInfo columnInfo, ColumnDataObj columnData, RowInfo rowInfo,
            bool isInsert)
        {
            if (columnInfo.EnableConverter && columnInfo.ConverterFunction.UseMongoValue)
            {
                var mDataDict = new Dictionary<string, object>();


                foreach (var c in rowInfo.ColumnDatas)
                {
                    if (c.D.IsChecked)
                    {
                        // Custom columns always take OldMongoDataValue, even when a new Mongo
                        // value exists. Dictionary.Add throws if two checked columns share the
                        // same field text.
                        if (c.MongoDataValue != null && !c.D.IsCustomColumn)
                            mDataDict.Add(c.D.SelectedFieldItemText, c.MongoDataValue);
                        else
                            mDataDict.Add(c.D.SelectedFieldItemText, c.OldMongoDataValue);
                    }

                    // On updates the previous value is also exposed under a prefixed key, so a
                    // checked field "price" with an old value adds both "price" and "old_price".
                    if (!isInsert && c.D.IsChecked && c.OldMongoDataValue != null)
                    {
                        mDataDict.Add("old_" + c.D.SelectedFieldItemText,
                            c.OldMongoDataValue);
                    }
                }

                if (rowInfo.MultiRowData != null)
                {
                    mDataDict.Add("multiRecords", ConvertMultiRecordDataToDict(rowInfo.MultiRowData));
                }

                // Lets the converter script tell an insert from an update without inspecting the
                // row.
                mDataDict.Add("__is_insert", isInsert);
                if (columnInfo.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery &&
                    !columnInfo.IsCustomColumn)
                {
                    var subQuery =
                        Global.LayoutViewModel.FindQueryById(columnInfo.ConverterFunction.SubQueryId);
                    if (subQuery == null)
                    {
                        throw new Exception("Not found sub/data query for converter column " +
                                            columnInfo.SelectedFieldItemText);
                    }

                    // Cleared before the run so that a null afterwards means this run supplied no
                    // data, rather than a leftover result from an earlier row.
                    columnInfo.SubQueryMongoData = null;
                    // Stores the current row in shared instance state before the sub query runs,
                    // so the assignment must stay ahead of RunSubQuery.
                    _parentSQLData = rowInfo;
                    QueryService.Instance.RunSubQuery(subQuery, this, columnInfo, _runSessionId,
                        selectColumnNames);
                    if (columnInfo.SubQueryMongoData == null)
                    {
                        _query.AddLog(LogItem.Error("Run sub query " + subQuery.Query.Name + " fail"));
                        return null;
                    }

                    // Kept on the row so IsInsertLastSubQuery can later read its save status.
                    rowInfo.LastSubQueryMongoData = columnInfo.SubQueryMongoData;
                    // The connection passed is the collection when set, else the destination
                    // server's source connection, else null; this overload also hands the sub
                    // query data to the script.
                    return CSharpScriptEngine.ExcuteQueryConverter(
                        _mongoDbCollection != null
                            ? _mongoDbCollection
                            : _destDataServer != null
                                ? _destDataServer._srcMongoDbConnection
                                : null, _extParam, _query, columnInfo,
                        columnData, mDataDict, rowInfo.SQLServerRowData, columnInfo.SubQueryMongoData, this);
                }

                return CSharpScriptEngine.ExcuteQueryConverter(
                    _mongoDbCollection != null ? _mongoDbCollection :
                    _destDataServer != null ? _destDataServer._srcMongoDbConnection : null, _extParam, _query,
                    columnInfo, columnData, mDataDict, rowInfo.SQLServerRowData, this);
            }

            return null;
        }

        /// <summary>
        /// Accepts only List&lt;BsonDocument&gt; or DataTable; any other type, including null,
        /// yields an empty list.
        /// </summary>
        private List<Dictionary<string, object>> ConvertMultiRecordDataToDict(object multiRecordData)
        {
            var listMDataDict = new List<Dictionary<string, object>>();
            if (multiRecordData is List<BsonDocument>)
            {
                foreach (var doc in (List<BsonDocument>)multiRecordData)
                {
                    // Empty documents are skipped, and when an element name repeats, only its
                    // first value is kept, mapped to a .NET value by BsonTypeMapper.
                    if (doc.ElementCount > 0)
                    {
                        var subDict = new Dictionary<string, object>();
                        foreach (var it in doc.Elements)
                        {
                            if (!subDict.ContainsKey(it.Name))
                                subDict.Add(it.Name, BsonTypeMapper.MapToDotNetValue(it.Value));
                        }

                        if (subDict.Count > 0)
                        {
                            listMDataDict.Add(subDict);
                        }
                    }
                }
            }
            else if (multiRecordData is DataTable)
            {
                // Each row becomes a dictionary keyed by column name; rows that end up with no
                // entries are not added.
                foreach (DataRow row in ((DataTable)multiRecordData).Rows)
                {
                    var subDict = new Dictionary<string, object>();
                    foreach (DataColumn col in row.Table.Columns)
                    {
                        var fld = row[col.ColumnName];
                        if (fld != null)
                        {
                            if (!subDict.ContainsKey(col.ColumnName))
                                subDict.Add(col.ColumnName, fld);
                        }
                    }

                    if (subDict.Count > 0)
                    {
                        listMDataDict.Add(subDict);
                    }
                }
            }

            return listMDataDict;
        }

        /// <summary>
        /// Holds a file's name, URL and modification time.
        /// </summary>
        private sealed class FtpSourceFileInfo
        {
            public string Name { get; set; }
            public  string Url { get; set; }
            public DateTime ModifiedTime { get; set; }
        }

        public partial class RowInfo
        {
            public List<RowInfo> SubRowInfos;

            public object GroupValue;
            public object GroupValue2;
            /// <summary>
            /// Searched by the lookup methods below, either by SQL column name or by the field text
            /// of checked entries.
            /// </summary>
            public ColumnDataObj[] ColumnDatas;
            public string MongoId;
            public bool HasColumnConverter;
            public bool HasUpdateField;
            public bool HasInsertField;

            public bool IsError;
            public string ErrorMsg;
            public dynamic SQLServerRowData;
            /// <summary>
            /// Set by GetMongoDataValueAfter after a successful sub query and read by
            /// IsInsertLastSubQuery.
            /// </summary>
            public dynamic LastSubQueryMongoData;
            public bool IsNeedUpdateDelted;
            public object MultiRowData;
            public uint _RowId;

            /// <summary>
            /// Treats the row as an insert unless the last sub query data is a dictionary whose
            /// "__saveStatus" entry is Update; missing data, a non-dictionary result or an absent
            /// key all give true.
            /// </summary>
            public bool IsInsertLastSubQuery()
            {
                if (LastSubQueryMongoData == null)
                    return true;
                var mongoDict = LastSubQueryMongoData as IDictionary<string, object>;
                if (mongoDict != null)
                {
                    if (mongoDict.ContainsKey("__saveStatus") &&
                        (SaveStatusEnum)mongoDict["__saveStatus"] == SaveStatusEnum.Update)
                        return false;
                }

                return true;
            }

            /// <summary>
            /// When both rows carry SQLServerRowData, equality is decided only by comparing their
            /// JSON serializations. Otherwise a length mismatch gives false, and each checked
            /// column is matched by SQL column name in src, with a missing column read as null and
            /// two nulls counted as equal.
            /// </summary>
            public bool EqualValues(RowInfo src)
            {
                if (SQLServerRowData != null && src.SQLServerRowData != null)
                    return JsonConvert.SerializeObject(SQLServerRowData) ==
                           JsonConvert.SerializeObject(src.SQLServerRowData);

                if (this.ColumnDatas.Length != src.ColumnDatas.Length)
                    return false;
                for (int i = 0; i < this.ColumnDatas.Length; i++)
                {
                    if (this.ColumnDatas[i].D.IsChecked)
                    {
                        object chkValue = src.GetSQLColumnValueOrDefault(this.ColumnDatas[i].D.SQLColumnName);
                        if (chkValue != null
                            || this.ColumnDatas[i].SQLDataValue != null)
                        {
                            if (!Util.Util.IsEqualObject(chkValue, this.ColumnDatas[i].SQLDataValue))
                                return false;
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Throws when no column has that SQL name; GetSQLColumnValueOrDefault returns null
            /// instead.
            /// </summary>
            public object GetSQLColumnValue(string columnName)
            {
                var columnData = Array.Find(ColumnDatas, (x) => x.D.SQLColumnName == columnName);
                if (columnData == null)
                    throw new Exception("GetSQLColumnValue: " + columnName + " value is null");
                return columnData.SQLDataValue;
            }

            public object GetSQLColumnValueOrDefault(string columnName)
            {
                var columnData = Array.Find(ColumnDatas, (x) => x.D.SQLColumnName == columnName);
                if (columnData == null)
                    return null;
                return columnData.SQLDataValue;
            }

            /// <summary>
            /// Only checked columns match; if none does, Array.Find returns null and reading
            /// SQLDataValue throws NullReferenceException.
            /// </summary>
            public object GetSQLColumnValueFromField(string fieldName)
            {
                var columnData = Array.Find(ColumnDatas, (x) => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                return columnData.SQLDataValue;
            }

            /// <summary>
            /// Returns the stored old Mongo value for a checked field, with the same
            /// NullReferenceException when no checked column matches.
            /// </summary>
            public object GetMongoFieldValue(string fieldName)
            {
                var columnData = Array.Find(ColumnDatas, (x) => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                return columnData.OldMongoDataValue;
            }
        }
    }
}
