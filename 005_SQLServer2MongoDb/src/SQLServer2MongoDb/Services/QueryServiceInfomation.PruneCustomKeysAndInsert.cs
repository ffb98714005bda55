/*
 * Turns one source row into a write against the destination. It can insert into MySQL or MongoDB,
 * update MongoDB documents, or build a JSON body or key lookup from the row's mapped columns. It
 * also strips conditions that mention empty custom keys from MongoDB filters and SQL WHERE text.
 * All methods read settings from `_query.InsertAndUpdateInfo` and each column's `D` flags. The
 * insert methods copy `MongoDataValue` into `OldMongoDataValue` for every checked column, and
 * `UpdateToMongo` later diffs against that snapshot, so a row that was just inserted sends no
 * change for unchanged values. Per-column script checks run through `IsValidInsert` and
 * `IsValidUpdate` before a value is written.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Rebuilds the filter without any top-level element whose JSON text `ContainsCustomKey`
        /// flags as holding an empty key. `$and` and `$or` arrays are pruned branch by branch. A
        /// branch left with no elements is dropped, and the operator itself is dropped when no
        /// branch survives, so `{$or:[{a:&lt;empty&gt;},{b:1}]}` becomes `{$or:[{b:1}]}`.
        /// </summary>
        private BsonDocument PruneCustomMongoKeys(BsonDocument filter, HashSet<string> emptyKeys)
        {
            var result = new BsonDocument();

            foreach (var element in filter)
            {
                if (element.Name == "$and" || element.Name == "$or")
                {
                    var branches = new BsonArray();
                    foreach (var item in element.Value.AsBsonArray)
                    {
                        var branch = PruneCustomMongoKeys(item.AsBsonDocument, emptyKeys);
                        if (branch.ElementCount > 0)
                            branches.Add(branch);
                    }
                    if (branches.Count > 0)
                        result.Add(element.Name, branches);
                    continue;
                }

                // The whole value is serialized, so a match anywhere inside a nested operator
                // document drops the entire field condition.
                if (!ContainsCustomKey(element.Value.ToJson(), emptyKeys))
                    result.Add(element);
            }

            return result;
        }

        /// <summary>
        /// Reports whether any string in the filter, at any depth, is flagged by
        /// `ContainsCustomKey`. `$comment` is ignored, and logical arrays, including `$nor`, are
        /// searched recursively.
        /// </summary>
        private bool HasCustomMongoKey(BsonDocument filter, HashSet<string> keys)
        {
            foreach (var element in filter)
            {
                if (element.Name == "$comment")
                    continue;

                if (element.Name == "$and" || element.Name == "$or" || element.Name == "$nor")
                {
                    if (element.Value.AsBsonArray.Any(branch => HasCustomMongoKey(branch.AsBsonDocument, keys)))
                        return true;
                    continue;
                }

                if (HasCustomMongoValue(element.Value, keys))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only string leaves are tested. Arrays and documents are walked, and numbers, dates,
        /// nulls and other scalar types return false.
        /// </summary>
        private bool HasCustomMongoValue(BsonValue value, HashSet<string> keys)
        {
            if (value.IsString)
                return ContainsCustomKey(value.AsString, keys);

            if (value.IsBsonArray)
                return value.AsBsonArray.Any(item => HasCustomMongoValue(item, keys));

            return value.IsBsonDocument && value.AsBsonDocument.Any(item => HasCustomMongoValue(item.Value, keys));
        }

        /// <summary>
        /// Returns the SQL condition with every leaf comparison that mentions an empty key removed,
        /// or null when nothing remains. A condition is split at its top-level OR separators if
        /// there are any, otherwise at its top-level AND separators, and each piece is pruned
        /// recursively. Splitting on OR first keeps precedence. `A AND B OR C` becomes `A AND B`
        /// and `C`, then `A AND B` splits into `A` and `B`. If only `B` holds an empty key, the
        /// result is `A OR C`.
        /// </summary>
        private string PruneCustomSqlKeys(string condition, HashSet<string> emptyKeys)
        {
            condition = condition.Trim();

            // A condition with no empty key is returned trimmed and unchanged, which ends the
            // recursion for clean pieces.
            if (!ContainsCustomKey(condition, emptyKeys))
                return condition;

            // Tokens are regex `Match` objects, so their `Index` and `Length` refer to positions
            // in the trimmed `condition`.
            var tokens = GetCustomSqlTokens(condition);
            // A separator inside these constructs cannot be split reliably by this scan, so such
            // input is rejected rather than pruned.
            if (tokens.Any(token => token.Value.Equals("CASE", StringComparison.OrdinalIgnoreCase) ||
                                    token.Value.Equals("SELECT", StringComparison.OrdinalIgnoreCase) ||
                                    token.Value.StartsWith("--") ||
                                    token.Value.StartsWith("/*") ||
                                    token.Value.StartsWith("#")))
            {
                throw new ArgumentException("Cannot safely omit an empty key inside SQL CASE, subquery or comment");
            }

            var depth = 0;
            var inBetween = false;
            // Stays true only while the condition starts with '(' and no top-level group closes
            // before the final character.
            var fullyWrapped = condition[0] == '(';
            var andSeparators = new List<Match>();
            var orSeparators = new List<Match>();

            foreach (var token in tokens)
            {
                if (token.Value == "(")
                {
                    depth++;
                    continue;
                }

                if (token.Value == ")")
                {
                    depth--;
                    if (depth < 0)
                        throw new ArgumentException("Invalid parentheses in custom destination query");

                    // In `(A) AND (B)` the first ')' closes at depth 0 before the end, so the
                    // condition is not treated as one wrapped group.
                    if (depth == 0 && token.Index != condition.Length - 1)
                        fullyWrapped = false;

                    // For `(A AND B)` the outer parentheses are removed, the inside is pruned, and
                    // the result is wrapped again. A null inner result removes the whole group.
                    if (depth == 0 && fullyWrapped && token.Index == condition.Length - 1)
                    {
                        var inner = PruneCustomSqlKeys(condition.Substring(1, condition.Length - 2), emptyKeys);
                        return inner == null ? null : "(" + inner + ")";
                    }
                    continue;
                }

                // Separators nested in parentheses belong to the group and are handled when that
                // group is pruned recursively.
                if (depth > 0)
                    continue;

                if (token.Value.Equals("BETWEEN", StringComparison.OrdinalIgnoreCase))
                {
                    inBetween = true;
                    continue;
                }

                // In `x BETWEEN 1 AND 5` the first AND after BETWEEN is part of the range and is
                // not a separator.
                if (token.Value.Equals("AND", StringComparison.OrdinalIgnoreCase))
                {
                    if (inBetween)
                        inBetween = false;
                    else
                        andSeparators.Add(token);
                    continue;
                }

                if (token.Value.Equals("OR", StringComparison.OrdinalIgnoreCase))
                    orSeparators.Add(token);
            }

            if (depth != 0)
                throw new ArgumentException("Invalid parentheses in custom destination query");

            // A leaf that still contains an empty key and has no separator to split on is removed
            // entirely by returning null.
            var topLevelSeparators = orSeparators.Count > 0 ? orSeparators : andSeparators;
            if (topLevelSeparators.Count == 0)
                return null;

            var parts = new List<string>();
            var start = 0;
            foreach (var separator in topLevelSeparators)
            {
                // Each piece runs from the end of the previous separator to the start of this one.
                // Pieces that prune to null or blank are dropped.
                var part = PruneCustomSqlKeys(condition.Substring(start, separator.Index - start), emptyKeys);
                if (!string.IsNullOrWhiteSpace(part))
                    parts.Add(part);
                start = separator.Index + separator.Length;
            }

            var lastPart = PruneCustomSqlKeys(condition.Substring(start), emptyKeys);
            if (!string.IsNullOrWhiteSpace(lastPart))
                parts.Add(lastPart);

            // Surviving pieces are joined with the same operator that was used to split them.
            return parts.Count == 0
                ? null
                : string.Join(orSeparators.Count > 0 ? " OR " : " AND ", parts);
        }

        /// <summary>
        /// Builds the request body for an API destination. With `UseCustomKey`, the formatted
        /// custom destination query is parsed as JSON, and `DateParseHandling.None` keeps date-like
        /// strings as strings. Otherwise it returns a field-to-value dictionary of the insertable
        /// columns and reports the first selected key column and its value.
        /// </summary>
        private object GetAPIBody(RowInfo row, out string keyColumn, out object keyValue)
        {
            keyColumn = "";
            keyValue = null;
            if (_query.InsertAndUpdateInfo.UseCustomKey)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JToken>(FormatCustomDestinationQuery(row, out _),
new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
            }

            var bsonBody = new System.Collections.Generic.Dictionary<string, object>();
            var keyColumnSelecteds = _query.InsertAndUpdateInfo.KeyColumnSelecteds;
            if (keyColumnSelecteds != null && keyColumnSelecteds.Count > 0)
                keyColumn = keyColumnSelecteds[0].Text;

            foreach (var column in row.ColumnDatas)
            {
                // Only columns that are checked, marked for insert and accepted by the insert
                // script go into the body.
                if (column.D.IsChecked && column.D.IsInsertChecked && IsValidInsert(column, row))
                {
                    if (column.D.IsInsertNotNullChecked && column.MongoDataValue == null)
                        throw new Exception("Column " + column.D.SelectedFieldItemText + " is required");

                    // An empty value is allowed for an ordinary column, but not for any column
                    // that is one of the selected keys.
                    if (column.MongoDataValue == null || column.MongoDataValue.ToString() == string.Empty)
                    {
                        if (keyColumnSelecteds != null && keyColumnSelecteds.Find(x => x.Text == column.D.SelectedFieldItemText) != null)
                            throw new Exception("Key field " + column.D.SelectedFieldItemText + " is null or empty");
                    }

                    if (column.D.SelectedFieldItemText == keyColumn)
                        keyValue = column.MongoDataValue;

                    // `Dictionary.Add` throws if two columns map to the same field name.
                    bsonBody.Add(column.D.SelectedFieldItemText, column.MongoDataValue);
                }
            }

            return bsonBody;
        }

        /// <summary>
        /// Builds the key-to-value map used to find the existing destination record. It returns
        /// null when the first key is missing and a null key is allowed for the last insert
        /// subquery. The first key must be non-null, and an empty string is rejected only when it
        /// is the only key.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> GetFindQueryParms(RowInfo sqlDataRow)
        {
            var keyName1 = _query.InsertAndUpdateInfo.KeyColumnSelecteds[0].Text;
            var keyColumn1 = sqlDataRow.GetMongoField(keyName1);
            var keyValue1 = keyColumn1 == null ? null : keyColumn1.MongoDataValue;

            if (keyValue1 == null || (_query.InsertAndUpdateInfo.KeyColumnSelecteds.Count == 1 && keyValue1.ToString() == string.Empty))
            {
                if (_query.InsertAndUpdateInfo.AllowKeyValueNull && sqlDataRow.IsInsertLastSubQuery())
                    return null;
                else
                    throw new Exception("Key field " + keyName1 + " is null or empty");
            }

            var findParms = new System.Collections.Generic.Dictionary<string, object>();

            // A positive `CompareValueType` is folded into the parameter name. For key `Code` with
            // type 2, the entry is `cv__15_Code`.
            if (keyColumn1 != null && keyColumn1.D.CompareValueType > 0)
                findParms.Add("cv__1" + (3 + keyColumn1.D.CompareValueType).ToString() + "_" + keyName1, keyValue1);
            else
                findParms.Add(keyName1, keyValue1);

            for (int i = 1; i < _query.InsertAndUpdateInfo.KeyColumnSelecteds.Count; i++)
            {
                var keyName = _query.InsertAndUpdateInfo.KeyColumnSelecteds[i].Text;
                var keyColumn = sqlDataRow.GetMongoField(keyName);
                var keyValue = keyColumn == null ? null : keyColumn.MongoDataValue;
                // A non-zero `ExData` marks this key as an OR key. Unparsable text counts as 0.
                var isOrKey = Util.Util.ParseInt(_query.InsertAndUpdateInfo.KeyColumnSelecteds[i].ExData, 0);

                if (keyValue == null)
                {
                    // A null OR key is simply skipped. A null AND key throws unless null keys are
                    // allowed for the last insert subquery.
                    if (isOrKey == 0 && !(_query.InsertAndUpdateInfo.AllowKeyValueNull && sqlDataRow.IsInsertLastSubQuery()))
                        throw new Exception("Key field " + keyName + " is null or empty");
                }
                else
                {
                    if (isOrKey == 0)
                    {
                        if (keyColumn != null && keyColumn.D.CompareValueType > 0)
                            findParms.Add("cv__1" + (3 + keyColumn.D.CompareValueType).ToString() + "_" + keyName, keyValue);
                        else
                            findParms.Add(keyName, keyValue);
                    }
                    else
                    {
                        // OR keys get the `or__12_` prefix after any compare-type prefix, for
                        // example `cv__15_or__12_Code`.
                        if (keyColumn != null && keyColumn.D.CompareValueType > 0)
                            findParms.Add("cv__1" + (3 + keyColumn.D.CompareValueType).ToString() + "_or__12_" + keyName, keyValue);
                        else
                            findParms.Add("or__12_" + keyName, keyValue); //Add multi opt
                    }
                }
            }

            if (findParms.Count == 0)
                throw new Exception("All key fields is null or empty"); //Surely this exception is not throw

            return findParms;
        }

        /// <summary>
        /// Inserts the row into the MySQL table named by the configured collection name, using
        /// `@`-prefixed parameters for values. When the key column is an identity column that the
        /// row does not supply, it reads `LAST_INSERT_ID()` back into the key column. It always
        /// returns true.
        /// </summary>
        private bool InsertToMySQL(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            if (sqlDataRow.HasInsertField)
            {
                var strColumns = "";
                var strValues = "";
                System.Collections.Generic.Dictionary<string, object> dbParms = new System.Collections.Generic.Dictionary<string, object>();

                // Starts as true only if the key column is an identity column. It is reset below
                // when the row itself supplies that column.
                var keyColumnIsIdentity = destDataServer.IdentityColumns.Count > 0 && destDataServer.IdentityColumns.Contains(destDataServer.KeyColumn);

                foreach (var columnData in sqlDataRow.ColumnDatas)
                {
                    if (columnData.D.IsChecked && columnData.D.IsInsertChecked && IsValidInsert(columnData, sqlDataRow))
                    {
                        if (columnData.D.IsInsertNotNullChecked && columnData.MongoDataValue == null)
                            throw new Exception("Column " + columnData.D.SelectedFieldItemText + " is required");

                        // A null value is rejected for columns that the destination reports as NOT
                        // NULL.
                        if (columnData.MongoDataValue == null)
                        {
                            if (destDataServer.NotNullColumns.Contains(columnData.D.SelectedFieldItemText))
                                throw new Exception("Column " + columnData.D.SelectedFieldItemText + " is required");
                        }

                        if (destDataServer.IdentityColumns.Contains(columnData.D.SelectedFieldItemText) &&
                            destDataServer.KeyColumn == columnData.D.SelectedFieldItemText)
                            keyColumnIsIdentity = false;

                        strColumns += string.Format("`{0}`,", columnData.D.SelectedFieldItemText);
                        strValues += "@" + columnData.D.SelectedFieldItemText + ",";

                        // For time-zone columns, null becomes the current UTC time. Any other
                        // value is cast to `DateTime`, so a non-`DateTime` value throws here.
                        if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText))
                            dbParms.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue == null ? DateTime.Now.ToUniversalTime() : ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                        else
                            dbParms.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                    }
                }

                if (strColumns.Length > 0)
                {
                    // Removes the trailing comma left by the loop, so `a,b,` becomes `a,b`.
                    strColumns = strColumns.Substring(0, strColumns.Length - 1);
                    strValues = strValues.Substring(0, strValues.Length - 1);

                    string sql = string.Format("INSERT INTO {0}({1}) VALUES({2})", _query.MongoDBConnectionInfo.CollectionName, strColumns, strValues);

                    if (keyColumnIsIdentity)
                    {
                        sql += ";SELECT LAST_INSERT_ID();";
                        var newId = MySQLHelper.InsertWidthIdentity(sql, destDataServer._mysqlConnection, dbParms);
                        foreach (var columnData in sqlDataRow.ColumnDatas)
                        {
                            if (columnData.D.SelectedFieldItemText == destDataServer.KeyColumn)
                            {
                                // The generated id is converted to the key column's mapped type,
                                // and the same value is stored as the old value so that a later
                                // update sees no change.
                                var mappingColumnInfo = columnData.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
                                if (mappingColumnInfo != null)
                                {
                                    columnData.MongoDataValue = GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, newId.ToString());
                                    columnData.OldMongoDataValue = columnData.MongoDataValue;
                                    break;
                                }
                            }
                        }
                    }
                    else
                        MySQLHelper.ExecuteNonQuery(sql, destDataServer._mysqlConnection, dbParms);
                }
            }

            // Snapshots the current values so that `UpdateToMongo` only sends fields that change
            // after this insert.
            foreach (var columnData in sqlDataRow.ColumnDatas)
            {
                if (columnData.D.IsChecked)
                    columnData.OldMongoDataValue = columnData.MongoDataValue;
            }

            return true;
        }

        /// <summary>
        /// Inserts the row as a new MongoDB document and records the `_id` on the row. The id is
        /// generated and stored even when no field qualifies and nothing is inserted. Returns true
        /// unless a required field is null.
        /// </summary>
        private bool InsertToMongo(RowInfo sqlDataRow, MongoDbCollection dbCollection)
        {
            var mongoId = ObjectId.GenerateNewId();
            sqlDataRow.MongoId = mongoId.ToString();

            if (sqlDataRow.HasInsertField)
            {
                var document = new BsonDocument();

                foreach (var columnData in sqlDataRow.ColumnDatas)
                {
                    if (columnData.D.IsChecked && columnData.D.IsInsertChecked && IsValidInsert(columnData, sqlDataRow))
                    {
                        if (columnData.D.IsInsertNotNullChecked && columnData.MongoDataValue == null)
                            throw new Exception("Field " + columnData.D.SelectedFieldItemText + " is required");

                        document.Add(columnData.D.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                    }
                }

                if (document.ElementCount > 0)
                {
                    // A mapped `_id` column takes precedence over the generated id.
                    if (!document.Contains("_id"))
                        document.Add("_id", mongoId);

                    if (_query.InsertAndUpdateInfo.EnableTimestamp)
                    {
                        // Timestamps are added only when no mapped column already supplies them.
                        if (!document.Contains("created_at"))
                            document.Add("created_at", DateTime.UtcNow);

                        if (!document.Contains("updated_at"))
                            document.Add("updated_at", DateTime.UtcNow);
                    }

                    dbCollection.InsertOne(document);
                    document.Clear();
                    document = null;
                }
            }

            // Each iteration writes to a different column object, so the snapshot can run in
            // parallel.
            Parallel.ForEach(sqlDataRow.ColumnDatas, (column) =>
            {
                if (column.D.IsChecked)
                    column.OldMongoDataValue = column.MongoDataValue;
            });

            return true;
        }

        /// <summary>
        /// Decides whether a column's value may be inserted. Columns without a check script always
        /// pass, and a column with a script but no mapping (index -1) always fails. Otherwise it
        /// returns the script's result.
        /// </summary>
        private bool IsValidInsert(ColumnDataObj columnData, RowInfo sqlDataRow)
        {
            if (!columnData.D.HasCheckInsertFunc)
                return true;

            var mappingColumnInfo = columnData.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
            if (mappingColumnInfo == null)
                return false;

            // The raw source row is built lazily, only when a script actually needs it.
            if (sqlDataRow.SQLServerRowData == null)
            {
                sqlDataRow.InitSQLServerRowData();
            }

            // The script gets the destination collection if there is one, otherwise the
            // destination server's source MongoDB connection, otherwise null.
            return CSharpScriptEngine.ExcuteInValidFun(_mongoDbCollection != null ? _mongoDbCollection : (_destDataServer != null ? _destDataServer._srcMongoDbConnection : null), _extParam, _query, mappingColumnInfo, columnData.MongoDataValue, sqlDataRow.SQLServerRowData, null, this);
        }

        /// <summary>
        /// Sends a `$set`-style update built from the changed columns to the row's document, or to
        /// every document in `MultiRowData`. Returns true only when at least one document matched.
        /// It returns false when there is nothing to update or a check rejects the update.
        /// </summary>
        private bool UpdateToMongo(RowInfo sqlDataRow, MongoDbCollection dbCollection)
        {
            if (sqlDataRow.HasUpdateField)
            {
                var updateBson = new BsonDocument();

                foreach (var columnData in sqlDataRow.ColumnDatas)
                {
                    // `_id` is never updated. A column whose old and new values are both null is
                    // skipped.
                    if (columnData.D.IsChecked && columnData.D.IsUpdateChecked && columnData.D.SelectedFieldItemText != "_id" && (columnData.MongoDataValue != null || columnData.OldMongoDataValue != null))
                    {
                        if (columnData.D.IsUpdateIfNullChecked)
                        {
                            // Update-if-null columns only fill in a value that was null before.
                            // For example, old null and new "x" writes, but old "a" and new "x"
                            // does not.
                            if (columnData.OldMongoDataValue == null && columnData.MongoDataValue != null && columnData.MongoDataValue.ToString() != "" && IsValidUpdate(columnData, sqlDataRow))
                                updateBson.Add(columnData.D.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                        }
                        else
                        {
                            // For multi-row updates every candidate value is written, because
                            // there is no single old value to compare against.
                            if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
                            {
                                if (IsValidUpdate(columnData, sqlDataRow))
                                    updateBson.Add(columnData.D.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                            }
                            else if ((columnData.MongoDataValue == null && columnData.OldMongoDataValue != null) ||
                                (columnData.MongoDataValue != null && columnData.OldMongoDataValue == null) ||
                                (!Util.Util.IsEqualObject(columnData.MongoDataValue, columnData.OldMongoDataValue)))
                            {
                                if (IsValidUpdate(columnData, sqlDataRow))
                                    updateBson.Add(columnData.D.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                            }
                        }
                    }
                }

                // A row that needs its deleted flag cleared gets the configured deleted field set
                // to false, unless a column already sets it.
                if (sqlDataRow.IsNeedUpdateDelted && !updateBson.Contains(_query.Query.DataIntegrity.DeletedField))
                    updateBson.Add(_query.Query.DataIntegrity.DeletedField, false);

                // The emptiness check comes before the timestamp is added, so `updated_at` alone
                // never triggers a write.
                if (updateBson.ElementCount == 0)
                    return false;

                if (_query.InsertAndUpdateInfo.HasContentCheckUpdate)
                {
                    if (!IsValidUpdate(sqlDataRow))
                        return false;
                }

                if (_query.InsertAndUpdateInfo.EnableTimestamp)
                {
                    if (!updateBson.Contains("updated_at"))
                        updateBson.Add("updated_at", DateTime.UtcNow);
                }

                // Targets the `_id` of each document gathered in `MultiRowData`. Documents without
                // `_id` are ignored, and if none has one, nothing is written.
                if (_query.InsertAndUpdateInfo.AllowUpdateMulti && sqlDataRow.MultiRowData != null && (sqlDataRow.MultiRowData is List<BsonDocument>))
                {
                    List<ObjectId> ids = new List<ObjectId>();

                    foreach (var document in (List<BsonDocument>)sqlDataRow.MultiRowData)
                    {
                        if (document.Contains("_id"))
                            ids.Add(document["_id"].AsObjectId);
                    }

                    if (ids.Count == 0)
                        return false;

                    return dbCollection.UpdateMulti(ids, updateBson).MatchedCount > 0;
                }
                else
                {
                    // `MongoId` must parse as an `ObjectId`. It is set by `InsertToMongo` or by
                    // whatever loaded the row.
                    var updateResult = dbCollection.UpdateOne(ObjectId.Parse(sqlDataRow.MongoId), updateBson);
                    updateBson.Clear();
                    updateBson = null;
                    return updateResult.MatchedCount > 0;
                }
            }

            return false;
        }
    }
}
