using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The saved schedule of a query: how often it runs (daily every N days, on weekdays, or in
    /// months/years/days) and when in the day (once at a time, or every N minutes within a window).
    /// QueryScheduleModelUI derives the next run time from these values.
    /// </summary>
    public class QueryScheduleModel : ValidateBindableBase
    {
        private bool _enable;
        private FrequencyTypeEnum _frequencyType = FrequencyTypeEnum.Dialy;
        private int? _frequencyDailyEveryDays = 1;
        /// <summary>
        /// Bit flags of FrequencyWeeklyEnum. At least one bit must be set, or the weekly search
        /// never finds a day.
        /// </summary>
        private int _frequencyWeeklyDays = (int)FrequencyWeeklyEnum.Monday;
        /// <summary>
        /// Bit flags of FrequencyMonthlyEnum; all twelve months by default, since the monthly
        /// search never ends when no month is set.
        /// </summary>
        private int _frequencyMonthlyDays = 4095;
        /// <summary>
        /// Empty lists mean any year and any day of the month.
        /// </summary>
        private ObservableCollection<int> _frequencyMonthlySelectedYears = new ObservableCollection<int>();
        private ObservableCollection<int> _frequencyMonthlySelectedDays = new ObservableCollection<int>();
        private OccursFrequencyTypeEnum _occursFrequencyType = OccursFrequencyTypeEnum.OccursOnceAt;
        /// <summary>
        /// Only the time of day of the three times is used.
        /// </summary>
        private DateTime? _occursOnceAt = DateTime.Today;
        private int? _occursEveryMinute = 60;
        private DateTime? _occursEveryStartingTime = DateTime.Today;
        private DateTime? _occursEveryEndingTime = DateTime.Today.AddDays(1).AddSeconds(-1);
        private bool _skipNextSyncTime;

        public bool Enable
        {
            get { return _enable; }
            set
            {
                _enable = value;
                OnPropertyChanged("Enable");
            }
        }

        public FrequencyTypeEnum FrequencyType
        {
            get { return _frequencyType; }
            set
            {
                _frequencyType = value;
                OnPropertyChanged("FrequencyType");
            }
        }

        [Required]
        [Range(1, int.MaxValue)]
        public int? FrequencyDailyEveryDays
        {
            get { return _frequencyDailyEveryDays; }
            set
            {
                _frequencyDailyEveryDays = value;
                OnPropertyChanged("FrequencyDailyEveryDays");
            }
        }

        [Range(1, int.MaxValue)]
        public int FrequencyWeeklyDays
        {
            get { return _frequencyWeeklyDays; }
            set
            {
                _frequencyWeeklyDays = value;
                OnPropertyChanged("FrequencyWeeklyDays");
            }
        }

        public int FrequencyMonthlyDays
        {
            get { return _frequencyMonthlyDays; }
            set
            {
                _frequencyMonthlyDays = value;
                OnPropertyChanged("FrequencyMonthlyDays");
            }
        }

        public ObservableCollection<int> FrequencyMonthlySelectedYears
        {
            get { return _frequencyMonthlySelectedYears; }
            set
            {
                _frequencyMonthlySelectedYears = value;
                OnPropertyChanged("FrequencyMonthlySelectedYears");
            }
        }

        public ObservableCollection<int> FrequencyMonthlySelectedDays
        {
            get { return _frequencyMonthlySelectedDays; }
            set
            {
                _frequencyMonthlySelectedDays = value;
                OnPropertyChanged("FrequencyMonthlySelectedDays");
            }
        }

        public OccursFrequencyTypeEnum OccursFrequencyType
        {
            get { return _occursFrequencyType; }
            set
            {
                _occursFrequencyType = value;
                OnPropertyChanged("OccursFrequencyType");
            }
        }

        public DateTime? OccursOnceAt
        {
            get { return _occursOnceAt; }
            set
            {
                _occursOnceAt = value;
                OnPropertyChanged("OccursOnceAt");
            }
        }

        [Required]
        [Range(1, int.MaxValue)]
        public int? OccursEveryMinute
        {
            get { return _occursEveryMinute; }
            set
            {
                _occursEveryMinute = value;
                OnPropertyChanged("OccursEveryMinute");
            }
        }

        public DateTime? OccursEveryStartingTime
        {
            get { return _occursEveryStartingTime; }
            set
            {
                _occursEveryStartingTime = value;
                OnPropertyChanged("OccursEveryStartingTime");
            }
        }

        public DateTime? OccursEveryEndingTime
        {
            get { return _occursEveryEndingTime; }
            set
            {
                _occursEveryEndingTime = value;
                OnPropertyChanged("OccursEveryEndingTime");
            }
        }

        /// <summary>
        /// When set, the first due run after the program starts is skipped.
        /// </summary>
        public bool SkipNextSyncTime
        {
            get { return _skipNextSyncTime; }
            set
            {
                _skipNextSyncTime = value;
                OnPropertyChanged("SkipNextSyncTime");
            }
        }
    }
}
