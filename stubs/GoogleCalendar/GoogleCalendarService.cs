// Stand-in for the Google calendar library that the Google plug-in ships with (not served). It
// reads the account's calendars and events from GoogleCalendar.json in the content folder, in the
// Calendar API's own JSON shape: {"calendarList": {"items": [...]}, "events": {"<calendar id>":
// {"items": [...]}}}. Google's sign-in is not rebuilt: it opens no browser and asks nobody.
using System.Globalization;
using System.IO;
using System.Text.Json;
using ClientPlugins.Timelines.GoogleCalendar.Entities;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly string accountPath;

        public GoogleCalendarService(string contentDir)
        {
            accountPath = Path.Combine(contentDir, "GoogleCalendar.json");
        }

        public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = "stand-in", ClientSecret = "stand-in" }
            });
            // The access token is the timeline key itself and is never checked or refreshed. The
            // calls below ignore timelineKey, so every timeline sees the one account in
            // GoogleCalendar.json.
            return Task.FromResult(new UserCredential(flow, timelineKey, new TokenResponse { AccessToken = timelineKey }));
        }

        public Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            return Task.FromResult(ReadAccount().CalendarList.Items.Select(c => new GoogleCalendarListItem { Id = c.Id, Name = c.Summary }).ToArray());
        }

        /// <summary>
        /// The chosen calendars (all when none is named) with their events that overlap the range.
        /// </summary>
        public Task<GoogleCalendarWithEvents[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            var account = ReadAccount();
            return Task.FromResult(account.CalendarList.Items
                .Where(c => calendarIds == null || calendarIds.Contains(c.Id))
                .Select(c => new GoogleCalendarWithEvents
                {
                    Id = c.Id,
                    Title = c.Summary,
                    Color = ColorHelper.ToRgb(c.BackgroundColor),
                    CalendarEvents = (account.Events.GetValueOrDefault(c.Id)?.Items ?? [])
                        .Select(e => new GoogleCalendarEvent
                        {
                            Id = e.Id,
                            Summary = e.Summary,
                            Location = e.Location,
                            Description = e.Description,
                            IsAllDay = e.Start.Date != null,
                            StartTime = ToLocalTime(e.Start),
                            EndTime = ToLocalTime(e.End)
                        })
                        .Where(e => e.StartTime < to && e.EndTime > from)
                        .ToArray()
                })
                .ToArray());
        }

        private static DateTimeOffset ToLocalTime(EventDateTime time)
        {
            return time.Date != null
                ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
                : time.DateTime.Value.ToLocalTime();
        }

        private Account ReadAccount() => JsonSerializer.Deserialize<Account>(File.ReadAllText(accountPath), new JsonSerializerOptions(JsonSerializerDefaults.Web));

        private sealed class Account
        {
            public CalendarList CalendarList { get; set; }
            public Dictionary<string, Events> Events { get; set; }
        }
    }

    public class GoogleCalendarWithEvents
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public GoogleCalendarEvent[] CalendarEvents { get; set; }
    }

    public class GoogleCalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
