/*
 * Answers an activity query by calling the Outlook importer once for each day of the range. It
 * works lazily: a day is imported only when the caller enumerates that far. The day start shift is
 * read once per enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Streams a timeline's appointments for activity queries, newest day first and newest
    /// activity first within each day.
    /// </summary>
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // A timeline of any other type throws InvalidCastException as soon as enumeration
            // starts.
            var outlookTimeline = (OutlookCalendarTimeline)timeline;
            var dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            // Both day numbers are inclusive, and nothing is yielded when startDate is greater
            // than endDate. For days 10 to 12, the importer is called for 12, then 11, then 10.
            for (var day = endDate; day >= startDate; day--)
            {
                // The importer takes its bounds in UTC.
                var activities = OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift).ToUniversalTime(),
                    WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift).ToUniversalTime(),
                    dayStartShift);
                // Sorting needs the whole day's list, so each day's import runs to the end before
                // its first activity is yielded.
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
