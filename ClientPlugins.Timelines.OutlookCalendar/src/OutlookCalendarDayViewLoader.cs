/*
 * Imports a timeline's Outlook appointments for the whole requested local range and hands them to
 * the day view as a DayViewLoadResult with no folders. BeginLoad returns as soon as the work is
 * queued. Each report to onLoadComplete carries a dictionary with one entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Loads day view data on a worker thread, one timeline at a time; a failing timeline gets a
    /// null result with its exception, and the loop goes on to the next one.
    /// </summary>
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                // The shift is read once for the whole batch, so every timeline in one call uses
                // the same shift.
                var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // The cast runs inside the try, so a timeline of another type ends up in
                        // the catch below. An exception thrown by onLoadComplete itself is caught
                        // too, and the same timeline is then reported a second time with null.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => GetDayViewLoadResult((OutlookCalendarTimeline)a, fromLocalTime, toLocalTime, dayStartShift)), null);
                    }
                    catch (Exception exception)
                    {
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
                    }
                }
            });
        }

        /// <summary>
        /// fromLocalTime and toLocalTime are taken as local; ToUniversalTime also treats a DateTime
        /// of Unspecified kind as local.
        /// </summary>
        private DayViewLoadResult GetDayViewLoadResult(OutlookCalendarTimeline timeline, DateTime fromLocalTime, DateTime toLocalTime, TimeSpan dayStartShift)
        {
            // The importer takes its bounds in UTC.
            var activities = OutlookCalendarImporter.GetEvents(timeline.OutlookCalendars, timeline.UseCategories,
                () => timelineEntityFactory.Create<Group>(timeline),
                () => timelineEntityFactory.Create<Activity>(timeline),
                fromLocalTime.ToUniversalTime(),
                toLocalTime.ToUniversalTime(),
                dayStartShift);
            // The day view gets only the activities, with an empty folder array and null as the
            // last argument.
            return new DayViewLoadResult(activities, new Folder[0], null);
        }
    }
}
