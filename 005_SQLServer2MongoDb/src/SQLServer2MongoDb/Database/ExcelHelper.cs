using OfficeOpenXml;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Excel sources and destinations: .xlsx through EPPlus, or through the OLE DB Excel driver
    /// (ACE, Windows only) when useOleDB is set, which also reads the old .xls. Rows and columns
    /// are 1-based as in the settings (StartRowIndex is the header row, or the first data row of a
    /// file without header; EndRowIndex the last row read, -1 for all). A column's DataIndex is
    /// its position, as ReadColumns numbers them (INDEX).
    /// </summary>
    public static class ExcelHelper
    {
        /// <summary>
        /// Reads one sheet (sheetName, or the first) into rows. fileEncoding is not used by Excel
        /// files; it is taken for the same call shape as the CSV reader. With a header (totalColumn
        /// -1) the header is the first row from startRowIndex, or with autoFindColumn the first row
        /// from there that names every required source column, where each mapped column is then found;
        /// otherwise a column is read at its DataIndex. Blank rows are skipped. As with
        /// CSVHelper.ReadData, a callback gets beforeSync once before the first row ((false, false)
        /// when there is none), syncItem/releaseItem per row and afterSync with the count, and the
        /// returned list stays empty.
        /// </summary>
        public static List<QueryServiceInfomation.RowInfo> ReadExcel(QueryServiceInfomation queryService, ColumnDataManager columnDataManager, string filePath, string sheetName, int fileEncoding,
            Dictionary<int, ExcelColumnIndex> sourceIndexColumns, Dictionary<int, ColumnImportInfo> destinationIndexColumns, MemoryOptimizationCallback callback,
            Func<ExcelRow, ReadExcelProcessInfo, int, ColumnDataManager, QueryServiceInfomation.RowInfo> func,
            int startRowIndex, int endRowIndex, int totalColumn, bool autoFindColumn, bool useOleDB)
        {
            var result = new List<QueryServiceInfomation.RowInfo>();
            queryService.QueryV.UpdateQueryStatusText("Read excel data...");
            var rows = ReadSheet(filePath, sheetName, useOleDB, out string sheet);
            int first = startRowIndex > 0 ? startRowIndex - 1 : 0;
            // Every mapped column is read; the required ones find the header row.
            var positions = destinationIndexColumns.ToDictionary(x => x.Key, x => x.Key - 1);
            if (totalColumn == -1)
            {
                int header = first;
                if (autoFindColumn)
                {
                    header = first >= rows.Count ? -1 : rows.FindIndex(first, row => sourceIndexColumns.Values.All(c => FindHeaderCell(row, c.Key) >= 0));
                    if (header < 0)
                        throw new Exception("Not found the header row of the columns " + string.Join(", ", sourceIndexColumns.Values.Select(c => c.Name)));
                    foreach (var c in destinationIndexColumns)
                        positions[c.Key] = FindHeaderCell(rows[header], c.Value.EqualsColumnNames[0]);
                }
                first = header + 1;
            }
            var processInfo = new ReadExcelProcessInfo
            {
                FileName = Path.GetFileName(filePath),
                SheetName = sheet,
                IsFoundFirstRow = true,
                SupportColumnsIndex = positions.Keys.ToDictionary(x => x, x => x - 1),
                SupportColumnsInfo = destinationIndexColumns
            };
            int size = positions.Count == 0 ? 0 : positions.Keys.Max();
            int last = endRowIndex > 0 ? Math.Min(endRowIndex, rows.Count) : rows.Count;
            int count = 0;
            bool isBegin = false;
            for (int r = first; r < last; r++)
            {
                if (!queryService.IsRunning)
                    break;
                var dataRow = new MyDataRow(size);
                bool isEmpty = true;
                foreach (var p in positions)
                {
                    object value = p.Value >= 0 && p.Value < rows[r].Length ? rows[r][p.Value] : null;
                    dataRow.ItemArray[p.Key - 1] = value;
                    if (value != null && value.ToString().Trim().Length > 0) isEmpty = false;
                }
                if (isEmpty)
                    continue;
                if (!isBegin)
                {
                    isBegin = true;
                    if (callback != null && !callback.beforeSync(true, true))
                        break;
                }
                count++;
                var rowInfo = func(new ExcelRow(dataRow, processInfo), processInfo, count, columnDataManager);
                if (rowInfo == null)
                    continue;
                if (callback != null)
                {
                    callback.syncItem(rowInfo);
                    callback.releaseItem(rowInfo);
                }
                else
                {
                    result.Add(rowInfo);
                    if (count % 100 == 0)
                        queryService.QueryV.UpdateQueryStatusText(string.Format("Parse excel data {0}...", count));
                }
            }
            if (callback != null)
            {
                if (!isBegin)
                    callback.beforeSync(false, false);
                callback.afterSync(count);
            }
            return result;
        }

        /// <summary>
        /// The columns of a sheet, as CSVHelper.ReadColumns gives them: with totalColumns -1 one
        /// row per header cell of the first row from startRowIndex (a blank name becomes its
        /// position), else totalColumns numbered columns whose names may be changed. A failure
        /// shows a message box, or throws when isShowMsgBox is false.
        /// </summary>
        public static DataTable ReadColumns(string filePath, string sheetName, int fileEncoding, int startRowIndex, int totalColumns, bool useOleDB, bool isShowMsgBox)
        {
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("INDEX", typeof(string));
            dataTable.Columns.Add("COLUMN_NAME", typeof(string));
            dataTable.Columns.Add("DATA_TYPE", typeof(string));
            dataTable.Columns.Add("IS_NULLABLE", typeof(string));
            dataTable.Columns.Add("ALLOW_CHANGE_NAME", typeof(string));
            try
            {
                string[] names;
                if (totalColumns == -1)
                {
                    var rows = ReadSheet(filePath, sheetName, useOleDB, out string sheet);
                    int header = startRowIndex > 0 ? startRowIndex - 1 : 0;
                    if (header >= rows.Count)
                        throw new Exception("Row " + (header + 1) + " not found in sheet " + sheet);
                    var cells = rows[header].Select(x => x == null ? "" : x.ToString().Trim()).ToList();
                    while (cells.Count > 0 && cells[cells.Count - 1].Length == 0) cells.RemoveAt(cells.Count - 1);
                    names = cells.Select((x, i) => x.Length == 0 ? (i + 1).ToString() : x).ToArray();
                }
                else
                {
                    names = Enumerable.Range(1, totalColumns).Select(x => x.ToString()).ToArray();
                }
                for (int i = 0; i < names.Length; i++)
                {
                    DataRow row = dataTable.NewRow();
                    row["INDEX"] = (i + 1).ToString();
                    row["COLUMN_NAME"] = names[i];
                    row["DATA_TYPE"] = "string";
                    row["IS_NULLABLE"] = true.ToString();
                    if (totalColumns != -1) row["ALLOW_CHANGE_NAME"] = "1";
                    dataTable.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                if (!isShowMsgBox)
                    throw new Exception(Path.GetFileName(filePath) + ": " + ex.Message);
                MessageBox.Show(Path.GetFileName(filePath) + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return dataTable;
        }

        /// <summary>
        /// The sheets of a workbook for the source page, as CSVHelper.GetSheetsAsync lists a text
        /// file. Errors come back in ErrorMsg.
        /// </summary>
        public static Task<TestConnectDbResult> GetSheetsAsync(string filePath, bool useOleDB)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    List<string> sheets;
                    if (useOleDB)
                    {
                        using (var conn = new OleDbConnection(GetOleDbConnectionString(filePath)))
                        {
                            conn.Open();
                            sheets = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null).Rows.Cast<DataRow>()
                                .Select(x => x["TABLE_NAME"].ToString().Trim('\'').TrimEnd('$')).ToList();
                        }
                    }
                    else
                    {
                        using (var package = new ExcelPackage(new FileInfo(filePath)))
                            sheets = package.Workbook.Worksheets.Select(x => x.Name).ToList();
                    }
                    if (sheets.Count == 0)
                        throw new Exception("Not found any sheet in " + Path.GetFileName(filePath));
                    var root = SQLTableAndViewModel.MakeRoot("Sheet");
                    root.Children.AddRange(sheets.Select(x => SQLTableAndViewModel.MakeTable("", x)));
                    return new TestConnectDbResult { TableAndViewList = new List<SQLTableAndViewModel> { root }, SQLServerTimeZone = TimeZoneInfo.Local };
                }
                catch (Exception ex)
                {
                    return new TestConnectDbResult { ErrorMsg = ex.Message };
                }
            });
        }

        private static string GetOleDbConnectionString(string filePath)
        {
            return "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + filePath + ";Extended Properties=\"Excel 12.0;HDR=NO;IMEX=1\"";
        }

        /// <summary>
        /// Lists the .xlsx and .xls files of a folder source with the rules of
        /// JsonHelper.GetAllFileOnFolder (level, same file name, ';'-separated filters, sorting).
        /// </summary>
        public static string[] GetAllFileOnFolder(string rootFilePath, int sortFileBy, int folderLevel, bool equalsFileName, bool enableFilterName, string filterName, out string folderPath)
        {
            folderPath = CSVHelper.GetRootFolderPathByLevel(rootFilePath, folderLevel);
            var option = folderLevel > 0 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            string seedName = Path.GetFileName(rootFilePath);
            IEnumerable<string> files;
            if (!equalsFileName && enableFilterName)
            {
                string root = folderPath;
                files = CSVHelper.GetFormattedFilterFileName(filterName.Trim()).Split(';').SelectMany(f => Directory.GetFiles(root, f, option).OrderBy(x => x));
            }
            else
            {
                files = Directory.GetFiles(folderPath, "*.*", option)
                    .Where(s => (s.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
                        && (!equalsFileName || Path.GetFileName(s).Equals(seedName, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(x => x);
            }
            var result = files.ToArray();
            if (sortFileBy == 0)
                Array.Sort(result, new MyComparer());
            else if (sortFileBy == 1)
                result = result.OrderBy(x => new FileInfo(x).CreationTime).ToArray();
            else if (sortFileBy == 2)
                result = result.OrderBy(x => new FileInfo(x).LastWriteTime).ToArray();
            return result;
        }

        /// <summary>
        /// Writes the export rows (ExportDataValueInfo values, as SaveToExportExcelData queues
        /// them) to an .xlsx file. With a template the template is copied and its header row
        /// (startRowIndex) places each field under the cell of the same name; without one the
        /// fields follow the first row's order, under a header when exportHeader is set. The sheet
        /// is sheetName, else the first, or a new one when the template is the export file itself
        /// (a group without a name). Returns the saved path, or "" when nothing was written.
        /// </summary>
        public static string ExportFile(string root, string fileName, string extFile, string templatePath, string sheetName, int startRowIndex, bool exportHeader, List<Dictionary<string, object>> data, Action<LogTypeEnum, string> log)
        {
            if (data == null || data.Count == 0)
            {
                log(LogTypeEnum.Info, "No data to export");
                return string.Empty;
            }
            string exportFilePath = CSVHelper.GetExportFilePath(root, fileName, string.IsNullOrEmpty(extFile) ? "*.xlsx" : extFile);
            log(LogTypeEnum.Info, string.Format("Start export {0} items to file {1}", data.Count, exportFilePath));
            bool hasTemplate = !string.IsNullOrEmpty(templatePath) && File.Exists(templatePath);
            // A template that is the export file itself is added to (a sheet for each group).
            if (hasTemplate && templatePath != exportFilePath)
                File.Copy(templatePath, exportFilePath, true);
            else if (!hasTemplate && File.Exists(exportFilePath))
                File.Delete(exportFilePath);
            using (var package = new ExcelPackage(new FileInfo(exportFilePath)))
            {
                var sheets = package.Workbook.Worksheets;
                var sheet = (!string.IsNullOrEmpty(sheetName) ? sheets.FirstOrDefault(x => x.Name == sheetName) : templatePath == exportFilePath ? null : sheets.FirstOrDefault())
                    ?? sheets.Add(string.IsNullOrEmpty(sheetName) ? "Sheet" + (sheets.Count + 1) : sheetName);
                int row = startRowIndex > 0 ? startRowIndex : 1;
                var columns = new Dictionary<string, int>();
                if (hasTemplate && sheet.Dimension != null)
                {
                    for (int c = 1; c <= sheet.Dimension.End.Column; c++)
                    {
                        string name = sheet.Cells[row, c].Text.Trim();
                        if (name.Length > 0 && !columns.ContainsKey(name)) columns.Add(name, c);
                    }
                    row++;
                }
                else
                {
                    foreach (var key in data[0].Keys)
                    {
                        columns.Add(key, columns.Count + 1);
                        if (exportHeader) sheet.Cells[row, columns.Count].Value = key;
                    }
                    if (exportHeader) row++;
                }
                foreach (var item in data)
                {
                    foreach (var field in item)
                    {
                        if (!columns.TryGetValue(field.Key, out int c)) continue;
                        object value = field.Value is ExportDataValueInfo info ? info.Value : field.Value;
                        sheet.Cells[row, c].Value = value;
                        if (value is DateTime) sheet.Cells[row, c].Style.Numberformat.Format = "yyyy-mm-dd hh:mm:ss";
                    }
                    row++;
                }
                package.Save();
            }
            log(LogTypeEnum.Success, string.Format("Export successful file: {0}", exportFilePath));
            return exportFilePath;
        }

        /// <summary>
        /// Position (0-based) of the cell whose text, unsigned and lower-cased, is key; -1 if none.
        /// </summary>
        private static int FindHeaderCell(object[] row, string key)
        {
            return Array.FindIndex(row, x => x != null && CSVHelper.ToUnsignedLowerText(x.ToString().Trim()) == key);
        }

        /// <summary>
        /// Every row of the sheet from row 1 to its last used row, each as its cell values from
        /// column 1 (null for an empty cell).
        /// </summary>
        private static List<object[]> ReadSheet(string filePath, string sheetName, bool useOleDB, out string sheet)
        {
            var rows = new List<object[]>();
            if (useOleDB)
            {
                using (var conn = new OleDbConnection(GetOleDbConnectionString(filePath)))
                {
                    conn.Open();
                    // A sheet may be named as OLE DB lists it, with a trailing "$" (the assistant's jobs).
                    sheet = sheetName?.TrimEnd('$');
                    if (string.IsNullOrEmpty(sheet))
                        sheet = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null).Rows[0]["TABLE_NAME"].ToString().Trim('\'').TrimEnd('$');
                    var table = new DataTable();
                    using (var da = new OleDbDataAdapter("SELECT * FROM [" + sheet + "$]", conn))
                        da.Fill(table);
                    foreach (DataRow row in table.Rows)
                        rows.Add(row.ItemArray.Select(x => x == DBNull.Value ? null : x).ToArray());
                }
                return rows;
            }
            using (var package = new ExcelPackage(new FileInfo(filePath)))
            {
                var worksheets = package.Workbook.Worksheets;
                var worksheet = string.IsNullOrEmpty(sheetName) ? worksheets.FirstOrDefault() : worksheets.FirstOrDefault(x => x.Name == sheetName) ?? worksheets.FirstOrDefault(x => x.Name == sheetName.TrimEnd('$'));
                if (worksheet == null)
                    throw new Exception("Sheet " + sheetName + " not found");
                sheet = worksheet.Name;
                if (worksheet.Dimension == null)
                    return rows;
                int columns = worksheet.Dimension.End.Column;
                for (int r = 1; r <= worksheet.Dimension.End.Row; r++)
                {
                    var cells = new object[columns];
                    for (int c = 1; c <= columns; c++)
                        cells[c - 1] = worksheet.Cells[r, c].Value;
                    rows.Add(cells);
                }
            }
            return rows;
        }
    }
}
