/*
 * Loads calendar events for the day view on a background work item and reports each timeline
 * through its own callback. Every result holds the importer's events for the requested local-time
 * range and an empty folder list.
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
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class GoogleCalendarDayViewLoader : IDayViewLoader
  {
    readonly ITimelineEntityFactory timelineEntityFactory;
    readonly GoogleCalendarImporter googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.googleCalendarImporter = googleCalendarImporter;
    }

    /// <summary>
    /// The callback runs on the worker thread, once per timeline when all goes well.
    /// </summary>
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
      ThreadHelper.QueueUserWorkItem(() =>
      {
        try
        {
          foreach (var timeline in timelinesWithTimestamps.Keys)
          {
            // An error for one timeline is reported with a null result, and the loop moves on to
            // the next timeline.
            try
            {
              onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => this.GetDayViewLoadResult(a, fromLocalTime, toLocalTime)), null);
            }
            catch (Exception exception)
            {
              onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
            }
          }
        }
        catch (Exception exception)
        {
          // This catch is reached if an exception escapes the loop, for example when the callback
          // itself throws from the inner catch. It then reports null for every timeline, even ones
          // already delivered.
          onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
        }
      });
    }

    /// <summary>
    /// The from and to times are passed to the importer unchanged, with no day-start shift applied.
    /// </summary>
    DayViewLoadResult GetDayViewLoadResult(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime)
    {
      var googleEvents = this.googleCalendarImporter.GetEvents(timeline.TimelineKey,
        () => this.timelineEntityFactory.Create<Group>(timeline),
        () => this.timelineEntityFactory.Create<Activity>(timeline),
        ((GoogleCalendarTimeline)timeline).CalendarsToShow,
        fromLocalTime,
        toLocalTime);
      return new DayViewLoadResult(googleEvents, new Folder[0], null);
    }
  }
}
