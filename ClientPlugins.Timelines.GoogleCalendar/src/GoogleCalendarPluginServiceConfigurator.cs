/*
 * Registers the Google Calendar plugin's services with the dependency-injection container. The
 * calendar service is built here from the plugin's content directory, the loader, importer and
 * fetcher are shared singletons, and the wizard view model is transient.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
	{
		readonly PluginContext pluginContext;

		public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
		{
			this.pluginContext = pluginContext;
		}

		public void ConfigureServices(IServiceCollection services)
		{
			// One instance is created right away, and the container gives it to every consumer,
			// such as GoogleCalendarImporter's constructor.
			services.AddSingleton(
				new GoogleCalendarService(
					pluginContext.ContentDir));
			services.AddSingleton<GoogleCalendarDayViewLoader>();
			services.AddSingleton<GoogleCalendarImporter>();
			services.AddSingleton<GoogleCalendarActivityFetcher>();
			// Transient, so each resolution yields a new view model.
			services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
		}
	}
}
