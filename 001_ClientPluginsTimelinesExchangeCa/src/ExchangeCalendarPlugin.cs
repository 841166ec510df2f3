using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// One key serves as the timeline type name, the source type name and the translation key,
    /// which ties the registrations together.
    /// </summary>
    private const string ExchangeCalendarPluginName = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        {
            // Multiple instances are allowed so a user can add one timeline per account.
            TimelineType timelineType = new(pluginContext.Spec, ExchangeCalendarPluginName, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Name"))
                .WithAllowMultipleInstances(true);
            // The two type strings passed here are the same values as the plugin constants; a
            // stored timeline is matched on them, so they must not change.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarPluginName, () => new ExchangeCalendarTimeline(timelineType, "ManicTime/ExchangeCalendar", "ManicTime/ExchangeCalendar", t => t.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Activities on this timeline are single-group activities, which matches one group per
            // calendar.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarPluginName, () => new SingleGroupActivity());
        }

        {
            // The number passed after the description is given to the source type as its ordering
            // value.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarPluginName, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description"), 5)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("pack://application:,,,/Finkit.ManicTime.Client.Everything;component/Sources/Mail32.svg")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.GetDescription")));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarPluginName, createAddExchangeCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarPluginName, exchangeCalendarActivityFetcher);

            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarPluginName, loader);
        }
    }
}
