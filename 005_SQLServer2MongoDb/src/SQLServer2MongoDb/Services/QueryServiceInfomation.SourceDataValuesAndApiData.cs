/*
 * Converts records from files, JSON documents and API responses into RowInfo objects, each holding
 * one typed value per mapped column. ParseCSVData and ParseAPIData walk the ColumnDataManager's
 * BaseColumnData in order and find each column's MappingColumnInfo by MappingColumnIdx. They
 * convert the raw value with GetExcelDataValue, GetJSONDataValue or GetApiDataValue, chosen by the
 * column's SQLColumnDataType string, and record failures on the row instead of stopping.
 * GetAPIData drives the API path: it seeds the order value, picks the URL and body, builds a fresh
 * ColumnDataManager and hands ParseAPIData to ApiHelper.GetData as the per-row parser. It then
 * groups the parsed batch. Nullable types turn blank or unreadable text into null with a warning,
 * while non-nullable types throw, and the row parser records that as a field error.
 */
namespace SQLServer2MongoDb.Services
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using ObdeNix.CrossSync.Models;
    using SQLServer2MongoDb.Base.Enum;
    using SQLServer2MongoDb.Database;
    using SQLServer2MongoDb.Models;
    using SQLServer2MongoDb.Util;
    using SQLServer2MongoDb.ViewModels;
    using SQLServer2MongoDb.Windows;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;

    public partial class QueryServiceInfomation
    {
        #region IMPORT DATA FROM FILE

        /// <summary>
        /// Turns one MyDataRow into a RowInfo. The catch sits inside the column loop, so one bad
        /// cell does not stop the row. Every failing field is collected in ErrorMsg, and the
        /// remaining columns are still converted and stored.
        /// </summary>
        private RowInfo ParseCSVData(MyDataRow row, ReadExcelProcessInfo processInfo, int lineIndex, ColumnDataManager columnDataManager)
        {
            // last column is row index
            int columnLength = columnDataManager.BaseColumnData.Length + (lineIndex == -2
                                                                                ? (processInfo.AddFileNameField ? 1 : 0)
                                                                                : (processInfo.AddFileNameField ? 2 : 1));

            // The slot count is BaseColumnData.Length, plus one for the row index unless lineIndex
            // is -2, plus one more when AddFileNameField is set. For example, 5 mapped columns
            // with lineIndex 3 and a file name give 7 slots: 0 to 4 for the columns, 5 for the row
            // index and 6 for the file name. With lineIndex -2 the same setup gives 6 slots, and
            // the file name lands in slot 5.
            RowInfo rowInfo = new RowInfo(columnLength);
            // columnIdx is the next free slot. The column loop and the trailing row-index and
            // file-name slots share it, so the position of those trailing slots follows from how
            // many mapped columns came first.
            int columnIdx = 0;

            foreach (BaseColumnDataObj d in columnDataManager.BaseColumnData)
            {
                // Each row gets its own ColumnDataObj built from the shared base column. Its D
                // member supplies the mapping index and the insert, update and not-null flags read
                // below.
                ColumnDataObj c = new ColumnDataObj(d);
                // This lookup is outside the try block. An exception here therefore leaves
                // ParseCSVData altogether instead of being recorded as a field error on the row.
                MappingColumnInfo mappingColumnInfo = _query.MappingInfo.MappingColumnInfos[c.D.MappingColumnIdx];

                try
                {
                    if (!mappingColumnInfo.IsCustomColumn)
                    {
                        // Auto-typed columns run the converted value through
                        // JsonHelper.ConvertToNetValue as a second pass. Custom columns are never
                        // read from the row and keep their value unset here.
                        c.SQLDataValue = c.D.IsAutoDataType ? JsonHelper.ConvertToNetValue(GetExcelDataValue(row, mappingColumnInfo, processInfo)) : GetExcelDataValue(row, mappingColumnInfo, processInfo);
                    }
                    // The required check runs after conversion. A nullable numeric, boolean or
                    // date column that is blank or fails to parse becomes null and fails here. A
                    // blank "string" column becomes "" and fails here too.
                    if (!mappingColumnInfo.IsCustomColumn && c.D.IsInsertNotNullChecked)
                    {
                        // A value whose text is empty counts as missing, so a required column
                        // fails on "" as well as on null. A value such as 0 or false passes,
                        // because its text is not empty.
                        if (c.SQLDataValue == null || c.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", c.D.SQLColumnName));
                        }
                    }

                    // The three flags below are set only if the conversion and the required check
                    // did not throw. A failing column contributes nothing to HasColumnConverter,
                    // HasInsertField or HasUpdateField.
                    if (mappingColumnInfo.IsChecked && mappingColumnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }


                    // The insert and update flags act as an OR across columns. Once any column
                    // sets one of them, it stays true for the row. Nothing in this method resets
                    // them to false.
                    if (c.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }
                    if (c.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    // IsError stays true once set. Later columns that convert cleanly do not clear
                    // it, so one failing field marks the whole row.
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        // Prefers the inner exception's message when there is one. The converters
                        // wrap failures in a new exception without an inner one, so their messages
                        // usually show "Parse value failed: ..." here.
                        rowInfo.ErrorMsg = "Error at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        // Later field errors are appended on new lines, so ErrorMsg lists every
                        // failing field of the row in column order.
                        rowInfo.ErrorMsg += "\nError at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    // Besides the message kept on the row, each failing field writes its own error
                    // log entry. The entry carries the exception, the field text and the mapping's
                    // Index.
                    _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", mappingColumnInfo.SelectedFieldItemText, mappingColumnInfo.Index)));
                }
                // The column object is stored even when its conversion failed, so ColumnDatas
                // stays aligned with BaseColumnData. A failed column keeps whatever SQLDataValue
                // it had before the throw.
                rowInfo.ColumnDatas[columnIdx] = c;

                columnIdx++;
            }

            // The row-index slot comes directly after the mapped columns and the file name comes
            // last. Callers that read these columns by position depend on this order.
            if (lineIndex != -2)
            {
                // The row-index column carries lineIndex exactly as given. When lineIndex is -2
                // this slot is not reserved, and the file-name column, if any, moves up one place.
                rowInfo.ColumnDatas[columnIdx] = RowInfoHelper.CreateRowIndexColumn(lineIndex);
                // read from csv has IndexRow in bulk data
                columnIdx++;
            }

            if (processInfo.AddFileNameField)
            {
                // The file-name column takes processInfo.FileName. Every row parsed with the same
                // processInfo therefore carries the same name in its last slot.
                rowInfo.ColumnDatas[columnIdx] = RowInfoHelper.CreateFileNameColumn(processInfo.FileName);
                // add filename at here
            }

            // The row is returned even when IsError is set. Callers must look at IsError and
            // ErrorMsg to decide what to do with it.
            return rowInfo;
        }

        /// <summary>
        /// Converts one cell's text to the column's SQL type. Nullable types turn blank or
        /// unparseable text into null, and unparseable text also logs a warning. Non-nullable types
        /// throw through the catch below, which fails the field.
        /// </summary>
        private object GetExcelDataValue(ExcelRow row, MappingColumnInfo columnInfo, ReadExcelProcessInfo processInfo)
        {
            // DataIndex is a key into processInfo.SupportColumnsIndex, not a cell position.
            // GetStringColumnValue resolves it and returns "" for an unknown key, an out-of-range
            // position, a null cell or a blank cell.
            string value = GetStringColumnValue(columnInfo.DataIndex, row, processInfo);
            // Guarantees value is non-null, so the catch can always include it in its message.
            if (string.IsNullOrEmpty(value))
            {
                value = string.Empty;
            }
            try
            {
                // Type names are matched exactly and case-sensitively. A column typed "Int32" with
                // a capital letter falls to the default branch and keeps its trimmed text instead
                // of being parsed.
                switch (columnInfo.SQLColumnDataType)
                {
                    // "object" reads the cell's raw value rather than the trimmed text, so
                    // non-string cell types survive.
                    case "object":
                        return GetObjectColumnValue(columnInfo.DataIndex, row, processInfo);
                    case "string":
                        // Blank cells arrive here as "", never null, so a string column read
                        // through this overload never yields null.
                        return value;
                    case "int32":
                        // For nullable int32 columns, unreadable text becomes null plus a warning,
                        // and the row stays valid. For example, "3000000000" overflows Int32, so
                        // TryParse fails and the field is stored as null.
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            // TryParse/Parse use the current culture, so separators such as "1,5"
                            // versus "1.5" depend on the machine's settings.
                            if (int.TryParse(value, out int result2))
                            {
                                return result2;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        // Non-nullable int32 has no blank check. int.Parse("") throws
                        // FormatException and "3000000000" throws OverflowException. The catch
                        // below turns either one into a "Parse value failed" exception, and that
                        // fails the field.
                        return int.Parse(value);
                    case "int64":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            // Int64 accepts the same integer text as int32 but over a wider range.
                            // "3000000000", which the int32 branch rejects, parses here.
                            if (long.TryParse(value, out long result3))
                            {
                                return result3;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return long.Parse(value);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            // double.TryParse uses the Float and AllowThousands styles. Exponent
                            // text such as "1e3" therefore gives 1000, and in a culture whose
                            // group separator is a comma, "1,000" also gives 1000.
                            if (double.TryParse(value, out double result4))
                            {
                                return result4;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return double.Parse(value);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            // decimal.TryParse uses the Number style, which has no exponent. "1e3"
                            // fails here and becomes null with a warning, even though the double
                            // branch accepts the same text.
                            if (decimal.TryParse(value, out decimal result5))
                            {
                                return result5;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        // Non-nullable decimal throws on the same inputs, for example "1e3" or "".
                        // The field then fails through the catch, and the message shows that text.
                        return decimal.Parse(value);
                    case "boolean":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            // "true"/"false" match in any case. "1"/"0" can be compared untrimmed
                            // because GetStringColumnValue has already trimmed the text.
                            if (value.ToLower().Trim() == "true" || value == "1")
                            {
                                return true;
                            }
                            if (value.ToLower().Trim() == "false" || value == "0")
                            {
                                return false;
                            }
                            // Text that is neither true/false nor 1/0, such as "yes" or "2", fails
                            // this last parse. The nullable column then gets null and a warning
                            // naming the text.
                            if (bool.TryParse(value, out bool result6))
                            {
                                return result6;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        else
                        {
                            // Non-nullable booleans treat blank cells as false rather than as an
                            // error.
                            if (string.IsNullOrWhiteSpace(value))
                            {
                                return false;
                            }
                            if (value.ToLower().Trim() == "true" || value == "1")
                            {
                                return true;
                            }
                            if (value.ToLower().Trim() == "false" || value == "0")
                            {
                                return false;
                            }
                            // Any other text, such as "yes" or "2", makes bool.Parse throw. The
                            // field fails through the catch, with the cell text in the message.
                            return bool.Parse(value);
                        }
                    // "datetime" and "date" share one parser and both keep any time part of the
                    // input.
                    case "datetime":
                    case "date":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            // DateTime.TryParse reads the text in the current culture, so
                            // day-first and month-first text can give different results on
                            // different machines. Text it cannot read becomes null with a warning.
                            if (DateTime.TryParse(value, out DateTime result7))
                            {
                                return result7;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                   columnInfo.SelectedFieldItemText, columnInfo.Index,
                                   value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        // Non-nullable date columns have no blank check. Both "" and unreadable
                        // text make DateTime.Parse throw, and the field fails.
                        return DateTime.Parse(value);
                    // Unknown type names pass the trimmed text through unchanged.
                    default:
                        return value;
                }
            }
            catch (Exception ex)
            {
                // The original exception is folded into the message only, not kept as the inner
                // exception. The message includes the raw cell text.
                throw new Exception("Parse value failed: " + value.ToString() + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the field by SQLColumnName rather than by cell position. A null token is rejected
        /// before the try block, so for non-nullable types that message reaches the row unwrapped.
        /// </summary>
        private object GetJSONDataValue(JsonHelper.MyDataJson row, MappingColumnInfo columnInfo, ReadExcelProcessInfo processInfo)
        {
            // The token is looked up by SQLColumnName, so JSON rows match fields by name. The file
            // readers match by the position resolved from DataIndex instead.
            JToken value = GetJTokenFieldValue(columnInfo.SQLColumnName, row, processInfo);
            // Only a null result from GetJTokenFieldValue takes this path. For nullable types it
            // returns null before any type handling, so the type switch below never sees a missing
            // field.
            if (value == null)
            {
                if (columnInfo.SQLDataTypeIsNullable)
                {
                    return null;
                }
                else
                {
                    throw new Exception(string.Format("Field {0}[{1}] Value is null but data type is not nullable",
                           columnInfo.SelectedFieldItemText, columnInfo.Index));
                }
            }
            try
            {
                switch (columnInfo.SQLColumnDataType)
                {
                    case "object":
                        // "object" converts the whole token, including nested objects and arrays,
                        // into .NET values.
                        return JsonHelper.ConvertJTokenToDotNet(value);
                    case "string":
                        if (value == null)
                        {
                            return null;
                        }
                        // The text comes from GetJTokenValue. A JSON number 5 becomes "5", a JSON
                        // true becomes "True", and an {"$oid": ...} wrapper becomes the text of
                        // its inner value.
                        return GetJTokenValue(value);
                    case "int32":
                        // Numeric cases read the token as text first. A JSON integer 42 gives "42"
                        // and parses to 42. A JSON float 1.5 gives "1.5", which int.TryParse
                        // rejects, so a nullable int32 column gets null with a warning.
                        string valueStrINT32 = GetJTokenValue(value);
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(valueStrINT32))
                            {
                                return null;
                            }
                            if (int.TryParse(valueStrINT32, out int result2))
                            {
                                return result2;
                            }
                            else
                            {
                                // The warning logs the raw token, not the text that failed to
                                // parse.
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        // Non-nullable int32 throws on the same text. The catch then rethrows with
                        // the token's ToString() form in the message, rather than the converted
                        // string.
                        return int.Parse(valueStrINT32);
                    case "int64":
                        string valueStrINT64 = GetJTokenValue(value);
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(valueStrINT64))
                            {
                                return null;
                            }
                            if (long.TryParse(valueStrINT64, out long result3))
                            {
                                return result3;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return long.Parse(valueStrINT64);
                    case "double":
                        // Both the ToString() inside GetJTokenValue and double.TryParse use the
                        // current culture, so the decimal separator written for a JSON float is
                        // the one read back.
                        string valueStrDOUBLE = GetJTokenValue(value);
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(valueStrDOUBLE))
                            {
                                return null;
                            }
                            if (double.TryParse(valueStrDOUBLE, out double result4))
                            {
                                return result4;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return double.Parse(valueStrDOUBLE);
                    case "decimal":
                        string valueStrDECIMAL = GetJTokenValue(value);
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(valueStrDECIMAL))
                            {
                                return null;
                            }
                            if (decimal.TryParse(valueStrDECIMAL, out decimal result5))
                            {
                                return result5;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return decimal.Parse(valueStrDECIMAL);
                    case "boolean":
                        string valueStrBOOL = GetJTokenValue(value);
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            // A native JSON boolean is returned as is, before any text handling.
                            // Text values then follow the same rules as the file and API paths.
                            if (value.Type == JTokenType.Boolean)
                                return value.Value<bool>();
                            // A JSON string "1" or "0" is accepted as true or false. A JSON number
                            // 1 also gives the text "1" and is accepted the same way, while a
                            // number 2 ends as null with a warning.
                            if (string.IsNullOrEmpty(valueStrBOOL))
                            {
                                return null;
                            }
                            if (valueStrBOOL.ToLower().Trim() == "true" || valueStrBOOL == "1")
                            {
                                return true;
                            }
                            if (valueStrBOOL.ToLower().Trim() == "false" || valueStrBOOL == "0")
                            {
                                return false;
                            }
                            if (bool.TryParse(valueStrBOOL, out bool result6))
                            {
                                return result6;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        else
                        {

                            // Non-nullable booleans also take native JSON booleans first. Blank or
                            // whitespace-only text gives false, and unknown text such as "yes"
                            // makes bool.Parse throw, which fails the field.
                            if (value.Type == JTokenType.Boolean)
                                return value.Value<bool>();
                            if (string.IsNullOrWhiteSpace(valueStrBOOL))
                            {
                                return false;
                            }
                            if (valueStrBOOL.ToLower().Trim() == "true" || valueStrBOOL == "1")
                            {
                                return true;
                            }
                            if (valueStrBOOL.ToLower().Trim() == "false" || valueStrBOOL == "0")
                            {
                                return false;
                            }
                            return bool.Parse(valueStrBOOL);
                        }
                    case "datetime":
                    case "date":
                        // An {"$date": ...} wrapper is an Object token, not a Date token. It is
                        // therefore handled through its inner text by DateTime.TryParse or
                        // DateTime.Parse, in the current culture.
                        string valueStrDATETIME = GetJTokenValue(value);
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            // A token already typed as Date is returned directly, so its value is
                            // not re-parsed through culture-dependent text. Only string tokens go
                            // through DateTime.Parse/TryParse.
                            if (value.Type == JTokenType.Date)
                                return value.Value<DateTime>();
                            if (string.IsNullOrEmpty(valueStrDATETIME))
                            {
                                return null;
                            }
                            if (DateTime.TryParse(valueStrDATETIME, out DateTime result7))
                            {
                                return result7;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                   columnInfo.SelectedFieldItemText, columnInfo.Index,
                                   value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        // The non-nullable branch also returns Date tokens directly. Any other
                        // token must parse as date text, or DateTime.Parse throws and the field
                        // fails.
                        if (value.Type == JTokenType.Date)
                            return value.Value<DateTime>();
                        return DateTime.Parse(valueStrDATETIME);
                    default:
                        // Unknown type names return the JToken itself, not a string.
                        return value;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Parse value failed: " + value.ToString() + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Produces the text form of a token for the typed parsers above. $date is checked before
        /// $oid, so an object carrying both keys yields the $date text.
        /// </summary>
        private string GetJTokenValue(JToken val)
        {
            // MongoDB extended-JSON wrappers such as {"$date": ...} or {"$oid": ...} are reduced
            // to the text of their inner value, so the date and id parsers receive the inner value
            // rather than the wrapper.
            if (val.Type == JTokenType.Object && val is JObject)
            {
                var valObj = val as JObject;
                if (valObj["$date"] != null)
                {
                    return valObj["$date"].ToString();
                }
                if (valObj["$oid"] != null)
                {
                    return valObj["$oid"].ToString();
                }
            }
            // Any other token is turned into its underlying value's text. That text is then parsed
            // by the caller.
            return val.Value<object>().ToString();
        }

        /// <summary>
        /// Same conversion rules as the ExcelRow overload, applied to MyDataRow cells. The numeric
        /// warnings name the .NET type directly instead of the column's type string.
        /// </summary>
        private object GetExcelDataValue(MyDataRow row, MappingColumnInfo columnInfo, ReadExcelProcessInfo processInfo)
        {
            // Follows the same flow as the ExcelRow overload, reading through the
            // GetStringColumnValue overload for this row type. Missing text is turned into ""
            // below, so that the nullable branches can test for it and the catch can print it.
            string value = GetStringColumnValue(columnInfo.DataIndex, row, processInfo);
            if (string.IsNullOrEmpty(value))
            {
                value = string.Empty;
            }
            try
            {
                // ParseCSVData passes a MyDataRow, so this overload, not the ExcelRow one,
                // converts the cells of the rows it builds.
                switch (columnInfo.SQLColumnDataType)
                {
                    case "object":
                        // The object case reads the cell's raw value through GetObjectColumnValue
                        // with the same DataIndex. It skips the text handling of every other case.
                        return GetObjectColumnValue(columnInfo.DataIndex, row, processInfo);
                    case "string":
                        return value;
                    case "int32":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            if (int.TryParse(value, out int result2))
                            {
                                return result2;
                            }
                            else
                            {
                                // Unparseable text only logs a warning here. The field becomes
                                // null and the row is not marked as an error.
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to Int32 invalid", columnInfo.SelectedFieldItemText, columnInfo.Index, value)));
                                return null;
                            }
                        }
                        // Non-nullable int32 text that is blank or not a whole number throws. For
                        // example, "12.0" fails int.Parse, and the field errors with "Parse value
                        // failed: 12.0, data type: int32, exception: ..." as its message.
                        return int.Parse(value);
                    case "int64":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            if (long.TryParse(value, out long result3))
                            {
                                return result3;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to Int64 invalid", columnInfo.SelectedFieldItemText, columnInfo.Index, value)));
                                return null;
                            }
                        }
                        return long.Parse(value);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            // As in the other readers, exponent text such as "2.5e2" parses to 250
                            // in this double branch, but the same text fails the decimal branch
                            // below.
                            if (double.TryParse(value, out double result4))
                            {
                                return result4;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to Double invalid", columnInfo.SelectedFieldItemText, columnInfo.Index, value)));
                                return null;
                            }
                        }
                        return double.Parse(value);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            if (decimal.TryParse(value, out decimal result5))
                            {
                                return result5;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to Decimal invalid", columnInfo.SelectedFieldItemText, columnInfo.Index, value)));
                                return null;
                            }
                        }
                        return decimal.Parse(value);
                    case "boolean":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            // The true/false comparisons trim and lowercase, but "1" and "0" must
                            // match exactly. Text such as " 1" matches neither and is left to
                            // bool.TryParse, which rejects it.
                            if (value.ToLower().Trim() == "true" || value == "1")
                            {
                                return true;
                            }
                            if (value.ToLower().Trim() == "false" || value == "0")
                            {
                                return false;
                            }
                            if (bool.TryParse(value, out bool result6))
                            {
                                return result6;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        else
                        {
                            // Whitespace-only text gives false here. In the nullable branch the
                            // same text is not empty, so it goes on to the parsers and ends as
                            // null with a warning.
                            if (string.IsNullOrWhiteSpace(value))
                            {
                                return false;
                            }
                            if (value.ToLower().Trim() == "true" || value == "1")
                            {
                                return true;
                            }
                            if (value.ToLower().Trim() == "false" || value == "0")
                            {
                                return false;
                            }
                            return bool.Parse(value);
                        }
                    case "datetime":
                    case "date":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            if (DateTime.TryParse(value, out DateTime result7))
                            {
                                return result7;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                   columnInfo.SelectedFieldItemText, columnInfo.Index,
                                   value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return DateTime.Parse(value);
                    default:
                        // Unknown type names return the text as read. A case-mismatched name such
                        // as "Boolean" is stored as a string.
                        return value;
                }
            }
            catch (Exception ex)
            {
                // The message carries the raw text and the type name. ParseCSVData shows this
                // message directly, because this exception has no inner exception.
                throw new Exception("Parse value failed: " + value + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
            }
        }

        #endregion

        #region GET DATA FROM API

        /// <summary>
        /// Converts one API field value to the column's SQL type. value can be any object from the
        /// parsed response. Apart from the object case, everything is worked from its ToString()
        /// text, under the same nullable and non-nullable rules as the file readers.
        /// </summary>
        object GetApiDataValue(object value, MappingColumnInfo columnInfo)
        {
            // A missing value becomes "". Nullable types then give null, while non-nullable
            // numeric or date types fail in Parse.
            string valueStr = value != null ? value.ToString() : "";
            if (string.IsNullOrEmpty(valueStr))
            {
                valueStr = string.Empty;
            }
            try
            {
                switch (columnInfo.SQLColumnDataType)
                {
                    // "object" passes the API value through untouched. Every other type is
                    // converted through its ToString() text. A bool's "True" is matched because
                    // the comparison below lowercases it.
                    case "object":
                        return value;
                    case "string":
                        // Unlike the file readers, this text is not trimmed, so " abc " keeps its
                        // spaces. A null field value gives "" here, not null.
                        return valueStr;
                    case "int32":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(valueStr))
                            {
                                return null;
                            }
                            // A long 5000000000 from the response becomes "5000000000", which
                            // overflows Int32. A nullable column then gets null with a warning,
                            // and a non-nullable one fails at int.Parse below.
                            if (int.TryParse(valueStr, out int result2))
                            {
                                return result2;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    valueStr, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return int.Parse(valueStr);
                    case "int64":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(valueStr))
                            {
                                return null;
                            }
                            if (long.TryParse(valueStr, out long result3))
                            {
                                return result3;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    valueStr, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return long.Parse(valueStr);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(valueStr))
                            {
                                return null;
                            }
                            // Both value.ToString() and double.TryParse use the current culture,
                            // so a double taken from the response is read back with the same
                            // separators it was printed with.
                            if (double.TryParse(valueStr, out double result4))
                            {
                                return result4;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    valueStr, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return double.Parse(valueStr);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(valueStr))
                            {
                                return null;
                            }
                            // A double is printed before parsing, so 0.00001 becomes "1E-05".
                            // decimal.TryParse rejects that exponent form, and a nullable decimal
                            // column gets null with a warning.
                            if (decimal.TryParse(valueStr, out decimal result5))
                            {
                                return result5;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    valueStr, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return decimal.Parse(valueStr);
                    case "boolean":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(valueStr))
                            {
                                return null;
                            }
                            // Nothing is trimmed before the "1"/"0" checks here, so " 1" matches
                            // neither check and bool.TryParse rejects it. A nullable column then
                            // gets null with a warning, and a non-nullable one fails.
                            if (valueStr.ToLower().Trim() == "true" || valueStr == "1")
                            {
                                return true;
                            }
                            if (valueStr.ToLower().Trim() == "false" || valueStr == "0")
                            {
                                return false;
                            }
                            if (bool.TryParse(valueStr, out bool result6))
                            {
                                return result6;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                    columnInfo.SelectedFieldItemText, columnInfo.Index,
                                    valueStr, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        else
                        {
                            // Whitespace-only text gives false. A null API value also reaches this
                            // branch as "" and gives false instead of failing the field.
                            if (string.IsNullOrWhiteSpace(valueStr))
                            {
                                return false;
                            }
                            if (valueStr.ToLower().Trim() == "true" || valueStr == "1")
                            {
                                return true;
                            }
                            if (valueStr.ToLower().Trim() == "false" || valueStr == "0")
                            {
                                return false;
                            }
                            return bool.Parse(valueStr);
                        }
                    case "datetime":
                    case "date":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(valueStr))
                            {
                                return null;
                            }
                            // A DateTime value from the response is printed with ToString() and
                            // then read back, both in the current culture. Text that cannot be
                            // read becomes null with a warning showing that text.
                            if (DateTime.TryParse(valueStr, out DateTime result7))
                            {
                                return result7;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid",
                                   columnInfo.SelectedFieldItemText, columnInfo.Index,
                                   valueStr, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        // Values that are already DateTime are turned to text and parsed back in
                        // the current culture. The default ToString() drops fractional seconds, so
                        // 12:00:00.750 comes back as 12:00:00.
                        return DateTime.Parse(valueStr);
                    // Unknown type names come back as text. The JSON path returns the raw token in
                    // this case instead.
                    default:
                        return valueStr;
                }
            }
            catch (Exception ex)
            {
                // As in the file readers, the parse error is folded into the message text only, so
                // ParseAPIData records it without an inner exception.
                throw new Exception("Parse value failed: " + valueStr + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
            }
        }
        /// <summary>
        /// Fetches one batch from the API and returns it as grouped RowInfo objects. It returns
        /// null when no order column is set, and also when a callback is given and nothing was
        /// fetched. Other empty or failed fetches give an empty list, so callers must handle both
        /// null and empty.
        /// </summary>
        private List<RowInfo> GetAPIData(CustomQueryFilter customFilter, MemoryOptimizationCallback callback)
        {
            try
            {
                // LastOrderValue is seeded from the start value only while it is null. Later
                // batches keep the stored value, so each call can resume after the last order
                // value.
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null)
                {
                    _query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
                }
                // An order column is required unless IsNoneOrderColumn is set. Without one, the
                // method returns null, whereas an exception during fetching returns an empty list.
                if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
                {
                    // The failure flag and the "ErrorGetData" key are set, and the error is
                    // logged, before either trigger handler is called.
                    _getSyncDataFailed = true;
                    _query.AddLog(LogItem.Error("Order column is null"));
                    SetErrorKeyToTriggerData("ErrorGetData");

                    // At most one error handler runs. A catch-all handler takes precedence over a
                    // data-error handler.
                    if (_hasTriggerCatchAllErr)
                    {
                        // GET_SYNC_DATA names the stage. The handlers get a new exception whose
                        // text matches the log entry written above.
                        HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                    }
                    else if (_hasTriggerCatchDataErr)
                    {
                        HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA", null);
                    }

                    return null;
                }

                // GetSelectColumn runs before selectColumnNames is read by the new
                // ColumnDataManager.
                GetSelectColumn();
                // URL precedence: CustomQuery, then ApiUrl, then the URL built from the connection
                // info. The body uses CustomBody if present, otherwise ServiceName.
                string formatUrl = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery) ? customFilter.CustomQuery : customFilter != null && !string.IsNullOrWhiteSpace(customFilter.ApiUrl) ? customFilter.ApiUrl : _query.SQLConnectionInfo.GetFormatOrderValue(_query, _query.SQLConnectionInfo.ServerName, true);
                string formatBody = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomBody) ? customFilter.CustomBody : _query.SQLConnectionInfo.ServiceName;

                // Trigger data is created once and reused across calls. It is only passed to the
                // fetch when trigger data is needed.
                if (_isNeedGetTriggerData && _triggerData == null)
                {
                    _triggerData = new ExecTriggerData();
                }

                // The previous batch's column objects are released before a new manager replaces
                // it.
                if (_columnDataManager != null)
                {
                    ReleaseColumnDataObj();
                }

                // selectColumnNames was filled by GetSelectColumn above. The new manager fixes
                // which BaseColumnData entries ParseAPIData walks for every row of this batch.
                _columnDataManager = new ColumnDataManager(_query, selectColumnNames);

                // ApiHelper.GetData receives ParseAPIData as its per-row parser and a lambda that
                // forwards its messages to _query's log. The response formatter is passed only
                // when HasFormatAPIResponseConverter is set, and trigger data only when
                // _isNeedGetTriggerData is set. Otherwise null is passed in their place.
                List<RowInfo> data = ApiHelper.GetData<RowInfo>(
                   this,
                   _columnDataManager,
                   callback,
                   formatUrl,
                   _query.SQLConnectionInfo.ApiGetTokenAddress,
                   _query.SQLConnectionInfo.CustomApiHeaderList,
                   formatBody,
                   _query.SQLConnectionInfo.UserName,
                   _query.SQLConnectionInfo.PassWord,
                   _query.SQLConnectionInfo.ApiUserNameField,
                   _query.SQLConnectionInfo.ApiPasswordField,
                   _query.SQLConnectionInfo.SortFileBy,
                   _query.SQLConnectionInfo.FileEncoding,
                   _query.SQLConnectionInfo.Delimiter,
                   _query.SQLConnectionInfo.DatabaseName,
                   _query.SQLConnectionInfo.HasFormatAPIResponseConverter ? _query.SQLConnectionInfo.FormatApiResponseDataFunction : null,
                   ParseAPIData, (msg, logType) => { _query.AddLog(LogItem.Log(msg, logType)); },
                   false,
                   _isNeedGetTriggerData ? _triggerData : null);

                // With a callback, an empty fetch returns null. Without one, it returns an empty
                // list.
                if (data == null || data.Count == 0)
                {
                    return callback != null ? null : new List<RowInfo>();
                }

                // Grouping runs over the whole parsed batch, starting at index 0, and its result
                // replaces data.
                data = GroupSqlRowData(data, 0, this, false, null);

                // Callers get an empty list rather than null when grouping yields nothing.
                if (data == null)
                {
                    return new List<RowInfo>();
                }

                return data;

            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including the fetch and the grouping, lands
                // here. It gets the same flag, log entry, error key and handler choice as the
                // missing-order-column case, but an empty list is returned instead of null.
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
        /// Builds one RowInfo from a dictionary holding one API record. It follows the same
        /// per-column flow as ParseCSVData, but always reserves exactly one extra slot, for the row
        /// index, and never adds a file-name column. For example, 4 mapped columns give 5 slots,
        /// with the row index in slot 4.
        /// </summary>
        private RowInfo ParseAPIData(Dictionary<string, object> dict, int rowIndex, ColumnDataManager columnDataManager)
        {
            // last column is rowIndex
            int columnLength = columnDataManager.BaseColumnData.Length + 1;

            RowInfo rowInfo = new RowInfo(columnLength);
            int columnIdx = 0;

            foreach (BaseColumnDataObj d in columnDataManager.BaseColumnData)
            {
                ColumnDataObj c = new ColumnDataObj(d);
                // As in ParseCSVData, this lookup is outside the try block. A failure here leaves
                // the method instead of becoming a field error.
                MappingColumnInfo mappingColumnInfo = _query.MappingInfo.MappingColumnInfos[c.D.MappingColumnIdx];

                try
                {
                    // Fields are matched by SQLColumnName. A field absent from the dictionary
                    // leaves SQLDataValue unset, which then fails the required check if the column
                    // requires a value.
                    if (!mappingColumnInfo.IsCustomColumn && ApiHelper.ContainsField(dict, mappingColumnInfo.SQLColumnName))
                    {
                        // A field that is present but null reaches GetApiDataValue as null and
                        // becomes "". A string column then holds "", a nullable numeric column
                        // holds null, and a non-nullable int32 column fails on int.Parse("").
                        c.SQLDataValue = c.D.IsAutoDataType ? JsonHelper.ConvertToNetValue(GetApiDataValue(ApiHelper.GetFieldValue(dict, mappingColumnInfo.SQLColumnName), mappingColumnInfo)) : GetApiDataValue(ApiHelper.GetFieldValue(dict, mappingColumnInfo.SQLColumnName), mappingColumnInfo);
                    }
                    if (!mappingColumnInfo.IsCustomColumn && c.D.IsInsertNotNullChecked)
                    {
                        // A present field whose value prints as "" fails here when required.
                        // Values such as 0 or false pass, because their text is not empty.
                        if (c.SQLDataValue == null || c.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", c.D.SQLColumnName));
                        }
                    }
                    if (mappingColumnInfo.IsChecked && mappingColumnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }
                    if (c.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }
                    if (c.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        // ErrorMsg is built the same way as in ParseCSVData. The first failing
                        // field starts the message, and each later one is appended after a
                        // newline.
                        rowInfo.ErrorMsg = "Error at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + mappingColumnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    _query.AddLog(LogItem.Error(ex, string.Format("Error at field {0}[{1}]", mappingColumnInfo.SelectedFieldItemText, mappingColumnInfo.Index)));
                }
                rowInfo.ColumnDatas[columnIdx] = c;
                columnIdx++;
            }

            // The row index always fills the last slot reserved above.
            rowInfo.ColumnDatas[columnIdx] = RowInfoHelper.CreateRowIndexColumn(rowIndex);
            // The row is returned even when IsError is set. The flags and ErrorMsg tell the caller
            // what happened to each field.
            return rowInfo;
        }


        #endregion

        /// <summary>
        /// columnKey is mapped through SupportColumnsIndex to a cell position. An unknown key, a
        /// position past the row's last cell, a null cell, or a blank cell all yield defaultValue.
        /// For example, key 4 mapped to position 2 in a row with 2 cells returns defaultValue.
        /// </summary>
        private string GetStringColumnValue(int columnKey, ExcelRow row, ReadExcelProcessInfo processInfo, string defaultValue = "")
        {
            // A key not registered in SupportColumnsIndex reads as blank instead of failing on the
            // indexer lookup below.
            if (!processInfo.SupportColumnsIndex.ContainsKey(columnKey))
            {
                return defaultValue;
            }

            int idx = processInfo.SupportColumnsIndex[columnKey];
            // A position at or past CellValues.Length returns defaultValue instead of throwing
            // IndexOutOfRangeException, so rows with fewer cells read their missing columns as
            // blank.
            if (idx >= row.CellValues.Length)
            {
                return defaultValue;
            }
            // A null cell is caught before ToString() is called on it, so it gives defaultValue
            // instead of throwing NullReferenceException.
            if (row.CellValues[idx] == null)
            {
                return defaultValue;
            }
            // Surrounding whitespace is removed, so whitespace-only cells count as blank.
            string value = row.CellValues[idx].ToString().Trim();
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            return value;
        }
    }
}
