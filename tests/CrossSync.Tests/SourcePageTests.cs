/*
 * Drives SQLConnectionModelUI the way the source page does. TestConnection returns null on success
 * or an error message on failure, and fills TableAndViewList with one root whose children are the
 * tables. Ticking a child makes that table the source. ServerType selects the kind of source: 6 is
 * used for the MySQL cases and 3 for the CSV file.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using Xunit;

namespace CrossSync.Tests
{
    /// <summary>
    /// The wizard's source page: its Test connection (SQLConnectionModelUI.TestConnection, which the
    /// button runs through ShowUpdateTable) against the MariaDB of .ci/run and a CSV file, and the
    /// ticked table becoming the source.
    /// </summary>
    public class SourcePageTests
    {
        private static SQLConnectionModelUI MySql(string server)
        {
            // ServerName carries both host and port. The database and user fields are the same for
            // every case.
            return new SQLConnectionModelUI(null) { ServerType = 6, ServerName = server, DatabaseName = "crosssync_test", UserName = "crosssync", PassWord = "crosssync" };
        }

        [Fact]
        public async Task MySqlTablesAreListedAndTheTickedOneIsTheSource()
        {
            using (var db = new MySqlConnection("Server=127.0.0.1;Database=crosssync_test;User Id=crosssync;Password=crosssync"))
            {
                db.Open();
                // Both tables are created only if absent, so a rerun finds them.
                new MySqlCommand("CREATE TABLE IF NOT EXISTS t16_orders (id INT); CREATE TABLE IF NOT EXISTS t16_items (id INT)", db).ExecuteNonQuery();
            }
            var source = MySql("127.0.0.1:3306");
            // The source is not valid before connecting because no table is chosen yet.
            Assert.False(source.IsValidInfomation);
            Assert.Null(await source.TestConnection());
            Assert.True(source.IsConnected);
            var tables = source.TableAndViewList.Single().Children;
            var orders = tables.Single(x => x.NaturalName == "t16_orders");
            var items = tables.Single(x => x.NaturalName == "t16_items");

            // Ticking sets TableName to the backtick-quoted database and table, while
            // NaturalTableName keeps the bare name.
            orders.IsChecked = true;
            Assert.Equal("`crosssync_test`.`t16_orders`", source.TableName);
            Assert.True(source.IsValidInfomation);
            // Only one table can be ticked: a second tick clears the first.
            items.IsChecked = true;
            Assert.False(orders.IsChecked);
            Assert.Equal("t16_items", source.NaturalTableName);

            // Listed again (the table kept by a change of many jobs), the chosen table is ticked.
            source.ForceTableName = source.TableName;
            // With ForceTableName set, listing again ticks that table once more and keeps
            // TableName.
            Assert.Null(await source.TestConnection());
            Assert.True(source.TableAndViewList.Single().Children.Single(x => x.NaturalName == "t16_items").IsChecked);
            Assert.Equal("`crosssync_test`.`t16_items`", source.TableName);
        }

        [Fact]
        public async Task AClosedPortIsRefused()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            var source = MySql("127.0.0.1:" + port);
            // IsConnected is set first so the test can show that a failed TestConnection clears it
            // and empties the list.
            source.IsConnected = true;
            Assert.NotNull(await source.TestConnection());
            Assert.False(source.IsConnected);
            Assert.Empty(source.TableAndViewList);
        }

        [Fact]
        public async Task ACsvFileIsListedAndItsColumnsRead()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string file = Path.Combine(dir, "t16_orders.csv");
            File.WriteAllText(file, "Id;Name;Total\n1;a;2\n");
            // For a file source, DatabaseName holds the file path rather than a database name.
            var source = new SQLConnectionModelUI(null) { ServerType = 3, DatabaseName = file, Delimiter = 2 };
            Assert.Null(await source.TestConnection());
            source.TableAndViewList.Single().Children.Single().IsChecked = true;
            // The file's own name is the single table.
            Assert.Equal("t16_orders.csv", source.TableName);
            Assert.True(source.IsValidInfomation);

            // As the mapping page reads them.
            var columns = CSVHelper.ReadColumns(source.GetFileReadPath(), source.NaturalTableName, source.FileEncoding, source.Delimiter,
                source.StartRowIndex, source.NoFileHeader ? source.TotalColumn : -1, false);
            // The returned table holds one row per header name in COLUMN_NAME, in file order. The
            // column count is passed only when the file has no header; otherwise -1 is passed.
            Assert.Equal("Id|Name|Total", string.Join("|", columns.Rows.Cast<DataRow>().Select(x => x["COLUMN_NAME"])));
        }
    }
}
