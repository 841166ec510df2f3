// Host stand-in: plug-in attributes, the plug-in context, translations, help topics and the loader
// (PluginHost) that plays the host program's part in starting the plug-ins.
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>
    /// The host's translations are not here: a key translates to itself.
    /// </summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = nameof(HelpAddExchangeTimeline);
        public const string HelpAddGoogleTimeline = nameof(HelpAddGoogleTimeline);
        public const string AuthenticationIssues = nameof(AuthenticationIssues);
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => new Translator().GetTranslation(key);
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public string Spec { get; init; }
        public string AssemblyDir { get; init; }
        public string ContentDir { get; init; }
    }

    /// <summary>
    /// Loads the plug-ins as the host does: finds the configurators and [Plugin] classes in the
    /// assemblies of the program's folder that use the host, lets the configurators register their
    /// services beside the host's, registers a Func&lt;T&gt; for each service and creates the plug-ins.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        private readonly ServiceProvider services;

        public PluginHost(string dataDir)
        {
            var context = new PluginContext { Spec = typeof(PluginHost).Assembly.GetName().Name, AssemblyDir = AppContext.BaseDirectory, ContentDir = dataDir };
            Settings = new GlobalAppSettings(dataDir);
            var collection = new ServiceCollection();
            collection.AddSingleton(context);
            collection.AddSingleton(Settings);
            collection.AddSingleton<ITimelineTypeRegistry>(Registry);
            collection.AddSingleton<ISourceTypeRegistry>(Registry);
            collection.AddSingleton<ITimelineFactory>(Registry);
            collection.AddSingleton<ITimelineEntityFactory>(Registry);
            collection.AddSingleton<ITranslator, Translator>();
            collection.AddSingleton<IPE>();
            collection.AddSingleton<TimelinesMessageClient>();

            var types = FindPluginAssemblies().SelectMany(LoadableTypes).Where(t => t.IsClass && !t.IsAbstract).ToArray();
            foreach (var type in types.Where(typeof(IServiceConfigurator).IsAssignableFrom))
            {
                var withContext = type.GetConstructor([typeof(PluginContext)]);
                var configurator = (IServiceConfigurator)(withContext != null ? withContext.Invoke([context]) : Activator.CreateInstance(type));
                configurator.ConfigureServices(collection);
            }

            var createFactory = typeof(PluginHost).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var serviceType in collection.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct().ToArray())
                collection.AddSingleton(typeof(Func<>).MakeGenericType(serviceType), sp => createFactory.MakeGenericMethod(serviceType).Invoke(null, [sp]));

            services = collection.BuildServiceProvider();
            Plugins = types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
                .Select(t => ActivatorUtilities.CreateInstance(services, t)).ToArray();
            DocumentRetrievers = services.GetServices<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0).ToArray();
        }

        public TimelineRegistry Registry { get; } = new();
        public GlobalAppSettings Settings { get; }
        public IReadOnlyList<object> Plugins { get; }
        public IReadOnlyList<IDocumentRetreiver> DocumentRetrievers { get; }

        public T Get<T>() => services.GetRequiredService<T>();

        public void Dispose()
        {
            foreach (var plugin in Plugins.OfType<IDisposable>())
                plugin.Dispose();
            services.Dispose();
        }

        private static Func<T> CreateFactory<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

        private static IEnumerable<Assembly> FindPluginAssemblies()
        {
            var hostName = typeof(PluginHost).Assembly.GetName().Name;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                if (assembly.GetReferencedAssemblies().Any(a => a.Name == hostName))
                    yield return assembly;
            }
        }

        /// <summary>
        /// Types whose base class lives in the desktop UI framework cannot load where that
        /// framework is missing; the rest of the assembly still can.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
