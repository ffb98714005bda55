using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Services;
using Xunit;

namespace CrossSync.Tests
{
    /// <summary>
    /// The Excel export of groups a "before export" trigger asked for BySheet, as
    /// QueryServiceInfomation.ExportDestinationFile writes them: each group after the first takes
    /// the file written as its template, and one whose key is empty gets a sheet of its own. Not
    /// here, as Mono can't load them: ExportDestinationFile itself and DestDataServer.SendFileToNet
    /// (both work on QueryViewModel, whose fields are WPF types).
    /// </summary>
    public class ExportTests
    {
        private static List<Dictionary<string, object>> Rows(string name)
        {
            return new List<Dictionary<string, object>> { new Dictionary<string, object> { { "Name", new ExportDataValueInfo { Value = name } } } };
        }

        [Fact]
        public void GroupsBySheetGoToOneWorkbookASheetEach()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Action<SQLServer2MongoDb.Base.Enum.LogTypeEnum, string> log = (type, msg) => { };
            string path = ExcelHelper.ExportFile(dir, "staff", "*.xlsx", null, "Sales", 1, true, Rows("Ann"), log);
            Assert.Equal(path, ExcelHelper.ExportFile(null, path, "*.xlsx", path, "Support", 1, true, Rows("Bob"), log));
            ExcelHelper.ExportFile(null, path, "*.xlsx", path, "", 1, true, Rows("Cid"), log);
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                var sheets = package.Workbook.Worksheets;
                Assert.Equal(new[] { "Sales", "Support", "Sheet3" }, sheets.Select(x => x.Name).ToArray());
                Assert.Equal("Name|Ann", sheets["Sales"].Cells[1, 1].Text + "|" + sheets["Sales"].Cells[2, 1].Text);
                Assert.Equal("Name|Bob", sheets["Support"].Cells[1, 1].Text + "|" + sheets["Support"].Cells[2, 1].Text);
                Assert.Equal("Name|Cid", sheets["Sheet3"].Cells[1, 1].Text + "|" + sheets["Sheet3"].Cells[2, 1].Text);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CsvValueWithTheDelimiterAndAQuoteHasTheQuoteDoubled()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Action<SQLServer2MongoDb.Base.Enum.LogTypeEnum, string> log = (type, msg) => { };
            var rows = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "Name", "12\" screen, black" } } };
            string path = CSVHelper.ExportFile(dir, "items", "*.csv", 4, 0, 1, true, true, false, rows, log);
            Assert.Equal("Name\n\"12\"\" screen, black\"\n", File.ReadAllText(path));
            path = CSVHelper.ExportFile(dir, "all", "*.csv", 4, 0, 1, true, false, false, rows, log);
            Assert.Equal("\"Name\"\n\"12\"\" screen, black\"\n", File.ReadAllText(path));
            Directory.Delete(dir, true);
        }
    }
}
