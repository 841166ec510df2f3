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
    /// Supplies activities for the calendar timeline; constructor dependencies are kept but none
    /// are read by the shown code.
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
        /// Always yields an empty sequence, whatever timeline, date range, query or node behavior
        /// is passed.
        /// </summary>
        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Being an iterator, the method returns an empty sequence rather than null, so callers
            // can enumerate it without a null check.
            yield break;
        }



    }
}
