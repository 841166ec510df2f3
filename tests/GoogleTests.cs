/*
 * Checks the Google Calendar plugin against a fake account that is read from a GoogleCalendar.json
 * file in a test data directory. GoogleTimeline builds that account with three calendars and their
 * events, starts a PluginHost over it, and returns a timeline under the key "ann" that shows only
 * the work and home calendars. Each test disposes its own host. The tests cover the day view
 * loader, the fetcher's ordering, the setup wizard's calendar list, and what the wizard does when
 * the account file is missing.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Tests;

public class GoogleTests
{
    /// <summary>
    /// Every event below is placed relative to this day, so the expected times follow from it
    /// wherever TestData puts it.
    /// </summary>
    private static readonly DateTime Day = TestData.Day;

    /// <summary>
    /// Timed events carry their start and end under dateTime, as a DateTimeOffset built from the
    /// DateTime.
    /// </summary>
    private static object Event(string id, string summary, DateTime start, DateTime end) => new
    {
        id, summary,
        start = new { dateTime = new DateTimeOffset(start) },
        end = new { dateTime = new DateTimeOffset(end) }
    };

    /// <summary>
    /// All-day events carry only a yyyy-MM-dd date, so they have no time of day.
    /// </summary>
    private static object AllDayEvent(string id, string summary, DateTime start, DateTime end) => new
    {
        id, summary,
        start = new { date = start.ToString("yyyy-MM-dd") },
        end = new { date = end.ToString("yyyy-MM-dd") }
    };

    /// <summary>
    /// A Google timeline that shows the work and home calendars of three.
    /// </summary>
    private static (PluginHost, GoogleCalendarTimeline) GoogleTimeline()
    {
        var account = new
        {
            calendarList = new
            {
                items = new[]
                {
                    new { id = "work", summary = "Work", backgroundColor = "#112233" },
                    new { id = "home", summary = "Home", backgroundColor = "#445566" },
                    new { id = "team", summary = "Team", backgroundColor = "#778899" }
                }
            },
            events = new Dictionary<string, object>
            {
                ["work"] = new { items = new[]
                {
                    Event("retro", "Retro", Day.AddHours(-14), Day.AddHours(-13)),
                    Event("review", "Review", Day.AddHours(-1), Day.AddHours(1)),
                    AllDayEvent("trip", "Trip", Day.AddDays(1), Day.AddDays(2))
                } },
                ["home"] = new { items = new[] { AllDayEvent("holidays", "Holidays", Day.AddDays(-1), Day.AddDays(2)) } },
                ["team"] = new { items = new[] { Event("standup", "Standup", Day.AddHours(9), Day.AddHours(10)) } }
            }
        };
        var host = new PluginHost(TestData.DataDir(("GoogleCalendar.json", account)));
        var timeline = (GoogleCalendarTimeline)TestData.NewTimeline(host, GoogleCalendarPlugin.TimelineTypeName);
        timeline.TimelineKey = "ann";
        // Team is left out, so Standup never appears even though its calendar has an event on the
        // day.
        timeline.CalendarsToShow = ["work", "home"];
        return (host, timeline);
    }

    [Fact]
    public void DayView_GivesTheShownCalendarsEventsOfTheDay()
    {
        var (host, timeline) = GoogleTimeline();
        using var _ = host;

        // The day runs from Day to Day + 1, so Retro (ending 13 hours before) is excluded. Trip,
        // which starts exactly at the end, is excluded too.
        var activities = TestData.LoadDay(host, timeline, Day, Day.AddDays(1));

        // Only two events touch the day: Review (Day − 1h to Day + 1h) and Holidays (Day − 1 to
        // Day + 2). The source id joins the calendar id and the event id with a bar.
        Assert.Equal(["work|review", "home|holidays"], activities.Select(a => a.SourceId));
        // Review is cut to the day's start: it spans Day − 1h to Day + 1h but is given as Day to
        // Day + 1h.
        Assert.Equal((new DateTimeOffset(Day), new DateTimeOffset(Day.AddHours(1))), (activities[0].StartTime, activities[0].EndTime));
        Assert.Equal((new DateTimeOffset(Day), new DateTimeOffset(Day.AddDays(1))), (activities[1].StartTime, activities[1].EndTime));
        // The group takes the calendar's summary as its name, and its color is the backgroundColor
        // hex string read as a number.
        Assert.Equal(("Work", 0x112233), (activities[0].Group.DisplayName, activities[0].Group.Color));
        Assert.Equal(("Home", 0x445566), (activities[1].Group.DisplayName, activities[1].Group.Color));
    }

    [Fact]
    public void Fetcher_GivesTheDaysNewestFirst()
    {
        var (host, timeline) = GoogleTimeline();
        using var _ = host;

        var activities = TestData.Query(host, timeline, Day.AddDays(-1), Day.AddDays(1));

        // Seven names come from five events. Holidays touches three days and Review crosses
        // midnight, so the expected list has one entry per day each touches, with the latest piece
        // first and Trip at the top.
        Assert.Equal(["Trip", "Holidays", "Holidays", "Review", "Review", "Holidays", "Retro"], activities.Select(a => a.DisplayName));
    }

    [Fact]
    public void Wizard_AuthorizeFillsTheCalendarList()
    {
        var (host, _) = GoogleTimeline();
        using var __ = host;
        var wizard = (AddGoogleCalendarTimelineViewModel)host.Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.SourceTypeName]();
        wizard.State = new TimelineEditorWizardState();
        // The view is loaded before authorizing, as the wizard expects.
        wizard.OnViewLoaded(false);

        wizard.AuthorizeCommand.Execute();

        Assert.True(wizard.CalendarListVisible);
        // The list comes from the account, so Team appears even though the timeline does not show
        // it.
        Assert.Equal(["Work", "Home", "Team"], wizard.CalendarList.Select(c => c.Name));
        Assert.True(wizard.ConnectionSuccessful);
    }

    [Fact]
    public void Wizard_EditingWhileTheCalendarListFailsShowsTheError()
    {
        // No GoogleCalendar.json is written here, so reading the account fails with
        // FileNotFoundException.
        using var host = new PluginHost(TestData.DataDir());
        var timeline = (GoogleCalendarTimeline)TestData.NewTimeline(host, GoogleCalendarPlugin.TimelineTypeName);
        timeline.TimelineKey = "ann";
        var wizard = (AddGoogleCalendarTimelineViewModel)host.Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.SourceTypeName]();
        // Because an edited timeline is set, loading the view alone asks for the calendar list.
        // The failure is caught into wizard.Error instead of being thrown.
        wizard.State = new TimelineEditorWizardState { EditedTimeline = timeline };

        wizard.OnViewLoaded(false);

        Assert.IsType<FileNotFoundException>(wizard.Error);
        Assert.False(wizard.ConnectionSuccessful);
    }
}
