using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Util;
using System.Collections.Generic;
using System.Linq;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The part of the destination that needs the database helpers.
    /// </summary>
    public partial class MongoDBConnectionModelUI
    {
        /// <summary>
        /// Lists the destination's collections (MongoDB) or tables (SQL Server as "[schema].[table]",
        /// MySQL by name) again, with the current one ticked, e.g. when a saved query is opened for
        /// editing. File and API destinations have nothing to list.
        /// </summary>
        public async void ShowUpdateTable()
        {
            MongoDbHelper.TestConnectResult result;
            List<CustomTreeViewNode> list;
            switch (ServerType)
            {
                case (int)ServerTypeEnum.MongoDB:
                    result = await MongoDbHelper.TestConnection(this);
                    result.Db?.Close();
                    list = result.CollectionList;
                    break;
                case (int)ServerTypeEnum.SQLServer:
                    result = await SQLServerHelper.TestConnection(this);
                    list = result.TableList?.Select(x => new CustomTreeViewNode { Name = "[" + x.Value + "].[" + x.Text + "]" }).ToList();
                    break;
                case (int)ServerTypeEnum.MySQL:
                    result = await MySQLHelper.TestConnection(this);
                    list = result.TableList?.Select(x => new CustomTreeViewNode { Name = x.Text }).ToList();
                    break;
                default:
                    return;
            }

            if (result.ErrorMsg != null)
            {
                System.Windows.Forms.MessageBox.Show(result.ErrorMsg);
                return;
            }
            string current = string.IsNullOrEmpty(ForceCollectionName) ? CollectionName : ForceCollectionName;
            foreach (var node in list.Where(x => x.Name == current))
            {
                node.IsChecked = true;
            }
            CollectionList = list;
        }
    }
}
