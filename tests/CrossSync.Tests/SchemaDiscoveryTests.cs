using System;
using System.IO;
using ObdeNix.CrossSync.AI.Discovery;
using Xunit;

namespace CrossSync.Tests
{
    public class SchemaDiscoveryTests
    {
        [Fact]
        public void PathsInAMessageAreFoundAndTheirColumnsRead()
        {
            Assert.Equal("C:\\My Data\\orders.csv", LocalSchemaDiscoveryService.FindFilePath("import \"C:\\My Data\\orders.csv\" to Mongo"));
            Assert.Equal("D:\\in\\items.json", LocalSchemaDiscoveryService.FindFilePath("read D:\\in\\items.json, then map it"));
            Assert.Null(LocalSchemaDiscoveryService.FindFilePath("no file here"));

            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(dir, "orders.csv"), "Id;Name;\"Total, JPY\"\n1;a;2\n");
            File.WriteAllText(Path.Combine(dir, "items.txt"), "[{\"id\":1,\"tags\":[]},{\"id\":2,\"price\":3}]");
            var csv = LocalSchemaDiscoveryService.Discover(Path.Combine(dir, "orders.csv"), null);
            Assert.Equal("CSV", csv.SourceType);
            Assert.Equal(new[] { "Id", "Name", "Total, JPY" }, csv.Columns);
            // A .txt file may be CSV or JSON: only the user's answer decides.
            Assert.Null(LocalSchemaDiscoveryService.Discover(Path.Combine(dir, "items.txt"), null));
            Assert.True(LocalSchemaDiscoveryService.IsAmbiguousExtension(Path.Combine(dir, "items.txt")));
            var json = LocalSchemaDiscoveryService.Discover(Path.Combine(dir, "items.txt"), "json");
            Assert.Equal(new[] { "id", "tags", "price" }, json.Columns);
            Assert.Null(LocalSchemaDiscoveryService.Discover(Path.Combine(dir, "missing.csv"), null));
        }
    }
}
