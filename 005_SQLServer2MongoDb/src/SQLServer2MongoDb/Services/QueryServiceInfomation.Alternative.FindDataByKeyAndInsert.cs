/*
 * Looks up the existing destination record that matches a source row's key columns, converts
 * configured text values to typed values, builds API request bodies, and inserts rows into MySQL
 * or MongoDB. GetFindQueryParms turns the key columns of a RowInfo into a field-to-value
 * dictionary. The three Find*ByKey methods use that dictionary for MongoDB, SQL Server and MySQL.
 * When the query has PriorityColumnSelecteds, entries with SelectedIndex 0–5 act as filters and
 * 6/7 as descending/ascending sorts that pick one match out of several. With AllowUpdateMulti, the
 * lookups store several matches on the row's MultiRowData. Both insert methods finish by copying
 * each checked column's MongoDataValue into OldMongoDataValue. All of them read their settings
 * from the shared _query object.
 */
using MongoDB.Driver;
using SQLServer2MongoDb.Base.Constant;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Exceptions;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using SQLServer2MongoDb.ViewModels;
using System.Threading.Tasks;
using MongoDB.Bson;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Globalization;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        #region Save data 

        /// <summary>
        /// Returns the MongoDB document that matches the row's key values, or null.
        /// keyIsNullOrEmpty is true only when GetFindQueryParms gave no key dictionary, which lets
        /// callers tell "no key" apart from "no match".
        /// </summary>
        private BsonDocument FindMongoDataByKey(RowInfo sqlDataRow, MongoDbCollection dbCollection,out bool keyIsNullOrEmpty)
        {
            // The out parameter is set before any early return, so every path leaves it assigned
            // and false unless the key turns out to be missing.
            keyIsNullOrEmpty = false;
            // Insert-only queries skip the lookup unless the row has an update field. The null
            // result then reads to the caller as "no existing document".
            if(_query.Query.QueryType == QueryType.InsertOnly && !sqlDataRow.HasUpdateField)
            {
                return null;
            }

            // GetFindQueryParms throws when a required key is missing. It returns null only when
            // null keys are allowed and the row is the last insert sub-query.
            Dictionary<String, Object> findQueryParms = GetFindQueryParms(sqlDataRow);
            if(findQueryParms == null)
            {
                keyIsNullOrEmpty = true;
                return null;
            }

            // With priority columns, every match is fetched so the code can sort and filter the
            // matches in memory rather than relying on FindOne.
            if (_query.InsertAndUpdateInfo.PriorityColumnSelecteds != null
                && _query.InsertAndUpdateInfo.PriorityColumnSelecteds.Count > 0)
            {
                List<BsonDocument> documents = dbCollection.FindAll(findQueryParms);
                if(documents == null)
                {
                    return null;
                }

                // Only two or more matches go through the sorting and filtering below. A single
                // match is returned as it is at the else branch.
                if(documents.Count > 1)
                {
                    if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
                    {
                        sqlDataRow.MultiRowData = documents;
                    }
                    // Each sort column (index 6 desc, index 7 asc) re-sorts the whole list, so when
                    // several sort columns are chosen the last one has the final say on the order.
                    foreach (var priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
                    {
                        // Sort columns are 6 (descending) and 7 (ascending). Filter entries (0–5)
                        // are handled in the loop after this one.
                        if (priorityKey.SelectedIndex == 6 || priorityKey.SelectedIndex == 7) //column desc or asc
                        {
                            // A selection-style swap sort that puts the larger value first, or the
                            // smaller one for ascending. It is O(n²) in the number of matches.
                            for (int i = 0; i < documents.Count; i++)
                            {
                                
                                // documents[i] is read again on each pass of j, so after a swap
                                // the next comparison uses the document that has just moved to
                                // position i.
                                for (int j = i + 1; j < documents.Count; j++)
                                {
                                    BsonDocument row = documents[i];
                                    BsonDocument next = documents[j];

                                    BsonValue fieldValue = null;
                                    BsonValue fieldValue2 = null;
                                    // If either document lacks the sort field, the pair is left in
                                    // place, so documents missing the field keep their relative
                                    // position.
                                    if (row.TryGetValue(priorityKey.Text, out fieldValue)
                                        && next.TryGetValue(priorityKey.Text, out fieldValue2))
                                    {
                                        bool bChange = false;
                                        // For ascending order the two values are swapped so the
                                        // same "<" test means "the front value is larger".
                                        // Example, descending: front 3, next 5 gives 3<5, so they
                                        // swap and 5 moves first. Ascending: front 5, next 3
                                        // becomes 3<5 after the swap, so 3 moves first.
                                        if (priorityKey.SelectedIndex == 7) //column asc
                                        {
                                            BsonValue tempValue = fieldValue;
                                            fieldValue = fieldValue2;
                                            fieldValue2 = tempValue;
                                        }
                                        // Only DateTime, Timestamp, Int32, Int64 (and mixed
                                        // Int32/Int64) and Double pairs are compared. For any
                                        // other type pair, including strings, decimals or Double
                                        // against an integer, bChange stays false and the pair is
                                        // not reordered.
                                        if (fieldValue.BsonType == BsonType.DateTime && fieldValue2.BsonType == BsonType.DateTime)
                                        {
                                            bChange = (fieldValue as BsonDateTime) < (fieldValue2 as BsonDateTime);
                                        }
                                        else if (fieldValue.BsonType == BsonType.Timestamp && fieldValue2.BsonType == BsonType.Timestamp)
                                        {
                                            bChange = (fieldValue as BsonTimestamp) < (fieldValue2 as BsonTimestamp);
                                        }
                                        else if (fieldValue.BsonType == BsonType.Int32 && fieldValue2.BsonType == BsonType.Int32)
                                        {
                                            bChange = fieldValue.AsInt32 < fieldValue2.AsInt32;
                                        }
                                        else if (fieldValue.BsonType == BsonType.Int64 && fieldValue2.BsonType == BsonType.Int64)
                                        {
                                            bChange = fieldValue.AsInt64 < fieldValue2.AsInt64;
                                        }
                                        else if (fieldValue.BsonType == BsonType.Int32 && fieldValue2.BsonType == BsonType.Int64)
                                        {
                                            bChange = fieldValue.AsInt32 < fieldValue2.AsInt64;
                                        }
                                        else if (fieldValue.BsonType == BsonType.Int64 && fieldValue2.BsonType == BsonType.Int32)
                                        {
                                            bChange = fieldValue.AsInt64 < fieldValue2.AsInt32;
                                        }
                                        else if (fieldValue.BsonType == BsonType.Double && fieldValue2.BsonType == BsonType.Double)
                                        {
                                            bChange = fieldValue.AsDouble < fieldValue2.AsDouble;
                                        }
                                        // Swaps the two positions in the list itself, so the order
                                        // found here is the order the filter loop walks through.
                                        if (bChange)
                                        {
                                            BsonDocument temp = row;
                                            documents[i] = documents[j];
                                            documents[j] = temp;
                                        }
                                    }
                                }
                            }

                        }

                    }
                    // Walks the matches in sorted order and returns the first one that passes
                    // every filter entry.
                    foreach (BsonDocument source in documents)
                    {
                        // Starts as passing. Any failed condition clears it, but the remaining
                        // conditions are still evaluated.
                        bool bCorrect = true;
                        foreach (var p in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
                        {
                            if (p.SelectedIndex == 6)//column desc
                            {
                                continue;
                            }
                            if(p.SelectedIndex == 7)//column asc
                            {
                                continue;
                            }
                            // A filter entry with no comparison value imposes no condition.
                            if(p.ExData == null)
                            {
                                continue;
                            }
                            BsonValue fieldValue = null;
                            // A document that lacks the filter field is not checked against that
                            // entry and can still pass.
                            if (source.TryGetValue(p.Text, out fieldValue))
                            {
                                // A stored BSON null fails every filter kind, including "different
                                // than".
                                if(fieldValue.BsonType == BsonType.Null)
                                {
                                    bCorrect = false;
                                    continue;
                                }
                                // Passes only when the document value is below ExData. Example:
                                // value 5 with ExData "10" gives a negative result from
                                // ComparePriorityValue, so the document passes; value 10 gives 0
                                // and fails.
                                if (p.SelectedIndex == 1)//column check by less than
                                {
                                    // Numbers compare as numbers, dates as dates and other
                                    // values as trimmed, lower-cased text (ComparePriorityValue).
                                    if (ComparePriorityValue(fieldValue, p.ExData) >= 0)
                                    {
                                        bCorrect = false;
                                    }
                                    continue;
                                }
                                // Passes only when the document value is strictly above ExData.
                                // Equal values fail.
                                if (p.SelectedIndex == 2)//column check by greate than
                                {
                                    if (ComparePriorityValue(fieldValue, p.ExData) <= 0)
                                    {
                                        bCorrect = false;
                                    }
                                    continue;
                                }
                                // Passes when the value is at or above ExData. Only a negative
                                // comparison result fails.
                                if (p.SelectedIndex == 3)//column check by greate or equal than
                                {
                                    if (ComparePriorityValue(fieldValue, p.ExData) < 0)
                                    {
                                        bCorrect = false;
                                    }
                                    continue;
                                }
                                // Passes when the value is at or below ExData. Only a positive
                                // comparison result fails.
                                if (p.SelectedIndex == 4)//column check by less or equal than
                                {
                                    if (ComparePriorityValue(fieldValue, p.ExData) > 0)
                                    {
                                        bCorrect = false;
                                    }
                                    continue;
                                }
                                // "Different than" uses a text comparison of RawValue rather than
                                // ComparePriorityValue. For example, stored " ABC" and ExData
                                // "abc" count as equal, so the document fails.
                                if (p.SelectedIndex == 5)//column check by difference than
                                {
                                    if (fieldValue.RawValue.ToString().Trim().ToLower() == p.ExData.ToString().Trim().ToLower())
                                    {
                                        bCorrect = false;
                                    }
                                    continue;
                                }
                                //column check by equal
                                if (fieldValue.RawValue.ToString().Trim().ToLower() != p.ExData.ToString().Trim().ToLower())
                                {
                                    // This is reached for SelectedIndex 0 and any index outside
                                    // 1–7. The document passes only when its RawValue text,
                                    // trimmed and lower-cased, equals ExData's text.
                                    bCorrect = false;
                                }
                            }
                        }
                        if (bCorrect)
                        {
                            return source;
                        }
                    }
                    // If no document passes the filters, the first one in sorted order is still
                    // returned. With two or more matches, the result is therefore never null.
                    return documents[0];
                }
                else
                {
                    // Zero or one match: the single document, or null when nothing matched.
                    if (documents.Count > 0)
                    {
                        return documents[0];
                    }
                    return null;
                }

            }
            else
            {
                // Without priority columns there is no ordering, so the first match from the
                // driver is used.
                if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
                {
                    List<BsonDocument> documents = dbCollection.FindAll(findQueryParms);
                    // When documents is null, both null-conditional comparisons are false and the
                    // method returns null.
                    if(documents?.Count > 1)
                    {
                        sqlDataRow.MultiRowData = documents;
                        return documents[0];
                    }
                    else
                    {
                        if(documents?.Count > 0)
                        {
                            return documents[0];
                        }
                        return null;
                    }
                }
                else
                {
                    // Without AllowUpdateMulti a single FindOne is enough, because other matches
                    // would not be used.
                    return  dbCollection.FindOne(findQueryParms);
                }   
            }
        }

        /// <summary>
        /// Builds and runs a parameterised SELECT against SQL Server and returns the first
        /// resulting row, or null. Early returns and keyIsNullOrEmpty behave as in
        /// FindMongoDataByKey.
        /// </summary>
        private DataRow FindSQLDataByKey(RowInfo sqlDataRow, DestDataServer dbCollection, out bool keyIsNullOrEmpty)
        {
            keyIsNullOrEmpty = false;
            if (_query.Query.QueryType == QueryType.InsertOnly && !sqlDataRow.HasUpdateField)
            {
                return null;
            }

            Dictionary<String, Object> findQueryParms = GetFindQueryParms(sqlDataRow);
            if (findQueryParms == null)
            {
                keyIsNullOrEmpty = true;
                return null;
            }


            // Each key value becomes a parameter named after its field. The column names are
            // wrapped in square brackets.
            Dictionary<String, Object> parameters = new Dictionary<string, object>();
            String where = "";
            foreach (var pair in findQueryParms)
            {
                String fieldName = pair.Key;
                // Keys prefixed with "or__12_" have the prefix stripped and are joined with OR;
                // all other keys are joined with AND. Example: {Id:1, "or__12_Code":"A"} yields "
                // [Id] = @Id  OR [Code] = @Code ".
                if (pair.Key.StartsWith("or__12_"))
                {
                    fieldName = pair.Key.Substring("or__12_".Length);
                    where += where.Length > 0 ? $" OR [{fieldName}] = @{fieldName} " : $" [{fieldName}] = @{fieldName} ";
                }
                else
                {
                    where += where.Length > 0 ? $" AND [{fieldName}] = @{fieldName} " : $" [{fieldName}] = @{fieldName} ";
                }

                // Dictionary.Add throws if two keys map to the same parameter name, for example a
                // field used both plainly and with the OR prefix.
                parameters.Add(fieldName, pair.Value);
            }

            // The table name comes from MongoDBConnectionInfo.CollectionName. The key conditions
            // sit inside parentheses, so the AND conditions appended later apply to every OR
            // alternative.
            String strSQL = $"SELECT * FROM {_query.MongoDBConnectionInfo.CollectionName} WHERE ({where})";

            // This query runs before the priority filters are appended, so MultiRowData gets every
            // key match, and only when there is more than one.
            if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
            {
                DataTable updateData = SQLServerHelper.GetDataTable(null, dbCollection._sqlConnection, strSQL, parameters);
                if (updateData?.Rows.Count > 1)
                {
                    sqlDataRow.MultiRowData = updateData;
                }
            }

            // Filter entries become extra AND conditions on the SQL and sort entries become an
            // ORDER BY, so the database does the work the Mongo path does in memory.
            if (_query.InsertAndUpdateInfo.PriorityColumnSelecteds != null
                && _query.InsertAndUpdateInfo.PriorityColumnSelecteds.Count > 0)
            {
                foreach (var priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
                {
                    if (priorityKey.SelectedIndex == 6) //column desc
                    {
                        continue;
                    }
                    if (priorityKey.SelectedIndex == 7)//column asc
                    {
                        continue;
                    }

                    if (priorityKey.ExData == null)
                    {
                        continue;
                    }
                    // The mapping column supplies the field type used to convert ExData's text.
                    // Entries whose column has no mapping are skipped.
                    var mappingColumn = _query.MappingInfo.MappingColumnInfos.Find(x => x.SelectedFieldItemText == priorityKey.Text);

                    if (mappingColumn == null)
                    {
                        continue;
                    }

                    if (priorityKey.SelectedIndex == 0)//column check by equal
                    {
                        // Parameter names get a "pp" prefix so they do not clash with a key
                        // parameter on the same column. Two filter entries on the same column
                        // would still clash and make Add throw.
                        strSQL += $" AND [{priorityKey.Text}] = @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                    else if (priorityKey.SelectedIndex == 1)//column check by less than
                    {
                        strSQL += $" AND [{priorityKey.Text}] < @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                    else if (priorityKey.SelectedIndex == 2)//column check by greate than
                    {
                        strSQL += $" AND [{priorityKey.Text}] > @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                    else if (priorityKey.SelectedIndex == 3)//column check by greate or equal than
                    {
                        strSQL += $" AND [{priorityKey.Text}] >= @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                    else if (priorityKey.SelectedIndex == 4)//column check by less or equal than
                    {
                        strSQL += $" AND [{priorityKey.Text}] <= @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                    else if (priorityKey.SelectedIndex == 5)//column check by difference than
                    {
                        strSQL += $" AND [{priorityKey.Text}] <> @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                }

                // ORDER BY is appended after all the filter conditions so the SQL stays valid.
                // All sort columns are joined into a single ORDER BY clause.
                String orderBy = "";
                // Example: sort entries Date (6) then Id (7) produce " ORDER BY [Date] DESC, [Id]
                // ASC".
                foreach (var p in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
                {
                    if (p.SelectedIndex == 6)//column desc
                    {
                        orderBy += (orderBy.Length > 0 ? ", " : " ORDER BY ") + $"[{p.Text}] DESC";
                        continue;
                    }
                    if (p.SelectedIndex == 7)//column asc
                    {
                        orderBy += (orderBy.Length > 0 ? ", " : " ORDER BY ") + $"[{p.Text}] ASC";
                        continue;
                    }
                }
                strSQL += orderBy;

            }

            // Returns the top row, which is the first in sort order when an ORDER BY was added.
            // Unlike the Mongo path, when the filters exclude every row the result is null.
            DataTable resultsData = SQLServerHelper.GetDataTable(null, dbCollection._sqlConnection, strSQL, parameters);
            if (resultsData == null || resultsData.Rows.Count == 0)
            {
                return null;
            }
            return resultsData.Rows[0];

        }

        /// <summary>
        /// MySQL counterpart of FindSQLDataByKey. It quotes names with backticks and runs through
        /// MySQLHelper over the destination's MySQL connection.
        /// </summary>
        private DataRow FindMySQLDataByKey(RowInfo sqlDataRow, DestDataServer dbCollection, out bool keyIsNullOrEmpty)
        {
            keyIsNullOrEmpty = false;
            if (_query.Query.QueryType == QueryType.InsertOnly && !sqlDataRow.HasUpdateField)
            {
                return null;
            }

            Dictionary<String, Object> findQueryParms = GetFindQueryParms(sqlDataRow);
            if (findQueryParms == null)
            {
                keyIsNullOrEmpty = true;
                return null;
            }


            Dictionary<String, Object> parameters = new Dictionary<string, object>();
            String where = "";
            foreach (var pair in findQueryParms)
            {
                String fieldName = pair.Key;
                // OR-prefixed keys are handled the same way as in the SQL Server builder.
                if (pair.Key.StartsWith("or__12_"))
                {
                    fieldName = pair.Key.Substring("or__12_".Length);
                    where += where.Length > 0 ? $" OR `{fieldName}` = @{fieldName} " : $" `{fieldName}` = @{fieldName} ";
                }
                else
                {
                    where += where.Length > 0 ? $" AND `{fieldName}` = @{fieldName} " : $" `{fieldName}` = @{fieldName} ";
                }

                parameters.Add(fieldName, pair.Value);
            }

            // The table name is quoted with backticks here, and the key conditions are grouped in
            // parentheses so later AND conditions bind to all of them.
            String strSQL = $"SELECT * FROM `{_query.MongoDBConnectionInfo.CollectionName}` WHERE ({where})";

            // This runs before the filters are added, so MultiRowData holds all key matches when
            // there is more than one.
            if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
            {
                DataTable updateData = MySQLHelper.GetDataTable(null, dbCollection._mysqlConnection, strSQL, parameters);
                if (updateData?.Rows.Count > 1)
                {
                    sqlDataRow.MultiRowData = updateData;
                }
            }

            // Filter and sort entries become SQL clauses, as in the SQL Server builder, but with
            // backtick quoting.
            if (_query.InsertAndUpdateInfo.PriorityColumnSelecteds != null
                && _query.InsertAndUpdateInfo.PriorityColumnSelecteds.Count > 0)
            {

                foreach (var priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
                {
                    if (priorityKey.SelectedIndex == 6) //column desc
                    {
                        continue;
                    }
                    if (priorityKey.SelectedIndex == 7)//column asc
                    {
                        continue;
                    }

                    if (priorityKey.ExData == null)
                    {
                        continue;
                    }
                    var mappingColumn = _query.MappingInfo.MappingColumnInfos.Find(x => x.SelectedFieldItemText == priorityKey.Text);

                    if (mappingColumn == null)
                    {
                        continue;
                    }

                    if (priorityKey.SelectedIndex == 0)//column check by equal
                    {
                        strSQL += $" AND `{priorityKey.Text}` = @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                    else if (priorityKey.SelectedIndex == 1)//column check by less than
                    {
                        strSQL += $" AND `{priorityKey.Text}` < @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                    else if (priorityKey.SelectedIndex == 2)//column check by greate than
                    {
                        strSQL += $" AND `{priorityKey.Text}` > @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                    else if (priorityKey.SelectedIndex == 3)//column check by greate or equal than
                    {
                        strSQL += $" AND `{priorityKey.Text}` >= @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                    else if (priorityKey.SelectedIndex == 4)//column check by less or equal than
                    {
                        strSQL += $" AND `{priorityKey.Text}` <= @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                    else if (priorityKey.SelectedIndex == 5)//column check by difference than
                    {
                        strSQL += $" AND `{priorityKey.Text}` <> @{("pp" + priorityKey.Text)}";
                        parameters.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumn.MongoFieldDataType, priorityKey.ExData.ToString()));
                    }
                }

                // All sort entries share one ORDER BY, which is appended after every filter
                // condition.
                String orderBy = "";
                foreach (var p in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
                {
                    if (p.SelectedIndex == 6)//column desc
                    {
                        orderBy += (orderBy.Length > 0 ? ", " : " ORDER BY ") + $"`{p.Text}` DESC";
                        continue;
                    }
                    if (p.SelectedIndex == 7)//column asc
                    {
                        orderBy += (orderBy.Length > 0 ? ", " : " ORDER BY ") + $"`{p.Text}` ASC";
                        continue;
                    }
                }
                strSQL += orderBy;

            }
            // The first row of the filtered and sorted result is the pick. No rows gives null.
            DataTable resultsData = MySQLHelper.GetDataTable(null, dbCollection._mysqlConnection, strSQL, parameters);
            if (resultsData == null || resultsData.Rows.Count == 0)
            {
                return null;
            }
            return resultsData.Rows[0];

        }


        /// <summary>
        /// Turns configured text into a .NET value of the given field type. The Parse calls throw
        /// on malformed text, and the integer types also throw on out-of-range numbers.
        /// </summary>
        private Object GetSQLValueByType(FieldDataType fieldDataType, String objData)
        {
            switch (fieldDataType)
            {
                case FieldDataType.Boolean:
                    // "1" and "0" must match exactly, while "true"/"false" are trimmed and
                    // case-insensitive. A value such as " 1 " or "yes" throws.
                    if (objData == "1" || objData.ToLower().Trim() == "true")
                    {
                        return true;
                    }
                    else if (objData == "0" || objData.ToLower().Trim() == "false")
                    {
                        return false;
                    }
                    else
                    {
                        throw new Exception($"Priority column invalid value for boolean");
                    }

                case FieldDataType.String:
                    return objData;
                case FieldDataType.Int32:
                    return Int32.Parse(objData);
                case FieldDataType.Int64:
                    return Int64.Parse(objData);
                case FieldDataType.Double:
                    return double.Parse(objData);
                case FieldDataType.Guid:
                    return Guid.Parse(objData);
                case FieldDataType.Decimal:
                    return Decimal.Parse(objData);
                case FieldDataType.DateTime:
                    // DateTime text must match the exact pattern yyyy-MM-dd HH:mm:ss under the
                    // invariant culture. Any other layout throws FormatException.
                    return DateTime.ParseExact(objData, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                case FieldDataType.Date:
                    return DateTime.ParseExact(objData, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                case FieldDataType.ObjectId:
                    return ObjectId.Parse(objData);
                // Decimal128 and Binary leave the switch and fall through to returning the text
                // unchanged.
                case FieldDataType.Decimal128:
                case FieldDataType.Binary:
                    //not support
                    break;
                case FieldDataType.Auto:
                    // For Auto, the type is decided by JsonHelper from the text itself.
                    return JsonHelper.ConvertToNetValue(objData);

            }
            // Reached for Decimal128, Binary and any type not listed above: the original string is
            // returned.
            return objData;
        }

        /// <summary>
        /// Converts a value for a destination column according to the column's SQLColumnDataType
        /// name. Nullability is read from the destination's NotNullColumns.
        /// </summary>
        private Object GetSQLDataValueRow(Object value, MappingColumnInfo columnInfo, DestDataServer destDataServer)
        {
            bool nullable = !destDataServer.NotNullColumns.Contains(columnInfo.SelectedFieldItemText);
            // A null bound for a NOT NULL column throws; a null for any other column is returned
            // as null.
            if (value == null && !nullable)
            {
                throw new Exception($"Column {columnInfo.SelectedFieldItemText} required value");
            }
            if (value == null && nullable)
            {
                return null;
            }

            // Every conversion starts from value.ToString(), so a value of the wrong text form
            // throws from its Parse call.
            switch (columnInfo.SQLColumnDataType)
            {
                case "Int32":
                    {
                        Int32 temp = Int32.Parse(value.ToString());
                        return nullable ? (Int32?)temp : (Int32?)temp;
                    }

                case "Int64":
                    {
                        Int64 temp = Int64.Parse(value.ToString());
                        return nullable ? (Int64?)temp : (Int64?)temp;
                    }
                case "String":
                    return value.ToString();
                case "ObjectId":
                    return ObjectId.Parse(value.ToString());
                case "Decimal":
                    {
                        return nullable ? (Decimal?)Decimal.Parse(value.ToString()) : (Decimal?)Decimal.Parse(value.ToString());
                    }
                case "Decimal128":
                    {
                        return nullable ? (Decimal?)Decimal.Parse(value.ToString()) : (Decimal?)Decimal.Parse(value.ToString());
                    }

                case "Double":
                    {
                        return nullable ? (Double?)Double.Parse(value.ToString()) : (Double?)Double.Parse(value.ToString());
                    }
                case "Binary":
                    // The value must already be a byte array. Any other type throws
                    // InvalidCastException.
                    return (Byte[])value;
                case "Boolean":
                    {
                        // Boolean.Parse accepts "True"/"false" in any case but not "1"/"0", unlike
                        // GetSQLValueByType.
                        return nullable ? (Boolean?)Boolean.Parse(value.ToString()) : (Boolean?)Boolean.Parse(value.ToString());
                    }
                case "Date":
                    // The time part is dropped, leaving midnight of the parsed day.
                    return DateTime.Parse(value.ToString()).Date;
                case "DateTime":
                case "Timestamp":
                    return DateTime.Parse(value.ToString());
                case "Object":
                    return value;
                case "Guid":
                    return nullable ? (Guid?)Guid.Parse(value.ToString()) : (Guid?)Guid.Parse(value.ToString());
            }
            // Unknown type names pass the value through unchanged.
            return value;


        }

        #endregion


        #region API

        /// <summary>
        /// Builds the request body from the row's checked, insertable columns. It also reports the
        /// first key column's name and that column's value, when the column is included.
        /// </summary>
        Dictionary<String, Object> GetAPIBody(RowInfo row, out String keyColumn, out Object keyValue)
        {
            keyColumn = "";
            keyValue = null;
            Dictionary<String, Object> bodyParms = new Dictionary<string, object>();

            List<ComboboxItem<Guid>> keyColumnSelecteds = _query.InsertAndUpdateInfo.KeyColumnSelecteds;
            if (keyColumnSelecteds != null && keyColumnSelecteds.Count > 0)
            {
                // Only the first key column is reported back. Additional key columns still take
                // part in the empty-value check below.
                keyColumn = keyColumnSelecteds[0].Text;
            }

            foreach (ColumnDataObj column in row.ColumnDatas)
            {
                if (column.D.IsChecked == false)
                {
                    continue;
                }

                if (!column.D.IsInsertChecked)
                {
                    continue;
                }

                if (!IsValidInsert(column, row))
                {
                    continue;
                }

                // The "required" flag rejects only null. An empty string passes here and is
                // checked only for key columns.
                if (column.D.IsInsertNotNullChecked && column.MongoDataValue == null)
                {
                    throw new Exception("Column " + column.D.SelectedFieldItemText + " is required");
                }

                // A null or empty value is allowed in the body except on a configured key column,
                // which throws.
                if (column.MongoDataValue == null || column.MongoDataValue.ToString() == "")
                {
                    if (keyColumnSelecteds != null && keyColumnSelecteds.Find(x => x.Text == column.D.SelectedFieldItemText) != null)
                    {
                        throw new Exception("Key field " + column.D.SelectedFieldItemText + " is null or empty");
                    }
                }

                // keyValue stays null if the key column was filtered out above.
                if (column.D.SelectedFieldItemText == keyColumn)
                {
                    keyValue = column.MongoDataValue;
                }

                // Add throws if two columns share the same field name.
                bodyParms.Add(column.D.SelectedFieldItemText, column.MongoDataValue);
            }

            return bodyParms;

        }

        #endregion


        #region Get Data

        /// <summary>
        /// Builds the key dictionary used by all three lookups. The first key column is mandatory,
        /// and KeyColumnSelecteds must hold at least one entry or indexing throws.
        /// </summary>
        Dictionary<String, Object> GetFindQueryParms(RowInfo sqlDataRow)
        {
            //Key Column need for find outer data
            string keyColumn = _query.InsertAndUpdateInfo.KeyColumnSelecteds[0].Text;
            // GetMongoField may find no column, and then the key value is treated as null.
            ColumnDataObj colData1 = sqlDataRow.GetMongoField(keyColumn);
            Object keyValue = colData1 == null ? null : colData1.MongoDataValue;

            // An empty string counts as missing only when there is a single key column. With
            // several key columns, an empty first key is still searched for.
            if (keyValue == null || (_query.InsertAndUpdateInfo.KeyColumnSelecteds.Count == 1 && keyValue.ToString() == ""))
            {

                // Null is returned only when null keys are allowed and this is the last insert
                // sub-query. In every other case a missing key throws.
                if (_query.InsertAndUpdateInfo.AllowKeyValueNull && sqlDataRow.IsInsertLastSubQuery())
                {
                    return null;
                }
                else
                {
                    throw new Exception("Key field " + keyColumn + " is null or empty");
                }
            }

            Dictionary<String, Object> findQueryParms = new Dictionary<string, object>();
            // A positive CompareValueType is encoded into the key name. Example: type 2 on column
            // Code gives "cv__15_Code".
            if (colData1 != null && colData1.D.CompareValueType > 0)
            {
                findQueryParms.Add("cv__1" + (3 + colData1.D.CompareValueType).ToString() + "_" + keyColumn, keyValue);
            }
            else
            {
                findQueryParms.Add(keyColumn, keyValue);
            }


            // The remaining key columns read their option from ExData, which is parsed as an int
            // with a default of 0. Option 0 means an AND condition, and anything else means an OR
            // condition.
            for (int i = 1; i < _query.InsertAndUpdateInfo.KeyColumnSelecteds.Count; i++)
            {
                string keyColumn2 = _query.InsertAndUpdateInfo.KeyColumnSelecteds[i].Text;
                ColumnDataObj colData2 = sqlDataRow.GetMongoField(keyColumn2);
                Object keyValue2 = colData2 == null ? null : colData2.MongoDataValue;
                int keyOption = Util.Util.ParseInt(_query.InsertAndUpdateInfo.KeyColumnSelecteds[i].ExData, 0);
                // A null secondary key throws only for option 0 when null keys are not allowed.
                // Otherwise the column is left out of the search.
                if (keyValue2 == null)
                {
                    if (keyOption == 0 && !(_query.InsertAndUpdateInfo.AllowKeyValueNull && sqlDataRow.IsInsertLastSubQuery()))
                    {
                        throw new Exception("Key field " + keyColumn2 + " is null or empty");
                    }
                }

                else if (keyOption == 0)
                {
                    // Option 0 adds the column as a plain AND key, encoding its compare type as
                    // for the first key.
                    if (colData2 != null && colData2.D.CompareValueType > 0)
                    {
                        findQueryParms.Add("cv__1" + (3 + colData2.D.CompareValueType).ToString() + "_" + keyColumn2, keyValue2);
                    }
                    else
                    {
                        findQueryParms.Add(keyColumn2, keyValue2);
                    }
                }
                else
                {
                    // A non-zero option adds the "or__12_" prefix, placed after any compare-type
                    // prefix, for example "cv__15_or__12_Code".
                    if (colData2 != null && colData2.D.CompareValueType > 0)
                    {
                        findQueryParms.Add("cv__1" + (3 + colData2.D.CompareValueType).ToString() + "_or__12_" + keyColumn2, keyValue2);
                    }
                    else
                    {
                        findQueryParms.Add("or__12_" + keyColumn2, keyValue2);
                    }
                }
            }

            if (findQueryParms.Count == 0)
            {
                throw new Exception("All key fields is null or empty");
            }

            return findQueryParms;
        }

        /// <summary>
        /// Inserts the row's checked, insertable columns into the MySQL table and returns true.
        /// Errors surface as exceptions.
        /// </summary>
        private bool InsertToMySQL(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            if (sqlDataRow.HasInsertField)
            {
                string columns = "";
                string parameters = "";
                Dictionary<String, Object> parmeterValues = new Dictionary<string, object>();
                // The generated id is read back only when the destination key column is an
                // identity column.
                bool hasIdentityColumn = destDataServer.IdentityColumns.Count > 0 && destDataServer.IdentityColumns.Contains(destDataServer.KeyColumn);
                foreach (ColumnDataObj col in sqlDataRow.ColumnDatas)
                {
                    if (col.D.IsChecked == false)
                    {
                        continue;
                    }
                    if (!col.D.IsInsertChecked)
                    {
                        continue;
                    }

                    if (!IsValidInsert(col, sqlDataRow))
                    {
                        continue;
                    }

                    if (col.D.IsInsertNotNullChecked && col.MongoDataValue == null)
                    {
                        throw new Exception("Column " + col.D.SelectedFieldItemText + " is required");
                    }

                    if (col.MongoDataValue == null && destDataServer.NotNullColumns.Contains(col.D.SelectedFieldItemText))
                    {
                        throw new Exception("Column " + col.D.SelectedFieldItemText + " is required");
                    }

                    // If the identity key column is inserted explicitly, there is no generated id
                    // to read back.
                    if (destDataServer.IdentityColumns.Contains(col.D.SelectedFieldItemText) && destDataServer.KeyColumn == col.D.SelectedFieldItemText)
                    {
                        hasIdentityColumn = false;
                    }

                    columns += $"`{col.D.SelectedFieldItemText}`,";
                    parameters += "@" + col.D.SelectedFieldItemText + ",";

                    if (destDataServer.DateTimeZoneColumns.Contains(col.D.SelectedFieldItemText))
                    {
                        // Time-zone columns are stored in UTC. A null value becomes the current
                        // time, and a non-DateTime value throws InvalidCastException.
                        parmeterValues.Add("@" + col.D.SelectedFieldItemText, col.MongoDataValue == null ? DateTime.Now.ToUniversalTime() : ((DateTime)col.MongoDataValue).ToUniversalTime());
                    }
                    else
                    {
                        parmeterValues.Add("@" + col.D.SelectedFieldItemText, col.MongoDataValue);
                    }
                }

                // When no column qualifies, no INSERT is issued, but the old values are still
                // synced below.
                if (columns.Length > 0)
                {
                    // Removes the trailing comma that each loop pass left behind.
                    columns = columns.Substring(0, columns.Length - 1);
                    parameters = parameters.Substring(0, parameters.Length - 1);
                    string strSQL = $"INSERT INTO {_query.MongoDBConnectionInfo.CollectionName}({columns}) VALUES({parameters})";
                    if (hasIdentityColumn)
                    {
                        // LAST_INSERT_ID runs in the same command as the INSERT, so it returns the
                        // id generated by this insert.
                        strSQL += ";SELECT LAST_INSERT_ID();";
                        Int64 identity = MySQLHelper.InsertWidthIdentity(strSQL, destDataServer._mysqlConnection, parmeterValues);

                        foreach (ColumnDataObj col in sqlDataRow.ColumnDatas)
                        {
                            if (col.D.SelectedFieldItemText == destDataServer.KeyColumn)
                            {
                                // A key column without a mapping (index -1) does not get the
                                // generated id written back.
                                MappingColumnInfo columnInfo = col.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[col.D.MappingColumnIdx];
                                if (columnInfo != null)
                                {
                                    // The identity is converted through its text to the key's
                                    // configured field type. It is also copied to
                                    // OldMongoDataValue.
                                    col.MongoDataValue = GetSQLValueByType(columnInfo.MongoFieldDataType, identity.ToString());
                                    col.OldMongoDataValue = col.MongoDataValue;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        MySQLHelper.ExecuteNonQuery(strSQL, destDataServer._mysqlConnection, parmeterValues);
                    }
                }
            }


            // This runs whether or not anything was inserted, marking all checked columns as
            // matching their current values.
            foreach (ColumnDataObj col in sqlDataRow.ColumnDatas)
            {
                if (col.D.IsChecked == false)
                {
                    continue;
                }
                col.OldMongoDataValue = col.MongoDataValue;
            }
            return true;
        }

        /// <summary>
        /// Inserts the row into MongoDB as one document and returns true. It also records a freshly
        /// generated id on the row.
        /// </summary>
        private bool InsertToMongo(RowInfo sqlDataRow, MongoDbCollection dbCollection)
        {
            // The generated id is stored on the row even when no document is written or a mapped
            // _id is used instead.
            ObjectId mongoObjectId = ObjectId.GenerateNewId();
            sqlDataRow.MongoId = mongoObjectId.ToString();

            if (sqlDataRow.HasInsertField)
            {
                BsonDocument doc = new BsonDocument();

                foreach (ColumnDataObj col in sqlDataRow.ColumnDatas)
                {
                    if (col.D.IsChecked == false)
                    {
                        continue;
                    }
                    if (!col.D.IsInsertChecked)
                    {
                        continue;
                    }
                    if (!IsValidInsert(col, sqlDataRow))
                    {
                        continue;
                    }
                    if (col.D.IsInsertNotNullChecked && col.MongoDataValue == null)
                    {
                        throw new Exception("Field " + col.D.SelectedFieldItemText + " is required");
                    }
                    // BsonValue.Create maps each .NET value to its BSON form and throws for types
                    // it cannot map.
                    doc.Add(col.D.SelectedFieldItemText, BsonValue.Create(col.MongoDataValue));
                }

                if (doc.ElementCount > 0)
                {
                    // A mapped "_id" column takes precedence over the generated id.
                    if (!doc.Contains("_id"))
                    {
                        doc.Add("_id", mongoObjectId);
                    }

                    // Timestamps are added in UTC only when the document does not already carry
                    // those fields.
                    if (_query.InsertAndUpdateInfo.EnableTimestamp)
                    {
                        if (!doc.Contains("created_at"))
                        {
                            doc.Add("created_at", DateTime.UtcNow);
                        }
                        if (!doc.Contains("updated_at"))
                        {
                            doc.Add("updated_at", DateTime.UtcNow);
                        }
                    }
                    dbCollection.InsertOne(doc);
                    // The document is cleared after the write because it is not used again.
                    doc.Clear();
                    doc = null;
                }
            }

            // Each iteration writes only its own column object, so the sync can run in parallel.
            // It covers the same checked columns as the MySQL path.
            Parallel.ForEach(sqlDataRow.ColumnDatas, column =>
            {
                if (column.D.IsChecked == false) return;

                column.OldMongoDataValue = column.MongoDataValue;
            });

            return true;
        }


        #endregion


    }
}
