/*
 * Registers one jump-list retriever and one title retriever as singletons, handing the title
 * retriever that same jump-list instance. The title retriever is registered both as
 * IDocumentRetreiver and as its own type, so both resolve to one object, the one CustomTitlePlugin
 * receives and disposes.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        CustomTitleRetreiver customTitleRetreiver; 

        JumpListRecentFileRetriever jumpListRecentFileRetriever = new();

        services.AddSingleton(jumpListRecentFileRetriever);
         
        customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);

        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        services.AddSingleton(customTitleRetreiver);
    }

}
