/*
 * Converts one field of a MongoDB document into a .NET value shaped by the column's configured
 * Mongo data type, and gives each row a fixed-size column array. GetMongoDataValue branches on the
 * target type, first tries the BSON types it can convert directly, and otherwise falls back to
 * BsonTypeMapper.MapToDotNetValue. The array, ObjectId and DateTime targets return null on a type
 * mismatch instead. A BSON null always becomes C# null before any type is considered.
 */
using MongoDB.Bson;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using System;
using System.Globalization;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        #region RowInfo
        public partial class RowInfo
        {
            /// <summary>
            /// The result type depends on both the stored BSON type and
            /// columnInfo.SelectedFieldDataTypeItem.MongoFieldDataType, so a mismatched value may
            /// come back as a different .NET type than the column expects.
            /// </summary>
            private object GetMongoDataValue(BsonElement element, MappingColumnInfo columnInfo)
            {
                // Checked before the switch so that no branch below needs to handle BSON null.
                if (element.Value.BsonType == BsonType.Null) return null;
                switch (columnInfo.SelectedFieldDataTypeItem.MongoFieldDataType)
                {
                    case FieldDataType.Boolean:
                        if (element.Value.BsonType == BsonType.Boolean) return element.Value.AsBoolean;
                        if (element.Value.BsonType == BsonType.Int32) return element.Value.AsInt32 != 0;
                        if (element.Value.BsonType == BsonType.Int64) return element.Value.AsInt64 != 0;
                        // Only the text "true" in any letter case gives true; "1", "yes" or any
                        // other string gives false, not the fallback mapping.
                        if (element.Value.BsonType == BsonType.String) return element.Value.AsString.ToLower() == "true";
                        return BsonTypeMapper.MapToDotNetValue(element.Value);
                    case FieldDataType.Binary:
                        if (element.Value.BsonType == BsonType.Binary) return BsonTypeMapper.MapToDotNetValue(element.Value);
                        // A string target becomes its UTF-8 bytes, so "ab" yields the two bytes
                        // 0x61 and 0x62.
                        if (element.Value.BsonType == BsonType.String) return System.Text.Encoding.UTF8.GetBytes(element.Value.AsString);
                        return BsonTypeMapper.MapToDotNetValue(element.Value);
                    case FieldDataType.Date:
                        // The instant is moved to UTC and the time of day is dropped, so two
                        // values on the same UTC day compare equal.
                        if (element.Value.BsonType == BsonType.DateTime) return element.Value.ToUniversalTime().Date;
                        return BsonTypeMapper.MapToDotNetValue(element.Value);

                    case FieldDataType.ObjectArray:
                    case FieldDataType.StringArray:
                    case FieldDataType.Int32Array:
                    case FieldDataType.Int64Array:
                    case FieldDataType.ObjectIdArray:
                    case FieldDataType.DoubleArray:
                    case FieldDataType.DateTimeArray:
                    case FieldDataType.BooleanArray:
                        // Unlike the scalar cases, a non-array value is not mapped; the column
                        // simply gets null.
                        if (element.Value.BsonType != BsonType.Array) return null;
                        return BsonTypeMapper.MapToDotNetValue(element.Value);
                    case FieldDataType.ObjectId:
                        if (element.Value.BsonType != BsonType.ObjectId) return null;
                        return BsonTypeMapper.MapToDotNetValue(element.Value);
                    case FieldDataType.DateTime:
                        if (element.Value.BsonType != BsonType.DateTime) return null;
                        return BsonTypeMapper.MapToDotNetValue(element.Value);
                    case FieldDataType.Int32:
                        {
                            if (element.Value.BsonType == BsonType.Int32) return element.Value.AsInt32;
                            if (element.Value.BsonType == BsonType.Int64) return (Int32)element.Value.AsInt64;
                            // The cast truncates toward zero, so 3.9 becomes 3 and -3.9 becomes
                            // -3.
                            if (element.Value.BsonType == BsonType.Double) return (Int32)element.Value.AsDouble;
                            if (element.Value.BsonType == BsonType.Decimal128)
                            {
                                var decValue = element.Value.AsDecimal128;
                                // Parsing the Decimal128 text with integer rules accepts "12" but
                                // rejects "12.5", which then falls through to the generic mapping
                                // at the end of this case.
                                if (Int32.TryParse(decValue.ToString(), out var result)) return result;
                            }
                            // The string is parsed with the current culture's settings; text that
                            // does not parse goes to the generic mapping unconverted.
                            if (element.Value.BsonType == BsonType.String && Int32.TryParse(element.Value.AsString.ToString(), out var result1)) return result1;

                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    case FieldDataType.Int64:
                        {
                            // Widening from Int32 cannot lose data, unlike the narrowing casts in
                            // the Int32 case.
                            if (element.Value.BsonType == BsonType.Int32) return (Int64)element.Value.AsInt32;
                            if (element.Value.BsonType == BsonType.Int64) return element.Value.AsInt64;
                            if (element.Value.BsonType == BsonType.Double) return (Int64)element.Value.AsDouble;
                            if (element.Value.BsonType == BsonType.Decimal128)
                            {
                                var decValue = element.Value.AsDecimal128;
                                if (Int64.TryParse(decValue.ToString(), out var result)) return result;

                            }
                            if (element.Value.BsonType == BsonType.String && Int64.TryParse(element.Value.AsString.ToString(), out var result1)) return result1;

                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    case FieldDataType.Double:
                        {
                            if (element.Value.BsonType == BsonType.Int32) return (Double)element.Value.AsInt32;
                            if (element.Value.BsonType == BsonType.Int64) return (Double)element.Value.AsInt64;
                            if (element.Value.BsonType == BsonType.Double) return element.Value.AsDouble;
                            if (element.Value.BsonType == BsonType.Decimal128)
                            {
                                var decValue = element.Value.AsDecimal128;
                                // Float style with the invariant culture reads the Decimal128 text
                                // with "." as the decimal point, including exponent forms.
                                if (Double.TryParse(decValue.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result)) return result;
                            }
                            // Here the current culture is used instead, so "1.5" may fail to parse
                            // on a culture whose decimal separator is a comma.
                            if (element.Value.BsonType == BsonType.String && Double.TryParse(element.Value.AsString.ToString(), out var result1)) return result1;

                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    case FieldDataType.Decimal:
                        {
                            if (element.Value.BsonType == BsonType.Int32) return (Decimal)element.Value.AsInt32;
                            if (element.Value.BsonType == BsonType.Int64) return (Decimal)element.Value.AsInt64;
                            // Converting a double to decimal throws OverflowException for NaN,
                            // infinity or magnitudes beyond decimal's range.
                            if (element.Value.BsonType == BsonType.Double) return (Decimal)element.Value.AsDouble;
                            if (element.Value.BsonType == BsonType.Decimal128)
                            {
                                var decValue = element.Value.AsDecimal128;
                                // Going through text keeps the Decimal128 digits as written rather
                                // than passing them through a binary double.
                                if (Decimal.TryParse(decValue.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result)) return result;
                            }
                            if (element.Value.BsonType == BsonType.String && Decimal.TryParse(element.Value.AsString.ToString(), out var result1)) return result1;

                            return BsonTypeMapper.MapToDotNetValue(element.Value);
                        }
                    default:
                        // Target types without their own case, such as plain strings, rely
                        // entirely on the driver's mapping.
                        return BsonTypeMapper.MapToDotNetValue(element.Value);
                }
            }
            /// <summary>
            /// Each of the totalCl slots starts at its default value until filled; a negative count
            /// throws when the array is created.
            /// </summary>
            public RowInfo(Int32 totalCl)
            {
                ColumnDatas = new ColumnDataObj[totalCl];
            }
        }
        #endregion RowInfo
    }
}
