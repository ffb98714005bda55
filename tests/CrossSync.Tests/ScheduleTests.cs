/*
 * Drives QueryScheduleModelUI through daily, weekly and monthly frequencies, each with either a
 * once-at time or an every-N-minutes window. Each case traces the concrete next-run times the
 * schedule must produce, from the first run through the one after it.
 */
using System;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using Xunit;

namespace CrossSync.Tests
{
    /// <summary>
    /// The next run as the sync service asks for it: IsMatch (which sets the first next run), then
    /// CalcNextProcessTime after a run. The next run is kept in the query's detail setting.
    /// </summary>
    public class ScheduleTests
    {
        private static readonly DateTime Day = new DateTime(2024, 1, 2);

        /// <summary>
        /// The id keys the stored next run, so the same id must be passed to the later IsMatch and
        /// After calls on this schedule.
        /// </summary>
        private static DateTime? First(QueryScheduleModelUI schedule, DateTime now, out Guid id)
        {
            id = Guid.NewGuid();
            schedule.IsMatch(now, id);
            return schedule.GetNextProcessTime(id);
        }

        private static DateTime? After(QueryScheduleModelUI schedule, DateTime run, Guid id)
        {
            schedule.CalcNextProcessTime(run, id);
            return schedule.GetNextProcessTime(id);
        }

        [Fact]
        public void OnceADayEveryNDays()
        {
            // The schedule runs every two days at 9:00. Asked at 8:00, the first run is 9:00 the
            // same day, and IsMatch stays false until then. A run that finishes five seconds late
            // still gives 9:00 two days on, not two days after the finish.
            var s = new QueryScheduleModelUI(null) { FrequencyDailyEveryDays = 2, OccursOnceAt = Day.AddHours(9) };
            Assert.Equal(Day.AddHours(9), First(s, Day.AddHours(8), out var id));
            Assert.False(s.IsMatch(Day.AddHours(8), id));
            Assert.True(s.IsMatch(Day.AddHours(9), id));
            Assert.Equal(Day.AddDays(2).AddHours(9), After(s, Day.AddHours(9).AddSeconds(5), id));
        }

        [Fact]
        public void WeeklyOnTheChosenDaysOnly()
        {
            // 2024-01-02 is a Tuesday.
            var s = new QueryScheduleModelUI(null) { FrequencyType = FrequencyTypeEnum.Weekly, OccursOnceAt = Day.AddHours(9),
                FrequencyWeeklyDays = (int)(FrequencyWeeklyEnum.Monday | FrequencyWeeklyEnum.Friday) };
            // Asked on the Tuesday at 10:00, after that day's 9:00 slot, the first run is the
            // Friday at 9:00. The run after it is the next Monday, so the unchosen days are
            // skipped.
            Assert.Equal(new DateTime(2024, 1, 5, 9, 0, 0), First(s, Day.AddHours(10), out var id));
            Assert.Equal(new DateTime(2024, 1, 8, 9, 0, 0), After(s, new DateTime(2024, 1, 5, 9, 0, 0), id));
        }

        [Fact]
        public void MonthlyOnDay31TakesTheLastDayOfShorterMonths()
        {
            var s = new QueryScheduleModelUI(null) { FrequencyType = FrequencyTypeEnum.Monthly, OccursOnceAt = Day.AddHours(6),
                FrequencyMonthlyDays = (int)(FrequencyMonthlyEnum.February | FrequencyMonthlyEnum.April) };
            s.FrequencyMonthlySelectedDays.Add(31);
            // Day 31 falls on the last day of months that have no 31st. Asked in mid-January, the
            // first run is the last day of February and the next is the last day of April; March
            // and the other unchosen months are skipped.
            Assert.Equal(new DateTime(2023, 2, 28, 6, 0, 0), First(s, new DateTime(2023, 1, 15), out var id));
            Assert.Equal(new DateTime(2023, 4, 30, 6, 0, 0), After(s, new DateTime(2023, 2, 28, 6, 0, 0), id));
        }

        [Fact]
        public void EveryNMinutesWithinTheDaysWindow()
        {
            Func<QueryScheduleModelUI> make = () => new QueryScheduleModelUI(null) { OccursFrequencyType = OccursFrequencyTypeEnum.OccursEvery,
                OccursEveryMinute = 30, OccursEveryStartingTime = Day.AddHours(8), OccursEveryEndingTime = Day.AddHours(18) };
            // Two fresh schedules show the first-run rule on its own. Asked before the window
            // opens, the first run is 8:00 that day; asked at 19:00, after the window closes, it
            // is 8:00 the next day.
            Assert.Equal(Day.AddHours(8), First(make(), Day.AddHours(7.5), out _));
            Assert.Equal(Day.AddDays(1).AddHours(8), First(make(), Day.AddHours(19), out _));
            var s = make();
            // Inside the window the first run is the asked time itself, 12:00. After that run the
            // next slot is 30 minutes on, at 12:30.
            Assert.Equal(Day.AddHours(12), First(s, Day.AddHours(12), out var id));
            Assert.True(s.IsMatch(Day.AddHours(12), id));
            Assert.Equal(Day.AddHours(12.5), After(s, Day.AddHours(12), id));
            // From 17:45, thirty minutes on would be 18:15, which is past the 18:00 end, so the
            // run moves to 8:00 the next day.
            Assert.Equal(Day.AddDays(1).AddHours(8), After(s, Day.AddHours(17.75), id));
        }

        [Fact]
        public void MonthlyEveryNMinutesOnTheChosenDaysOnly()
        {
            var s = new QueryScheduleModelUI(null) { FrequencyType = FrequencyTypeEnum.Monthly, OccursFrequencyType = OccursFrequencyTypeEnum.OccursEvery,
                OccursEveryMinute = 30, OccursEveryStartingTime = Day.AddHours(8), OccursEveryEndingTime = Day.AddHours(18),
                FrequencyMonthlyDays = (int)(FrequencyMonthlyEnum.January | FrequencyMonthlyEnum.February) };
            s.FrequencyMonthlySelectedDays.Add(1);
            s.FrequencyMonthlySelectedDays.Add(15);
            // Asked on the 2nd at noon, which is not a chosen day, the schedule takes the window
            // start on the 15th. A run on the 1st at 17:45 also jumps to the 15th at 8:00, because
            // 18:15 is outside the window and the 2nd to the 14th are not chosen.
            Assert.Equal(new DateTime(2024, 1, 15, 8, 0, 0), First(s, Day.AddHours(12), out var id));
            Assert.Equal(new DateTime(2024, 1, 15, 8, 0, 0), After(s, new DateTime(2024, 1, 1, 17, 45, 0), id));
        }
    }
}
