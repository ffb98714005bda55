using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Util;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The part of the destination that needs the database helpers.
    /// </summary>
    public partial class MongoDBConnectionModelUI
    {
        /// <summary>
        /// Lists the destination's collections or tables again (TestConnection), e.g. when a saved
        /// query is opened for editing or Test is pressed; a failure is shown.
        /// </summary>
        public async void ShowUpdateTable()
        {
            string error = await TestConnection();
            if (error != null)
            {
                System.Windows.Forms.MessageBox.Show(error);
            }
        }

        /// <summary>
        /// Tests the connection with the helper of the destination type and lists its collections
        /// (MongoDB) or tables (SQL Server as "[schema].[table]", MySQL by name) in CollectionList,
        /// the current one ticked; ticking a node makes it the CollectionName. File and API
        /// destinations have nothing to list. Returns the error, or null.
        /// </summary>
        public async Task<string> TestConnection()
        {
            MongoDbHelper.TestConnectResult result;
            IEnumerable<string> names;
            switch (ServerType)
            {
                case (int)ServerTypeEnum.MongoDB:
                    result = await MongoDbHelper.TestConnection(this);
                    result.Db?.Close();
                    names = result.CollectionList?.Select(x => x.Name);
                    break;
                case (int)ServerTypeEnum.SQLServer:
                    result = await SQLServerHelper.TestConnection(this);
                    names = result.TableList?.Select(x => "[" + x.Value + "].[" + x.Text + "]");
                    break;
                case (int)ServerTypeEnum.MySQL:
                    result = await MySQLHelper.TestConnection(this);
                    names = result.TableList?.Select(x => x.Text);
                    break;
                default:
                    return null;
            }

            if (result.ErrorMsg != null)
            {
                return result.ErrorMsg;
            }
            string current = string.IsNullOrEmpty(ForceCollectionName) ? CollectionName : ForceCollectionName;
            CollectionList = names.Select(x => new CustomTreeViewNode(OnCollectionChecked) { Name = x }).ToList();
            foreach (var node in CollectionList.Where(x => x.Name == current))
            {
                node.IsChecked = true;
            }
            if (ServerType == (int)ServerTypeEnum.MongoDB)
            {
                // A new collection: the name typed in the first node is the CollectionName while it is ticked.
                var newNode = new CustomTreeViewNode(OnCollectionChecked, x => { if (x.IsChecked) CollectionName = x.Name; }) { VisibleTextBox = true, VisibleTextBlock = false };
                CollectionList = new[] { newNode }.Concat(CollectionList).ToList();
            }
            return null;
        }

        /// <summary>
        /// One collection or table at a time: the ticked node is the CollectionName.
        /// </summary>
        private void OnCollectionChecked(CustomTreeViewNode node)
        {
            if (node.IsChecked)
            {
                foreach (var other in CollectionList.Where(x => x != node && x.IsChecked))
                {
                    other.ResetChecked();
                }
                CollectionName = node.Name;
            }
            else if (CollectionName == node.Name)
            {
                CollectionName = null;
            }
        }
    }
}
