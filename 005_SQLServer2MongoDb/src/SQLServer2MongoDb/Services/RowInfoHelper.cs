/*
 * Turns one source record into a RowInfo whose ColumnDatas follow the order of
 * ColumnDataManager.BaseColumnData. The record can be a SQL Server, MySQL or Oracle reader row, a
 * MongoDB document, or an already built RowInfo. Each Create overload walks that column list and
 * resolves each column's mapping through MappingColumnIdx. It then fetches and converts the value
 * with the matching Get…DataValue method, applies the required-value rule, and raises the row's
 * converter, insert and update flags. A field that fails does not stop the row: its failure is
 * collected into IsError and ErrorMsg and logged on the query. The reader and document overloads
 * also put a 1-based row index column in an extra final slot, and GetJoinColumnInfo supplies the
 * name a join column is read under.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using MongoDB.Bson;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Models;
using MySql.Data.MySqlClient;
using Oracle.DataAccess.Client;

namespace SQLServer2MongoDb.Services
{
    using ColumnDatas = ColumnDataObj[];
    /// <summary>
    /// Every helper here works only on its arguments and keeps no state, so calls made for
    /// different readers or rows need no ordering between them.
    /// </summary>
    public static class RowInfoHelper
    {
        /// <summary>
        /// Builds the synthetic "_ROW_INDEX" column that fills the last slot of reader- and
        /// document-based rows. Mapping index -1 keeps it outside the query's mapping list, and
        /// every insert, update and check flag is off, so the column only carries data. The stored
        /// number is 1-based: a rowIndex of 0 becomes 1, and 41 becomes 42.
        /// </summary>
        public static ColumnDataObj CreateRowIndexColumn(int rowIndex)
        {
            var columnDataObj = new ColumnDataObj(new BaseColumnDataObj(-1)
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
                HasCheckUpdateFunc = false
            });
            // The SQL, Mongo and old Mongo slots all get the same number, so a later compare
            // between old and new values sees no change for this column.
            columnDataObj.SQLDataValue = rowIndex + 1;
            columnDataObj.MongoDataValue = rowIndex + 1;
            columnDataObj.OldMongoDataValue = rowIndex + 1;
            return columnDataObj;
        }

        /// <summary>
        /// Builds a "_FILE_NAME" column in the same way as the row index column: mapping index -1,
        /// checked, with no insert, update or check functions, and the given file name as its
        /// value.
        /// </summary>
        public static ColumnDataObj CreateFileNameColumn(string fileName)
        {
            var columnDataObj = new ColumnDataObj(new BaseColumnDataObj(-1)
            {
                IsChecked = true,
                IsCustomColumn = false,
                IsDuplicateColumn = false,
                SQLColumnName = "_FILE_NAME",
                SelectedFieldItemText = "_FILE_NAME",
                IsInsertChecked = false,
                IsInsertNotNullChecked = false,
                IsUpdateChecked = false,
                IsUpdateIfNullChecked = false,
                CompareValueType = 0,
                HasCheckInsertFunc = false,
                HasCheckUpdateFunc = false
            });
            // As with the row index, the name goes into all three value slots, so it reads the
            // same whichever side is inspected.
            columnDataObj.SQLDataValue = fileName;
            columnDataObj.MongoDataValue = fileName;
            columnDataObj.OldMongoDataValue = fileName;
            return columnDataObj;
        }

        /// <summary>
        /// Builds a row from the current record of a SQL Server reader, so the caller must already
        /// have advanced the reader onto a row. The array gets one slot per base column plus one
        /// for the row index. With 5 base columns, slots 0 to 4 hold the columns in BaseColumnData
        /// order and slot 5 holds _ROW_INDEX.
        /// </summary>
        public static QueryServiceInfomation.RowInfo Create(SqlDataReader row, QueryViewModel _query, int rowIndex, ColumnDataManager columnDataManager)
        {
            var rowInfo = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length + 1);
            // The counter is the next free slot. A short is enough while there are fewer than
            // 32767 base columns.
            var rowInfoColumnsDataIndex = (short)0;
            foreach (var item in columnDataManager.BaseColumnData)
            {
                // Each base column is wrapped in a new ColumnDataObj, so values written here
                // belong to this row only.
                var sqlDataTemp = new ColumnDataObj(item);
                // MappingColumnIdx links the base column to the query's mapping entry, which holds
                // the source column name, its declared type and the custom and join flags used
                // below.
                var columnInfo = _query.MappingInfo.MappingColumnInfos[sqlDataTemp.D.MappingColumnIdx];
                try
                {
                    
                    // Join columns are read under their alias, and GetSQLDataValue tests that
                    // value for DBNull itself, so no name-based DBNull test is made for them here.
                    if (columnInfo.IsJoinColumn)
                    {
                        sqlDataTemp.SQLDataValue = GetSQLDataValue(row, columnInfo, _query);
                    }
                    else if (!columnInfo.IsCustomColumn && row[columnInfo.SQLColumnName] != DBNull.Value)
                    {
                        // Non-join values are tested for DBNull before conversion because
                        // GetSQLDataValue's non-join branch does not test for it. A NULL therefore
                        // leaves SQLDataValue unset, and custom columns are never read from the
                        // reader at all.
                        sqlDataTemp.SQLDataValue = GetSQLDataValue(row, columnInfo, _query);
                    }
                    
                    // Required-value rule: for a non-custom column marked insert-not-null, both
                    // null and a value whose text is empty fail, so an empty varchar counts as
                    // missing just like NULL. The throw lands in the catch below and marks the row
                    // instead of aborting it.
                    if (!columnInfo.IsCustomColumn && (sqlDataTemp.D.IsInsertNotNullChecked))
                    {
                        if (sqlDataTemp.SQLDataValue == null || sqlDataTemp.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", sqlDataTemp.D.SQLColumnName));
                        }
                    }

                    // These row-level flags are sticky: one qualifying column is enough to set
                    // each of them, and later columns never clear them.
                    if (columnInfo.IsChecked && columnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }

                    if (sqlDataTemp.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }

                    if (sqlDataTemp.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while reading or checking one field marks the whole row as in
                    // error but lets the loop go on. Later fields are still read, and every
                    // failing field is reported.
                    rowInfo.IsError = true;
                    // Messages accumulate one line per failing field, using the inner exception's
                    // message when there is one and the exception's own message otherwise. For
                    // example, two failures give "Error at field A: …" followed by a newline and
                    // "Error at field B: …".
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                    }
                    // The full exception also goes to the query's log, tagged with the field text
                    // and its mapping index.
                    _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                }
                // The column object is stored even after an error, so slot positions always stay
                // aligned with BaseColumnData.
                rowInfo.ColumnDatas[rowInfoColumnsDataIndex] = sqlDataTemp;
                rowInfoColumnsDataIndex++;
            }
            // After the loop the counter equals BaseColumnData.Length, which is exactly the extra
            // slot the constructor reserved.
            rowInfo.ColumnDatas[rowInfoColumnsDataIndex] = CreateRowIndexColumn(rowIndex);
            return rowInfo;
        }

        /// <summary>
        /// Same steps as the SQL Server overload, for a MySQL reader. Values go through
        /// GetMySQLDataValue, whose join handling can also find a column by its table-qualified
        /// name.
        /// </summary>
        public static QueryServiceInfomation.RowInfo Create(MySqlDataReader row, QueryViewModel _query, int rowIndex, ColumnDataManager columnDataManager)
        {
            // Capacity is the base column count plus one slot for the row index.
            var rowInfo = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length + 1);
            var rowInfoColumnsDataIndex = 0;
            foreach (var item in columnDataManager.BaseColumnData)
            {
                var sqlDataTemp = new ColumnDataObj(item);
                var columnInfo = _query.MappingInfo.MappingColumnInfos[sqlDataTemp.D.MappingColumnIdx];
                try
                {
                    if (columnInfo.IsJoinColumn)
                    {
                        // Join columns go straight to GetMySQLDataValue, which resolves the alias
                        // or the table-qualified name and returns null for DBNull.
                        sqlDataTemp.SQLDataValue = GetMySQLDataValue(row, columnInfo, _query);
                    }
                    else if (!columnInfo.IsCustomColumn && row[columnInfo.SQLColumnName] != DBNull.Value)
                    {
                        // For non-join columns the DBNull test happens before the call, and a NULL
                        // leaves the value unset.
                        sqlDataTemp.SQLDataValue = GetMySQLDataValue(row, columnInfo, _query);
                    }

                    // Same required rule: null or empty text fails for a non-custom
                    // insert-not-null column and is caught below.
                    if (!columnInfo.IsCustomColumn && (sqlDataTemp.D.IsInsertNotNullChecked))
                    {
                        if (sqlDataTemp.SQLDataValue == null || sqlDataTemp.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", sqlDataTemp.D.SQLColumnName));
                        }
                    }

                    // Converter, insert and update flags are raised by any one qualifying column
                    // and never cleared.
                    if (columnInfo.IsChecked && columnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }

                    if (sqlDataTemp.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }

                    if (sqlDataTemp.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }

                }
                catch (Exception ex)
                {
                    // Errors are collected per field exactly as in the SQL Server overload, and
                    // the row keeps going.
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field "+ columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                    }
                    _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                }
                // Stored whether or not the field failed, so positions stay aligned with
                // BaseColumnData.
                rowInfo.ColumnDatas[rowInfoColumnsDataIndex] = sqlDataTemp;
                rowInfoColumnsDataIndex++;
            }
            // The extra final slot receives the 1-based row index.
            rowInfo.ColumnDatas[rowInfoColumnsDataIndex] = CreateRowIndexColumn(rowIndex);
            return rowInfo;
        }

        /// <summary>
        /// Oracle version of the same row build, converting through GetOracleDataValue. Join
        /// columns there must carry an AS alias.
        /// </summary>
        public static QueryServiceInfomation.RowInfo Create(OracleDataReader row, QueryViewModel _query, int rowIndex, ColumnDataManager columnDataManager)
        {
            // One slot per base column plus one for the row index.
            var rowInfo = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length + 1);
            var rowInfoColumnsDataIndex = (short)0;
            foreach (var item in columnDataManager.BaseColumnData)
            {
                var sqlDataTemp = new ColumnDataObj(item);
                var columnInfo = _query.MappingInfo.MappingColumnInfos[sqlDataTemp.D.MappingColumnIdx];
                try
                {

                    if (columnInfo.IsJoinColumn)
                    {
                        // Join columns are read by their alias inside GetOracleDataValue, which
                        // returns null for DBNull.
                        sqlDataTemp.SQLDataValue = GetOracleDataValue(row, columnInfo, _query);
                    }
                    else if (!columnInfo.IsCustomColumn && row[columnInfo.SQLColumnName] != DBNull.Value)
                    {
                        // Non-join, non-custom columns are converted only when the reader value is
                        // not DBNull.
                        sqlDataTemp.SQLDataValue = GetOracleDataValue(row, columnInfo, _query);
                    }

                    // Null or empty text fails a non-custom insert-not-null column and marks the
                    // row in error.
                    if (!columnInfo.IsCustomColumn && (sqlDataTemp.D.IsInsertNotNullChecked))
                    {
                        if (sqlDataTemp.SQLDataValue == null || sqlDataTemp.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", sqlDataTemp.D.SQLColumnName));
                        }
                    }

                    // Row flags are set by any one qualifying column.
                    if (columnInfo.IsChecked && columnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }

                    if (sqlDataTemp.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }

                    if (sqlDataTemp.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    // Field failures accumulate into ErrorMsg and the log, as in the other
                    // overloads.
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                    }
                    _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                }
                // Always stored, keeping slot positions aligned.
                rowInfo.ColumnDatas[rowInfoColumnsDataIndex] = sqlDataTemp;
                rowInfoColumnsDataIndex++;
            }
            // The 1-based row index fills the final slot.
            rowInfo.ColumnDatas[rowInfoColumnsDataIndex] = CreateRowIndexColumn(rowIndex);
            return rowInfo;
        }

        /// <summary>
        /// Builds a row from a MongoDB document. There is no join handling here: a field is read
        /// only when the column is not custom, the document has the field, and its value is not
        /// BSON null. A missing field and a null field therefore both leave the value unset.
        /// </summary>
        public static QueryServiceInfomation.RowInfo Create(BsonDocument row, QueryViewModel _query, int rowIndex, ColumnDataManager columnDataManager)
        {
            // One slot per base column plus the row index slot.
            var rowInfo = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length + 1);
            var rowInfoColumnsDataIndex = (short)0;
            foreach (var item in columnDataManager.BaseColumnData)
            {
                var sqlDataTemp = new ColumnDataObj(item);
                var columnInfo = _query.MappingInfo.MappingColumnInfos[sqlDataTemp.D.MappingColumnIdx];
                try
                {
                    
                    if (!columnInfo.IsCustomColumn && row.Contains(columnInfo.SQLColumnName) && row[columnInfo.SQLColumnName] != BsonNull.Value)
                    {
                        // With IsAutoDataType set, the typed result of GetMongoDataValue is passed
                        // through JsonHelper.ConvertToNetValue. Otherwise it is stored as
                        // GetMongoDataValue returns it, which may be a BSON type such as a
                        // BsonDocument or BsonArray.
                        sqlDataTemp.SQLDataValue = sqlDataTemp.D.IsAutoDataType ? JsonHelper.ConvertToNetValue(GetMongoDataValue(row, columnInfo, _query)) : GetMongoDataValue(row, columnInfo, _query);
                    }

                    // The required rule applies to the converted value, so a field that is missing
                    // or BSON null fails it.
                    if (!columnInfo.IsCustomColumn && (sqlDataTemp.D.IsInsertNotNullChecked))
                    {
                        if (sqlDataTemp.SQLDataValue == null || sqlDataTemp.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", sqlDataTemp.D.SQLColumnName));
                        }
                    }

                    // Flags are raised by any one qualifying column, as in the reader overloads.
                    if (columnInfo.IsChecked && columnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }

                    if (sqlDataTemp.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }

                    if (sqlDataTemp.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    // Field failures, including parse failures rewrapped by GetMongoDataValue, are
                    // accumulated rather than stopping the row.
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                    }
                    _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                }
                // Stored even after an error so positions stay aligned.
                rowInfo.ColumnDatas[rowInfoColumnsDataIndex] = sqlDataTemp;
                rowInfoColumnsDataIndex++;
            }
            // The extra final slot receives the 1-based row index.
            rowInfo.ColumnDatas[rowInfoColumnsDataIndex] = CreateRowIndexColumn(rowIndex);
            return rowInfo;
        }

        /// <summary>
        /// Rebuilds a row from an existing RowInfo instead of a reader, copying values by source
        /// column name through GetSQLColumnValue. No row index slot is added, so the arrays here
        /// are exactly BaseColumnData.Length long.
        /// </summary>
        public static QueryServiceInfomation.RowInfo Create(QueryServiceInfomation.RowInfo parentSQLData, QueryViewModel _query, Guid multiParentQuerySubId, ColumnDataManager columnDataManager)
        {
            // The nested path is taken only when the parent has sub rows and multiParentQuerySubId
            // names this query. In every other case, including a matching id with no sub rows, the
            // parent is treated as a single flat row.
            if (parentSQLData.SubRowInfos != null && parentSQLData.SubRowInfos.Count > 0 && multiParentQuerySubId == _query.Query.Id)
            {
                // In the nested path the returned row acts only as a container. Its own column
                // slots are not filled here and its insert, update, converter and error flags are
                // not set; all of that lives on the sub rows.
                var rowInfo = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length);
                rowInfo.SubRowInfos = new List<QueryServiceInfomation.RowInfo>();
                foreach (var subItem in parentSQLData.SubRowInfos)
                {
                    // One sub row is built per parent sub row, in the parent's order, each with
                    // its own column array and flags.
                    var subRowInfo = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length);
                    var rowInfoColumnsDataIndex = (short)0;
                    foreach (var item in columnDataManager.BaseColumnData)
                    {
                        var sqlDataTemp = new ColumnDataObj(item);
                        var columnInfo = _query.MappingInfo.MappingColumnInfos[sqlDataTemp.D.MappingColumnIdx];
                        try
                        {
                            
                            // Custom columns are not copied. Every other column takes the value
                            // the sub row holds under the same SQL column name.
                            if (!columnInfo.IsCustomColumn)
                            {
                                sqlDataTemp.SQLDataValue = subItem.GetSQLColumnValue(columnInfo.SQLColumnName);
                            }

                            // The required rule is applied per sub row, so one sub row can be in
                            // error while its siblings are not.
                            if (!columnInfo.IsCustomColumn && (sqlDataTemp.D.IsInsertNotNullChecked))
                            {
                                if (sqlDataTemp.SQLDataValue == null || sqlDataTemp.SQLDataValue.ToString() == "")
                                {
                                    throw new Exception(string.Format("Column {0} is required", sqlDataTemp.D.SQLColumnName));
                                }
                            }

                            // Flags here describe the sub row alone.
                            if (columnInfo.IsChecked && columnInfo.EnableConverter)
                            {
                                subRowInfo.HasColumnConverter = true;
                            }

                            if (sqlDataTemp.D.IsInsertChecked)
                            {
                                subRowInfo.HasInsertField = true;
                            }

                            if (sqlDataTemp.D.IsUpdateChecked)
                            {
                                subRowInfo.HasUpdateField = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure marks only the sub row being built, and its message stays
                            // on that sub row.
                            subRowInfo.IsError = true;
                            if (subRowInfo.ErrorMsg == null)
                            {
                                subRowInfo.ErrorMsg = "Error at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                            }
                            else
                            {
                                subRowInfo.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                            }
                            _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                        }
                        subRowInfo.ColumnDatas[rowInfoColumnsDataIndex] = sqlDataTemp;
                        rowInfoColumnsDataIndex++;
                    }
                    // The sub row is added even when it has errors; the caller tells the cases
                    // apart through its IsError.
                    rowInfo.SubRowInfos.Add(subRowInfo);
                }
                return rowInfo;
            }
            else
            {
                // Flat path: a single row built from the parent's own values, again with no row
                // index slot.
                var rowInfo = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length);
                var rowInfoColumnsDataIndex = (short)0;
                foreach (var item in columnDataManager.BaseColumnData)
                {
                    var sqlDataTemp = new ColumnDataObj(item);
                    var columnInfo = _query.MappingInfo.MappingColumnInfos[sqlDataTemp.D.MappingColumnIdx];
                    try
                    {
                        
                        if (!columnInfo.IsCustomColumn)
                        {
                            // Values are looked up by SQLColumnName, so the parent row must have
                            // been built with the same source column names for the values to be
                            // found.
                            sqlDataTemp.SQLDataValue = parentSQLData.GetSQLColumnValue(columnInfo.SQLColumnName);
                        }

                        // Null or empty text fails a non-custom insert-not-null column.
                        if (!columnInfo.IsCustomColumn && (sqlDataTemp.D.IsInsertNotNullChecked))
                        {
                            if (sqlDataTemp.SQLDataValue == null || sqlDataTemp.SQLDataValue.ToString() == "")
                            {
                                throw new Exception(string.Format("Column {0} is required", sqlDataTemp.D.SQLColumnName));
                            }
                        }

                        if (columnInfo.IsChecked && columnInfo.EnableConverter)
                        {
                            rowInfo.HasColumnConverter = true;
                        }

                        if (sqlDataTemp.D.IsInsertChecked)
                        {
                            rowInfo.HasInsertField = true;
                        }

                        if (sqlDataTemp.D.IsUpdateChecked)
                        {
                            rowInfo.HasUpdateField = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors accumulate on this row and are logged, and the loop continues.
                        rowInfo.IsError = true;
                        if (rowInfo.ErrorMsg == null)
                        {
                            rowInfo.ErrorMsg = "Error at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                        }
                        else
                        {
                            rowInfo.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + ((ex?.InnerException?.Message) ?? (ex.Message));
                        }
                        _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                    }
                    // Stored regardless of errors so slots stay aligned.
                    rowInfo.ColumnDatas[rowInfoColumnsDataIndex] = sqlDataTemp;
                    rowInfoColumnsDataIndex++;
                }
                return rowInfo;
            }
        }

        /// <summary>
        /// Reads one SQL Server column and converts it by the mapping's declared SQL type name,
        /// wrapping values in Nullable&lt;T&gt; when the column is nullable. Type names are matched
        /// exactly as listed, in lower case. Any other name returns the reader value unchanged.
        /// </summary>
        public static object GetSQLDataValue(SqlDataReader reader, MappingColumnInfo columnInfo, QueryViewModel __query)
        {
            var sqlValue = (object)null;
            // Join columns must have an AS alias. The value is read under that alias, and DBNull
            // becomes null right here.
            if (columnInfo.IsJoinColumn)
            {
                var columnName = "";
                GetJoinColumnInfo(columnInfo.SQLColumnName, out columnName);
                sqlValue = reader[columnName];
                if(sqlValue == DBNull.Value)
                {
                    return null;
                }
            }
            else
            {
                // No DBNull test is made for non-join columns in this method; Create makes it
                // before calling.
                sqlValue = reader[columnInfo.SQLColumnName];
            }
            
            var charValueRet = (string)null;
            switch (columnInfo.SQLColumnDataType)
            {
                // Character types return text, except that a declared length of exactly "1" yields
                // a single char. For example, "Y" gives 'Y' and an empty string gives '\0'. The
                // length is compared as text, so only the exact string "1" takes the char path.
                case "varchar":
                case "nvarchar":
                case "ntext":
                case "nchar":
                case "text":
                case "char":
                case "xml":
                    charValueRet = (sqlValue).ToString();
                    if (columnInfo.SQLColumnDataTypeLength == "1")
                    {
                        if (charValueRet.Length > 0)
                        {
                            return charValueRet[0];
                        }
                        else
                        {
                            return '\0';
                        }
                    }
                    else
                    {
                        return charValueRet;
                    }
                // Binary types expect the reader to supply a byte[]. With declared length "1" only
                // the first byte is returned, wrapped in Nullable<byte> when the column is
                // nullable.
                case "long raw":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                case "varbinary":
                    var byteArr = ((byte[])sqlValue);
                    if (columnInfo.SQLColumnDataTypeLength == "1")
                    {
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<byte>(byteArr[0]);
                        }
                        else
                        {
                            return byteArr[0];
                        }
                    }
                    else
                    {
                        return byteArr;
                    }
                // bit is unboxed directly, so the reader must supply a boolean.
                case "bit":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<bool>((bool)sqlValue);
                    }
                    else
                    {
                        return (bool)sqlValue;
                    }
                // Integer and decimal types are converted through their text form and Parse, both
                // in the current culture. For example, a long 42 becomes "42" and back to 42.
                case "bigint":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<long>(long.Parse(sqlValue.ToString()));
                    }
                    else
                    {
                        return long.Parse(sqlValue.ToString());
                    }
                // A null reference gives an empty Nullable<DateTime>; any other value is unboxed
                // as DateTime.
                case "datetime":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return sqlValue != null ? (Nullable<DateTime>)sqlValue : new Nullable<DateTime>();
                    }
                    else
                    {
                        return (DateTime)sqlValue;
                    }
                // date, datetime2 and smalldatetime all arrive as DateTime and are unboxed
                // directly.
                case "date":
                case "datetime2":
                case "smalldatetime":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<DateTime>((DateTime)sqlValue);
                    }
                    else
                    {
                        return (DateTime)sqlValue;
                    }
                case "datetimeoffset":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<DateTimeOffset>((DateTimeOffset)sqlValue);
                    }
                    else
                    {
                        return (DateTimeOffset)sqlValue;
                    }
                // Exact numeric and money types become decimal through a round trip of their text.
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<decimal>(decimal.Parse(sqlValue.ToString()));
                    }
                    else
                    {
                        return decimal.Parse(sqlValue.ToString());
                    }
                // These types are returned as byte arrays whatever their declared length.
                case "image":
                case "timestamp":
                case "filestream":
                case "rowversion":
                    return (byte[])sqlValue;
                // SQL float maps to double, and real further down maps to float, each through text
                // parsing.
                case "float":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<double>(double.Parse(sqlValue.ToString()));
                    }
                    else
                    {
                        return double.Parse(sqlValue.ToString());
                    }
                case "int":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<int>(int.Parse(sqlValue.ToString()));
                    }
                    else
                    {
                        return int.Parse(sqlValue.ToString());
                    }
                case "real":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<float>(float.Parse(sqlValue.ToString()));
                    }
                    else
                    {
                        return float.Parse(sqlValue.ToString());
                    }
                case "smallint":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<short>(short.Parse(sqlValue.ToString()));
                    }
                    else
                    {
                        return short.Parse(sqlValue.ToString());
                    }
                // sql_variant is passed on as whatever value the reader produced.
                case "sql_variant":
                    return sqlValue;
                case "time":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<TimeSpan>((TimeSpan)sqlValue);
                    }
                    else
                    {
                        return (TimeSpan)sqlValue;
                    }
                // tinyint is parsed into a Byte, range 0 to 255; text outside that range makes
                // Parse throw.
                case "tinyint":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<Byte>(Byte.Parse(sqlValue.ToString()));
                    }
                    else
                    {
                        return Byte.Parse(sqlValue.ToString());
                    }
                case "uniqueidentifier":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return new Nullable<Guid>((Guid)sqlValue);
                    }
                    else
                    {
                        return (Guid)sqlValue;
                    }
                // Unlisted type names pass the reader value through unchanged.
                default:
                    return sqlValue;
            }
        }

        /// <summary>
        /// Reads one MySQL column and converts it by its declared type name. Unlike the SQL Server
        /// version, it returns null for DBNull on every path. It also wraps any conversion failure
        /// in an exception naming the value, the type and the original message.
        /// </summary>
        public static object GetMySQLDataValue(MySqlDataReader reader, MappingColumnInfo columnInfo, QueryViewModel __query)
        {
            var sqlValue = (object)null;
            if (columnInfo.IsJoinColumn)
            {
                // The schema table lists the result columns in ordinal order, with their base
                // table and column names. It is needed only for table-qualified join columns, but
                // it is fetched and checked for every join column.
                var schemana = reader.GetSchemaTable();
                if (schemana == null)
                {
                    throw new Exception("Empty field count");
                }
                var columnName = ""; var tableName = "";
                // An alias form such as "x.col AS alias" gives an empty tableName and is read by
                // alias. A qualified form such as "`orders`.`id`" gives tableName "orders" and
                // columnName "id".
                GetJoinColumnInfo(columnInfo.SQLColumnName, out columnName, out tableName);
                if (tableName == "")
                {
                    sqlValue = reader[columnName];
                    if (sqlValue == DBNull.Value)
                    {
                        return null;
                    }
                }
                else
                {
                    // Reading by ordinal lets two joined tables that share a column name be told
                    // apart, which a lookup by name alone could not do.
                    var currentIndex = -1;
                    var found = false;
                    // currentIndex is increased before any test, so it always equals the position
                    // of the schema row being examined; after a match it is the ordinal to read.
                    foreach (DataRow row in schemana.Rows)
                    {
                        currentIndex++;
                        // Both comparisons are exact and case-sensitive, so the table name must
                        // match BaseTableName as the server reports it.
                        if (row["BaseTableName"].ToString() != tableName)
                        {
                            continue;
                        }
                        if (row["ColumnName"].ToString() == columnName)
                        {
                            found = true;
                            break;
                        }
                    }
                    // Without a match the loop has run to the end, the index cannot be used, and
                    // the column is reported as not found.
                    if (!found)
                    {
                        throw new Exception("Join column " + columnInfo.SQLColumnName + " not found");
                    }
                    sqlValue = reader[currentIndex];
                    if (sqlValue == DBNull.Value)
                    {
                        return null;
                    }
                }
            }
            else
            {
                sqlValue = reader[columnInfo.SQLColumnName];
                if (sqlValue == DBNull.Value)
                {
                    return null;
                }
            }

            // Everything from here on is wrapped, so a failed cast or parse surfaces as "Parse
            // value failed: value, data type: type, exception: message".
            try
            {
                var charValueRet = (string)null;
                switch (columnInfo.SQLColumnDataType)
                {
                    // MySQL text types, including enum and mediumtext, return strings, with the
                    // same single-char rule for declared length "1".
                    case "varchar":
                    case "nvarchar":
                    case "tinytext":
                    case "longtext":
                    case "ntext":
                    case "nchar":
                    case "text":
                    case "char":
                    case "enum":
                    case "xml":
                    case "mediumtext":
                        charValueRet = (sqlValue).ToString();
                        if (columnInfo.SQLColumnDataTypeLength == "1")
                        {
                            if (charValueRet.Length > 0)
                            {
                                return charValueRet[0];
                            }
                            else
                            {
                                return '\0';
                            }
                        }
                        else
                        {
                            return charValueRet;
                        }
                    // Blob and binary types expect a byte[]; declared length "1" returns only the
                    // first byte.
                    case "longblob":
                    case "long raw":
                    case "bfile":
                    case "blob":
                    case "clob":
                    case "binary":
                    case "varbinary":
                        var byteArr = ((byte[])sqlValue);
                        if (columnInfo.SQLColumnDataTypeLength == "1")
                        {
                            if (columnInfo.SQLDataTypeIsNullable)
                            {
                                return new Nullable<byte>(byteArr[0]);
                            }
                            else
                            {
                                return byteArr[0];
                            }
                        }
                        else
                        {
                            return byteArr;
                        }
                    // bool and bit become true only when the value's text is exactly "1". For
                    // example, a bit value 1 gives true and 0 gives false.
                    case "bool":
                    case "bit":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<bool>(sqlValue != null && sqlValue.ToString() == "1");
                        }
                        else
                        {
                            return sqlValue != null && sqlValue.ToString() == "1";
                        }
                    // boolean is unboxed directly, so the reader must already provide a bool.
                    case "boolean":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<bool>((bool)sqlValue);
                        }
                        else
                        {
                            return (bool)sqlValue;
                        }
                    case "bigint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<long>(long.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return long.Parse(sqlValue.ToString());
                        }
                    // timestamp is handled together with datetime here and unboxed as DateTime.
                    case "datetime":
                    case "timestamp":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return sqlValue != null ? (Nullable<DateTime>)sqlValue : new Nullable<DateTime>();
                        }
                        else
                        {
                            return (DateTime)sqlValue;
                        }
                    case "date":
                    case "datetime2":
                    case "smalldatetime":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<DateTime>((DateTime)sqlValue);
                        }
                        else
                        {
                            return (DateTime)sqlValue;
                        }
                    case "datetimeoffset":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<DateTimeOffset>((DateTimeOffset)sqlValue);
                        }
                        else
                        {
                            return (DateTimeOffset)sqlValue;
                        }
                    case "decimal":
                    case "numeric":
                    case "money":
                    case "smallmoney":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<decimal>(decimal.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return decimal.Parse(sqlValue.ToString());
                        }
                    case "image":
                    case "filestream":
                    case "rowversion":
                        return (byte[])sqlValue;
                    // float and double both become double through text parsing.
                    case "float":
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<double>(double.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return double.Parse(sqlValue.ToString());
                        }
                    // integer and int both become int. Text outside the int range makes Parse
                    // throw, and the catch below wraps that failure.
                    case "integer":
                    case "int":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<int>(int.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return int.Parse(sqlValue.ToString());
                        }
                    case "real":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<float>(float.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return float.Parse(sqlValue.ToString());
                        }
                    case "smallint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<short>(short.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return short.Parse(sqlValue.ToString());
                        }
                    case "sql_variant":
                        return sqlValue;
                    case "time":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<TimeSpan>((TimeSpan)sqlValue);
                        }
                        else
                        {
                            return (TimeSpan)sqlValue;
                        }
                    case "tinyint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<Byte>(Byte.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return Byte.Parse(sqlValue.ToString());
                        }
                    case "uniqueidentifier":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<Guid>((Guid)sqlValue);
                        }
                        else
                        {
                            return (Guid)sqlValue;
                        }
                    // JSON text is parsed into a dictionary, and blank text gives null. Text that
                    // is not a JSON object, such as "[1,2]", falls back to the raw value instead
                    // of failing.
                    case "json":
                        try
                        {
                            if (sqlValue == null || string.IsNullOrWhiteSpace(sqlValue.ToString()))
                            {
                                return null;
                            }

                            return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<Object, Object>>(sqlValue.ToString());
                        }
                        catch 
                        {
                            return sqlValue;
                        }
                    default:
                        return sqlValue;
                }
            }
            catch (Exception ex)
            {
                // The wrapper keeps only the message of the original exception and sets no inner
                // exception, so Create's inner-message lookup shows this composed text.
                throw new Exception("Parse value failed: " + sqlValue.ToString() + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Converts a DataRow value by the destination field's Mongo type name, reading the column
        /// named by SelectedFieldItemText rather than the SQL source name. A null value is allowed
        /// unless the field is listed in destDataServer.NotNullColumns, in which case the method
        /// throws.
        /// </summary>
        public static object GetSQLDataValueRow(DataRow reader, MappingColumnInfo columnInfo, QueryViewModel __query, DestDataServer destDataServer)
        {
            var sqlValue = reader[columnInfo.SelectedFieldItemText];
            if (sqlValue == DBNull.Value)
            {
                sqlValue = null;
            }
            // Nullability comes from the destination server's not-null list, not from the column's
            // own SQL metadata.
            var isNullable = !destDataServer.NotNullColumns.Contains(columnInfo.SelectedFieldItemText);
            if(sqlValue == null && !isNullable)
            {
                throw new Exception("Column "+columnInfo.SelectedFieldItemText + " required value");
            }
            if(sqlValue == null && isNullable)
            {
                return null;
            }
            // The switch keys on the destination type name, such as "Int32", "String" or
            // "ObjectId", and parses the value's text form into that type.
            var mongoKind = columnInfo.SelectedFieldDataTypeName;
            switch (mongoKind)
            {
                case "Int32":
                    var val32 = int.Parse(sqlValue.ToString());
                    return isNullable ? new Nullable<int>(val32) : new Nullable<int>(val32);
                case "Int64":
                    var val64 =long.Parse(sqlValue.ToString());
                    return isNullable ? new Nullable<long>(val64) : new Nullable<long>(val64);
                case "String":
                    return sqlValue.ToString();
                case "ObjectId":
                    // ObjectId.Parse expects 24 hexadecimal characters and throws otherwise.
                    return ObjectId.Parse(sqlValue.ToString());
                case "Decimal":
                    return isNullable ? new Nullable<decimal>(decimal.Parse(sqlValue.ToString())) : new Nullable<decimal>(decimal.Parse(sqlValue.ToString()));
                case "Decimal128":
                    return isNullable ? new Nullable<decimal>(decimal.Parse(sqlValue.ToString())) : new Nullable<decimal>(decimal.Parse(sqlValue.ToString()));
                case "Double":
                    return isNullable ? new Nullable<double>(double.Parse(sqlValue.ToString())) : new Nullable<double>(double.Parse(sqlValue.ToString()));
                case "Binary":
                    // Binary requires the cell to already hold a byte[].
                    return (byte[])sqlValue;
                case "Boolean":
                    // bool.Parse accepts "True" or "False" in any letter case, so a cell holding
                    // "1" or "0" throws.
                    return isNullable ? new Nullable<bool>(bool.Parse(sqlValue.ToString())) : new Nullable<bool>(bool.Parse(sqlValue.ToString()));
                case "Date":
                    // Date drops the time of day and leaves midnight of the parsed day. DateTime
                    // and Timestamp keep the full parsed value, and both parse the text in the
                    // current culture.
                    return DateTime.Parse(sqlValue.ToString()).Date;
                case "DateTime":
                case "Timestamp":
                    return DateTime.Parse(sqlValue.ToString());
                // Object, like any unknown type name, returns the cell value unchanged.
                case "Object":
                    return sqlValue;
                case "Guid":
                    return isNullable ? new Nullable<Guid>(Guid.Parse(sqlValue.ToString())) : new Nullable<Guid>(Guid.Parse(sqlValue.ToString()));
                default:
                    return sqlValue;
            }
        }

        /// <summary>
        /// Reads one field from a BSON document and converts it by a BSON-style type name such as
        /// "Int32" or "DateTime". A missing field or BSON null returns null before any conversion.
        /// </summary>
        public static object GetMongoDataValue(BsonDocument reader, MappingColumnInfo columnInfo, QueryViewModel __query)
        {
            if (!reader.Contains(columnInfo.SQLColumnName))
            {
                return null;
            }
            var doc = reader[columnInfo.SQLColumnName];
            if(doc == BsonNull.Value)
            {
                return null;
            }
            try
            {
                // The As… accessors throw when the stored BSON type differs, for example a field
                // holding a double read as "Int32". Such errors are rewrapped in the catch below.
                switch (columnInfo.SQLColumnDataType)
                {
                    case "Int32":
                        return columnInfo.SQLDataTypeIsNullable ? doc.AsNullableInt32 : new Nullable<int>(doc.AsInt32);
                    case "Int64":
                        return columnInfo.SQLDataTypeIsNullable ? doc.AsNullableInt64 : doc.AsNullableInt64;
                    case "String":
                        // String returns the text of the value's RawValue.
                        return doc.RawValue.ToString();
                    case "ObjectId":
                        return columnInfo.SQLDataTypeIsNullable ? doc.AsNullableObjectId : new Nullable<ObjectId>(doc.AsObjectId);
                    case "Decimal":
                        return columnInfo.SQLDataTypeIsNullable ? doc.AsNullableDecimal : new Nullable<decimal>(doc.AsDecimal);
                    case "Decimal128":
                        return columnInfo.SQLDataTypeIsNullable ? doc.AsNullableDecimal128 : new Nullable<Decimal128>(doc.AsDecimal128);
                    case "Double":
                        return columnInfo.SQLDataTypeIsNullable ? doc.AsNullableDouble : new Nullable<double>(doc.AsDouble);
                    case "Binary":
                        return columnInfo.SQLDataTypeIsNullable ? (int?)doc.RawValue : new Nullable<int>((int)doc.RawValue);
                    case "Boolean":
                        return columnInfo.SQLDataTypeIsNullable ? doc.AsNullableBoolean : new Nullable<bool>(doc.AsBoolean);
                    case "DateTime":
                    case "Date":
                        // DateTime and Date are converted to local time, so the stored UTC instant
                        // is shifted by the machine's offset.
                        return columnInfo.SQLDataTypeIsNullable ? doc.ToNullableLocalTime() : new Nullable<DateTime>(doc.ToLocalTime());
                    case "Timestamp":
                        return columnInfo.SQLDataTypeIsNullable ? doc.AsBsonTimestamp.ToNullableLocalTime() : new Nullable<DateTime>(doc.AsBsonTimestamp.ToLocalTime());
                    // Object keeps documents, nulls and arrays as BSON objects and falls back to
                    // the raw value for anything else.
                    case "Object":
                        if(doc.IsBsonDocument)
                        {
                            return doc.AsBsonDocument;
                        }
                        else if(doc.IsBsonNull)
                        {
                            return doc.AsBsonNull;
                        }
                        else if(doc.IsBsonArray)
                        {
                            return doc.AsBsonArray;
                        }
                        else
                        {
                            return doc.RawValue;
                        }
                    case "Regex":
                        return doc.AsRegex;
                    case "BsonRegularExpression":
                        return doc.AsBsonRegularExpression;
                    case "BsonSymbol":
                        return doc.AsBsonSymbol;
                    case "BsonJavaScript":
                        return doc.AsBsonJavaScript;
                    case "BsonJavaScriptWithScope":
                        return doc.AsBsonJavaScriptWithScope;
                    case "MaxKey":
                        return doc.AsBsonMaxKey;
                    case "MinKey":
                        return doc.AsBsonMinKey;
                    // Document and Null keep arrays as BsonArray and otherwise return the raw
                    // value.
                    case "Document":
                    case "Null":
                        if(doc.IsBsonArray)
                        {
                            return doc.AsBsonArray;
                        }
                        return doc.RawValue;
                    case "Undefined":
                        return doc.AsBsonUndefined;
                    case "Guid":
                        return columnInfo.SQLDataTypeIsNullable ? doc.AsNullableGuid : new Nullable<Guid>(doc.AsGuid);
                    // ObjectArray returns the array's element values. Anything that is not an
                    // array falls back to the raw value.
                    case "ObjectArray":
                        if(doc.IsBsonArray)
                        {
                            return doc.AsBsonArray.Values;
                        }
                        return doc.RawValue;
                    // Unknown type names return the raw value.
                    default:
                        return doc.RawValue;
                }
            }
            catch(Exception ex)
            {
                // Failures are rewrapped with the raw value's text, the type name and the original
                // message, matching the SQL converters.
                throw new Exception("Parse value failed: "+doc.RawValue?.ToString()+", data type: "+ columnInfo.SQLColumnDataType +", exception: "+ex.Message);
            }
        }

        /// <summary>
        /// Oracle counterpart of the SQL Server converter. Join columns must carry an AS alias,
        /// DBNull returns null on every path, and conversion failures are rewrapped with the value
        /// and the type.
        /// </summary>
        public static object GetOracleDataValue(OracleDataReader reader, MappingColumnInfo columnInfo, QueryViewModel __query)
        {
            var sqlValue = (object)null;
            if (columnInfo.IsJoinColumn)
            {
                var columnName = "";
                // The single-output GetJoinColumnInfo is used here, so an Oracle join column
                // without AS throws.
                GetJoinColumnInfo(columnInfo.SQLColumnName, out columnName);
                sqlValue = reader[columnName];
                if (sqlValue == DBNull.Value)
                {
                    return null;
                }
            }
            else
            {
                sqlValue = reader[columnInfo.SQLColumnName];
                if (sqlValue == DBNull.Value)
                {
                    return null;
                }
            }

            try
            {
                var charValueRet = (string)null;
                switch (columnInfo.SQLColumnDataType)
                {
                    // Oracle string types, including varchar2, nvarchar2, rowid and urowid, return
                    // text, with the single-char rule for declared length "1".
                    case "varchar":
                    case "varchar2":
                    case "nvarchar":
                    case "nvarchar2":
                    case "ntext":
                    case "nchar":
                    case "rowid":
                    case "text":
                    case "char":
                    case "xml":
                    case "urowid":
                        charValueRet = (sqlValue).ToString();
                        if (columnInfo.SQLColumnDataTypeLength == "1")
                        {
                            if (charValueRet.Length > 0)
                            {
                                return charValueRet[0];
                            }
                            else
                            {
                                return '\0';
                            }
                        }
                        else
                        {
                            return charValueRet;
                        }
                    // long raw, bfile, clob, blob and the binary types expect a byte[] here;
                    // declared length "1" returns only the first byte.
                    case "long raw":
                    case "varbinary":
                    case "bfile":
                    case "clob":
                    case "blob":
                    case "binary":
                        var byteArr = ((byte[])sqlValue);
                        if (columnInfo.SQLColumnDataTypeLength == "1")
                        {
                            if (columnInfo.SQLDataTypeIsNullable)
                            {
                                return new Nullable<byte>(byteArr[0]);
                            }
                            else
                            {
                                return byteArr[0];
                            }
                        }
                        else
                        {
                            return byteArr;
                        }
                    case "bit":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<bool>((bool)sqlValue);
                        }
                        else
                        {
                            return (bool)sqlValue;
                        }
                    // long and bigint map to Int64 through text parsing.
                    case "long":
                    case "bigint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<long>(long.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return long.Parse(sqlValue.ToString());
                        }
                    case "datetime":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return sqlValue != null ? (Nullable<DateTime>)sqlValue : new Nullable<DateTime>();
                        }
                        else
                        {
                            return (DateTime)sqlValue;
                        }
                    // timestamp and date, together with datetime2 and smalldatetime, are unboxed
                    // as DateTime.
                    case "datetime2":
                    case "timestamp":
                    case "date":
                    case "smalldatetime":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<DateTime>((DateTime)sqlValue);
                        }
                        else
                        {
                            return (DateTime)sqlValue;
                        }
                    case "datetimeoffset":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<DateTimeOffset>((DateTimeOffset)sqlValue);
                        }
                        else
                        {
                            return (DateTimeOffset)sqlValue;
                        }
                    case "decimal":
                    case "numeric":
                    case "money":
                    case "smallmoney":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<decimal>(decimal.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return decimal.Parse(sqlValue.ToString());
                        }
                    case "image":
                    case "filestream":
                    case "rowversion":
                        return (byte[])sqlValue;
                    // float and binary_float both map to double.
                    case "float":
                    case "binary_float":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<double>(double.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return double.Parse(sqlValue.ToString());
                        }
                    // number also maps to double through its text, so an integer value such as 7
                    // comes back as the double 7.0.
                    case "number":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<double>(double.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return double.Parse(sqlValue.ToString());
                        }
                    case "int":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<int>(int.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return int.Parse(sqlValue.ToString());
                        }
                    case "real":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<float>(float.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return float.Parse(sqlValue.ToString());
                        }
                    case "smallint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<short>(short.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return short.Parse(sqlValue.ToString());
                        }
                    case "sql_variant":
                        return sqlValue;
                    case "time":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<TimeSpan>((TimeSpan)sqlValue);
                        }
                        else
                        {
                            return (TimeSpan)sqlValue;
                        }
                    case "tinyint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<Byte>(Byte.Parse(sqlValue.ToString()));
                        }
                        else
                        {
                            return Byte.Parse(sqlValue.ToString());
                        }
                    case "uniqueidentifier":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return new Nullable<Guid>((Guid)sqlValue);
                        }
                        else
                        {
                            return (Guid)sqlValue;
                        }
                    // Unknown type names pass the reader value through unchanged.
                    default:
                        return sqlValue;
                }
            }
            catch (Exception ex)
            {
                // Failures are rewrapped with the value's text, the type name and the original
                // message.
                throw new Exception("Parse value failed: " + sqlValue.ToString() + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Splits a join column expression into the column name to read and its table. When " as "
        /// appears in one of four casings, the trimmed text after it is the column name and
        /// tableName stays empty. For example, "o.Name as OrderName" finds index 6 and returns
        /// "OrderName" from position 10.
        /// </summary>
        public static void GetJoinColumnInfo(string str, out string columnName, out string tableName)
        {
            columnName = "";
            tableName = "";
            // Only these four casings of " as ", with single spaces on both sides, are detected.
            // They are tried in this order and the first one found wins.
            var asIndex = str.IndexOf(" as ");
            if(asIndex == -1)asIndex = str.IndexOf(" AS ");
            if (asIndex == -1) asIndex = str.IndexOf(" aS ");
            if (asIndex == -1) asIndex = str.IndexOf(" As ");
            if (asIndex == -1)
            {
                // Without an alias the expression must be table-qualified: "`orders`.`id`" gives
                // table "orders" and column "id", while a bare "id" throws.
                var columnsArr = str.Split('.');
                if(columnsArr.Length == 1)
                {
                    throw new Exception("Join column " + str + " is invalid");
                }
                // Table and column are the first and second dot-separated pieces, with backticks
                // removed.
                tableName = columnsArr[0].Replace("`","").Replace("[","");
                columnName = columnsArr[1].Replace("`", "").Replace("[", "");
            }
            else
            {
                // Adding 4 skips the four characters of " as ".
                columnName = str.Substring(asIndex + 4).Trim();
            }              
        }
        /// <summary>
        /// Alias-only variant used by the SQL Server and Oracle converters. An expression without
        /// AS throws asking for one; otherwise the trimmed text after the keyword is returned.
        /// </summary>
        public static void GetJoinColumnInfo(string str, out string columnName)
        {
            columnName = "";
            var asIndex = str.IndexOf(" as ");
            if (asIndex == -1) asIndex = str.IndexOf(" AS ");
            if (asIndex == -1) asIndex = str.IndexOf(" aS ");
            if (asIndex == -1) asIndex = str.IndexOf(" As ");
            if (asIndex == -1)
            {
                throw new Exception("Please add AS to join column " + str);
            }
            else
            {
                columnName = str.Substring(asIndex + 4).Trim();
            }
        }
    }
}
