// Stand-in for the Office 365 calendar library that the Exchange plug-in ships with (not served).
// It reads one mailbox from Office365Calendar.json in the plug-in's content folder instead of
// asking Microsoft's service, and answers nothing without an access token.
using System.IO;
using System.Text.Json;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool IsDefault { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public CalendarItemLocation Location { get; set; }
        public List<object> Categories { get; set; }
        public bool IsAllDay { get; set; }
        /// <summary>In the mailbox's time zone.</summary>
        public CalendarItemTime Start { get; set; }
        public CalendarItemTime End { get; set; }
    }

    public class CalendarItemLocation
    {
        public string DisplayName { get; set; }
    }

    public class CalendarItemTime
    {
        public DateTime DateTime { get; set; }
    }

    public class CalendarWithItems
    {
        public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }
        public CalendarItem[] Items { get; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }
}

namespace ManicTime.Office365Calendar
{
    public class DataAccessApi
    {
        private readonly string mailboxPath;

        public DataAccessApi(PluginContext pluginContext)
        {
            mailboxPath = Path.Combine(pluginContext.ContentDir, "Office365Calendar.json");
        }

        public Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            return Task.FromResult(ReadMailbox(accessToken).Calendars.ToArray<Office365CalendarData>());
        }

        /// <summary>
        /// The calendar's items that overlap the range, whose bounds are local times.
        /// </summary>
        public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            var mailbox = ReadMailbox(accessToken);
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(mailbox.TimeZone);
            return mailbox.Calendars.Single(c => c.Id == calendarId).Items
                .Where(item => CalendarItemService.GetTimes(item, timeZone, from, to) != null)
                .ToAsyncEnumerable();
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            return Task.FromResult(new Office365TimeZone { TimeZone = ReadMailbox(accessToken).TimeZone });
        }

        private Mailbox ReadMailbox(string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken))
                throw new UnauthorizedAccessException("The calendar service needs an access token.");
            var mailbox = JsonSerializer.Deserialize<Mailbox>(File.ReadAllText(mailboxPath), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            foreach (var item in mailbox.Calendars.SelectMany(c => c.Items))
                item.Categories = item.Categories?.Select(c => (object)c.ToString()).ToList();
            return mailbox;
        }

        private sealed class Mailbox
        {
            public string TimeZone { get; set; }
            public List<MailboxCalendar> Calendars { get; set; }
        }

        private sealed class MailboxCalendar : Office365CalendarData
        {
            public CalendarItem[] Items { get; set; }
        }
    }

    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's times in local time, clipped to the range; null when the item lies outside it.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(item.Start.DateTime, mailboxTimeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(item.End.DateTime, mailboxTimeZone, TimeZoneInfo.Local);
            if (start >= to || end <= from)
                return null;
            return new CalendarItemTimes { StartTime = start < from ? from : start, EndTime = end > to ? to : end };
        }
    }

    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
        public System.Drawing.Color CalendarColor { get; set; }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>ARGB of a calendar that has no colour of its own.</summary>
        public static int Get() => unchecked((int)0xFFA4C2F4);
    }
}
