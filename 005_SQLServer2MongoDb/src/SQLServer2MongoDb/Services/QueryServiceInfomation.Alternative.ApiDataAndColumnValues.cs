/*
 * Turns raw values read from JSON documents, spreadsheet-style rows and API responses into .NET
 * values typed by each mapped column's SQLColumnDataType, and runs one API fetch that builds
 * RowInfo objects from the response. GetAPIData resolves the URL and body and rebuilds the
 * select-column set through GetSelectColumn. It then creates a fresh ColumnDataManager and hands
 * ParseAPIData to ApiHelper.GetData as the per-item converter; ParseAPIData calls GetApiDataValue
 * for each field. The three value converters follow one pattern: nullable columns turn empty input
 * into null and unparsable input into a logged warning plus null, while non-nullable columns parse
 * strictly and rethrow any failure as one exception naming the value and type. Warnings and errors
 * go to _query's log, and fetch failures also set _getSyncDataFailed and go to at most one trigger
 * error handler.
 */
using Newtonsoft.Json.Linq;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        //*********************************************************
        // JSON
        //*********************************************************

        private object GetJSONDataValue(JsonHelper.MyDataJson row, MappingColumnInfo columnInfo
            , ReadExcelProcessInfo processInfo)
        {
            // Converts one JSON field to the column's .NET type. The field is looked up by
            // SQLColumnName, and a missing field comes back as a JValue holding an empty string
            // (see GetJTokenFieldValue), so it acts as empty text, not null. For example, a
            // missing field mapped to nullable int32 returns null, while the same field mapped to
            // non-nullable int32 reaches int.Parse("") and fails.
            JToken value = GetJTokenFieldValue(columnInfo.SQLColumnName, row, processInfo);
            // Only a null reference stored under the key reaches this branch; non-nullable columns
            // reject it here before any conversion is tried.
            if (value == null)
            {
                if (columnInfo.SQLDataTypeIsNullable)
                {
                    return null;
                }
                throw new Exception(string.Format("Field {0}[{1}] Value is null but data type is not nullable"
                    , columnInfo.SelectedFieldItemText, columnInfo.Index));
            }
            try
            {
                // Every case except object and the default reads the token as text through
                // GetJTokenValue first, so extended-JSON wrappers such as {"$date": ...} or
                // {"$oid": ...} are unwrapped to their inner string before parsing.
                switch (columnInfo.SQLColumnDataType)
                {
                    case "object":
                        // object columns keep the token's structure by handing the whole token to
                        // JsonHelper.ConvertJTokenToDotNet, instead of flattening it to text.
                        return JsonHelper.ConvertJTokenToDotNet(value);
                    case "string":
                        return value == null ? null : GetJTokenValue(value);
                    case "int32":
                        var strValueInt32 = GetJTokenValue(value);
                        // Nullable numeric columns never throw on bad text: empty text becomes
                        // null, and unparsable text logs a warning and becomes null. Non-nullable
                        // columns go straight to int.Parse, whose failure is caught below and
                        // rethrown with the value and type.
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValueInt32))
                            {
                                return null;
                            }
                            int convertInt32;
                            // TryParse also rejects text outside the Int32 range, so 3000000000 is
                            // logged as invalid and yields null rather than being truncated.
                            if (int.TryParse(strValueInt32, out convertInt32))
                            {
                                return convertInt32;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        return int.Parse(strValueInt32);
                    case "int64": //long
                        var strValueInt64 = GetJTokenValue(value);
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValueInt64))
                            {
                                return null;
                            }
                            long convertInt64;
                            // Text beyond the Int64 range, such as 9223372036854775808, is
                            // rejected the same way: warning plus null.
                            if (long.TryParse(strValueInt64, out convertInt64))
                            {
                                return convertInt64;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        return long.Parse(strValueInt64);
                    case "double":
                        var strValueDouble = GetJTokenValue(value);
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValueDouble))
                            {
                                return null;
                            }
                            double convertDouble;
                            // double.TryParse and double.Parse use the current culture, so the
                            // same text can parse to different numbers on machines with different
                            // decimal separators.
                            if (double.TryParse(strValueDouble, out convertDouble))
                            {
                                return convertDouble;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        return double.Parse(strValueDouble);
                    case "decimal":
                        var strValueDecimal = GetJTokenValue(value);
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValueDecimal))
                            {
                                return null;
                            }
                            decimal convertDecimal;
                            // decimal keeps the written digits of text such as 0.1 exactly, which
                            // a double cannot.
                            if (decimal.TryParse(strValueDecimal, out convertDecimal))
                            {
                                return convertDecimal;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        return decimal.Parse(strValueDecimal);
                    case "boolean":
                        var strValueBoolean = GetJTokenValue(value);
                        // A real JSON boolean token is returned as is; only text goes through the
                        // string rules below.
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (value.Type == JTokenType.Boolean)
                            {
                                return value.Value<bool>();
                            }
                            // This branch tests IsNullOrEmpty, not IsNullOrWhiteSpace as the
                            // non-nullable branch does, so whitespace-only text matches none of
                            // the rules and ends as a logged warning with null.
                            if (string.IsNullOrEmpty(strValueBoolean))
                            {
                                return null;
                            }
                            // true and false match regardless of case and surrounding spaces, but
                            // 1 and 0 must match exactly. " TRUE " gives true, while " 1" falls
                            // through to bool.TryParse, fails, and is logged and returned as null.
                            if (strValueBoolean.ToLower().Trim() == "true" || strValueBoolean == "1")
                            {
                                return true;
                            }
                            if (strValueBoolean.ToLower().Trim() == "false" || strValueBoolean == "0")
                            {
                                return false;
                            }
                            bool convertBoolean;
                            if (bool.TryParse(strValueBoolean, out convertBoolean))
                            {
                                return convertBoolean;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        else
                        {
                            if (value.Type == JTokenType.Boolean)
                            {
                                return value.Value<bool>();
                            }
                            // Non-nullable booleans read empty or whitespace-only text as false
                            // instead of failing, unlike the numeric cases. Any other unrecognised
                            // text reaches bool.Parse and fails.
                            if (string.IsNullOrWhiteSpace(strValueBoolean))
                            {
                                return false;
                            }
                            if (strValueBoolean.ToLower().Trim() == "true" || strValueBoolean == "1")
                            {
                                return true;
                            }
                            if (strValueBoolean.ToLower().Trim() == "false" || strValueBoolean == "0")
                            {
                                return false;
                            }
                            return bool.Parse(strValueBoolean);
                        }
                    case "datetime":
                    case "date":
                        var strValueDatetime = GetJTokenValue(value);
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            // Tokens that Json.NET already parsed as dates are returned directly.
                            // Other tokens, including an unwrapped $date string, go through
                            // DateTime.TryParse with the current culture.
                            if (value.Type == JTokenType.Date)
                            {
                                return value.Value<DateTime>();
                            }
                            if (string.IsNullOrEmpty(strValueDatetime))
                            {
                                return null;
                            }
                            DateTime convertDatetime;
                            if (DateTime.TryParse(strValueDatetime, out convertDatetime))
                            {
                                return convertDatetime;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        else
                        {
                            if (value.Type == JTokenType.Date)
                            {
                                return value.Value<DateTime>();
                            }
                            // Non-nullable dates have no empty-text shortcut: a missing field
                            // yields an empty string, and DateTime.Parse fails on it.
                            return DateTime.Parse(strValueDatetime);
                        }
                    default:
                        // Unrecognised type names return the JToken itself, not its text; the
                        // Excel and API converters return the string instead.
                        return value;
                }
            }
            catch (Exception ex)
            {
                // Every exception from the branches above, including the strict Parse calls, is
                // replaced by one exception that carries only the message text; the original is
                // not attached as InnerException.
                throw new Exception("Parse value failed: " + value + ", data type: " + columnInfo.SQLColumnDataType
                    + ", exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Reduces a token to a string. A JObject with a $date or $oid key returns that key's value
        /// as text, and $date is checked first, so an object holding both keys yields the $date
        /// value. Any other token returns its underlying value's ToString, so a JValue of 42 gives
        /// "42".
        /// </summary>
        private string GetJTokenValue(JToken val)
        {
            if (val.Type == JTokenType.Object && val is JObject)
            {
                JObject obj = (JObject)val;
                if (obj["$date"] != null) return obj["$date"].ToString();
                if (obj["$oid"] != null) return obj["$oid"].ToString();
            }
            return val.Value<object>().ToString();
        }

        //*********************************************************
        // EXCEL
        //*********************************************************

        private object GetExcelDataValue(MyDataRow row, MappingColumnInfo columnInfo
            , ReadExcelProcessInfo processInfo)
        {
            // Converts one row cell to the column's type. The cell is addressed by DataIndex
            // through processInfo's SupportColumnsIndex map, and its text arrives already trimmed.
            // An unmapped, out-of-range, null or blank cell all arrive as an empty string.
            string strValue = GetStringColumnValue(columnInfo.DataIndex, row, processInfo);
            // Keeps strValue non-null, so the comparisons and parses below never receive null.
            if (string.IsNullOrEmpty(strValue)) strValue = string.Empty;
            try
            {
                switch (columnInfo.SQLColumnDataType)
                {
                    case "object":
                        // object columns skip the text form and return the raw cell value, or null
                        // when the cell cannot be read.
                        return GetObjectColumnValue(columnInfo.DataIndex, row, processInfo);
                    case "string":
                        return strValue;
                    case "int32":
                        // The rules match the JSON converter: nullable columns turn empty text
                        // into null and bad text into a warning plus null, while non-nullable
                        // columns parse strictly. Because the text is pre-trimmed, an empty cell
                        // in a non-nullable int32 column reaches int.Parse("") and is rethrown
                        // below.
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            int convertInt32;
                            if (int.TryParse(strValue, out convertInt32))
                            {
                                return convertInt32;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to Int32 invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue)));
                            return null;
                        }
                        return int.Parse(strValue);
                    case "int64": //long
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            long convertInt64;
                            if (long.TryParse(strValue, out convertInt64))
                            {
                                return convertInt64;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to Int64 invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue)));
                            return null;
                        }
                        return long.Parse(strValue);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            double convertDouble;
                            if (double.TryParse(strValue, out convertDouble))
                            {
                                return convertDouble;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to Double invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue)));
                            return null;
                        }
                        return double.Parse(strValue);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            decimal convertDecimal;
                            if (decimal.TryParse(strValue, out convertDecimal))
                            {
                                return convertDecimal;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to Decimal invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue)));
                            return null;
                        }
                        return decimal.Parse(strValue);
                    case "boolean":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            // GetStringColumnValue has already trimmed the text, so a cell " 1 "
                            // arrives as "1" and the exact 1/0 comparisons act like the trimmed
                            // true/false ones.
                            if (strValue.ToLower().Trim() == "true" || strValue == "1")
                            {
                                return true;
                            }
                            if (strValue.ToLower().Trim() == "false" || strValue == "0")
                            {
                                return false;
                            }
                            bool convertBoolean;
                            if (bool.TryParse(strValue, out convertBoolean))
                            {
                                return convertBoolean;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        else
                        {
                            // Blank cells in a non-nullable boolean column read as false rather
                            // than failing.
                            if (string.IsNullOrWhiteSpace(strValue))
                            {
                                return false;
                            }
                            if (strValue.ToLower().Trim() == "true" || strValue == "1")
                            {
                                return true;
                            }
                            if (strValue.ToLower().Trim() == "false" || strValue == "0")
                            {
                                return false;
                            }
                            return bool.Parse(strValue);
                        }
                    case "datetime":
                    case "date":
                        // Cell dates are handled only as text, so the current culture decides
                        // whether an ambiguous numeric date is read day-first or month-first.
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            DateTime convertDatetime;
                            if (DateTime.TryParse(strValue, out convertDatetime))
                            {
                                return convertDatetime;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        else
                        {
                            // Non-nullable dates fail on empty text, and the exception is
                            // rewrapped below.
                            return DateTime.Parse(strValue);
                        }
                    default:
                        // Unknown type names keep the trimmed text.
                        return strValue;
                }
            }
            catch (Exception ex)
            {
                // Reports the trimmed text that failed to parse; the original exception survives
                // only as message text.
                throw new Exception("Parse value failed: " + strValue + ", data type: " + columnInfo.SQLColumnDataType
                    + ", exception: " + ex.Message);
            }
        }

        private object GetApiDataValue(object value, MappingColumnInfo columnInfo)
        {
            // Converts one field value from an API response item. The value is first turned into
            // text with ToString, with null becoming an empty string, and that text is used
            // untrimmed, unlike the spreadsheet path. For example, a boxed long 42 becomes "42"
            // and then int 42 for an int32 column.
            string strValue = value != null ? value.ToString() : "";
            if (string.IsNullOrEmpty(strValue)) strValue = string.Empty;
            try
            {
                switch (columnInfo.SQLColumnDataType)
                {
                    case "object":
                        // object columns return the value exactly as received, with no text
                        // conversion.
                        return value;
                    case "string":
                        return strValue;
                    case "int32":
                        // Nullable columns turn empty text into null and unparsable text into a
                        // logged warning plus null. Non-nullable columns use strict Parse, whose
                        // failures are rewrapped in the catch below.
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            int convertInt32;
                            // A value outside the Int32 range, such as 3000000000, fails TryParse
                            // and is logged, not truncated.
                            if (int.TryParse(strValue, out convertInt32))
                            {
                                return convertInt32;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        return int.Parse(strValue);
                    case "int64": //long
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            long convertInt64;
                            if (long.TryParse(strValue, out convertInt64))
                            {
                                return convertInt64;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        return long.Parse(strValue);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            double convertDouble;
                            if (double.TryParse(strValue, out convertDouble))
                            {
                                return convertDouble;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        return double.Parse(strValue);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            decimal convertDecimal;
                            if (decimal.TryParse(strValue, out convertDecimal))
                            {
                                return convertDecimal;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        return decimal.Parse(strValue);
                    case "boolean":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            // The text is not trimmed, so " true " matches through
                            // ToLower().Trim() but " 1" does not match 1; it then fails
                            // bool.TryParse and ends as a warning with null. A bool from the API
                            // prints as True or False and matches here regardless of case.
                            if (strValue.ToLower().Trim() == "true" || strValue == "1")
                            {
                                return true;
                            }
                            if (strValue.ToLower().Trim() == "false" || strValue == "0")
                            {
                                return false;
                            }
                            bool convertBoolean;
                            if (bool.TryParse(strValue, out convertBoolean))
                            {
                                return convertBoolean;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        else
                        {
                            // Blank text in a non-nullable boolean column becomes false instead of
                            // failing.
                            if (string.IsNullOrWhiteSpace(strValue))
                            {
                                return false;
                            }
                            if (strValue.ToLower().Trim() == "true" || strValue == "1")
                            {
                                return true;
                            }
                            if (strValue.ToLower().Trim() == "false" || strValue == "0")
                            {
                                return false;
                            }
                            return bool.Parse(strValue);
                        }
                    case "datetime":
                    case "date":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(strValue))
                            {
                                return null;
                            }
                            DateTime convertDatetime;
                            // A DateTime received from the API goes through ToString and back
                            // through DateTime.TryParse. Both steps use the current culture, and
                            // the default ToString format drops any fraction of a second.
                            if (DateTime.TryParse(strValue, out convertDatetime))
                            {
                                return convertDatetime;
                            }
                            _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                columnInfo.SelectedFieldItemText, columnInfo.Index, strValue, columnInfo.SQLColumnDataType)));
                            return null;
                        }
                        else
                        {
                            // Non-nullable dates parse strictly; empty or bad text throws and is
                            // rewrapped below.
                            return DateTime.Parse(strValue);
                        }
                    default:
                        // Unknown type names keep the text form of the value.
                        return strValue;
                }
            }
            catch (Exception ex)
            {
                // The rewrapped exception has no InnerException, so ParseAPIData's error message
                // for the field comes from this text.
                throw new Exception("Parse value failed: " + strValue + ", data type: " + columnInfo.SQLColumnDataType
                    + ", exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches one batch of rows from the configured API and returns them grouped. It returns
        /// null when an order column is required but not selected, or when no rows came back and a
        /// callback was given. It returns an empty list when no rows came back without a callback,
        /// when grouping yields null, or when any exception is thrown.
        /// </summary>
        private List<RowInfo> GetAPIData(CustomQueryFilter customFilter, MemoryOptimizationCallback callback)
        {
            try
            {
                // When syncing by an order column and no position is stored yet, the fetch starts
                // from the column's configured start value; an existing LastOrderValue is left
                // unchanged.
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null)
                {
                    _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
                }

                // A missing order column stops the fetch before any request. The failure is
                // flagged, logged and tagged on the trigger data, then passed to the catch-all
                // trigger handler if one exists, otherwise to the data-error handler. The null
                // returned here differs from the empty list of the exception path.
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
                {
                    _getSyncDataFailed = true;
                    _query.AddLog(LogItem.Error("Order column is null"));
                    SetErrorKeyToTriggerData("ErrorGetData");
                    if (_hasTriggerCatchAllErr)
                    {
                        HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                    }
                    else if (_hasTriggerCatchDataErr)
                    {
                        HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                    }
                    return null;
                }

                // Only the rebuilt selectColumnNames set matters to this method; the new
                // ColumnDataManager below is built from it. GetSelectColumn throws when no column
                // qualifies, and the catch below turns that into a logged fetch failure.
                GetSelectColumn();
                // URL precedence: a non-blank CustomQuery from the filter, else a non-blank filter
                // ApiUrl, else ServerName formatted by GetFormatOrderValue. For example, a filter
                // with only ApiUrl set uses that URL unchanged.
                var apiUrl = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery) ? customFilter.CustomQuery : (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.ApiUrl) ? customFilter.ApiUrl : _query.SQLConnectionInfo.GetFormatOrderValue(_query, _query.SQLConnectionInfo.ServerName, true));
                // Body precedence: a non-blank CustomBody from the filter, else the connection's
                // ServiceName.
                var apiBody = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomBody) ? customFilter.CustomBody : _query.SQLConnectionInfo.ServiceName;

                // Trigger data is created once and reused across calls, and it is passed to the
                // fetch only when triggers need it.
                if (_isNeedGetTriggerData && _triggerData == null)
                {
                    _triggerData = new ExecTriggerData();
                }

                // The previous call's ColumnDataManager is released through ReleaseColumnDataObj
                // before a new one is built for the current column set.
                if (_columnDataManager != null)
                {
                    ReleaseColumnDataObj();
                }

                _columnDataManager = new ColumnDataManager(_query, selectColumnNames);
                // ApiHelper.GetData performs the request and calls ParseAPIData for each item with
                // this ColumnDataManager. Its log messages are forwarded to the query log with
                // their original log type.
                List<RowInfo> returnRows = ApiHelper.GetData<RowInfo>(
                    this,
                    _columnDataManager, // helper class update ColumnDataManager
                    callback,
                    apiUrl,
                    _query.SQLConnectionInfo.ApiGetTokenAddress,
                    _query.SQLConnectionInfo.CustomApiHeaderList,
                    apiBody,
                    _query.SQLConnectionInfo.UserName,
                    _query.SQLConnectionInfo.PassWord,
                    _query.SQLConnectionInfo.ApiUserNameField,
                    _query.SQLConnectionInfo.ApiPasswordField,
                    _query.SQLConnectionInfo.SortFileBy,
                    _query.SQLConnectionInfo.FileEncoding,
                    _query.SQLConnectionInfo.Delimiter,
                    _query.SQLConnectionInfo.DatabaseName,
                    _query.SQLConnectionInfo.FormatApiResponseDataFunction,
                    new ApiHelper.Func_APIToItem<RowInfo>(ParseAPIData),
                    (msg, logType) =>
                    {
                        _query.AddLog(LogItem.Log(msg, logType));
                    },
                    false,
                    _isNeedGetTriggerData ? _triggerData : null
                );
                // With a callback, an empty result is reported as null; without one, it is
                // reported as an empty list.
                if (returnRows == null || returnRows.Count == 0)
                {
                    return callback == null ? new List<RowInfo>() : null;
                }
                // Rows are grouped by GroupSqlRowData starting from index 0, and a null grouping
                // result becomes an empty list.
                returnRows = GroupSqlRowData(returnRows, 0, this);
                if (returnRows == null)
                {
                    return new List<RowInfo>();
                }
                return returnRows;
            }
            catch (Exception ex)
            {
                // Any failure, whether from GetSelectColumn, the request or parsing, is flagged
                // and sent to the trigger handlers as for a missing order column, but returns an
                // empty list.
                _getSyncDataFailed = true;
                _query.AddLog(LogItem.Error(ex));
                SetErrorKeyToTriggerData("ErrorGetData");
                if (_hasTriggerCatchAllErr)
                {
                    HandleTriggerCatchErr(ex, "GET_SYNC_DATA", null);
                }
                else if (_hasTriggerCatchDataErr)
                {
                    HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA", null);
                }
                return new List<RowInfo>();
            }
        }

        /// <summary>
        /// Builds one RowInfo from an API item dictionary. The row holds one slot per base column,
        /// in BaseColumnData order, plus a final slot for the row-index column; 3 base columns give
        /// 4 slots with the row index at slot 3. A field error marks the row as failed but does not
        /// stop the loop, so every slot is still filled and later columns are still read.
        /// </summary>
        private RowInfo ParseAPIData(Dictionary<string, object> dict, int rowIndex, ColumnDataManager columnDataManager)
        {
            RowInfo rowInfo = new RowInfo(columnDataManager.BaseColumnData.Length + 1);
            short baseColumnDataIndex = 0;
            foreach (BaseColumnDataObj cData in columnDataManager.BaseColumnData)
            {
                ColumnDataObj columnData = new ColumnDataObj(cData);
                // Each base column finds its mapping entry through MappingColumnIdx, an index into
                // MappingColumnInfos.
                MappingColumnInfo columnInfo = _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];

                try
                {
                    // get value api
                    if (!columnInfo.IsCustomColumn && ApiHelper.ContainsField(dict, columnInfo.SQLColumnName))
                    {
                        // Only non-custom columns whose field exists in the item are read here;
                        // otherwise SQLDataValue keeps whatever the ColumnDataObj constructor set.
                        // Auto-typed columns then pass the converted value through
                        // JsonHelper.ConvertToNetValue as a second step.
                        columnData.SQLDataValue = columnData.D.IsAutoDataType
                            ? JsonHelper.ConvertToNetValue(GetApiDataValue(ApiHelper.GetFieldValue(dict, columnInfo.SQLColumnName), columnInfo))
                            : GetApiDataValue(ApiHelper.GetFieldValue(dict, columnInfo.SQLColumnName), columnInfo);
                    }

                    if (!columnInfo.IsCustomColumn)
                    {
                        // Required-on-insert check for non-custom columns: a null value and a
                        // value whose text is empty are both rejected. The throw also skips the
                        // flag updates below for this column.
                        if (columnData.D.IsInsertNotNullChecked)
                        {
                            if (columnData.SQLDataValue == null || columnData.SQLDataValue.ToString() == "")
                            {
                                throw new Exception(string.Format("Column {0} is required", columnData.D.SQLColumnName));
                            }
                        }
                    }

                    // The row flags are OR-ed across columns, so one checked column with a
                    // converter enabled is enough to set HasColumnConverter for the whole row.
                    if (columnInfo.IsChecked && columnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }
                    if (columnData.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }
                    if (columnData.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    // Errors from several fields accumulate in ErrorMsg, separated by newlines,
                    // and each uses the inner exception's message when there is one.
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field " + columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                }
                // The column data is stored even after an error, so slot positions stay aligned
                // with BaseColumnData.
                rowInfo.ColumnDatas[baseColumnDataIndex] = columnData;
                baseColumnDataIndex++;
            }

            // After the loop, baseColumnDataIndex equals BaseColumnData.Length, which is the extra
            // slot reserved in the constructor.
            rowInfo.ColumnDatas[baseColumnDataIndex] = RowInfoHelper.CreateRowIndexColumn(rowIndex);

            return rowInfo;
        }

        //*********************************************************
        // ExcelRow
        //*********************************************************

        private string GetStringColumnValue(int columnKey, ExcelRow row, ReadExcelProcessInfo processInfo
            , string defaultValue = "")
        {
            // Maps a logical column key to a physical cell position through SupportColumnsIndex
            // and returns the trimmed cell text. An unmapped key, a position past the end of a
            // short row, a null cell or text that is blank after trimming all give defaultValue.
            // For example, with SupportColumnsIndex {3 → 1} and cells ["a", " x "], key 3 gives
            // "x" and key 5 gives "".
            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
            {
                return defaultValue;
            }
            var supportColumnIndex = processInfo.SupportColumnsIndex[columnKey];
            if (supportColumnIndex >= row.CellValues.Length)
            {
                return defaultValue;
            }
            if (row.CellValues[supportColumnIndex] == null)
            {
                return defaultValue;
            }
            string result = row.CellValues[supportColumnIndex].ToString().Trim();
            if (string.IsNullOrEmpty(result))
            {
                return defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Same lookup as the string version, but returns the raw cell object untrimmed, so empty
        /// or whitespace strings come back as they are. Only unmapped keys, out-of-range positions
        /// and null cells give defaultValue.
        /// </summary>
        private object GetObjectColumnValue(int columnKey, ExcelRow row, ReadExcelProcessInfo processInfo
            , object defaultValue = null)
        {
            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
            {
                return defaultValue;
            }
            var supportColumnIndex = processInfo.SupportColumnsIndex[columnKey];
            if (supportColumnIndex >= row.CellValues.Length)
            {
                return defaultValue;
            }
            if (row.CellValues[supportColumnIndex] == null)
            {
                return defaultValue;
            }
            return row.CellValues[supportColumnIndex];
        }

        //*********************************************************
        // JSON
        //*********************************************************

        private JToken GetJTokenFieldValue(string fieldName, JsonHelper.MyDataJson row, ReadExcelProcessInfo processInfo
            , string defaultValue = "")
        {
            // Looks the field up by exact key. A missing key returns defaultValue, which the
            // implicit string-to-JToken conversion wraps in a JValue, so callers get a non-null
            // token holding an empty string by default rather than null.
            if (!row.ItemArray.ContainsKey(fieldName))
            {
                return defaultValue;
            }
            return row.ItemArray[fieldName];
        }

        //*********************************************************
        // MyDataRow
        //*********************************************************

        private string GetStringColumnValue(int columnKey, MyDataRow row, ReadExcelProcessInfo processInfo
            , string defaultValue = "")
        {
            // Same rules as the ExcelRow overload, reading ItemArray instead of CellValues;
            // GetExcelDataValue depends on this trimming and on the empty-string default.
            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
            {
                return defaultValue;
            }
            var supportColumnIndex = processInfo.SupportColumnsIndex[columnKey];
            if (supportColumnIndex >= row.ItemArray.Length)
            {
                return defaultValue;
            }
            if (row.ItemArray[supportColumnIndex] == null)
            {
                return defaultValue;
            }
            string result = row.ItemArray[supportColumnIndex].ToString().Trim();
            if (string.IsNullOrEmpty(result))
            {
                return defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Raw-object counterpart for MyDataRow, used by GetExcelDataValue for object columns.
        /// </summary>
        private object GetObjectColumnValue(int columnKey, MyDataRow row, ReadExcelProcessInfo processInfo
            , object defaultValue = null)
        {
            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
            {
                return defaultValue;
            }
            var supportColumnIndex = processInfo.SupportColumnsIndex[columnKey];
            if (supportColumnIndex >= row.ItemArray.Length)
            {
                return defaultValue;
            }
            if (row.ItemArray[supportColumnIndex] == null)
            {
                return defaultValue;
            }
            return row.ItemArray[supportColumnIndex];
        }

        #region Field Value <=> SQL Value Functions

        /// <summary>
        /// Rebuilds the selectColumnNames set and returns it as a comma-separated column list
        /// formatted by the connection's GetSyntaxColumnName. The SortedSet removes duplicates and
        /// orders names with the default string comparer, so mapped columns Name, Id and Name are
        /// listed as Id then Name, not in mapping order.
        /// </summary>
        private string GetSelectColumn()
        {
            selectColumnNames = new SortedSet<string>();
            //v1.4.1 support where query with inner join function
            bool isSpecialCustomQuery = !string.IsNullOrEmpty(_query.InsertAndUpdateInfo.CustomWhereQuery)
                && _query.InsertAndUpdateInfo.CustomWhereQuery.ToUpper().Contains("JOIN");

            // Non-Data queries select the order column when one is used, plus each checked
            // non-custom mapping column and the columns of qualifying sub queries. Data queries
            // select every mapping column without filtering.
            if (_query.Query.QueryType != QueryTypeEnum.Data)
            {
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn)
                {
                    selectColumnNames.Add(_query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                }
                foreach (MappingColumnInfo column in _query.MappingInfo.MappingColumnInfos)
                {
                    GetSelectColumn(column);
                }
            }
            else
            {
                selectColumnNames = new SortedSet<string>();
                foreach (MappingColumnInfo column in _query.MappingInfo.MappingColumnInfos)
                {
                    selectColumnNames.Add(column.SQLColumnName);
                }
            }

            // An empty set throws here, so a query with no selectable column never produces an
            // empty column list.
            if (selectColumnNames.Count == 0)
            {
                throw new Exception("Get select column fail");
            }

            string result = "";
            foreach (string value in selectColumnNames)
            {
                // When CustomWhereQuery contains JOIN in any letter case, each name is also passed
                // TableName to qualify it for the joined query.
                if (isSpecialCustomQuery)
                {
                    result += _query.SQLConnectionInfo.GetSyntaxColumnName(value, _query.SQLConnectionInfo.TableName) + ",";
                }
                else
                {
                    result += _query.SQLConnectionInfo.GetSyntaxColumnName(value) + ",";
                }
            }
            // Drops the trailing comma; the set is non-empty here, so at least one name comes
            // before it.
            return result.Substring(0, result.Length - 1);
        }

        private void GetSelectColumn(MappingColumnInfo column)
        {
            // Adds a mapping column only if it is checked and not custom. A column whose converter
            // is a SubQuery also pulls in the sub query's order column and its columns, recursing
            // through the same rules, but only when the referenced query is of type Sub and has an
            // equal connection.
            if (!column.IsChecked || column.IsCustomColumn)
            {
                return;
            }
            selectColumnNames.Add(column.SQLColumnName);

            if (column.EnableConverter && column.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery)
            {
                QueryViewModel queryResult;
                var subQueryId = column.ConverterFunction.SubQueryId;
                // An empty SubQueryId means no sub query is linked, so nothing more is added for
                // this column.
                if (subQueryId != Guid.Empty)
                {
                    queryResult = Global.LayoutViewModel.FindQueryById(column.ConverterFunction.SubQueryId);
                    if (queryResult.Query.QueryType == QueryTypeEnum.Sub && queryResult.SQLConnectionInfo.IsEqual(_query.SQLConnectionInfo))
                    {
                        if (!queryResult.InsertAndUpdateInfo.IsNoneOrderColumn)
                        {
                            selectColumnNames.Add(queryResult.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName);
                        }
                        foreach (MappingColumnInfo queryColumn in queryResult.MappingInfo.MappingColumnInfos)
                        {
                            GetSelectColumn(queryColumn);
                        }
                    }
                }
            }
        }

        private string FindDateTimeFormatFromConverter()
        {
            // Reads the date format from the order column's converter script: the text between the
            // first pair of double quotes after DateTime.ParseExact(, whichever argument they
            // belong to. For example, DateTime.ParseExact(value, "dd/MM/yyyy", null) gives
            // dd/MM/yyyy. When the converter is disabled or a marker is missing, the default
            // yyyy-MM-dd HH:mm:ss is used.
            if (!_query.InsertAndUpdateInfo.OrderColumnSelected.EnableConverter)
            {
                return "yyyy-MM-dd HH:mm:ss";
            }
            int startFormatIndex = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("DateTime.ParseExact(");
            if (startFormatIndex == -1)
            {
                return "yyyy-MM-dd HH:mm:ss";
            }
            startFormatIndex = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("\"", startFormatIndex);
            if (startFormatIndex == -1)
            {
                return "yyyy-MM-dd HH:mm:ss";
            }
            // The closing quote is searched from two characters past the opening one, so a
            // one-character format like "d" still ends at its own quote, while an empty literal ""
            // is passed over and the search runs on to a later quote.
            int endFormatIndex = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("\"", startFormatIndex + 2);
            if (endFormatIndex == -1)
            {
                return "yyyy-MM-dd HH:mm:ss";
            }
            return _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.Substring(startFormatIndex + 1,
                endFormatIndex - (startFormatIndex + 1));
        }

        private string GetCustomOrderColumn()
        {
            // Returns the custom order text only when that option is visible and the text is
            // non-blank; otherwise it returns null.
            if (!_query.InsertAndUpdateInfo.IsVisibleCustomOrderQuery || string.IsNullOrWhiteSpace(_query.InsertAndUpdateInfo.CustomOrderQuery))
            {
                return null;
            }
            return _query.InsertAndUpdateInfo.CustomOrderQuery;
        }

        #endregion
    }
}
