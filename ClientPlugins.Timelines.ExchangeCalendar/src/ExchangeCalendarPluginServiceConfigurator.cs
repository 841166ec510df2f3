/*
 * Registers the calendar services as singletons, so the fetcher, loader and credentials are
 * shared, and registers the add-timeline view model as transient.
 */
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        // Transient, so each wizard that is opened gets a fresh view model.
        services.AddTransient<Wizard.AddExchangeCalendarSourceTimelineViewModel>();
    }
}
