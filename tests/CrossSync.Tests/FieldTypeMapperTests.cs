/*
 * Checks how SQL type names and BSON values are mapped to FieldDataType, and that a null cell of a
 * destination row is read as null. SQL names match only as bare lowercase names; an uppercase
 * name, one with a length, or null falls back to BsonValue. BSON values map by their BSON type,
 * with binary data told apart by subtype and a timestamp kept apart from a date.
 */
using MongoDB.Bson;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using Xunit;

namespace CrossSync.Tests
{
    public class FieldTypeMapperTests
    {
        /// <summary>
        /// Several SQL names share one field type: tinyint reads as Int32, datetimeoffset as
        /// DateTime, clob as Binary.
        /// </summary>
        [Theory]
        [InlineData("nvarchar", FieldDataType.String)]
        [InlineData("int", FieldDataType.Int32)]
        [InlineData("tinyint", FieldDataType.Int32)]
        [InlineData("bigint", FieldDataType.Int64)]
        [InlineData("datetimeoffset", FieldDataType.DateTime)]
        [InlineData("date", FieldDataType.Date)]
        [InlineData("money", FieldDataType.Decimal)]
        [InlineData("clob", FieldDataType.Binary)]
        [InlineData("uniqueidentifier", FieldDataType.Guid)]
        [InlineData("bit", FieldDataType.Boolean)]
        public void SqlTypesMapToTheirFieldType(string sqlType, FieldDataType expected)
        {
            Assert.Equal(expected, SqlFieldTypeMapper.Map(sqlType));
        }

        [Theory]
        [InlineData("VARCHAR")]
        [InlineData("varchar(50)")]
        [InlineData(null)]
        public void UnknownOrDifferentlyWrittenSqlTypesFallBackToBsonValue(string sqlType)
        {
            Assert.Equal(FieldDataType.BsonValue, SqlFieldTypeMapper.Map(sqlType));
        }

        [Fact]
        public void BsonValuesMapToTheirFieldType()
        {
            Assert.Equal(FieldDataType.Boolean, MongoFieldTypeMapper.Map(BsonBoolean.True));
            Assert.Equal(FieldDataType.ObjectArray, MongoFieldTypeMapper.Map(new BsonArray { 1, 2 }));
            Assert.Equal(FieldDataType.DateTime, MongoFieldTypeMapper.Map(new BsonDateTime(DateTime.UtcNow)));
            Assert.Equal(FieldDataType.Document, MongoFieldTypeMapper.Map(new BsonDocument("a", 1)));
            Assert.Equal(FieldDataType.Null, MongoFieldTypeMapper.Map(BsonNull.Value));
            Assert.Equal(FieldDataType.Int32, MongoFieldTypeMapper.Map(new BsonInt32(5)));
            Assert.Equal(FieldDataType.Int64, MongoFieldTypeMapper.Map(new BsonInt64(5)));
            Assert.Equal(FieldDataType.ObjectId, MongoFieldTypeMapper.Map(ObjectId.GenerateNewId()));
            Assert.Equal(FieldDataType.Decimal128, MongoFieldTypeMapper.Map(new BsonDecimal128(1.5m)));
            Assert.Equal(FieldDataType.Double, MongoFieldTypeMapper.Map(new BsonDouble(1.5)));
            Assert.Equal(FieldDataType.String, MongoFieldTypeMapper.Map(new BsonString("x")));
            // The Guid overload stores a UUID binary subtype, which is what sets it apart from the
            // plain binary below.
            Assert.Equal(FieldDataType.Guid, MongoFieldTypeMapper.Map(new BsonBinaryData(Guid.NewGuid(), GuidRepresentation.Standard)));
            Assert.Equal(FieldDataType.Binary, MongoFieldTypeMapper.Map(new BsonBinaryData(new byte[] { 1, 2 })));
        }

        [Fact]
        public void TimestampIsNotTakenForADate()
        {
            // A BSON timestamp carries a time too, but it maps to Timestamp, not DateTime.
            Assert.Equal(FieldDataType.Timestamp, MongoFieldTypeMapper.Map(new BsonTimestamp(100, 1)));
        }

        [Fact]
        public void NullCellOfADestinationRowIsReadAsNull()
        {
            // Made without running a constructor, so only NotNullColumns is filled in here.
            var dest = (DestDataServer)FormatterServices.GetUninitializedObject(typeof(DestDataServer));
            dest.NotNullColumns = new HashSet<string>();
            var column = new MappingColumnInfo { SelectedFieldItemText = "qty" };
            // Picks the Int32 entry from the column's own list of field types.
            column.SelectedFieldDataTypeItem = column.MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == FieldDataType.Int32);
            var table = new DataTable();
            table.Columns.Add("qty", typeof(int));
            table.Rows.Add(DBNull.Value);
            table.Rows.Add(7);
            // DBNull in the cell is read as null, not as 0.
            Assert.Null(RowInfoHelper.GetSQLDataValueRow(table.Rows[0], column, null, dest));
            Assert.Equal(7, RowInfoHelper.GetSQLDataValueRow(table.Rows[1], column, null, dest));
        }
    }
}
