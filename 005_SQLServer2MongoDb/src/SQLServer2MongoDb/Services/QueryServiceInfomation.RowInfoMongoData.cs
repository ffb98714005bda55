/*
 * RowInfo holds one transferred row as an array of per-column entries, each carrying the source
 * SQL value, the value to write to MongoDB and the value already stored at the destination. The
 * two SetMongoData overloads fill the stored values, read either from a BsonDocument or from a
 * DataRow. Along the way they record the document id and whether the row is marked deleted.
 * MappingOldValueToValue then merges stored values into the values to write. GetDynamicMongoData
 * builds the outgoing document, and GetFormatLog fills log placeholders from the same columns. The
 * constructor leaves every slot null, so ColumnDatas must be fully populated before any lookup,
 * since each predicate reads x.D on every element.
 */
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using static SQLServer2MongoDb.Util.CSharpScriptEngine;
using SQLServer2MongoDb.ViewModels;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {

        #region  Row Infomation

        public partial class RowInfo
        {

            /// <summary>
            /// Lấy ra giá trị trong MongoDB
            /// </summary>
            public object GetMongoFieldValueOrDefault(string fieldName)
            {
                // Finds the first checked column whose destination field name equals fieldName
                // exactly, with case sensitivity. It returns that column's previously stored
                // MongoDB value, so null means either no such column or a stored null.
                var findField = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                if (findField == null)
                {
                    return null;
                }
                return findField.OldMongoDataValue;
            }

            /// <summary>
            /// Uses the same checked, exact-name lookup as GetMongoFieldValueOrDefault, but returns
            /// the value that is going to be written rather than the stored one.
            /// </summary>
            public object GetNewMongoFieldValueOrDefault(string fieldName)
            {
                var findField = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                if (findField == null)
                {
                    return null;
                }
                return findField.MongoDataValue;
            }

            /// <summary>
            /// Returns the whole column entry found by the checked, exact-name match, or null when
            /// none matches, so callers can read or change several of its values at once.
            /// </summary>
            public ColumnDataObj GetMongoField(string fieldName)
            {
                var findField = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                return findField;
            }

            /// <summary>
            /// Reports whether any checked column targets fieldName, using the same predicate as
            /// the getters above.
            /// </summary>
            public bool ContainsField(string fieldName)
            {
                var findField = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                return findField != null;
            }

            /// <summary>
            /// Builds SQLServerRowData keyed by SQL column name from the raw SQL values. Unlike the
            /// getters, this ignores IsChecked, so unchecked columns are included too.
            /// </summary>
            public void InitSQLServerRowData()
            {

                SQLServerRowData = new ExpandoObject();
                IDictionary<string, object> source = SQLServerRowData as IDictionary<string, object>;

                foreach (var column in ColumnDatas)
                {
                    // Custom and duplicate columns are skipped; they do not contribute a separate
                    // SQL source value here.
                    if (column.D.IsCustomColumn || column.D.IsDuplicateColumn)
                    {
                        continue;
                    }

                    // When two columns share a SQL column name, the first one wins and later ones
                    // are dropped instead of making Add throw.
                    if (!source.ContainsKey(column.D.SQLColumnName))
                    {
                        source.Add(column.D.SQLColumnName, column.SQLDataValue);
                    }

                }
            }

            /// <summary>
            /// Builds the outgoing document as an ExpandoObject. It starts with _id and the save
            /// status, then adds one key per checked column under its destination field name.
            /// </summary>
            public object GetDynamicMongoData(SaveStatusEnum saveStatus)
            {
                var dynamicData = new ExpandoObject();
                IDictionary<string, object> source = dynamicData;

                if (MongoId != null)
                {
                    // ObjectId.Parse throws if MongoId is not a valid ObjectId string. Without an
                    // id, ObjectId.Empty is used instead.
                    source.Add("_id", ObjectId.Parse(MongoId));
                }
                else
                {
                    source.Add("_id", ObjectId.Empty);
                }

                // The save status is stored in the document under the __saveStatus key, next to
                // the mapped fields.
                source.Add("__saveStatus", saveStatus);

                foreach (var column in ColumnDatas)
                {
                    if (!column.D.IsChecked)
                    {
                        continue;
                    }

                    // The first checked column for a name wins and later duplicates are ignored.
                    // The exception is _id: a column mapped to _id replaces the id set at the top.
                    // For example, MongoId set plus a checked _id column holding X gives _id = X.
                    if (!source.ContainsKey(column.D.SelectedFieldItemText))
                    {
                        source.Add(column.D.SelectedFieldItemText, column.MongoDataValue);
                    }
                    else if (column.D.SelectedFieldItemText == "_id")
                    {
                        source[column.D.SelectedFieldItemText] = column.MongoDataValue;
                    }

                }

                return dynamicData;
            }

            /// <summary>
            /// Format log o dinh dang
            /// </summary>
            public LogItem GetFormatLog(string logContent, List<string> logFields)
            {
                // Null or empty content yields null rather than a log item. With no placeholder
                // names the text is returned unchanged as a success.
                if (string.IsNullOrEmpty(logContent))
                {
                    return null;
                }

                if (logFields.Count == 0)
                {
                    return LogItem.Success(logContent);
                }

                logContent = string.Copy(logContent);

                foreach (var columnName in logFields)
                {

                    // The special name rowData expands to a JSON array over every column, checked
                    // or not, with FieldName, SrcValue (SQL value) and DscValue (value to write).
                    if (columnName == "rowData")
                    {
                        logContent = logContent.Replace("{rowData}", JsonConvert.SerializeObject(this.ColumnDatas.Select(x => new { FieldName = x.D.SelectedFieldItemText, SrcValue = x.SQLDataValue, DscValue = x.MongoDataValue })));
                        continue;
                    }

                    // This lookup does not require IsChecked. A missing column or a null value
                    // replaces the placeholder with an empty string. For example, "Saved {Name}"
                    // with Name's value "A" becomes "Saved A", and with no Name column it becomes
                    // "Saved ".
                    var findField = Array.Find(ColumnDatas, x => x.D.SelectedFieldItemText == columnName);
                    var fieldSigned = "{" + columnName + "}";

                    logContent = logContent.Replace(fieldSigned, findField != null && findField.MongoDataValue != null ? findField.MongoDataValue.ToString() : "");
                }
                return LogItem.Success(logContent);
            }

            /// <summary>
            /// Decides the final value to write for each column in parallel. Each iteration touches
            /// only its own column, so no locking is needed. The stored MongoDB value wins whenever
            /// present; otherwise an existing new value is kept; otherwise the SQL value is used.
            /// For example, new null, stored null and SQL 5 gives 5, while new 7 and stored 3 gives
            /// 3.
            /// </summary>
            public void MappingOldValueToValue()
            {
                Parallel.ForEach(ColumnDatas, column =>
                {
                    if (column.MongoDataValue == null)
                    {
                        if (column.OldMongoDataValue != null)
                        {
                            column.MongoDataValue = column.OldMongoDataValue;

                        }
                        else if (column.SQLDataValue != null)
                        {
                            column.MongoDataValue = column.SQLDataValue;
                        }

                    }
                    else if (column.MongoDataValue != null && column.OldMongoDataValue != null)
                    {
                        column.MongoDataValue = column.OldMongoDataValue;
                    }

                });

            }


            /// <summary>
            /// Loads stored values from an existing MongoDB document; an empty document changes
            /// nothing. Each element may set MongoId, raise the deleted flag, and fill
            /// OldMongoDataValue of the matching checked column.
            /// </summary>
            public void SetMongoData(BsonDocument mongoData, QueryViewModel query)
            {
                if (mongoData.ElementCount == 0)
                {
                    return;
                }

                foreach (var element in mongoData.Elements)
                {

                    if (element.Name == "_id")
                    {
                        // AsObjectId throws if the stored _id is not an ObjectId.
                        this.MongoId = element.Value.AsObjectId.ToString();
                    }

                    // The row counts as deleted only when the integrity option adds the field to
                    // the collection and the element named DeletedField holds the BSON boolean
                    // true. A string "true" or a number does not count.
                    if (query.Query.DataIntegrity.AddFieldToCollection && element.Name == query.Query.DataIntegrity.DeletedField && element.Value.BsonType == BsonType.Boolean && element.Value.AsBoolean == true)
                    {
                        IsNeedUpdateDelted = true;
                    }

                    // Field names are matched case-insensitively against the mapping. The column
                    // itself is then found by the mapping's own spelling, so a document field
                    // "name" still fills a column mapped as "Name".
                    var clInfo = query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText.ToLower() == element.Name.ToLower());

                    if (clInfo != null)
                    {
                        var column = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == clInfo.SelectedFieldItemText);
                        if (column != null)
                        {
                            column.OldMongoDataValue = GetMongoDataValue(element, clInfo);
                        }

                    }

                };

            }

            /// <summary>
            /// Loads stored values from a DataRow read from the destination when it is a SQL table.
            /// It checks the deleted flag like the BSON overload, and it captures the key column's
            /// value.
            /// </summary>
            public void SetMongoData(DataRow row, QueryViewModel query, DestDataServer destDataServer)
            {
                if (row.ItemArray.Length == 0)
                {
                    return;
                }


                foreach (DataColumn item in row.Table.Columns)
                {
                    var valueOnRow = row[item.ColumnName];

                    if (valueOnRow == null)
                    {
                        continue;
                    }

                    // The deleted flag needs a real Boolean cell whose text is "true"; a bit
                    // stored as an integer is not recognised here.
                    if (query.Query.DataIntegrity.AddFieldToCollection && item.ColumnName == query.Query.DataIntegrity.DeletedField && valueOnRow.GetType() == typeof(Boolean) && valueOnRow.ToString().ToLower() == "true")
                    {
                        IsNeedUpdateDelted = true;
                    }

                    var clInfo = query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText.ToLower() == item.ColumnName.ToLower());
                    if (clInfo == null)
                    {

                        // The key value is captured only when the key column is not a checked
                        // mapped field. If the key is mapped, KeyValue is not set by this loop.
                        if (item.ColumnName == destDataServer.KeyColumn)
                        {
                            destDataServer.KeyValue = valueOnRow;
                        }

                        continue;
                    }

                    var column = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == clInfo.SelectedFieldItemText);

                    if (column != null)
                    {
                        // The cell is converted through RowInfoHelper with the mapping and
                        // destination server rather than stored raw, unlike the BSON path, which
                        // converts with GetMongoDataValue.
                        column.OldMongoDataValue = RowInfoHelper.GetSQLDataValueRow(row, clInfo, query, destDataServer);
                    }

                }

            }

            /// <summary>
            /// Lấy ra giá trị trong MongoDB
            /// </summary>
            private object GetMongoDataValue(BsonElement element, MappingColumnInfo columnInfo)
            {
                // A BSON null gives null whatever the target type. Otherwise the BSON value is
                // coerced to the mapped MongoDB field type, and most cases fall back to
                // BsonTypeMapper's plain .NET value when no conversion applies.
                if (element.Value.BsonType == BsonType.Null)
                {
                    return null;
                }

                var mongoFieldDataType = columnInfo.SelectedFieldDataTypeItem.MongoFieldDataType;
                switch (mongoFieldDataType)
                {
                    case FieldDataType.Boolean:
                        if (element.Value.BsonType == BsonType.Boolean)
                        {
                            return element.Value.AsBoolean;
                        }
                        else if (element.Value.BsonType == BsonType.Int32)
                        {
                            // Numbers map to booleans by non-zero test: 0 gives false and 5 or -1
                            // gives true.
                            return element.Value.AsInt32 != 0;
                        }
                        else if (element.Value.BsonType == BsonType.Int64)
                        {
                            return element.Value.AsInt64 != 0;
                        }
                        else if (element.Value.BsonType == BsonType.String)
                        {
                            // Only the text "true", in any letter case, gives true: "TRUE" gives
                            // true, while "yes" or "1" gives false.
                            return element.Value.AsString.ToLower() == "true";
                        }
                        else
                        {
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }

                    case FieldDataType.Binary:
                        if (element.Value.BsonType == BsonType.Binary)
                        {
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                        else if (element.Value.BsonType == BsonType.String)
                        {
                            // A string stored where binary is expected is returned as its UTF-8
                            // bytes.
                            return System.Text.Encoding.UTF8.GetBytes(element.Value.AsString);
                        }
                        else if (element.Value.BsonType == BsonType.Document)
                        {
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                        else
                        {
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }

                    case FieldDataType.Date:
                        if (element.Value.BsonType == BsonType.DateTime)
                        {
                            // The DateTime is converted to UTC and then cut to midnight, so the
                            // time of day is dropped for Date fields.
                            return element.Value.ToUniversalTime().Date;
                        }
                        else
                        {
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }

                    case FieldDataType.ObjectArray:
                    case FieldDataType.StringArray:
                    case FieldDataType.Int32Array:
                    case FieldDataType.Int64Array:
                    case FieldDataType.ObjectIdArray:
                    case FieldDataType.DoubleArray:
                    case FieldDataType.DateTimeArray:
                    case FieldDataType.BooleanArray:
                        // Array types accept only a BSON array; any other stored type yields null
                        // rather than the mapped fallback.
                        if (element.Value.BsonType == BsonType.Array)
                        {
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                        else
                        {
                            return null;
                        }

                    case FieldDataType.ObjectId:
                        // ObjectId and DateTime targets likewise yield null when the stored type
                        // differs.
                        if (element.Value.BsonType == BsonType.ObjectId)
                        {
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                        else
                        {
                            return null;
                        }

                    case FieldDataType.DateTime:
                        if (element.Value.BsonType == BsonType.DateTime)
                        {
                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                        else
                        {
                            return null;
                        }

                    case FieldDataType.Int32:
                        if (element.Value.BsonType == BsonType.Int32)
                        {
                            return element.Value.AsInt32;
                        }
                        else if (element.Value.BsonType == BsonType.Int64)
                        {
                            // Casting a long or double to int truncates toward zero, so 3.9 gives
                            // 3 and -3.9 gives -3.
                            return (int)element.Value.AsInt64;
                        }
                        else if (element.Value.BsonType == BsonType.Double)
                        {
                            return (int)element.Value.AsDouble;
                        }
                        else if (element.Value.BsonType == BsonType.Decimal128)
                        {
                            // Decimal128 is parsed from its string form with integer-only parsing:
                            // "12" gives 12, but "12.5" fails and falls through to the mapped
                            // fallback below.
                            if (Int32.TryParse(element.Value.AsDecimal128.ToString(), out int validated))
                            {
                                return validated;
                            }
                        }
                        else if (element.Value.BsonType == BsonType.String)
                        {
                            if (Int32.TryParse(element.Value.AsString.ToString(), out int validated))
                            {
                                return validated;
                            }
                        }

                        // Reached when parsing fails or the BSON type has no branch; the mapper's
                        // value is returned with whatever .NET type it has, not necessarily int.
                        return BsonTypeMapper.MapToDotNetValue(element.Value);

                    case FieldDataType.Int64:
                        if (element.Value.BsonType == BsonType.Int32)
                        {
                            return Convert.ToInt64(element.Value.AsInt32);
                        }
                        else if (element.Value.BsonType == BsonType.Int64)
                        {
                            return element.Value.AsInt64;
                        }
                        else if (element.Value.BsonType == BsonType.Double)
                        {
                            // As with Int32, a double is truncated toward zero when cast to long.
                            return (long)element.Value.AsDouble;
                        }
                        else if (element.Value.BsonType == BsonType.Decimal128)
                        {
                            if (Int64.TryParse(element.Value.AsDecimal128.ToString(), out long validated))
                            {
                                return validated;
                            }
                        }
                        else if (element.Value.BsonType == BsonType.String)
                        {
                            if (Int64.TryParse(element.Value.AsString.ToString(), out long validated))
                            {
                                return validated;
                            }
                        }

                        return BsonTypeMapper.MapToDotNetValue(element.Value);

                    case FieldDataType.Double:
                        if (element.Value.BsonType == BsonType.Int32)
                        {
                            return Convert.ToDouble(element.Value.AsInt32);
                        }
                        else if (element.Value.BsonType == BsonType.Int64)
                        {
                            return Convert.ToDouble(element.Value.AsInt64);
                        }
                        else if (element.Value.BsonType == BsonType.Double)
                        {
                            return element.Value.AsDouble;
                        }
                        else if (element.Value.BsonType == BsonType.Decimal128)
                        {
                            // Decimal128 text is parsed with the invariant culture. The string
                            // branch below uses the current culture, so a stored "1.5" may parse
                            // differently depending on the machine's culture.
                            if (Double.TryParse(element.Value.AsDecimal128.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double validated))
                            {
                                return validated;
                            }
                        }
                        else if (element.Value.BsonType == BsonType.String)
                        {
                            if (Double.TryParse(element.Value.AsString.ToString(), out double validated))
                            {
                                return validated;
                            }
                        }

                        return BsonTypeMapper.MapToDotNetValue(element.Value);

                    case FieldDataType.Decimal:
                        if (element.Value.BsonType == BsonType.Int32)
                        {
                            return Convert.ToDecimal(element.Value.AsInt32);
                        }
                        else if (element.Value.BsonType == BsonType.Int64)
                        {
                            return Convert.ToDecimal(element.Value.AsInt64);
                        }
                        else if (element.Value.BsonType == BsonType.Double)
                        {
                            // Convert.ToDecimal throws OverflowException for doubles outside the
                            // decimal range.
                            return Convert.ToDecimal(element.Value.AsDouble);
                        }
                        else if (element.Value.BsonType == BsonType.Decimal128)
                        {
                            // As with Double, Decimal128 text uses the invariant culture, while
                            // stored strings are parsed with the current culture.
                            if (Decimal.TryParse(element.Value.AsDecimal128.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal validated))
                            {
                                return validated;
                            }
                        }
                        else if (element.Value.BsonType == BsonType.String)
                        {
                            if (Decimal.TryParse(element.Value.AsString.ToString(), out decimal validated))
                            {
                                return validated;
                            }
                        }

                        return BsonTypeMapper.MapToDotNetValue(element.Value);


                    // Types without their own case, such as String, are returned as the mapper's
                    // plain .NET value.
                    default:
                        return BsonTypeMapper.MapToDotNetValue(element.Value);
                }
            }

            /// <summary>
            /// Allocates totalCl empty slots; callers must fill each slot before using the lookup
            /// methods.
            /// </summary>
            public RowInfo(int totalCl)
            {
                this.ColumnDatas = new ColumnDataObj[totalCl];
            }

        }
        #endregion
    }

}
