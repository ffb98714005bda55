/*
 * Describes import columns and carries raw row values into a positioned array. ColumnImportInfo
 * and its date subclass hold column-name lists, and ExcelRow rebuilds a MyDataRow's values using
 * the position-to-index map in ReadExcelProcessInfo.SupportColumnsIndex.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SQLServer2MongoDb.Database
{
    public class ExcelColumnIndex
    {
        public string Key { set; get; }
        public string Name { set; get; }
    }
    public class ColumnImportInfo
    {
        public string[] EqualsColumnNames { set; get; }
        public string[] StartWithColumnNames { set; get; }
        public string[] ContainsColumnNames { set; get; }
        /// <summary>
        /// Any list not passed by a shorter constructor stays null.
        /// </summary>
        public ColumnImportInfo(string[] equalsColumnNames)
        {
            EqualsColumnNames = equalsColumnNames;
        }
        public ColumnImportInfo(string[] equalsColumnNames, string[] startWithColumnNames)
        {
            EqualsColumnNames = equalsColumnNames;
            StartWithColumnNames = startWithColumnNames;
        }
        public ColumnImportInfo(string[] equalsColumnNames, string[] startWithColumnNames, string[] containsColumnNames)
        {
            EqualsColumnNames = equalsColumnNames;
            StartWithColumnNames = startWithColumnNames;
            ContainsColumnNames = containsColumnNames;
        }
    }
    public class DateColumnImportInfo : ColumnImportInfo
    {
        /// <summary>
        /// Defaults to day, month, four-digit year unless it is set after construction.
        /// </summary>
        public string DateFormat { get; set; } = "dd/MM/yyyy";
        public DateColumnImportInfo(string[] equalsColumnNames) : base(equalsColumnNames){ }
        public DateColumnImportInfo(string[] equalsColumnNames, string[] startWithColumnNames) : base(equalsColumnNames, startWithColumnNames) { }
        public DateColumnImportInfo(string[] equalsColumnNames, string[] startWithColumnNames, string[] containsColumnNames) : base(equalsColumnNames, startWithColumnNames, containsColumnNames) { }
    }
    public class ExcelRow
    {
        public object[] CellValues { get; private set; }
        /// <summary>
        /// Returns the highest column index among the cells, or -1 for an empty list.
        /// </summary>
        private int GetTotalColumn(List<ObdeNix.CrossSync.ExcelLibrary.Cell> cells)
        {
            int total = -1;
            foreach(var cell in cells)
            {
                if(cell.Column.Index > total)
                {
                    total = cell.Column.Index;
                }
            }
            return total;
        }
        public ExcelRow(MyDataRow row, ReadExcelProcessInfo processInfo)
        {
            // Sized to the source row, so columns absent from the map leave null slots, and each
            // mapped index must be below this length.
            CellValues = new object[row.ItemArray.Length];
            int i = 0;
            foreach(var item in row.ItemArray)
            {
                // Incremented before the lookup, so keys are 1-based: the first item is looked up
                // under key 1, and if that key maps to 3 the item lands in CellValues[3].
                i += 1;
                int index = processInfo.SupportColumnsIndex.ContainsKey(i) ? processInfo.SupportColumnsIndex[i] : -1;
                if (index != -1)
                {
                    CellValues[index] = item;
                }
            }
        }
    }
    public class MyDataRow
    {
        public object[] ItemArray;
        /// <summary>
        /// The array has a fixed length of the given column count, with every slot null.
        /// </summary>
        public MyDataRow(int column)
        {
            ItemArray = new object[column];
        }
    }
}
