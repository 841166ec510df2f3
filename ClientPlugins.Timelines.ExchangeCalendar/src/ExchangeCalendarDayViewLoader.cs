/*
 * Loads calendar meetings for a day view and reports them through a callback rather than a return
 * value. Inside the queued work, onLoadComplete is called first with a null result for every
 * timeline, then once more with either the loaded results or the exception. Each timeline key is
 * cast to ExchangeCalendarTimeline and passed, with the shared credentials, calendar service and
 * day start shift, to the importer for the requested local time range.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _IPE;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory, 
            Office365Credentials credentials, 
            Office365CalendarService office365CalenderService, 
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _IPE = iIpe;
            _globalAppSettings = globalAppSettings;
        }
        /// <summary>
        /// Callers see onLoadComplete at least twice, so a map whose values are all null with no
        /// exception must be read as a start notice, not as an empty result.
        /// </summary>
        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(
                () =>
                {
                    //report to the caller that we are starting with the query now
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), null);

                    try
                    {
                        // Each timeline's meetings come through the importer; the first one that
                        // fails fails the whole load.
                        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

                        // Each result carries no folders and null as its third argument; a key
                        // that is not an ExchangeCalendarTimeline throws InvalidCastException,
                        // which the catch below reports.
                        Dictionary<Timeline, DayViewLoadResult> allResults = timelinesWithTimestamps.Keys.ToDictionary(a => a, a => new DayViewLoadResult(
                            ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline)a, _timelineEntityFactory, _credentials, _office365CalenderService, _IPE, fromLocalTime, toLocalTime, dayStartShift),
                            new Folder[0], null));

                        onLoadComplete(allResults, null);
                    }
                    catch (Exception ex)
                    {
                        // On failure every timeline again maps to null, matching the start report,
                        // and the exception is handed to the caller instead of being rethrown.
                        onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                    }
                });
        }
    }
}
