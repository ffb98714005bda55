using MongoDB.Bson;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using System;
using Xunit;

namespace CrossSync.Tests
{
    public class FieldTypeMapperTests
    {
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
        }

        [Fact]
        public void TimestampIsNotTakenForADate()
        {
            Assert.Equal(FieldDataType.Timestamp, MongoFieldTypeMapper.Map(new BsonTimestamp(100, 1)));
        }
    }
}
