/*
 * Checks the Outlook calendar plugin in a test run where Outlook cannot be reached. The day view
 * and the wizard must surface that failure, and the wizard must still build a timeline once a
 * calendar list is supplied. It also checks how OutlookGroups picks a group from an item's
 * category string and maps Outlook color numbers.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Tests;

public class OutlookTests
{
    [Fact]
    public void DayView_WhereOutlookCannotBeReached_ReportsTheError()
    {
        using var host = new PluginHost(TestData.DataDir());
        var timeline = (OutlookCalendarTimeline)TestData.NewTimeline(host, OutlookCalendarPlugin.TimelineTypeName);
        timeline.OutlookCalendars.Add(new OutlookCalendar { Name = "Calendar" });

        // The loader lets the connection failure escape instead of returning an empty day.
        Assert.ThrowsAny<Exception>(() => TestData.LoadDay(host, timeline, TestData.Day, TestData.Day.AddDays(1)));
    }

    [Fact]
    public void Groups_FollowTheFirstCategoryElseTheCalendarsDefault()
    {
        var red = new Group { DisplayName = "Red" };
        var groups = new OutlookGroups { red, new Group { DisplayName = "Blue" } };
        var firstCalendar = new Group { DisplayName = "Calendar" };
        var secondCalendar = new Group { DisplayName = "Shared" };
        groups.SetDefaultGroup(firstCalendar);
        // A second default replaces the first, so firstCalendar is never kept in the collection.
        groups.SetDefaultGroup(secondCalendar);

        // The category string is comma-separated, and only its first entry, "Red", decides the
        // group.
        Assert.Same(red, groups.GetGroup("Red, Blue"));
        // An unknown category and an empty string both fall back to the latest default.
        Assert.Same(secondCalendar, groups.GetGroup("Green"));
        Assert.Same(secondCalendar, groups.GetGroup(""));
        Assert.DoesNotContain(firstCalendar, groups);
        Assert.Equal(0x18752E, OutlookGroups.MapOutlookColorToColor(25));
        // Color numbers are accepted up to 25 and rejected from 26.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public async Task Wizard_WhereOutlookCannotBeReached_ShowsTheErrorAndRefusesNext()
    {
        using var host = new PluginHost(TestData.DataDir());
        var wizard = (AddOutlookCalendarSourceTimelineViewModel)host.Registry.AddTimelineViewModelFactories[OutlookCalendarPlugin.SourceTypeName]();
        wizard.State = new TimelineEditorWizardState();

        // Loading the view records the connection failure in wizard.Error instead of throwing.
        wizard.OnViewLoaded(false);

        Assert.NotNull(wizard.Error);
        Assert.Empty(wizard.CalendarList);
        // With no calendars listed, moving on is refused and no timeline is added to the wizard
        // state.
        Assert.False(await wizard.CanMoveToNextPage());
        Assert.Empty(wizard.State.Timelines);

        // Supplying a checked calendar by hand stands in for the list Outlook would give.
        wizard.CalendarList = [new OutlookCalendarModelItem { OutlookCalendarFolder = new OutlookCalendarFolder { Name = "Mail\\Calendar", Id = "id1" }, IsChecked = true }];
        wizard.UseCategories = true;
        // Moving on now succeeds and builds one timeline, copying the calendar's name and id and
        // the UseCategories choice into it.
        Assert.True(await wizard.CanMoveToNextPage());
        var timeline = Assert.IsType<OutlookCalendarTimeline>(Assert.Single(wizard.State.Timelines));
        Assert.Equal(OutlookCalendarPlugin.SourceTypeName, timeline.SourceTypeName);
        Assert.True(timeline.UseCategories);
        Assert.Equal(("Mail\\Calendar", "id1"), (timeline.OutlookCalendars.Single().Name, timeline.OutlookCalendars.Single().OutlookCalendarId));
    }
}
