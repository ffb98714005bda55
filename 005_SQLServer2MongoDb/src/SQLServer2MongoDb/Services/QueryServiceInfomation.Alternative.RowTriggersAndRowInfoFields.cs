/*
 * Converts each source row into MongoDB field values in two passes over the query's mapping
 * columns. The before pass turns SQL values into Mongo values through the C# script converter,
 * running a sub query first for sub-query converters. The after pass reruns only converters
 * flagged UseMongoValue, handing them a dictionary of the row's current and old Mongo values. The
 * Async variants do the same work but hold _lockMultiThread around each conversion, because
 * conversions write the shared _parentSQLData field and the column's SubQueryMongoData. RowInfo
 * carries per-row state between the passes: column data, SQL row data, the error flag and the last
 * sub-query result.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Util.CSharpScriptEngine;
using SQLServerHelper;
using SQLServerHelper.DataType;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace SQLServer2MongoDb.Services
{
    // Contains invariant information to execute the query
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Scans pquery's mapping columns for the first checked, converter-enabled sub-query column
        /// that has a references type other than None and a non-empty sub query id. It records that
        /// id in _oneToManySubQueryId and returns the SQL column names of its one or two reference
        /// columns. Both names stay null if no column matches. If the first reference column is
        /// missing, the method returns early: _oneToManySubQueryId is already set, but both names
        /// stay null.
        /// </summary>
        void GetReferencesOneToManyConvert(ViewModels.QueryViewModel pquery, bool isChild, out string foreignColName1, out string foreignColName2)
        {
            foreignColName1 = null;
            foreignColName2 = null;
            _oneToManySubQueryId = Guid.Empty;

            foreach (var cl in pquery.MappingInfo.MappingColumnInfos)
            {
                if (cl.IsChecked && cl.EnableConverter
                    && cl.ConverterFunction.ReferencesType != Base.Enum.ReferencesTypeEnum.None
                     && cl.ConverterFunction.Type == Base.Enum.ConvertFieldValueTypeEnum.SubQuery
                     && cl.ConverterFunction.SubQueryId != Guid.Empty
                    )
                {
                    // A parent (isChild false) skips OneToMany and a child skips ManyToOne, while
                    // other reference types pass either way. For example, isChild=true with
                    // OneToMany gives true && true and is accepted, whereas isChild=false with
                    // OneToMany fails the first clause.
                    if ( (isChild || cl.ConverterFunction.ReferencesType != Base.Enum.ReferencesTypeEnum.OneToMany)
                        && (!isChild || cl.ConverterFunction.ReferencesType != Base.Enum.ReferencesTypeEnum.ManyToOne)
                       )
                    {
                        _oneToManySubQueryId = cl.ConverterFunction.SubQueryId;
                        // Reference indexes are matched against the Index property of _query's own
                        // mapping columns, not pquery's, and not by list position.
                        MappingColumnInfo c1 = _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == cl.ConverterFunction.ReferencesColumnIndex);
                        if (c1 == null)
                            return;
                        foreignColName1 = c1.SQLColumnName;

                        // A value of -1 means there is no second reference column, so
                        // foreignColName2 stays null.
                        MappingColumnInfo c2 = cl.ConverterFunction.ReferencesColumnIndex2 == -1 ? null : _query.MappingInfo.MappingColumnInfos.Find(x => x.Index == cl.ConverterFunction.ReferencesColumnIndex2);
                        if (c2 != null)
                            foreignColName2 = c2.SQLColumnName;

                        break;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Error rows are reported to the catch-all trigger under the "MAPPING" tag, if one exists,
        /// and get no conversion.
        /// </summary>
        void ExecuteRowBefore(RowInfo rowInfo)
        {
            if(rowInfo.IsError)
            {
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(new Exception(rowInfo.ErrorMsg), "MAPPING", rowInfo);
                }
                return;
            }
            // SQL row data is built only when a converter may read it or when the query is a Data
            // query.
            if (rowInfo.HasColumnConverter || _query.Query.QueryType == SQLServer2MongoDb.Base.Enum.QueryTypeEnum.Data)
            {
                rowInfo.InitSQLServerRowData();
            }
                
            // Data queries stop after building SQL row data and do no per-column conversion.
            if (_query.Query.QueryType != Base.Enum.QueryTypeEnum.Data)
            {
                foreach (ColumnDataObj obj in rowInfo.ColumnDatas)
                {
                    // MappingColumnIdx is a list position, used directly as an indexer; -1 marks a
                    // column with no mapping, which is skipped.
                    MappingColumnInfo dCovFunc = obj.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[obj.D.MappingColumnIdx];

                    if (dCovFunc != null && dCovFunc.IsChecked)
                    {
                        obj.MongoDataValue = GetMongoDataValueBefore(dCovFunc, rowInfo, obj);
                    }
                }
            }
        }

        void ExecuteRowBeforeAsync(RowInfo rowInfo)
        {
            // Error catch: rowInfo.IsError

            if (rowInfo.IsError)
            {
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(new Exception(rowInfo.ErrorMsg), "MAPPING", rowInfo);
                }
                return;
            }
            if (rowInfo.HasColumnConverter || _query.Query.QueryType == SQLServer2MongoDb.Base.Enum.QueryTypeEnum.Data)
            {
                rowInfo.InitSQLServerRowData();
            }

            if (_query.Query.QueryType != Base.Enum.QueryTypeEnum.Data)
            {
                foreach (ColumnDataObj obj in rowInfo.ColumnDatas)
                {
                    MappingColumnInfo dCovFunc = obj.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[obj.D.MappingColumnIdx];

                    if (dCovFunc != null && dCovFunc.IsChecked)
                    {
                        // The lock serialises conversions across threads because
                        // GetMongoDataValueBefore assigns _parentSQLData and
                        // columnInfo.SubQueryMongoData, which are shared by all rows.
                        lock (_lockMultiThread)
                        {
                            obj.MongoDataValue = GetMongoDataValueBefore(dCovFunc, rowInfo, obj);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the raw SQL value unless the converter is enabled and not flagged UseMongoValue;
        /// those flagged converters run later in GetMongoDataValueAfter. The before pass passes
        /// null for the default-columns argument.
        /// </summary>
        object GetMongoDataValueBefore(MappingColumnInfo columnInfo, RowInfo rowInfo, ColumnDataObj columnData)
        {
            if (columnInfo.EnableConverter && !columnInfo.ConverterFunction.UseMongoValue)
            {
                // Custom columns never run a sub query, even when their converter type is
                // SubQuery.
                if (columnInfo.ConverterFunction.Type == Base.Enum.ConvertFieldValueTypeEnum.SubQuery && !columnInfo.IsCustomColumn)
                {
                    Guid subQueryId = columnInfo.ConverterFunction.SubQueryId;
                    ViewModels.QueryViewModel subQuery = Base.Global.LayoutViewModel.FindQueryById(subQueryId);
                    if (subQuery == null)
                    {
                        throw new Exception("Not found sub/data query for converter column " + columnInfo.SelectedFieldItemText);
                    }

                    // The current row is stored in _parentSQLData before this service instance is
                    // handed to RunSubQuery.
                    _parentSQLData = rowInfo;
                    // Clearing the result first means a value left by an earlier row cannot be
                    // taken for this row's result; null after the call counts as failure.
                    columnInfo.SubQueryMongoData = null;
                    QueryService.Instance.RunSubQuery(subQuery, this, columnInfo, _runSessionId, selectColumnNames);
                    if (columnInfo.SubQueryMongoData == null)
                    {
                        _query.AddLog(LogItem.Error("Run sub query " + subQuery.Query.Name + " fail"));
                        // On failure the error is logged and null is returned, so the column's
                        // MongoDataValue becomes null.
                        return null;
                    }

                    rowInfo.LastSubQueryMongoData = columnInfo.SubQueryMongoData;

                    // The Mongo handle passed is _mongoDbCollection if set, else the destination
                    // server's _srcMongoDbConnection, else null.
                    return CSharpScriptEngine.ExcuteQueryConverter(typeof(CSharpScriptEngine),
                       (_mongoDbCollection != null ? _mongoDbCollection :
                       (_destDataServer != null ? _destDataServer._srcMongoDbConnection : null)),
                       _extParam, _query, columnInfo, columnData, null, rowInfo.SQLServerRowData, columnInfo.SubQueryMongoData, this);
                }
                return CSharpScriptEngine.ExcuteQueryConverter(typeof(CSharpScriptEngine), (_mongoDbCollection != null ? _mongoDbCollection :
                     (_destDataServer != null ? _destDataServer._srcMongoDbConnection : null))
                    , _extParam, _query, columnInfo, columnData, null, rowInfo.SQLServerRowData, this);
            } 
            else
                return columnData.SQLDataValue;
        }

        /// <summary>
        /// Unlike the before pass, error rows are skipped silently here, and a null conversion
        /// result keeps the column's existing MongoDataValue.
        /// </summary>
        void ExecuteRowAfter(RowInfo rowInfo, bool isInsert)
        {
            if (rowInfo.IsError)
            {
                return;
            }
            if (_query.Query.QueryType != Base.Enum.QueryTypeEnum.Data)
            {
                foreach (ColumnDataObj obj in rowInfo.ColumnDatas)
                {
                    MappingColumnInfo dCovFunc = obj.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[obj.D.MappingColumnIdx];

                    if (dCovFunc != null && dCovFunc.IsChecked)
                    {
                        object val = GetMongoDataValueAfter(dCovFunc, obj, rowInfo, isInsert);
                        if (val != null)
                            obj.MongoDataValue = val;
                    }
                }
            }
        }

        void ExecuteRowAfterAsync(RowInfo rowInfo, bool isInsert)
        {
            if (rowInfo.IsError)
            {
                return;
            }
            if (_query.Query.QueryType != Base.Enum.QueryTypeEnum.Data)
            {
                foreach (ColumnDataObj obj in rowInfo.ColumnDatas)
                {
                    MappingColumnInfo dCovFunc = obj.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[obj.D.MappingColumnIdx];

                    if (dCovFunc != null && dCovFunc.IsChecked)
                    {
                        lock (_lockMultiThread)
                        {
                            object val = GetMongoDataValueAfter(dCovFunc, obj, rowInfo, isInsert);
                            if (val != null)
                                obj.MongoDataValue = val;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles only converters flagged UseMongoValue and returns null for all others, which
        /// ExecuteRowAfter reads as "keep the current value". Scripts receive defaultColumns keyed
        /// by each checked column's SelectedFieldItemText, plus the extra keys added below.
        /// </summary>
        object GetMongoDataValueAfter(MappingColumnInfo columnInfo, ColumnDataObj columnData, RowInfo rowInfo, bool isInsert)
        {
            if (columnInfo.EnableConverter && columnInfo.ConverterFunction.UseMongoValue)
            {
                Dictionary<string, object> defaultColumns = new Dictionary<string, object>();
                foreach (ColumnDataObj colMongo in rowInfo.ColumnDatas)
                {
                    // Uses the old Mongo value when the new one is null or the column is custom.
                    // Two checked columns with the same SelectedFieldItemText would make
                    // Dictionary.Add throw.
                    if (colMongo.D.IsChecked)
                        defaultColumns.Add(colMongo.D.SelectedFieldItemText, (colMongo.MongoDataValue == null || colMongo.D.IsCustomColumn) ? colMongo.OldMongoDataValue : colMongo.MongoDataValue);

                    // On updates, non-null old values are also exposed under an "old_" prefix. For
                    // example, name changing from "A" to "B" yields name="B" and old_name="A".
                    if (!isInsert && colMongo.D.IsChecked)
                        if (colMongo.OldMongoDataValue != null)
                            defaultColumns.Add("old_" + colMongo.D.SelectedFieldItemText, colMongo.OldMongoDataValue);
                }
                // Rows that carry multi-row data expose it as a list of dictionaries under
                // "multiRecords".
                if (rowInfo.MultiRowData != null)
                {
                    defaultColumns.Add("multiRecords", ConvertMultiRecordDataToDict(rowInfo.MultiRowData));
                }
                // "__is_insert" lets the script tell an insert from an update.
                defaultColumns.Add("__is_insert", isInsert);
                if (columnInfo.ConverterFunction.Type == Base.Enum.ConvertFieldValueTypeEnum.SubQuery && !columnInfo.IsCustomColumn)
                {
                    Guid subQueryId = columnInfo.ConverterFunction.SubQueryId;
                    ViewModels.QueryViewModel subQuery = Base.Global.LayoutViewModel.FindQueryById(subQueryId);
                    if (subQuery == null)
                    {
                        throw new Exception("Not found sub/data query for converter column " + columnInfo.SelectedFieldItemText);
                    }

                    // The result is reset before the call, as in the before pass, so only this
                    // call's result is read back.
                    columnInfo.SubQueryMongoData = null;
                     _parentSQLData = rowInfo;
                    QueryService.Instance.RunSubQuery(subQuery, this, columnInfo, _runSessionId, selectColumnNames);

                    if (columnInfo.SubQueryMongoData == null)
                    {
                        _query.AddLog(LogItem.Error("Run sub query " + subQuery.Query.Name + " fail"));
                        return null;
                    }
                    rowInfo.LastSubQueryMongoData = columnInfo.SubQueryMongoData;
                    return CSharpScriptEngine.ExcuteQueryConverter(typeof(CSharpScriptEngine),
                       (_mongoDbCollection != null ? _mongoDbCollection :
                       (_destDataServer != null ? _destDataServer._srcMongoDbConnection : null)),
                       _extParam, _query, columnInfo, columnData, defaultColumns, rowInfo.SQLServerRowData, columnInfo.SubQueryMongoData, this);
                }
                return CSharpScriptEngine.ExcuteQueryConverter(typeof(CSharpScriptEngine),
                   (_mongoDbCollection != null ? _mongoDbCollection :
                   (_destDataServer != null ? _destDataServer._srcMongoDbConnection : null)),
                   _extParam, _query, columnInfo, columnData, defaultColumns, rowInfo.SQLServerRowData, this);
            }
            return (null);
        }
        /// <summary>
        /// Flattens either a List&lt;BsonDocument&gt; or a DataTable into one dictionary per
        /// record; any other input, including null, gives an empty list.
        /// </summary>
        List<Dictionary<string, object>> ConvertMultiRecordDataToDict(object multiRecordData)
        {
            List<Dictionary<string, object>> rs = new List<Dictionary<string, object>>();

            if (multiRecordData is List<BsonDocument>)
            {
                foreach (BsonDocument bsonDocument1 in (List<BsonDocument>)multiRecordData)
                {
                    // Empty documents are skipped, and a document is added only if it yields at
                    // least one field.
                    if (bsonDocument1.ElementCount == 0)
                        continue;
                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    foreach (BsonElement element in bsonDocument1.Elements)
                    {
                        // If a document repeats an element name, the first value is kept and the
                        // later ones are dropped.
                        if (!dic.ContainsKey(element.Name))
                        {
                            // BsonTypeMapper turns BSON values into plain .NET values that script
                            // converters can use directly.
                            dic.Add(element.Name, MongoDB.Bson.BsonTypeMapper.MapToDotNetValue(element.Value));
                        }
                    }
                    if (dic.Count > 0)
                        rs.Add(dic);
                }
                
            } else if (multiRecordData is DataTable)
            {
                foreach (DataRow row in ((DataTable)multiRecordData).Rows)
                {
                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    foreach (DataColumn col in row.Table.Columns)
                    {
                        object obj = row[col.ColumnName];
                        // A DataRow indexer returns DBNull.Value rather than null for SQL NULL, so
                        // NULL columns still appear here with DBNull.Value as their value.
                        if (obj != null && !dic.ContainsKey(col.ColumnName))
                        {
                            dic.Add(col.ColumnName, obj);
                        }
                    }
                    if (dic.Count > 0)
                        rs.Add(dic);
                }

            }
            return rs;
        }
        
        
        /// <summary>
        /// Holds a name, a URL and a modification time for one source file entry.
        /// </summary>
        sealed class FtpSourceFileInfo
        {
            public string Name { get; set; }
            public string Url { get; set; }
            public DateTime ModifiedTime { get; set; }
        }
        
        
        public partial class RowInfo
        {
            /// <summary>
            /// Nested rows that belong to this row.
            /// </summary>
            public List<RowInfo> SubRowInfos;
            /// <summary>
            /// Special in group by SQL query
            /// </summary>
            public object GroupValue;
            public object GroupValue2;
            /// <summary>
            /// One entry per output column; both passes walk this array and write MongoDataValue.
            /// </summary>
            public ColumnDataObj[] ColumnDatas;
            public string MongoId;
            /// <summary>
            /// When set, InitSQLServerRowData runs even for non-Data queries.
            /// </summary>
            public bool HasColumnConverter;
            public bool HasUpdateField;
            public bool HasInsertField;
            /// <summary>
            /// IsError and ErrorMsg make both passes skip the row; only the before pass reports
            /// ErrorMsg to the catch-all trigger.
            /// </summary>
            public bool IsError;
            public string ErrorMsg;
            /// <summary>
            /// Filled by InitSQLServerRowData and passed to every script converter call.
            /// </summary>
            public object SQLServerRowData;
            /// <summary>
            /// The most recent sub-query result produced for this row by either pass.
            /// </summary>
            public object LastSubQueryMongoData;
            public bool IsNeedUpdateDelted;
            /// <summary>
            /// Read by the after pass and flattened into "multiRecords" when it is a
            /// List&lt;BsonDocument&gt; or a DataTable.
            /// </summary>
            public object MultiRowData;
            public UInt32 _RowId;
        }
    }
}
