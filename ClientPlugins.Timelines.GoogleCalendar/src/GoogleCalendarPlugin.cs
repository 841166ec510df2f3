/*
 * Registers the Google Calendar timeline with the host when the plugin is constructed. One block
 * sets up the timeline type and factories for its timelines and entities; the other sets up the
 * source type with its add-timeline view model, activity fetcher and day view loader. Both
 * registries are keyed by the same string.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	[Plugin]
	public class GoogleCalendarPlugin
	{
		/// <summary>
		/// The timeline type and the source type both take their display name from this translation
		/// key.
		/// </summary>
		const string nameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

		/// <summary>
		/// Shares its value with TimelineTypeName.
		/// </summary>
		public const string SourceTypeName = "ManicTime/GoogleCalendar";

		public const string TimelineTypeName = "ManicTime/GoogleCalendar";

		public GoogleCalendarPlugin(
			ITranslator translator,
			ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			PluginContext pluginContext,
			GoogleCalendarDayViewLoader loader,
			Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
			GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
		{
			{
				// Multiple instances are allowed so a user can add one timeline per account.
				TimelineType timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(nameTranslationKey))
					.WithAllowMultipleInstances(true);
				// Each timeline this factory creates reuses the single timelineType built above.
				timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
				timelineTypeRegistry.RegisterTimeline(timelineType);
				timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());
			}

			{
				// The name is passed as a lambda, so the translation is looked up only when the
				// name is requested.
				sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(nameTranslationKey), 7)
					.WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
				// A factory is registered rather than an instance, so a view model can be created
				// for each request.
				sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
				sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
				sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
			}
		}
	}
}
