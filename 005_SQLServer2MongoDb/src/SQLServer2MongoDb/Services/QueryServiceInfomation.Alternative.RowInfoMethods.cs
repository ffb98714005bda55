/*
 * Holds the per-row helpers of RowInfo, whose ColumnDatas entries each carry a mapping descriptor
 * D plus a SQL value, a new Mongo value and an old Mongo value. Lookups find a column either by
 * SQL column name or by the mapped field name of a checked column. The two SetMongoData overloads
 * load existing destination data into OldMongoDataValue, from a BSON document or a DataRow.
 * MappingOldValueToValue then folds those old values into MongoDataValue, and GetDynamicMongoData
 * builds the document to save with its _id and __saveStatus, which IsInsertLastSubQuery reads back
 * later.
 */
using MongoDB.Bson;
using Newtonsoft.Json;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Services
{
    // class chua queryServices
    public partial class QueryServiceInfomation    {



        public partial class RowInfo
        {
            /// <summary>
            /// Returns false only when LastSubQueryMongoData is a dictionary holding a __saveStatus
            /// of Update; null data, a non-dictionary object, a missing key or any other status all
            /// return true. The cast expects a boxed SaveStatusEnum, which is how
            /// GetDynamicMongoData stores it.
            /// </summary>
            public bool IsInsertLastSubQuery()
            {
                if (LastSubQueryMongoData == null)
                {
                    return true;
                }
                IDictionary<string, object> dict = LastSubQueryMongoData as IDictionary<string, object>;
                if (dict != null && dict.ContainsKey("__saveStatus"))
                {
                    SaveStatusEnum saveStatus = (SaveStatusEnum)dict["__saveStatus"];
                    if (saveStatus == SaveStatusEnum.Update)
                    {
                        return false;
                    }
                }
                return true;
            }


            /// <summary>
            /// When both rows have SQLServerRowData, compares their JSON text, so key order also
            /// counts. Otherwise the column counts must match, and each checked column here is
            /// compared with the same field name in src. A field absent from src gives a null
            /// source value, and pairs that are both null are skipped. Columns checked only in src
            /// are never looked at.
            /// </summary>
            public bool EqualValues(RowInfo src)
            {
                if (SQLServerRowData != null && src.SQLServerRowData != null)
                {
                    // Key order follows ColumnDatas order, because InitSQLServerRowData adds keys
                    // in that order.
                    return JsonConvert.SerializeObject(SQLServerRowData) == JsonConvert.SerializeObject(src.SQLServerRowData);
                }

                if (ColumnDatas.Length != src.ColumnDatas.Length)
                {
                    return false;
                }

                foreach (var data in ColumnDatas)
                {
                    if (data.D.IsChecked)
                    {
                        var valueSrc = src.GetMongoField(data.D.SelectedFieldItemText)?.SQLDataValue;


                        if (valueSrc != null || data.SQLDataValue != null)
                        {
                            if (!Util.Util.IsEqualObject(valueSrc, data.SQLDataValue))
                            {
                                return false;
                            }
                        }

                    }
                }


                return true;
            }



            /// <summary>
            /// Matches on SQL column name whether or not the column is checked. It throws only when
            /// no column has that name; a found column with a null value returns null.
            /// </summary>
            public object GetSQLColumnValue(string columnName)
            {
                var item = Array.Find(ColumnDatas, x => x.D.SQLColumnName == columnName);
                if (item == null)
                {
                    throw new Exception("GetSQLColumnValue: " + columnName + " value is null");
                }
                return item.SQLDataValue;
            }

            /// <summary>
            /// Returns null both for a missing column and for a null value, so callers cannot tell
            /// the two apart.
            /// </summary>
            public object GetSQLColumnValueOrDefault(string columnName)
            {
                var item = Array.Find(ColumnDatas, x => x.D.SQLColumnName == columnName);
                if (item == null)
                {
                    return null;
                }
                return item.SQLDataValue;
            }

            /// <summary>
            /// Only checked columns match. With no match Array.Find returns null and the
            /// dereference throws, so the field must exist, which ContainsField can check first.
            /// </summary>
            public object GetSQLColumnValueFromField(string fieldName)
            {
                return Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName).SQLDataValue;
            }

            /// <summary>
            /// Returns the previously stored value that SetMongoData loads, not the value to be
            /// written; the field must exist, as in GetSQLColumnValueFromField.
            /// </summary>
            public object GetMongoFieldValue(string fieldName)
            {
                return Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName).OldMongoDataValue;
            }

            public object GetMongoFieldValueOrDefault(string fieldName)
            {
                var item = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                if (item == null)
                {
                    return null;
                }
                return item.OldMongoDataValue;
            }

            /// <summary>
            /// Same lookup as GetMongoFieldValueOrDefault but returns the new value that
            /// GetDynamicMongoData writes.
            /// </summary>
            public object GetNewMongoFieldValueOrDefault(string fieldName)
            {
                var item = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                if (item == null)
                {
                    return null;
                }
                return item.MongoDataValue;
            }

            public ColumnDataObj GetMongoField(string fieldName)
            {
                return Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
            }

            public bool ContainsField(string fieldName)
            {
                var found = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                return found != null;
            }


            /// <summary>
            /// Replaces any earlier SQLServerRowData with raw SQL values keyed by SQL column name,
            /// skipping custom and duplicate columns. When a name repeats, the first column wins.
            /// EqualValues uses the result for its fast JSON comparison.
            /// </summary>
            public void InitSQLServerRowData()
            {
                SQLServerRowData = new System.Dynamic.ExpandoObject();

                IDictionary<string, object> destination = SQLServerRowData as IDictionary<string, object>;

                foreach (var data in ColumnDatas)
                {
                    if (!data.D.IsCustomColumn && !data.D.IsDuplicateColumn && !destination.ContainsKey(data.D.SQLColumnName))
                    {
                        destination.Add(data.D.SQLColumnName, data.SQLDataValue);
                    }
                }
            }

            /// <summary>
            /// _id starts as the parsed MongoId, which must be a valid ObjectId string, or as
            /// ObjectId.Empty. Checked fields are then added, first occurrence winning, except that
            /// a column mapped to "_id" overwrites it. Example: MongoId "abc…" plus a column mapped
            /// to _id with value X gives _id = X. A column mapped to "__saveStatus" is skipped
            /// because the key already exists.
            /// </summary>
            public dynamic GetDynamicMongoData(SaveStatusEnum saveStatus)
            {

                dynamic exObjectData = new System.Dynamic.ExpandoObject();
                IDictionary<string, object> destination = exObjectData as IDictionary<string, object>;

                if (MongoId != null)
                {
                    destination.Add("_id", ObjectId.Parse(MongoId));
                }
                else
                {
                    destination.Add("_id", ObjectId.Empty);
                }


                destination.Add("__saveStatus", saveStatus);



                foreach (var data in ColumnDatas)
                {
                    if (data.D.IsChecked)
                    {
                        if (!destination.ContainsKey(data.D.SelectedFieldItemText))
                        {
                            destination.Add(data.D.SelectedFieldItemText, data.MongoDataValue);
                        }
                        else
                        {
                            if (data.D.SelectedFieldItemText == "_id")
                            {
                                destination[data.D.SelectedFieldItemText] = data.MongoDataValue;
                            }
                        }
                    }
                }
                return exObjectData;
            }


            /// <summary>
            /// Returns null for empty content and the unchanged text when there are no fields. Each
            /// name other than "rowData" must be some column's field name, or the null Find result
            /// throws. Example: "id={code}" with field code whose MongoDataValue is 7 gives "id=7",
            /// and a null value gives "id=".
            /// </summary>
            public LogItem GetFormatLog(string logContent, List<string> logFields)
            {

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


                    if (columnName == "rowData")
                    {
                        // Serialises every column, checked or not, as field name, SQL value and
                        // Mongo value.
                        logContent = logContent.Replace("{rowData}", JsonConvert.SerializeObject(ColumnDatas.Select(x => new { fieldName = x.D.SelectedFieldItemText, sqlValue = x.SQLDataValue, mongoValue = x.MongoDataValue })));
                    }
                    else
                    {
                        var found = Array.Find(ColumnDatas, x => x.D.SelectedFieldItemText == columnName);
                        var replaceStr = "{" + columnName + "}";
                        logContent = logContent.Replace(replaceStr, found.MongoDataValue != null ? found.MongoDataValue.ToString() : "");
                    }


                }
                return LogItem.Success(logContent);

            }
            /// <summary>
            /// Iterations run in parallel, and each one touches only its own column. An existing
            /// old value always wins. Example: Mongo 5 with old 3 gives 3. Mongo null, old null and
            /// SQL 2 gives 2. Mongo 5 with old null stays 5.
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
                    else
                    {
                        if (column.MongoDataValue != null && column.OldMongoDataValue != null)
                        {
                            column.MongoDataValue = column.OldMongoDataValue;
                        }
                    }
                });


            }


            /// <summary>
            /// An empty document changes nothing. IsNeedUpdateDelted is only ever set to true here,
            /// never cleared, so one deleted-flagged document keeps it set.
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
                        MongoId = element.Value.AsObjectId.ToString();
                    }
                    if (query.Query.DataIntegrity.AddFieldToCollection)
                    {
                        if (element.Name == query.Query.DataIntegrity.DeletedField && element.Value.BsonType == BsonType.Boolean)
                        {
                            if (element.Value.AsBoolean == true)
                            {
                                IsNeedUpdateDelted = true;
                            }
                        }

                    }
                    // Field names match case-insensitively and the first checked mapping wins. The
                    // column search then uses the mapping's exact text, so a column whose text
                    // differs only in case is not found.
                    var clInfo = query.MappingInfo.MappingColumnInfos.Find(x =>
                        x.IsChecked && x.SelectedFieldItemText.ToLower() == element.Name.ToLower()
                    );
                    if (clInfo != null)
                    {
                        ColumnDataObj column = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == clInfo.SelectedFieldItemText);

                        if (column != null)
                        {

                            column.OldMongoDataValue = GetMongoDataValue(element, clInfo);


                        }
                    }

                }
            }



            /// <summary>
            /// Does the same for a destination row read as a DataTable. The deleted-field name
            /// match here is case-sensitive, unlike the mapping match.
            /// </summary>
            public void SetMongoData(DataRow row, QueryViewModel query, DestDataServer destDataServer)
            {
                if (row.ItemArray.Length == 0)
                {
                    return;
                }

                foreach (DataColumn column in row.Table.Columns)
                {

                    object value = row[column.ColumnName];
                    // DBNull.Value is not null, so database nulls pass this check and go on to
                    // conversion.
                    if (value != null)
                    {
                        if (query.Query.DataIntegrity.AddFieldToCollection)
                        {
                            if (column.ColumnName == query.Query.DataIntegrity.DeletedField && value.GetType() == typeof(bool) && value.ToString().ToLower() == "true")
                            {
                                IsNeedUpdateDelted = true;
                            }
                        }

                        MappingColumnInfo clInfo = query.MappingInfo.MappingColumnInfos.Find(x =>
                               x.IsChecked && x.SelectedFieldItemText.ToLower() == column.ColumnName.ToLower()
                           );
                        // An unmapped column named as destDataServer.KeyColumn stores its value on
                        // the shared destDataServer, so each row processed overwrites the previous
                        // KeyValue. A key column that is also mapped never sets it.
                        if (clInfo == null)
                        {
                            if (column.ColumnName == destDataServer.KeyColumn)
                            {
                                destDataServer.KeyValue = value;
                            }
                        }
                        else
                        {
                            ColumnDataObj thecolumn = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == clInfo.SelectedFieldItemText);

                            if (thecolumn != null)
                            {
                                thecolumn.OldMongoDataValue = RowInfoHelper.GetSQLDataValueRow(row, clInfo, query, destDataServer);

                            }
                        }
                    }
                }
            }

        }
    }
}
