/*
 * Checks that the wizard's mapping and schedule steps report whether Next is allowed through the
 * callback each model receives when it is built. Each test stores what the callback last reported
 * in a nullable bool, then changes properties the way bindings would and asserts on that stored
 * value. The mapping test turns SQL Server style schema rows into column mappings one by one, all
 * sharing one running index. The schedule test reads errors through IDataErrorInfo, as a binding
 * does.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using Xunit;

namespace CrossSync.Tests
{
    /// <summary>
    /// The wizard's Next as its pages' bindings drive it. Each model is given the callback
    /// QueryViewModel gives it (CanNextStep1/CanNextStep4 = the model's IsValidInfomation);
    /// QueryViewModel itself and QueryModelUI (its TriggerModel holds a Window) don't load under Mono.
    /// </summary>
    public class WizardTests
    {
        [Fact]
        public void MappingNextFollowsTheRowsTheUserMaps()
        {
            bool? canNext = null;
            // The model is declared before it is assigned so that the callback lambda can capture
            // it and read IsValidInfomation; the lambda ignores its isError argument.
            MappingModelUI mapping = null;
            mapping = new MappingModelUI(null, new SQLConnectionModelUI(null), new MongoDBConnectionModelUI(null, null),
                isError => canNext = mapping.IsValidInfomation);
            // Only "id" exists as a destination field, so the "note" row has nothing to map to.
            var fields = new List<MongoDBFieldInfo> { new MongoDBFieldInfo { MongoFieldName = "id", MongoFieldDataType = FieldDataType.Int32 } };
            var table = new DataTable();
            table.Columns.Add("COLUMN_NAME");
            table.Columns.Add("DATA_TYPE");
            table.Rows.Add("id", "int");
            table.Rows.Add("note", "nvarchar");
            mapping.MappingColumnInfos = new List<MappingColumnInfo>();
            int index = 1;
            foreach (DataRow row in table.Rows)
            {
                var column = new MappingColumnInfo(fields, mapping, null);
                // The ref index is one variable that starts at 1 and is shared by every row's
                // Parse call.
                column.Parse((int)ServerTypeEnum.SQLServer, row, ref index);
                mapping.MappingColumnInfos.Add(column);
            }
            var note = mapping.MappingColumnInfos[1];
            Assert.False(mapping.IsValidInfomation); // "note" is checked without a destination field

            // With "note" unchecked, only "id" is left, and it has a matching field.
            note.IsChecked = false;
            Assert.True(canNext);
            note.IsChecked = true;
            Assert.False(canNext);
            note.SelectedFieldItemText = "note"; // a new field: its type is still to be chosen
            Assert.False(canNext);
            note.SelectedFieldDataTypeItem = note.MongoDbFieldDataTypes.Find(x => x.MongoFieldDataType == FieldDataType.String);
            Assert.True(canNext);
        }

        [Fact]
        public void ClearedScheduleIntervalStopsStep1()
        {
            bool? scheduleValid = null;
            QueryScheduleModelUI schedule = null;
            // Enable is set in the initializer, so it is assigned after the callback is in place.
            schedule = new QueryScheduleModelUI(isError => scheduleValid = schedule.IsValidInfomation) { Enable = true };
            IDataErrorInfo binding = schedule;

            // An empty string from the indexer means the property has no error.
            Assert.Equal("", binding["OccursEveryMinute"]);
            Assert.True(scheduleValid);
            schedule.OccursEveryMinute = null;
            Assert.NotEqual("", binding["OccursEveryMinute"]);
            Assert.False(scheduleValid);
            // The interval is restored after this, so the weekly-days error alone must keep step 1
            // blocked.
            schedule.FrequencyWeeklyDays = 0;
            schedule.OccursEveryMinute = 5;
            Assert.NotEqual("", binding["FrequencyWeeklyDays"]);
            Assert.False(scheduleValid);
        }
    }
}
