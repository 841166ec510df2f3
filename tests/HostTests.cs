/*
 * Starts a PluginHost over an empty data directory and checks what the plugins register in it.
 * Each calendar plugin must register its timeline type, source type, day view loader, activity
 * fetcher and wizard factory. The two document plugins must add their retrievers.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Plugins.CustomTitle;
using Plugins.MsProject;

namespace Tests;

public class HostTests
{
    /// <summary>
    /// One row per calendar plugin, giving its type names and the classes the registry must hand
    /// back for them.
    /// </summary>
    [Theory]
    [InlineData(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName, typeof(ExchangeCalendarTimeline), typeof(ExchangeCalendarDayViewLoader), typeof(ExchangeCalendarActivityFetcher))]
    [InlineData(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName, typeof(GoogleCalendarTimeline), typeof(GoogleCalendarDayViewLoader), typeof(GoogleCalendarActivityFetcher))]
    [InlineData(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName, typeof(OutlookCalendarTimeline), typeof(OutlookCalendarDayViewLoader), typeof(OutlookCalendarActivityFetcher))]
    public void CalendarPlugins_RegisterTheirTimelineAndSourceTypes(string timelineTypeName, string sourceTypeName, Type timelineClass, Type loaderClass, Type fetcherClass)
    {
        using var host = new PluginHost(TestData.DataDir());
        var registry = host.Registry;

        // Users can add several timelines of each calendar type.
        Assert.True(registry.TimelineTypes[timelineTypeName].AllowMultipleInstances);
        var timeline = TestData.NewTimeline(host, timelineTypeName);
        Assert.IsType(timelineClass, timeline);
        Assert.Equal(timelineTypeName, timeline.TimelineType.TypeName);
        // The registry must be able to create an Activity for this timeline.
        Assert.NotNull(registry.Create<Finkit.ManicTime.Plugins.Activities.Activity>(timeline));
        Assert.True(registry.SourceTypes.ContainsKey(sourceTypeName));
        // Loaders, fetchers and wizard factories are keyed by the source type name, not the
        // timeline type name.
        Assert.IsType(loaderClass, registry.DayViewLoaders[sourceTypeName]);
        Assert.IsType(fetcherClass, registry.ActivityFetchers[sourceTypeName]);
        // The factory is called, so a wizard is actually built and not just registered.
        Assert.NotNull(registry.AddTimelineViewModelFactories[sourceTypeName]());
    }

    [Fact]
    public void DocumentPlugins_RegisterTheirRetrievers()
    {
        using var host = new PluginHost(TestData.DataDir());

        Assert.Contains(host.DocumentRetrievers, r => r is CustomTitleRetreiver);
        Assert.Contains(host.DocumentRetrievers, r => r is MsProjectRetriever);
    }
}
