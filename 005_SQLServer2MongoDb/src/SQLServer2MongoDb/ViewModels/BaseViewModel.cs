/*
 * Gives the view models a shared base that derives from BindableBase, so subclasses get
 * OnPropertyChanged, which LayoutViewModel calls for every bound property. The constructor does
 * nothing.
 */
using SQLServer2MongoDb.Base;
using System.Windows;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Base.Enum;
using System.Windows.Controls.Primitives;
using SQLServer2MongoDb.Windows;
using SQLServer2MongoDb.Settings;
using MongoDB.Driver;
using MongoDB.Bson;
using System.Windows.Forms;
using SQLServer2MongoDb.Views.Setting;
using SQLServer2MongoDb.Views.Query;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Converters;

namespace SQLServer2MongoDb.ViewModels
{
    public class BaseViewModel : BindableBase
    {
        public BaseViewModel()
        {

        }
    }
}
