/*
 * Adds UI-side behaviour to the saved schedule settings of a query: change detection, copying, and
 * working out when the query should run next. The next run time is not stored on this object. It
 * lives on a QueryDetailModel that is fetched from Settings.AppSetting.Instance under its
 * _lockQueryDetailSetting lock and then cached. CalcNextProcessTime reads that time and works out
 * the following run from the frequency (daily, weekly or monthly) and the occurrence mode (once at
 * a time of day, or every N minutes within a window). It then writes the result back. IsMatch only
 * checks the stored time; CalcNextProcessTime and CalcToDayNextProcessTime move it forward.
 */
using SQLServer2MongoDb.Base.Enum;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;


namespace SQLServer2MongoDb.Models
{
	/// <summary>
	/// The schedule fields (Enable, FrequencyType, the Frequency* and Occurs* values, and the
	/// selected day and year lists) come from the base QueryScheduleModel. This class reads,
	/// compares and copies them, and derives run times from them.
	/// </summary>
	public class QueryScheduleModelUI : QueryScheduleModel
	{
		/// <summary>
		/// Detail record that holds NextProcessTime. It stays null until the first get or set, then
		/// is reused for every later call whatever queryId is passed, so the first queryId seen
		/// decides which record this instance reads and writes.
		/// </summary>
		private QueryDetailModel _queryDetailModel = null;
		/// <summary>
		/// Target of ErrorValueChanged, set once by the constructor.
		/// </summary>
		private Action<bool> _onErrorValueChanged;

		/// <summary>
		/// Passing null is allowed, because ErrorValueChanged checks for it before invoking.
		/// </summary>
		public QueryScheduleModelUI(Action<bool> OnErrorValueChanged)
		{
			this._onErrorValueChanged = OnErrorValueChanged;
		}

        /// <summary>
        /// Returns NextProcessTime from the cached detail record. In this file, the WithoutLock
        /// lookup is only ever called while this lock is held. A null result means no run time has
        /// been calculated yet, which IsMatchProc and every CalcNextProcessTime branch treat as a
        /// first run.
        /// </summary>
        public DateTime? GetNextProcessTime(Guid queryId)
        {
            lock (Settings.AppSetting.Instance._lockQueryDetailSetting)
            {
                // Lazy fetch: the settings lookup happens at most once per instance, on whichever
                // of the get or set runs first.
                if (this._queryDetailModel == null)
                {
                    this._queryDetailModel = Settings.AppSetting.Instance.GetQueryDetailSettingWithoutLock(queryId);
                }

                return this._queryDetailModel.NextProcessTime;
            }
        }

        /// <summary>
        /// Writes NextProcessTime onto the same cached record. It takes the same lock and does the
        /// same lazy fetch as GetNextProcessTime, so the two may be called in either order.
        /// </summary>
        public void SetNextProcessTime(DateTime? value, Guid queryId)
		{
            lock (Settings.AppSetting.Instance._lockQueryDetailSetting)
            {
                if (this._queryDetailModel == null)
                {
                    this._queryDetailModel = Settings.AppSetting.Instance.GetQueryDetailSettingWithoutLock(queryId);
                }

                // Setting null clears the time, so the next IsMatch or CalcNextProcessTime call
                // takes the first-run path again.
                this._queryDetailModel.NextProcessTime = value;
            }
        }

        /// <summary>
        /// Kept out of Newtonsoft.Json serialization because it is derived from other fields.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsValidInfomation
		{
			get
			{
				// All three values must be positive. A zero, a negative value, or a null in a
				// nullable field makes the lifted comparison false. The monthly fields, the
				// once-at time and the start and end times are not checked here.
				if (this.FrequencyDailyEveryDays > 0
					&& this.FrequencyWeeklyDays > 0
					&& this.OccursEveryMinute > 0)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Returns true when this schedule differs from src in any compared field. CompareListInt
		/// returns true on a difference, hence the negations. The lists count as unchanged only
		/// when both are non-null and hold equal values in the same order. Two null lists therefore
		/// count as a change, and so do the same days in another order, for example [1, 15] against
		/// [15, 1].
		/// </summary>
		public bool IsChange(QueryScheduleModelUI src)
		{
			if (this.Enable == src.Enable
				&& this.FrequencyType == src.FrequencyType
				&& this.FrequencyDailyEveryDays == src.FrequencyDailyEveryDays
				&& this.FrequencyWeeklyDays == src.FrequencyWeeklyDays
                && this.FrequencyMonthlyDays == src.FrequencyMonthlyDays
                && this.OccursFrequencyType == src.OccursFrequencyType
                && this.OccursOnceAt == src.OccursOnceAt
				&& this.OccursEveryMinute == src.OccursEveryMinute
				&& this.OccursEveryStartingTime == src.OccursEveryStartingTime
				&& this.OccursEveryEndingTime == src.OccursEveryEndingTime
				&& this.SkipNextSyncTime == src.SkipNextSyncTime
                && !this.CompareListInt(this.FrequencyMonthlySelectedDays, src.FrequencyMonthlySelectedDays)
                && !this.CompareListInt(this.FrequencyMonthlySelectedYears, src.FrequencyMonthlySelectedYears)
				)
			{
				return false;
			}
			
			return true;
		}

        /// <summary>
        /// Same test as IsChange, except that SkipNextSyncTime is left out. A schedule that differs
        /// from src only in that flag therefore reports no change here.
        /// </summary>
        public bool IsChange2(QueryScheduleModelUI src)
        {
            if (this.Enable == src.Enable
                && this.FrequencyType == src.FrequencyType
                && this.FrequencyDailyEveryDays == src.FrequencyDailyEveryDays
                && this.FrequencyWeeklyDays == src.FrequencyWeeklyDays
                && this.FrequencyMonthlyDays == src.FrequencyMonthlyDays
                && this.OccursFrequencyType == src.OccursFrequencyType
                && this.OccursOnceAt == src.OccursOnceAt
                && this.OccursEveryMinute == src.OccursEveryMinute
                && this.OccursEveryStartingTime == src.OccursEveryStartingTime
                && this.OccursEveryEndingTime == src.OccursEveryEndingTime
                && !this.CompareListInt(this.FrequencyMonthlySelectedDays, src.FrequencyMonthlySelectedDays)
                && !this.CompareListInt(this.FrequencyMonthlySelectedYears, src.FrequencyMonthlySelectedYears)
                )
            {
                return false;
            }

            return true;
        }

		/// <summary>
		/// Copies every field that IsChange compares. The two lists are rebuilt through CopyListInt
		/// rather than shared, so later edits to src's collections do not reach this object. A null
		/// list in src becomes an empty one here, so IsChange(src) straight after still returns
		/// true in that case, because src's list is null.
		/// </summary>
		public void CopyFrom(QueryScheduleModelUI src)
		{
			this.Enable                                          = src.Enable;
			this.FrequencyType                                   = src.FrequencyType;
			this.FrequencyDailyEveryDays                         = src.FrequencyDailyEveryDays;
			this.FrequencyWeeklyDays                             = src.FrequencyWeeklyDays;
			this.FrequencyMonthlyDays                            = src.FrequencyMonthlyDays;
			this.OccursFrequencyType                             = src.OccursFrequencyType;
			this.OccursOnceAt                                    = src.OccursOnceAt;
			this.OccursEveryMinute                               = src.OccursEveryMinute;
			this.OccursEveryStartingTime                         = src.OccursEveryStartingTime;
			this.OccursEveryEndingTime                           = src.OccursEveryEndingTime;
			this.SkipNextSyncTime                                = src.SkipNextSyncTime;
            this.FrequencyMonthlySelectedDays                    = this.CopyListInt(src.FrequencyMonthlySelectedDays);
            this.FrequencyMonthlySelectedYears                   = this.CopyListInt(src.FrequencyMonthlySelectedYears);
		}

		/// <summary>
		/// Always returns a new collection, never null. Null or empty input gives an empty
		/// collection; otherwise the values are added in their original order.
		/// </summary>
		private ObservableCollection<int> CopyListInt(ObservableCollection<int> src)
		{
			ObservableCollection<int> dst = new ObservableCollection<int>();

			if (src == null || src.Count == 0)
			{
				return dst;
			}

			foreach (int value in src)
			{
				dst.Add(value);
			}

			return dst;
		}

		/// <summary>
		/// Returns true when the lists differ, not when they match. Either list being null counts
		/// as different. Otherwise the counts are compared first, then each position, so [1, 2]
		/// against [2, 1] returns true.
		/// </summary>
		private bool CompareListInt(ObservableCollection<int> src, ObservableCollection<int> dst)
		{
			if (src == null || dst == null)
			{
				return true;
			}

			if (src.Count != dst.Count)
			{
				return true;
			}

			for (int i = 0; i < dst.Count; i++)
			{
				if (src[i] != dst[i
					])
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Forwards error-state changes raised by the base model to the callback given at
		/// construction. When there is no callback, the change is dropped.
		/// </summary>
		public override void ErrorValueChanged(bool isError)
		{
			if (this._onErrorValueChanged != null)
			{
				this._onErrorValueChanged(isError);
			}
		}

		/// <summary>
		/// Tests against the local current time.
		/// </summary>
		public bool IsMatch(Guid queryId)
		{
			return IsMatch(DateTime.Now, queryId);
		}

		/// <summary>
		/// Lets a caller test any given moment instead of now; it simply forwards to IsMatchProc.
		/// </summary>
		public bool IsMatch(DateTime dateTime, Guid queryId)
		{
            return IsMatchProc(dateTime, queryId);
        }

        /// <summary>
        /// Calculates a time only when none is stored, then reports a match once dateTime is at or
        /// past that time. It never moves the stored time forward, so repeated calls keep returning
        /// true until CalcNextProcessTime runs again. Example: with a stored time of 09:00, a
        /// dateTime of 08:59 gives false, and 09:00 or later gives true.
        /// </summary>
        private bool IsMatchProc(DateTime dateTime, Guid queryId)
        {
            if (this.GetNextProcessTime(queryId) == null)
			{
				this.CalcNextProcessTime(dateTime, queryId);
			}

            if (dateTime < this.GetNextProcessTime(queryId).Value)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works out the next run time and stores it. The branch depends on OccursFrequencyType
        /// (once at a fixed time, or repeating every OccursEveryMinute minutes between
        /// OccursEveryStartingTime and OccursEveryEndingTime) and on FrequencyType. A null stored
        /// time means a first run; a stored one means the previous run is done and the next must be
        /// found. The .Value reads need the nullable settings used by the chosen branch to be set,
        /// or InvalidOperationException is thrown. A FrequencyType outside the three cases leaves
        /// the time untouched.
        /// </summary>
        public void CalcNextProcessTime(DateTime dateTime, Guid queryId)
		{
            // Once-at mode: each chosen day runs a single time, at OccursOnceAt's hour, minute and
            // second.
            if (this.OccursFrequencyType == OccursFrequencyTypeEnum.OccursOnceAt)
            {
                switch (this.FrequencyType)
                {
                    case FrequencyTypeEnum.Dialy:
                        // First run: today's date at the once-at time, even if that time has
                        // already passed. In that case IsMatch matches straight away.
                        if (this.GetNextProcessTime(queryId) == null)
                        {
                            this.SetNextProcessTime(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursOnceAt.Value.Hour, this.OccursOnceAt.Value.Minute, this.OccursOnceAt.Value.Second), queryId);
                            if (this.GetNextProcessTime(queryId).Value.TimeOfDay < this.OccursOnceAt.Value.TimeOfDay)
                            {
                                this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursOnceAt.Value.Hour, this.OccursOnceAt.Value.Minute, this.OccursOnceAt.Value.Second), queryId);
                            }
                        }
                        else
                        {
                            // Later runs step from the stored time, not from dateTime, by
                            // FrequencyDailyEveryDays days, and the clock is reset to the once-at
                            // time. Example: a stored time of 09:00 with every 2 days gives 09:00
                            // two days later.
                            this.SetNextProcessTime(this.GetNextProcessTime(queryId).Value.AddDays(this.FrequencyDailyEveryDays.Value), queryId);
                            this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursOnceAt.Value.Hour, this.OccursOnceAt.Value.Minute, this.OccursOnceAt.Value.Second), queryId);
                        }
                        break;

                    case FrequencyTypeEnum.Weekly:
                        {
                            // The search starts from dateTime's date at the once-at time. The
                            // stored time only decides whether today may still count.
                            dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursOnceAt.Value.Hour, this.OccursOnceAt.Value.Minute, this.OccursOnceAt.Value.Second);
                            if (this.GetNextProcessTime(queryId) != null)
                            {
                                // After a run, today is skipped and the search starts tomorrow.
                                dateTime = dateTime.AddDays(1);
                            }
                            while (true)
                            {
                                // FrequencyWeeklyDays is read as a bit mask of FrequencyWeeklyEnum
                                // values, and a day matches when its bit is set. The loop ends
                                // only when it reaches a day whose bit is set, so at least one
                                // weekday must be selected.
                                int dow = (int)this.ConvertDayOfWeekToWeekly(dateTime.DayOfWeek);

                                if ((this.FrequencyWeeklyDays & dow) == dow)
                                {
                                    this.SetNextProcessTime(dateTime, queryId);
                                    break;
                                }

                                dateTime = dateTime.AddDays(1);
                            }
                        }
                        break;

                    case FrequencyTypeEnum.Monthly:
                        {
                            // Monthly once-at also starts from dateTime's date at the once-at
                            // time.
                            dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursOnceAt.Value.Hour, this.OccursOnceAt.Value.Minute, this.OccursOnceAt.Value.Second);
                            if (this.GetNextProcessTime(queryId) != null)
                            {
                                // After a run with selected days, the search resumes tomorrow.
                                // Without selected days it jumps to the 1st of the next month, so
                                // later runs land on the 1st of each allowed month. Example: a
                                // dateTime on the 20th gives the 1st of the following month.
                                if (this.FrequencyMonthlySelectedDays != null && this.FrequencyMonthlySelectedDays.Count > 0)
                                {
                                    dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second).AddDays(1);
                                }
                                else
                                {
                                    dateTime = new DateTime(dateTime.Year, dateTime.Month, 1, dateTime.Hour, dateTime.Minute, dateTime.Second).AddMonths(1);
                                }
                            }

                            // Unlike the check above, these lines read Count directly, so both
                            // lists must be non-null here. An empty list means no filter.
                            // c_selected_x holds whether the year list has entries.
                            bool c_selected_x    = this.FrequencyMonthlySelectedYears.Count > 0;
                            bool c_selected_day  = this.FrequencyMonthlySelectedDays.Count > 0;
                            bool is_check_day_31 = (c_selected_day && this.FrequencyMonthlySelectedDays.Contains(31));

                            while (true)
                            {
                                // FrequencyMonthlyDays is a bit mask of months, tested the same
                                // way as the weekday mask. Here dow holds the month's bit from
                                // ConvertMonthToMonthly.
                                int dow = (int)this.ConvertMonthToMonthly(dateTime.Month);

                                if ((this.FrequencyMonthlyDays & dow) == dow)
                                {
                                    // Selecting day 31 also matches the last day of shorter
                                    // months: on the 28th of a 28-day February, day becomes 31. No
                                    // other day gets this mapping, so a selected 30 is never met
                                    // in February.
                                    int day = is_check_day_31 && dateTime.Day == DateTime.DaysInMonth(dateTime.Year, dateTime.Month) ? 31 : dateTime.Day;

                                    // The four branches cover each combination of the year and day
                                    // filters being present or absent. A present filter must
                                    // contain the date's year or its mapped day. The loop ends
                                    // only when some later date passes the month mask and every
                                    // present filter.
                                    if (c_selected_x == true && c_selected_day == true && this.FrequencyMonthlySelectedYears.Contains(dateTime.Year) && this.FrequencyMonthlySelectedDays.Contains(day))
                                    {
                                        this.SetNextProcessTime(dateTime, queryId);
                                        break;
                                    }
                                    else if (c_selected_x == true && c_selected_day == false && this.FrequencyMonthlySelectedYears.Contains(dateTime.Year))
                                    {
                                        this.SetNextProcessTime(dateTime, queryId);
                                        break;
                                    }
                                    else if (c_selected_x == false && c_selected_day == true && this.FrequencyMonthlySelectedDays.Contains(day))
                                    {
                                        this.SetNextProcessTime(dateTime, queryId);
                                        break;
                                    }
                                    else if (c_selected_x == false && c_selected_day == false)
                                    {
                                        this.SetNextProcessTime(dateTime, queryId);
                                        break;
                                    }
                                }

                                // With a day filter the search moves one day at a time. Without
                                // one it jumps to the 1st of the next month, keeping the once-at
                                // time of day.
                                dateTime = c_selected_day ? dateTime.AddDays(1) : GetFirstDateTimeOfMonth(dateTime);
                            }
                        }
                        break;
                }
            }
            else
            {
                // Interval mode: runs repeat every OccursEveryMinute minutes, but only between the
                // starting and ending times of day.
                switch (this.FrequencyType)
                {
                    case FrequencyTypeEnum.Dialy:
                        if (this.GetNextProcessTime(queryId) == null)
                        {
                            // First run: start from dateTime cut to whole seconds, so the query
                            // runs at once when now is inside the window.
                            this.SetNextProcessTime(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second), queryId);

                            // Before the window, the run waits for today's starting time; after
                            // it, tomorrow's. Example with an 08:00-18:00 window: at 06:30 this
                            // gives 08:00 today, at 19:00 it gives 08:00 tomorrow, and at 12:00 it
                            // keeps 12:00.
                            if (this.GetNextProcessTime(queryId).Value.TimeOfDay < this.OccursEveryStartingTime.Value.TimeOfDay)
                            {
                                this.SetNextProcessTime(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);
                            }
                            else if (this.GetNextProcessTime(queryId).Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay)
                            {
                                DateTime modify_date_time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second);
                                this.SetNextProcessTime(modify_date_time.AddDays(1), queryId);
                            }
                        }
                        else
                        {
                            // Later runs count from dateTime, not from the stored time, so a late
                            // call also delays every following run.
                            DateTime modify_date_time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
                            this.SetNextProcessTime(modify_date_time.AddMinutes(this.OccursEveryMinute.Value), queryId);
                            
                            // Past the window end, the run moves to the starting time
                            // FrequencyDailyEveryDays days after dateTime's date. Example: window
                            // 08:00-18:00, every 30 minutes, dateTime 17:45 gives 18:15, which is
                            // past the end, so with every 1 day the result is 08:00 the next day.
                            if (this.GetNextProcessTime(queryId).Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay)
                            {
                                modify_date_time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second);
                                this.SetNextProcessTime(modify_date_time.AddDays(this.FrequencyDailyEveryDays.Value), queryId);
                            }
                        }
                        break;

                    case FrequencyTypeEnum.Weekly:
                        // First run: the same window handling as daily, applied only when today's
                        // weekday is in the mask.
                        if (this.GetNextProcessTime(queryId) == null)
                        {
                            this.SetNextProcessTime(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second), queryId);
                            int dow = (int)this.ConvertDayOfWeekToWeekly(this.GetNextProcessTime(queryId).Value.DayOfWeek);
                            // Today is not allowed, so the loop steps a day at a time until it
                            // reaches an allowed weekday, then pins that day's starting time. At
                            // least one weekday bit is needed for the loop to end.
                            if ((this.FrequencyWeeklyDays & dow) != dow)
                            {
                                while (true)
                                {
                                    dow = (int)this.ConvertDayOfWeekToWeekly(this.GetNextProcessTime(queryId).Value.DayOfWeek);
                                    if ((this.FrequencyWeeklyDays & dow) == dow)
                                    {
                                        this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);
                                        break;
                                    }
                                    else
                                    {
                                        this.SetNextProcessTime(this.GetNextProcessTime(queryId).Value.AddDays(1), queryId);
                                    }
                                }
                            }
                            else if (this.GetNextProcessTime(queryId).Value.TimeOfDay < this.OccursEveryStartingTime.Value.TimeOfDay)
                            {
                                this.SetNextProcessTime(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);
                            }
                            else if (this.GetNextProcessTime(queryId).Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay)
                            {
                                DateTime modify_date_time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second);
                                this.SetNextProcessTime(modify_date_time.AddDays(1), queryId);
                            }
                        }
                        else
                        {
                            // Later runs add the interval to dateTime. Past the window end they
                            // move to tomorrow's starting time, and the loop below then lands on
                            // an allowed weekday.
                            DateTime modify_date_time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
                            this.SetNextProcessTime(modify_date_time.AddMinutes(this.OccursEveryMinute.Value), queryId);

                            if (this.GetNextProcessTime(queryId).Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay)
                            {
                                modify_date_time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second);
                                this.SetNextProcessTime(modify_date_time.AddDays(1), queryId);
                            }
                            // The found day is pinned to its starting time. If that falls before
                            // dateTime, the day can only be dateTime's own day inside the window,
                            // so the time is rebuilt as that day at dateTime's clock time plus the
                            // interval. Example with Monday and Wednesday set, window 08:00-18:00,
                            // every 15 minutes: Monday 10:00 goes back to Monday 10:15. Monday
                            // 17:50 gives 18:05, past the end, so it becomes Tuesday 08:00, which
                            // is not allowed, and ends at Wednesday 08:00.
                            while (true)
                            {
                                int dow = (int)this.ConvertDayOfWeekToWeekly(this.GetNextProcessTime(queryId).Value.DayOfWeek);
                                if ((this.FrequencyWeeklyDays & dow) == dow)
                                {
                                    this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);

                                    if (this.GetNextProcessTime(queryId).Value < dateTime)
                                    {
                                        modify_date_time = new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
                                        this.SetNextProcessTime(modify_date_time.AddMinutes(this.OccursEveryMinute.Value), queryId);
                                    }
                                    break;
                                }
                                else
                                {
                                    this.SetNextProcessTime(this.GetNextProcessTime(queryId).Value.AddDays(1), queryId);
                                }
                            }
                        }
                        break;

                    // Monthly interval mode combines the month mask, the optional year and day
                    // lists, and the time window.
                    case FrequencyTypeEnum.Monthly:
                        {
                            // Same clamping as daily on first run, but only when the current date
                            // passes the month, year and day filters. Otherwise the loop searches forward and
                            // pins the starting time.
                            if (this.GetNextProcessTime(queryId) == null)
                            {
                                this.SetNextProcessTime(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second), queryId);

                                // As in the once-at branch, both lists are read without a null
                                // check, and an empty list means no filter.
                                bool c_selected_x = this.FrequencyMonthlySelectedYears.Count > 0;
                                bool c_selected_day = this.FrequencyMonthlySelectedDays.Count > 0;
                                bool is_check_day_31 = (c_selected_day && this.FrequencyMonthlySelectedDays.Contains(31));

                                int dow = (int)this.ConvertMonthToMonthly(this.GetNextProcessTime(queryId).Value.Month);

                                // first_day applies the day-31 rule to today's date, so the last
                                // day of a short month counts as 31 when 31 is selected.
                                int first_day = is_check_day_31 && dateTime.Day == DateTime.DaysInMonth(dateTime.Year, dateTime.Month) ? 31 : dateTime.Day;

                                if ((this.FrequencyMonthlyDays & dow) != dow
                                    || (c_selected_x && !this.FrequencyMonthlySelectedYears.Contains(dateTime.Year))
                                    || (c_selected_day && !this.FrequencyMonthlySelectedDays.Contains(first_day)))
                                {
                                    while (true)
                                    {
                                        dow = (int)this.ConvertMonthToMonthly(this.GetNextProcessTime(queryId).Value.Month);

                                        if ((this.FrequencyMonthlyDays & dow) == dow)
                                        {
                                            int day = is_check_day_31 && this.GetNextProcessTime(queryId).Value.Day == DateTime.DaysInMonth(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month) ? 31 : this.GetNextProcessTime(queryId).Value.Day;

                                            if (c_selected_x == true && c_selected_day == true && this.FrequencyMonthlySelectedYears.Contains(this.GetNextProcessTime(queryId).Value.Year) && this.FrequencyMonthlySelectedDays.Contains(day))
                                            {
                                                this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);
                                                break;
                                            }
                                            else if (c_selected_x == true && c_selected_day == false && this.FrequencyMonthlySelectedYears.Contains(this.GetNextProcessTime(queryId).Value.Year))
                                            {
                                                this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);
                                                break;
                                            }
                                            else if (c_selected_x == false && c_selected_day == true && this.FrequencyMonthlySelectedDays.Contains(day))
                                            {
                                                this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);
                                                break;
                                            }
                                            else if (c_selected_x == false && c_selected_day == false)
                                            {
                                                this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);
                                                break;
                                            }
                                        }

                                        // The search advances as in the once-at branch: the next
                                        // day with a day filter, otherwise the 1st of the next
                                        // month. It ends only once a date passes the month mask
                                        // and every present list.
                                        this.SetNextProcessTime(c_selected_day == false ? this.GetFirstDateTimeOfMonth(this.GetNextProcessTime(queryId).Value) : this.GetNextProcessTime(queryId).Value.AddDays(1), queryId);
                                    }
                                }
                                else if (this.GetNextProcessTime(queryId).Value.TimeOfDay < this.OccursEveryStartingTime.Value.TimeOfDay)
                                {
                                    this.SetNextProcessTime(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);
                                }
                                else if (this.GetNextProcessTime(queryId).Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay)
                                {
                                    DateTime modify_date_time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second);
                                    this.SetNextProcessTime(modify_date_time.AddDays(1), queryId);
                                }
                            }
                            else
                            {
                                DateTime modify_date_time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
                                // The run advances by the interval from dateTime. Past the window
                                // end it moves to the next day at the starting time when days are
                                // selected, otherwise one calendar month ahead.
                                // AddMonths clamps the day, for example Jan 31 to Feb 28.
                                this.SetNextProcessTime(modify_date_time.AddMinutes(this.OccursEveryMinute.Value), queryId);

                                if (this.GetNextProcessTime(queryId).Value.TimeOfDay > this.OccursEveryEndingTime.Value.TimeOfDay)
                                {
                                    modify_date_time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second);
                                    // The AddMonths case keeps dateTime's day of month. With no
                                    // day list to check, the loop below accepts that date if its
                                    // month and year pass, so a dateTime on the 15th moves to the
                                    // 15th of the next month at the starting time.
                                    this.SetNextProcessTime(this.FrequencyMonthlySelectedDays.Count > 0 ? modify_date_time.AddDays(1) : modify_date_time.AddMonths(1), queryId);
                                }                                

                                bool c_selected_x = this.FrequencyMonthlySelectedYears.Count > 0;
                                bool c_selected_day = this.FrequencyMonthlySelectedDays.Count > 0;
                                bool is_check_day_31 = (c_selected_day && this.FrequencyMonthlySelectedDays.Contains(31));

                                // The same search as the weekly loop, with the month, year and day
                                // filters in place of the weekday mask. A passing date is pinned
                                // to its starting time. If that falls before dateTime, it is
                                // rebuilt on that day at dateTime's clock time plus the interval.
                                while (true)
                                {
                                    int dow = (int)this.ConvertMonthToMonthly(this.GetNextProcessTime(queryId).Value.Month);

                                    if ((this.FrequencyMonthlyDays & dow) == dow)
                                    {
                                        int day = is_check_day_31 && this.GetNextProcessTime(queryId).Value.Day == DateTime.DaysInMonth(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month) ? 31 : this.GetNextProcessTime(queryId).Value.Day;

                                        if (c_selected_x == true && c_selected_day == true && this.FrequencyMonthlySelectedYears.Contains(this.GetNextProcessTime(queryId).Value.Year) && this.FrequencyMonthlySelectedDays.Contains(day))
                                        {
                                            this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);

                                            if (this.GetNextProcessTime(queryId).Value < dateTime)
                                            {
                                                modify_date_time = new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
                                                this.SetNextProcessTime(modify_date_time.AddMinutes(this.OccursEveryMinute.Value), queryId);
                                            }                                            
                                            break;
                                        }
                                        else if (c_selected_x == true && c_selected_day == false && this.FrequencyMonthlySelectedYears.Contains(this.GetNextProcessTime(queryId).Value.Year))
                                        {
                                            this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);

                                            if (this.GetNextProcessTime(queryId).Value < dateTime)
                                            {
                                                modify_date_time = new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
                                                this.SetNextProcessTime(modify_date_time.AddMinutes(this.OccursEveryMinute.Value), queryId);
                                            }
                                            break;
                                        }
                                        else if (c_selected_x == false && c_selected_day == true && this.FrequencyMonthlySelectedDays.Contains(day))
                                        {
                                            this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);

                                            if (this.GetNextProcessTime(queryId).Value < dateTime)
                                            {
                                                modify_date_time = new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
                                                this.SetNextProcessTime(modify_date_time.AddMinutes(this.OccursEveryMinute.Value), queryId);
                                            }
                                            break;
                                        }
                                        else if (c_selected_x == false && c_selected_day == false)
                                        {
                                            this.SetNextProcessTime(new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, this.OccursEveryStartingTime.Value.Hour, this.OccursEveryStartingTime.Value.Minute, this.OccursEveryStartingTime.Value.Second), queryId);

                                            if (this.GetNextProcessTime(queryId).Value < dateTime)
                                            {
                                                modify_date_time = new DateTime(this.GetNextProcessTime(queryId).Value.Year, this.GetNextProcessTime(queryId).Value.Month, this.GetNextProcessTime(queryId).Value.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
                                                this.SetNextProcessTime(modify_date_time.AddMinutes(this.OccursEveryMinute.Value), queryId);
                                            }
                                            break;
                                        }
                                    }

                                    // Advances as in the first-run search: the next day with a day
                                    // filter, otherwise the 1st of the next month.
                                    this.SetNextProcessTime(c_selected_day == false ? this.GetFirstDateTimeOfMonth(this.GetNextProcessTime(queryId).Value) : this.GetNextProcessTime(queryId).Value.AddDays(1), queryId);
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the 1st of the month after dateTime, not of dateTime's own month, keeping its
        /// time of day. It steps forward one day until the month changes. Example: the 30th at
        /// 10:00 in a 31-day month takes two steps and gives the 1st of the next month at 10:00.
        /// </summary>
        private DateTime GetFirstDateTimeOfMonth(DateTime dateTime)
        {
            int month = dateTime.Month;

            do
            {
                dateTime = dateTime.AddDays(1);
            }
            while (dateTime.Month == month);

            return dateTime;
        }

        /// <summary>
        /// Brings the stored time up to date. It calculates from the current time, then
        /// recalculates while the result is still earlier than now. Daily once-at steps from the
        /// stored time, so it repeats by FrequencyDailyEveryDays until it passes now; the other
        /// branches step from now. Example: once at 09:00 every day, called at 10:00 with no stored
        /// time: the first pass gives 09:00 today, which is past, so the next pass gives 09:00
        /// tomorrow and the loop stops.
        /// </summary>
        public void CalcToDayNextProcessTime(Guid queryId)
        {
            // now is read once, so every pass compares against the same moment.
            DateTime now = DateTime.Now;
            this.CalcNextProcessTime(now, queryId);

            // The null test guards the .Value read below; the time stays null only if no branch
            // set one.
            while (this.GetNextProcessTime(queryId) != null)
            {
                if (this.CompareTwoDate(this.GetNextProcessTime(queryId).Value, now))
                {
                    this.CalcNextProcessTime(now, queryId);
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// True when d1 is earlier than d2 to the second, with milliseconds dropped from both.
        /// Otherwise a run computed from now, with its milliseconds cut, would look earlier than
        /// now itself, and CalcToDayNextProcessTime would push a run that is due now one interval
        /// later. Example: 10:00:00.000 against 10:00:00.450 compares equal, so the result is
        /// false.
        /// </summary>
        private bool CompareTwoDate(DateTime d1, DateTime d2)
        {
            DateTime l = new DateTime(d1.Year, d1.Month, d1.Day, d1.Hour, d1.Minute, d1.Second);
            DateTime r = new DateTime(d2.Year, d2.Month, d2.Day, d2.Hour, d2.Minute, d2.Second);

            return l < r;
        }

        /// <summary>
        /// Maps DayOfWeek to its weekly flag; Sunday comes through the default case.
        /// </summary>
        private FrequencyWeeklyEnum ConvertDayOfWeekToWeekly(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday: return FrequencyWeeklyEnum.Monday;
                case DayOfWeek.Tuesday: return FrequencyWeeklyEnum.Tuesday;
                case DayOfWeek.Wednesday: return FrequencyWeeklyEnum.Wednesday;
                case DayOfWeek.Thursday: return FrequencyWeeklyEnum.Thursday;
                case DayOfWeek.Friday: return FrequencyWeeklyEnum.Friday;
                case DayOfWeek.Saturday: return FrequencyWeeklyEnum.Saturday;
                default: return FrequencyWeeklyEnum.Sunday;
            }
        }
        
        /// <summary>
        /// Maps a month number to its flag. Any value outside 1 to 11, including 12, gives
        /// December. DateTime.Month is always between 1 and 12.
        /// </summary>
        private FrequencyMonthlyEnum ConvertMonthToMonthly(int month)
        {
            switch (month)
            {
                case 1: return FrequencyMonthlyEnum.January;
                case 2: return FrequencyMonthlyEnum.February;
                case 3: return FrequencyMonthlyEnum.March;
                case 4: return FrequencyMonthlyEnum.April;
                case 5: return FrequencyMonthlyEnum.May;
                case 6: return FrequencyMonthlyEnum.June;
                case 7: return FrequencyMonthlyEnum.July;
                case 8: return FrequencyMonthlyEnum.August;
                case 9: return FrequencyMonthlyEnum.September;
                case 10: return FrequencyMonthlyEnum.October;
                case 11: return FrequencyMonthlyEnum.November;
                default: return FrequencyMonthlyEnum.December;
            }
        }
    }
}
