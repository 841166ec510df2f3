/*
 * Plain data holder for one calendar's name, integer color and identifier.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        public string Name { get; set; }

        public int Color { get; set; }

        public string OutlookCalendarId { get; set; }
    }
}
