using Oblatix.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string resourceId = "ManicTime.Plugin.OutlookCalendar.Name";
        /// <summary>
        /// Source and timeline type share one string; changing either alters how stored timelines
        /// are matched to this plugin.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    }
}
