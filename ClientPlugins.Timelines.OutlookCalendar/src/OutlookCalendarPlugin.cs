/*
 * Registers this plugin's timeline type and source type with the host, doing all of its work in
 * the constructor. The first block defines the timeline type and how timelines and their entities
 * are built. The second wires the source type to its add-timeline view model, activity fetcher and
 * day-view loader, all keyed by the same string.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string resourceId = "ManicTime.Plugin.OutlookCalendar.Name";
        /// <summary>
        /// Source and timeline type share one string; changing either alters how stored timelines
        /// are matched to this plugin.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            {
                // Multiple instances are allowed, so several timelines of this type can coexist.
                TimelineType timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(resourceId))
                    .WithAllowMultipleInstances(true);
                // Each new timeline gets the type name as both its type and generic type name, and
                // takes its default display name from the translated type name.
                timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
                timelineTypeRegistry.RegisterTimeline(timelineType);
                timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());
            }

            {
                // The display name is supplied as a delegate rather than a fixed string.
                sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(resourceId), 6));
                // Passing the factory rather than an instance lets each request get a new view
                // model, since it is registered as transient.
                sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
                sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
                sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            }
        }
    }
}
