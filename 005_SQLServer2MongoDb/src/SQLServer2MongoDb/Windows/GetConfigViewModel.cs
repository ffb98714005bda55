/*
 * Holds the state of a two-step wizard. Step 1 lists the downloaded configs, filtered by a search
 * key. Step 2 lists the main queries of the one config chosen in step 1. Every property raises a
 * change notification under its own name so bound controls refresh. Configs is a plain list, so
 * whoever fills it must then call UpdateDisplayConfigs. UpdateConfigQueryList needs ConfigChoose
 * to be set and its QuerySetting to be loaded.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Windows
{
    public class GetConfigViewModel : BaseModel
    {
        /// <summary>
        /// Starts true so the loading state shows until the first config download finishes.
        /// </summary>
        private bool _isLoading = true;
        private bool _isStep1 = true;
        private bool _isEnablePrevStep;
        private bool _isEnableNextStep;
        private bool _isEnableFinish;
        /// <summary>
        /// The initial button layout matches step 1: Next is shown and Finish is collapsed until
        /// step 2.
        /// </summary>
        private Visibility _visibleNextButton = Visibility.Visible;
        private Visibility _visibleFinishButton = Visibility.Collapsed;
        private Config _configChoose;

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }

        public bool IsStep1
        {
            get { return _isStep1; }
            set
            {
                _isStep1 = value;
                OnPropertyChanged("IsStep1");
            }
        }

        public bool IsEnablePrevStep
        {
            get { return _isEnablePrevStep; }
            set
            {
                _isEnablePrevStep = value;
                OnPropertyChanged("IsEnablePrevStep");
            }
        }

        public bool IsEnableNextStep
        {
            get { return _isEnableNextStep; }
            set
            {
                _isEnableNextStep = value;
                OnPropertyChanged("IsEnableNextStep");
            }
        }

        public bool IsEnableFinish
        {
            get { return _isEnableFinish; }
            set
            {
                _isEnableFinish = value;
                OnPropertyChanged("IsEnableFinish");
            }
        }

        public Visibility VisibleNextButton
        {
            get { return _visibleNextButton; }
            set
            {
                _visibleNextButton = value;
                OnPropertyChanged("VisibleNextButton");
            }
        }

        public Visibility VisibleFinishButton
        {
            get { return _visibleFinishButton; }
            set
            {
                _visibleFinishButton = value;
                OnPropertyChanged("VisibleFinishButton");
            }
        }

        public Config ConfigChoose
        {
            get { return _configChoose; }
            set
            {
                _configChoose = value;
                OnPropertyChanged("ConfigChoose");
            }
        }

        /// <summary>
        /// A plain List raises no notification, so replacing or filling it does not update the view
        /// until UpdateDisplayConfigs runs.
        /// </summary>
        public List<Config> Configs { get; set; } = new List<Config>();
        private ObservableCollection<DisplayConfig> _displayConfigs = new ObservableCollection<DisplayConfig>();
        public ObservableCollection<DisplayConfig> DisplayConfigs
        {
            get { return _displayConfigs; }
            set
            {
                _displayConfigs = value;
                OnPropertyChanged("DisplayConfigs");
            }
        }

        private ObservableCollection<ConfigQuery> _configQueryList = new ObservableCollection<ConfigQuery>();
        public ObservableCollection<ConfigQuery> ConfigQueryList
        {
            get { return _configQueryList; }
            set
            {
                _configQueryList = value;
                OnPropertyChanged("ConfigQueryList");
            }
        }

        private string _searchKey = "";
        public string SearchKey
        {
            get { return _searchKey; }
            set
            {
                _searchKey = value;
                OnPropertyChanged("SearchKey");
                // Every change to the search text rebuilds the displayed rows at once.
                UpdateDisplayConfigs();
            }
        }

        public void UpdateDisplayConfigs()
        {
            // The rows are rebuilt from scratch, and each new row is built with the current
            // ConfigChoose.
            DisplayConfigs.Clear();

            // An empty or whitespace-only key shows every config.
            if (string.IsNullOrWhiteSpace(_searchKey))
            {
                foreach (Config cfg in Configs)
                {
                    DisplayConfigs.Add(new DisplayConfig(cfg, ConfigChoose));
                }
            }
            else
            {
                foreach (Config cfg in Configs)
                {
                    // string.Contains is ordinal and case-sensitive. For example, the key "Sale"
                    // matches "Sales DB" but not "sales db".
                    if (cfg.name.Contains(SearchKey))
                    {
                        DisplayConfigs.Add(new DisplayConfig(cfg, ConfigChoose));
                    }
                }
            }
        }

        /// <summary>
        /// Finds the displayed row with the same id, copies the new data into it and stops at the
        /// first match. A config that is filtered out of the list is left untouched.
        /// </summary>
        public void UpdateDisplayConfig(Config config)
        {
            foreach (DisplayConfig dConfig in DisplayConfigs)
            {
                if (dConfig.Cfg.id == config.id)
                {
                    dConfig.CopyFrom(config);
                    // Re-setting the row raises a Replace notification so the list redraws it.
                    DisplayConfigs[DisplayConfigs.IndexOf(dConfig)] = dConfig;
                    break;
                }
            }
        }

        public void UpdateConfigQueryList()
        {
            // The list is not rebuilt when it already belongs to the chosen config, so going back
            // and forward keeps the user's checks and edits. Only the first row is compared.
            if (ConfigQueryList.Count > 0 && ConfigQueryList[0].PgConfig.id == ConfigChoose.id)
            {
                return;
            }

            ConfigQueryList.Clear();
            // count goes up for every query, not only main ones, so each row's Index is its
            // 1-based position in the full QueryList. For example, [Main, Sub, Main] gives rows
            // with Index 1 and 3. CopyConfig uses Index - 1 to find the query again.
            int count = 0;
            foreach (QueryViewModel q in ConfigChoose.QuerySetting.QueryList)
            {
                count++;
                if (q.Query.QueryType == QueryTypeEnum.Main)
                {
                    ConfigQueryList.Add(new ConfigQuery(q, count, ConfigChoose));
                }
            }
        }
    }
}
