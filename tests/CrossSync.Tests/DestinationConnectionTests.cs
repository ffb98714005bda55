/*
 * Checks that the destination model, set to the MySQL server type, lists the database tables when
 * its connection is tested, keeps only one table ticked as the destination, and reports an error
 * when nothing listens at its address. TestConnection returns null on success and a non-null
 * result on failure.
 */
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using Xunit;

namespace CrossSync.Tests
{
    public class DestinationConnectionTests
    {
        [Fact]
        public async Task TestConnectionListsTheMySqlTablesAndTheTickedOneIsTheDestination()
        {
            // The MariaDB of .ci/run on loopback.
            using (var db = new MySqlConnection("Server=127.0.0.1;Database=crosssync_test;User Id=crosssync;Password=crosssync"))
            {
                db.Open();
                new MySqlCommand("CREATE TABLE IF NOT EXISTS t17_dest_a (id INT)", db).ExecuteNonQuery();
                new MySqlCommand("CREATE TABLE IF NOT EXISTS t17_dest_b (id INT)", db).ExecuteNonQuery();
            }
            // The model named for MongoDB is given the MySQL server type here, and CollectionName
            // names the destination table.
            var dest = new MongoDBConnectionModelUI(null, null)
            {
                ServerType = (int)ServerTypeEnum.MySQL,
                ConnectionString = "127.0.0.1:3306",
                DatabaseName = "crosssync_test",
                UserName = "crosssync",
                PassWord = "crosssync",
                CollectionName = "t17_dest_a"
            };
            Assert.Null(await dest.TestConnection());
            // The table already set as CollectionName comes back ticked.
            Assert.True(dest.CollectionList.Single(x => x.Name == "t17_dest_a").IsChecked);
            dest.CollectionList.Single(x => x.Name == "t17_dest_b").IsChecked = true;
            // Ticking another table makes it the destination and unticks the first, so only one
            // entry stays ticked.
            Assert.Equal("t17_dest_b", dest.CollectionName);
            Assert.Equal(new[] { "t17_dest_b" }, dest.CollectionList.Where(x => x.IsChecked).Select(x => x.Name));
            Assert.True(dest.IsValidInfomation);

            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            // The port was bound and freed again, so nothing listens there and the connection is
            // refused.
            dest.ConnectionString = "127.0.0.1:" + ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.NotNull(await dest.TestConnection());
        }
    }
}
