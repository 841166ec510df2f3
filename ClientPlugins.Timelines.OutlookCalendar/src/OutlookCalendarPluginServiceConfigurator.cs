/*
 * Registers the plugin's day-view loader and activity fetcher as singletons, and the wizard view
 * model, with the service collection.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            // Transient, so every resolution gets a new view model instance.
            services.AddTransient<Wizard.AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
