/*
 * Shows one saved configuration as a list row with a check box and a query count. Checking a row
 * reports its id to the global config window. The count link loads the full configuration through
 * that window and then opens a dialog listing its queries.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Windows;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Linq;
using System.Windows.Input;

namespace SQLServer2MongoDb.Windows
{
    public class DisplayConfig : BaseModel
    {
        bool _isChecked = false;
        public string id { get; set; }
        public string name { get; set; }
        public string created_at { get; set; }
        public int NumOfQuery { get; set; }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
                GetConfigWindow.GConfigWindow.UpdateWhenDisplayConfigCheckChange(id, _isChecked);
            }
        }

        public ICommand OnNumOfQueryClick { get; set; }

        public DisplayConfig(Config config, Config ConfigChoose)
        {
            CopyFrom(config);
            // Assigning IsChecked runs its setter, so the config window is notified during
            // construction too. Only the row whose id matches ConfigChoose starts checked.
            IsChecked = ConfigChoose != null && ConfigChoose.id == config.id;
            OnNumOfQueryClick = new MyICommand(HandleShowQueries);
        }

        public Config Cfg { get; set; }

        public void CopyFrom(Config config)
        {
            Cfg = config;
            id = config.id;
            name = config.name;
            created_at = config.created_at;
            // A partly loaded config carries only num_config. A full one counts only its main
            // queries, e.g. three queries of which two are main gives 2.
            if (!config.is_get_full_config)
                NumOfQuery = config.num_config;
            else
                NumOfQuery = config.QuerySetting.QueryList.Where(x => x.Query.IsMainQuery).Count();
        }

        private void HandleShowQueries()
        {
            Config cfg = GetConfigWindow.GConfigWindow.FindConfigById(id);
            // The query list dialog opens only if the load callback reports success.
            GetConfigWindow.GConfigWindow.LoadFullConfig(cfg, (success) => {
                if (success)
                {
                    ConfigQueryListWindow win = new ConfigQueryListWindow(cfg);
                    win.ShowDialog();
                }
            });
        }
    }
}
