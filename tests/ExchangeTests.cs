/*
 * Checks the Exchange calendar plug-in's two ways of reaching a calendar. For Office 365, the
 * Office365Calendar classes read Office365Calendar.json from the host's data folder. For a mail
 * server, an EwsStandInServer serves mailbox.json over loopback HTTP. Each test starts a
 * PluginHost, makes a timeline of the plug-in's type and puts credentials on it. It then loads a
 * day view or queries the fetcher, checking names, times, groups or the error.
 */
using System.Net;
using System.Net.Sockets;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Tests;

public class ExchangeTests
{
    private static readonly DateTime Day = TestData.Day;

    /// <summary>
    /// The camelCase names fit the web-default JSON reading of CalendarItem, with location and the
    /// times nested as its types expect.
    /// </summary>
    private static object Meeting(string id, string subject, bool isAllDay, DateTime start, DateTime end, string location = null, string[] categories = null) => new
    {
        id, subject, isAllDay, categories,
        location = new { displayName = location },
        start = new { dateTime = start },
        end = new { dateTime = end }
    };

    /// <summary>
    /// An Office 365 timeline whose token is valid for hours and which chose the work and home
    /// calendars of three.
    /// </summary>
    private static (PluginHost, ExchangeCalendarTimeline) Office365Timeline()
    {
        // The mailbox's zone is the local one, so item times convert unchanged and the expected
        // values can be built from Day directly.
        var mailbox = new
        {
            timeZone = TimeZoneInfo.Local.Id,
            calendars = new[]
            {
                new { id = "work", name = "Work", color = "#112233", isDefault = true, items = new[]
                {
                    Meeting("retro", "Retro", false, Day.AddHours(-14), Day.AddHours(-13)),
                    Meeting("review", "Review", false, Day.AddHours(-1), Day.AddHours(1), "Room 1", ["A", "B"]),
                    Meeting("holiday", "Holiday", true, Day, Day.AddDays(1)),
                    Meeting("trip", "Trip", true, Day.AddDays(1), Day.AddDays(2)),
                    Meeting("planning", "Planning", false, Day.AddDays(1).AddHours(10), Day.AddDays(1).AddHours(11))
                } },
                new { id = "home", name = "Home", color = "#445566", isDefault = false, items = new[] { Meeting("dentist", "Dentist", false, Day.AddHours(9), Day.AddHours(10)) } },
                new { id = "team", name = "Team", color = "#778899", isDefault = false, items = new[] { Meeting("standup", "Standup", false, Day.AddHours(9), Day.AddHours(10)) } }
            }
        };
        var host = new PluginHost(TestData.DataDir(("Office365Calendar.json", mailbox)));
        var timeline = (ExchangeCalendarTimeline)TestData.NewTimeline(host, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
        // Without a token the Office365Calendar classes throw UnauthorizedAccessException.
        timeline.AccessToken = "token";
        timeline.ValidUntilUtc = DateTimeOffset.UtcNow.AddHours(5).ToString("o");
        timeline.SerializedTokenCache = [];
        // The team calendar is not chosen, so its standup must never appear.
        timeline.SelectedCalendars = ["work", "home"];
        return (host, timeline);
    }

    [Fact]
    public void Office365DayView_GivesTheChosenCalendarsMeetingsOfTheDay()
    {
        var (host, timeline) = Office365Timeline();
        using var _ = host;

        // Over Day to Day+1, three items drop out: retro ends before the range, trip starts
        // exactly at its end and planning starts later.
        var activities = TestData.LoadDay(host, timeline, Day, Day.AddDays(1));

        // Names are the subject, then the location in parentheses, then the categories in brackets
        // joined by a comma and a space.
        Assert.Equal(["Review(Room 1)[A, B]", "Holiday", "Dentist"], activities.Select(a => a.DisplayName));
        var review = activities[0];
        // Review runs from an hour before Day to an hour after, so it is clipped to start at Day.
        Assert.Equal((new DateTimeOffset(Day), new DateTimeOffset(Day.AddHours(1)), true), (review.StartTime, review.EndTime, review.IsActive));
        // The group is the calendar: its name, with the colour #112233 read as the number
        // 0x112233.
        Assert.Equal(("Work", 0x112233), (review.Group.DisplayName, review.Group.Color));
        var holiday = activities[1];
        // An all-day item spans the whole day and is inactive.
        Assert.Equal((new DateTimeOffset(Day), new DateTimeOffset(Day.AddDays(1)), false), (holiday.StartTime, holiday.EndTime, holiday.IsActive));
        Assert.Equal(("Home", 0x445566), (activities[2].Group.DisplayName, activities[2].Group.Color));
    }

    [Fact]
    public void Office365Fetcher_GivesTheDaysNewestFirst()
    {
        var (host, timeline) = Office365Timeline();
        using var _ = host;

        // Items on Day+1 come back, so the last day of this query is included.
        var activities = TestData.Query(host, timeline, Day.AddDays(-1), Day.AddDays(1));

        // Review spans midnight, so it comes once for each day. The list runs from the latest end
        // to the earliest: trip, then planning (ends Day+1 11:00) and holiday (ends Day+1). Then
        // dentist (10:00), review's part on Day (01:00), its part on Day-1 (ends at midnight) and
        // retro.
        Assert.Equal(["Trip", "Planning", "Holiday", "Dentist", "Review(Room 1)[A, B]", "Review(Room 1)[A, B]", "Retro"], activities.Select(a => a.DisplayName));
        // The second review is the part on Day-1, starting an hour before Day.
        Assert.Equal(new DateTimeOffset(Day.AddHours(-1)), activities[5].StartTime);
    }

    [Fact]
    public void DayView_WithNeitherLoginNorToken_ReportsTheError()
    {
        using var host = new PluginHost(TestData.DataDir());
        var timeline = TestData.NewTimeline(host, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);

        // Any exception type passes; only its message is checked.
        var error = Assert.ThrowsAny<Exception>(() => TestData.LoadDay(host, timeline, Day, Day.AddDays(1)));
        Assert.Equal("Error while authenticating", error.Message);
    }

    /// <summary>
    /// A mail-server timeline read from the EWS stand-in server on a free loopback port.
    /// </summary>
    private static Activity[] LoadMailServerDay(string password)
    {
        var mailbox = new
        {
            user = "ann",
            password = "secret",
            items = new[]
            {
                new { id = "review", subject = "Review", location = "Room 1", categories = new[] { "A", "B" }, start = new DateTimeOffset(Day.AddHours(-1)), end = new DateTimeOffset(Day.AddHours(1)), isAllDay = false },
                new { id = "holiday", subject = "Holiday", location = (string)null, categories = (string[])null, start = new DateTimeOffset(Day), end = new DateTimeOffset(Day.AddDays(1)), isAllDay = true },
                new { id = "planning", subject = "Planning", location = (string)null, categories = (string[])null, start = new DateTimeOffset(Day.AddHours(34)), end = new DateTimeOffset(Day.AddHours(35)), isAllDay = false }
            }
        };
        var dataDir = TestData.DataDir(("mailbox.json", mailbox));
        // Port 0 lets the system pick a free port, which is read and then released so the server
        // can take it.
        var freePort = new TcpListener(IPAddress.Loopback, 0);
        freePort.Start();
        var port = ((IPEndPoint)freePort.LocalEndpoint).Port;
        freePort.Stop();
        using var server = EwsStandInServer.Start(port, Path.Combine(dataDir, "mailbox.json"));
        // This variable points the plug-in at the local server. It is shared by the whole test
        // process, so finally clears it.
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", $"http://127.0.0.1:{port}/EWS/Exchange.asmx");
        try
        {
            using var host = new PluginHost(dataDir);
            var timeline = TestData.NewTimeline(host, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
            // The mailbox accepts only ann with secret.
            timeline.Properties["User"] = "ann";
            timeline.Properties["Password"] = password;
            // Planning, at Day+34h, falls outside Day to Day+1.
            return TestData.LoadDay(host, timeline, Day, Day.AddDays(1));
        }
        finally
        {
            Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", null);
        }
    }

    [Fact]
    public void MailServerDayView_GivesTheDaysItemsInOneGroup()
    {
        var activities = LoadMailServerDay("secret");

        Assert.Equal(["Review(Room 1)[A, B]", "Holiday"], activities.Select(a => a.DisplayName));
        // A mail-server timeline puts every item in one Exchange Calendar group, where Office 365
        // gives each calendar its own group.
        Assert.All(activities, a => Assert.Equal("Exchange Calendar", a.Group.DisplayName));
        // As with Office 365, review is clipped to start at Day and the all-day holiday is
        // inactive.
        Assert.Equal((new DateTimeOffset(Day), new DateTimeOffset(Day.AddHours(1)), true), (activities[0].StartTime, activities[0].EndTime, activities[0].IsActive));
        Assert.Equal((new DateTimeOffset(Day), new DateTimeOffset(Day.AddDays(1)), false), (activities[1].StartTime, activities[1].EndTime, activities[1].IsActive));
    }

    [Fact]
    public void MailServerDayView_WithAWrongPassword_ReportsTheError()
    {
        // A password other than secret gets a 401 from the server, which reaches the test as an
        // HttpRequestException carrying that status.
        var error = Assert.Throws<HttpRequestException>(() => LoadMailServerDay("wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }
}
