/*
 * Checks two ways of learning a source's columns. LocalSchemaDiscoveryService pulls a file path
 * out of a chat message and reads a local CSV or JSON file's header. SqlSchemaReader lists a MySQL
 * table's columns. The file type comes from the extension unless the caller names it, and the
 * reader reports success, a missing table and an unreachable server as separate statuses.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using ObdeNix.CrossSync.AI.Discovery;
using Xunit;

namespace CrossSync.Tests
{
    public class SchemaDiscoveryTests
    {
        [Fact]
        public void PathsInAMessageAreFoundAndTheirColumnsRead()
        {
            // A quoted path may hold spaces. An unquoted path ends at the comma after it, and a
            // message with no path gives null.
            Assert.Equal("C:\\My Data\\orders.csv", LocalSchemaDiscoveryService.FindFilePath("import \"C:\\My Data\\orders.csv\" to Mongo"));
            Assert.Equal("D:\\in\\items.json", LocalSchemaDiscoveryService.FindFilePath("read D:\\in\\items.json, then map it"));
            Assert.Null(LocalSchemaDiscoveryService.FindFilePath("no file here"));

            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // The file is semicolon-separated, and its header has a quoted name containing a
            // comma, which must stay one column name.
            File.WriteAllText(Path.Combine(dir, "orders.csv"), "Id;Name;\"Total, JPY\"\n1;a;2\n");
            File.WriteAllText(Path.Combine(dir, "items.txt"), "[{\"id\":1,\"tags\":[]},{\"id\":2,\"price\":3}]");
            var csv = LocalSchemaDiscoveryService.Discover(Path.Combine(dir, "orders.csv"), null);
            Assert.Equal("CSV", csv.SourceType);
            Assert.Equal(new[] { "Id", "Name", "Total, JPY" }, csv.Columns);
            // A .txt file may be CSV or JSON: only the user's answer decides.
            Assert.Null(LocalSchemaDiscoveryService.Discover(Path.Combine(dir, "items.txt"), null));
            Assert.True(LocalSchemaDiscoveryService.IsAmbiguousExtension(Path.Combine(dir, "items.txt")));
            // Once json is named, the keys of all objects are merged in first-seen order: id and
            // tags from the first object, then price from the second.
            var json = LocalSchemaDiscoveryService.Discover(Path.Combine(dir, "items.txt"), "json");
            Assert.Equal(new[] { "id", "tags", "price" }, json.Columns);
            // A file that does not exist gives null rather than an exception.
            Assert.Null(LocalSchemaDiscoveryService.Discover(Path.Combine(dir, "missing.csv"), null));
        }

        [Fact]
        public async Task MySqlColumnsAreReadAndAMissingTableOrServerIsTold()
        {
            // The MariaDB of .ci/run on loopback.
            using (var db = new MySqlConnection("Server=127.0.0.1;Database=crosssync_test;User Id=crosssync;Password=crosssync"))
            {
                db.Open();
                // The table is created only if absent, so the test can run again against the same
                // database.
                new MySqlCommand("CREATE TABLE IF NOT EXISTS ai_orders (id INT, name VARCHAR(20), total DECIMAL(9,2))", db).ExecuteNonQuery();
            }
            // ConnectionString holds only host and port here. The database and credentials travel
            // in their own fields.
            var login = new SchemaConnectionInfo { ConnectionString = "127.0.0.1:3306", DatabaseName = "crosssync_test", UserName = "crosssync", Password = "crosssync" };
            var reader = new SqlSchemaReader();
            var found = await reader.ListColumnsAsync(login, "MySQL", "ai_orders", CancellationToken.None);
            Assert.Equal(SchemaReadStatus.Success, found.Status);
            // MySQL types are reported as field types in column order: INT as Int32, VARCHAR as
            // String and DECIMAL as Decimal.
            Assert.Equal("id:Int32 name:String total:Decimal", string.Join(" ", found.Columns.ConvertAll(x => x.Name + ":" + x.DataType)));
            // A schema-qualified name of a table that is not there gives EmptyOrAbsent, not
            // Failed.
            Assert.Equal(SchemaReadStatus.EmptyOrAbsent, (await reader.ListColumnsAsync(login, "MySQL", "crosssync_test.no_such_table", CancellationToken.None)).Status);
            // Binding port 0 and then stopping leaves a port that nothing listens on, so the
            // connection is refused.
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            login.ConnectionString = "127.0.0.1:" + ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            var refused = await reader.ListColumnsAsync(login, "MySQL", "ai_orders", CancellationToken.None);
            Assert.Equal(SchemaReadStatus.Failed, refused.Status);
            // The failure detail must not carry the user name or password from the login.
            Assert.DoesNotContain("crosssync", refused.Detail);
        }
    }
}
