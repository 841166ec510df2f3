// Stand-in for the data classes of Google's Calendar API client (Google.Apis.Calendar.v3, not
// served): the fields of the API's JSON that the Google calendar stand-in reads.
namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public List<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string BackgroundColor { get; set; }
    }

    public class Events
    {
        public List<Event> Items { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    /// <summary>
    /// An all-day event has a date ("yyyy-MM-dd", the end one exclusive), any other a date and time.
    /// </summary>
    public class EventDateTime
    {
        public string Date { get; set; }
        public DateTimeOffset? DateTime { get; set; }
    }
}
