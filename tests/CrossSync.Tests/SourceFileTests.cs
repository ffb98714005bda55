using System;
using System.Data;
using System.IO;
using System.Linq;
using SQLServer2MongoDb.Database;
using Xunit;

namespace CrossSync.Tests
{
    /// <summary>
    /// The columns of a CSV or JSON source, as the mapping page reads them (CSVHelper.ReadColumns,
    /// JsonHelper.ReadFields). Not here, as Mono can't load them: the rows (ReadData works on the
    /// running QueryViewModel) and the error paths (ShowErrorMessage names WPF's MessageBox).
    /// </summary>
    public class SourceFileTests
    {
        private static string Write(string name, string text)
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(dir, name), text);
            return Path.Combine(dir, name);
        }

        private static string Names(DataTable table, string column = "COLUMN_NAME")
        {
            return string.Join("|", table.Rows.Cast<DataRow>().Select(x => x[column].ToString()));
        }

        [Fact]
        public void CsvColumnsComeFromTheHeaderLineOrAreNumbered()
        {
            // Delimiter 2 is ';'; the header is on line 2; a blank name takes its position.
            string file = Write("orders.csv", "exported today\nId;;\"Total; JPY\"\n1;a;2\n");
            Assert.Equal("Id|2|Total; JPY", Names(CSVHelper.ReadColumns(file, "orders.csv", 0, 2, 2, -1, false)));
            var numbered = CSVHelper.ReadColumns(file, "orders.csv", 0, 2, 2, 3, false);
            Assert.Equal("1|2|3", Names(numbered));
            Assert.Equal("1|1|1", Names(numbered, "ALLOW_CHANGE_NAME"));
        }

        [Fact]
        public void JsonFieldsComeFromTheItemAtTheStartIndexUnderThePath()
        {
            string file = Write("items.json", "{\"meta\":{\"n\":2},\"data\":{\"items\":[{\"a\":1},{\"id\":3000000000,\"price\":1.5,\"ok\":true,\"note\":null}]}}");
            var fields = JsonHelper.ReadFields(file, "items.json", 0, 1, -1, "data.items", false);
            Assert.Equal("id|price|ok|note", Names(fields));
            Assert.Equal("int64|decimal|boolean|string", Names(fields, "DATA_TYPE"));
            Assert.Equal("a", Names(JsonHelper.ReadFields(file, "items.json", 0, 0, -1, "data.items", false)));
        }
    }
}
