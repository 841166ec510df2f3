using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Supplies activities for the calendar timeline, one day at a time through the importer.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _IPE;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory, 
            Office365Credentials credentials, 
            Office365CalendarService office365CalenderService, 
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _IPE = iIpe;
        }

        /// <summary>
        /// Walks from endDate down to startDate inclusive, newest activity first within each day;
        /// the query and node behavior are not used.
        /// </summary>
        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            var dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            // Results are lazy, so a consumer that stops early skips the older days' requests.
            for (var day = endDate; day >= startDate; day--)
            {
                var activities = ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline)timeline, _timelineEntityFactory, _credentials, _office365CalenderService, _IPE,
                    WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift),
                    dayStartShift);
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }



    }
}
