/*
 * Registers the Exchange calendar timeline type and source type with ManicTime when the plug-in is
 * constructed. The timeline side supplies a factory for new ExchangeCalendarTimeline instances and
 * makes SingleGroupActivity the activity entity type. The source side wires the add-timeline
 * wizard, the activity fetcher and the day view loader, all keyed on the source type name. Every
 * registration happens inside the constructor, so the injected registries must be ready when the
 * plug-in is created.
 */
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
    /// The translation key of the plug-in's name; the registrations use the type names of
    /// ExchangeCalendarLoaderPluginConstants.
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
            // Multiple instances let a user add several calendar timelines; the name is a lambda,
            // so it is translated each time it is read.
            TimelineType timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(ExchangeCalendarPluginName))
                .WithAllowMultipleInstances(true);
            // A stored timeline is matched on the plugin constants, so they must not change.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Activity entities created for this timeline type are SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
        }

        {
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description"), 5)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("pack://application:,,,/Finkit.ManicTime.Client.Everything;component/Sources/Mail32.svg")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.GetDescription")));
            // The wizard view model comes from the injected factory, which resolves a transient,
            // so each add dialog gets its own instance.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);

            // The loader and fetcher are singletons, so every timeline of this source type shares
            // them.
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
        }
    }
}
