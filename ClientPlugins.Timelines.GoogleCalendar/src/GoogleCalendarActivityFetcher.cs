/*
 * Supplies calendar events as timeline activities by asking the importer for one day at a time,
 * from the last requested day back to the first. Each day's time window comes from the global
 * day-start shift. The two factory lambdas let the importer create groups and activities that
 * belong to this timeline.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class GoogleCalendarActivityFetcher : IActivityFetcher
  {
    readonly ITimelineEntityFactory timelineEntityFactory;
    readonly GoogleCalendarImporter googleCalendarImporter;
    readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.googleCalendarImporter = googleCalendarImporter;
      this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
      // The settings snapshot is read once, so every day in this pass uses the same shift.
      var dayStartShift = this.globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
      // Both ends are inclusive; if startDate is greater than endDate, nothing is yielded.
      for (var day = endDate; day >= startDate; day--)
      {
        // The cast throws InvalidCastException when the timeline is not a GoogleCalendarTimeline.
        var preActivities = this.googleCalendarImporter.GetEvents(timeline.TimelineKey,
          () => this.timelineEntityFactory.Create<Group>(timeline),
          () => this.timelineEntityFactory.Create<Activity>(timeline),
          ((GoogleCalendarTimeline)timeline).CalendarsToShow,
          WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift),
          WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift));
        // Days run newest first and each day's events are sorted by descending end time, so the
        // whole sequence comes out in reverse time order.
        foreach (var activity in preActivities.OrderByDescending(a => a.EndTime)) // Necessary for Template Days: activities from older days will be loaded into memory
          yield return activity;
      }
    }
  }
}
