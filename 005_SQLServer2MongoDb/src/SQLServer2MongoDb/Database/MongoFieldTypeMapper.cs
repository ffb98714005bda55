using MongoDB.Bson;
using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Maps MongoDB BSON types onto SQLServer2MongoDb's FieldDataType, so an imported
    /// mongo collection is faithful rather than degrading every field to a string.
    /// </summary>
    public static class MongoFieldTypeMapper
    {
        /// <summary>
        /// The order of the checks matters: the BSON-type tests come before IsValidDateTime and the
        /// numeric tests, and the first match wins. A value matching none of them maps to String.
        /// Passing null throws NullReferenceException.
        /// </summary>
        public static FieldDataType Map(BsonValue value)
        {
            if (value.IsBoolean) return FieldDataType.Boolean;
            if (value.IsBsonArray) return FieldDataType.ObjectArray;
            // A GUID is binary data with a UUID subtype, so it is checked before Binary.
            if (value.IsGuid) return FieldDataType.Guid;
            if (value.IsBsonBinaryData) return FieldDataType.Binary;
            if (value.IsBsonDateTime) return FieldDataType.DateTime;
            if (value.IsBsonDocument) return FieldDataType.Document;
            if (value.IsBsonJavaScript) return FieldDataType.BsonJavaScript;
            if (value.IsBsonJavaScriptWithScope) return FieldDataType.BsonJavaScriptWithScope;
            if (value.IsBsonMaxKey) return FieldDataType.MaxKey;
            if (value.IsBsonMinKey) return FieldDataType.MinKey;
            if (value.IsBsonNull) return FieldDataType.Null;
            if (value.IsBsonRegularExpression) return FieldDataType.BsonRegularExpression;
            if (value.IsBsonSymbol) return FieldDataType.BsonSymbol;
            if (value.IsBsonTimestamp) return FieldDataType.Timestamp;
            if (value.IsBsonUndefined) return FieldDataType.Undefined;
            // Reached only when IsBsonDateTime was false. This catches other values that still
            // convert to a valid DateTime.
            if (value.IsValidDateTime) return FieldDataType.DateTime;
            if (value.IsInt32) return FieldDataType.Int32;
            if (value.IsInt64) return FieldDataType.Int64;
            if (value.IsObjectId) return FieldDataType.ObjectId;
            if (value.IsDecimal128) return FieldDataType.Decimal128;
            if (value.IsDouble) return FieldDataType.Double;
            return FieldDataType.String;
        }
    }
}
