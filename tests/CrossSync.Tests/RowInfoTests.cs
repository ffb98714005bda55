/*
 * Builds rows from shared column metadata to check that EqualValues compares the values column by
 * column. It also calls the private GetMongoDataValue through reflection under the vi-VN culture,
 * whose decimal separator is a comma, so a read that turned the Decimal128 into text and back with
 * the current culture would not return 12.5.
 */
using System.Globalization;
using System.Reflection;
using System.Threading;
using MongoDB.Bson;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using Xunit;

namespace CrossSync.Tests
{
    /// <summary>
    /// A source row of the sync run (QueryServiceInfomation.RowInfo): the sub query's cache compares
    /// rows with EqualValues, and a stored document's values are read back by the column's type.
    /// </summary>
    public class RowInfoTests
    {
        // Per-query column metadata, shared by all rows; field names differ from the SQL names.
        private static readonly BaseColumnDataObj[] Columns =
        {
            new BaseColumnDataObj(0) { SQLColumnName = "cust_name", SelectedFieldItemText = "Name", IsChecked = true },
            new BaseColumnDataObj(1) { SQLColumnName = "cust_city", SelectedFieldItemText = "City", IsChecked = true },
        };

        private static QueryServiceInfomation.RowInfo Row(params object[] values)
        {
            // The RowInfo is sized to the column count, and each ColumnDataObj pairs the shared
            // column with this row's value.
            var row = new QueryServiceInfomation.RowInfo(Columns.Length);
            for (int i = 0; i < Columns.Length; i++) row.ColumnDatas[i] = new ColumnDataObj(Columns[i]) { SQLDataValue = values[i] };
            return row;
        }

        [Fact]
        public void RowsWithTheSameValuesAreEqual()
        {
            Assert.True(Row("Ann", "Oslo").EqualValues(Row("Ann", "Oslo")));
            Assert.False(Row("Ann", "Oslo").EqualValues(Row("Ann", "Rome")));
        }

        [Fact]
        public void StoredDecimal128IsReadTheSameInAnyCulture()
        {
            // Private, so it is found by reflection; if it were renamed, GetMethod would return
            // null and Invoke would throw.
            var read = typeof(QueryServiceInfomation.RowInfo).GetMethod("GetMongoDataValue", BindingFlags.Instance | BindingFlags.NonPublic);
            var element = new BsonElement("Price", new BsonDecimal128(12.5m));
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("vi-VN");
            try
            {
                // The same stored 12.5 comes back as a double for a Double column and as a decimal
                // for a Decimal column.
                Assert.Equal(12.5, read.Invoke(Row("Ann", "Oslo"), new object[] { element, new MappingColumnInfo { MongoFieldDataType = FieldDataType.Double } }));
                Assert.Equal(12.5m, read.Invoke(Row("Ann", "Oslo"), new object[] { element, new MappingColumnInfo { MongoFieldDataType = FieldDataType.Decimal } }));
            }
            finally
            {
                // Restored in finally so later tests on this thread run in the original culture
                // even if an assertion fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
