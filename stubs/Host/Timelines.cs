// Host stand-in: the timeline, activity and registry types of the desktop program that loads the
// plug-ins. The program itself is not here; these hold what the plug-ins call and nothing more.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class Timeline
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            DisplayName = getDefaultDisplayName(this);
        }

        public TimelineType TimelineType { get; }
        public ConcurrentDictionary<string, object> Properties { get; } = new();
        public string DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string TimelineKey { get; set; }
        public object Timestamp { get; set; }

        public T GetPropertyValueOrDefault<T>(string key)
        {
            return Properties.TryGetValue(key, out var value) && value is T typed ? typed : default;
        }
    }

    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(string spec, string typeName, Func<string> getDisplayName)
        {
            TypeName = typeName;
            this.getDisplayName = getDisplayName;
        }

        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : Activity;
    }

    /// <summary>
    /// The one registry behind the four registry and factory interfaces, keyed by type name.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline => TimelineFactories[timelineTypeName] = createTimeline;
        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : Activity => EntityFactories[timelineTypeName] = createEntity;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.TypeName] = sourceType;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) => AddTimelineViewModelFactories[sourceTypeName] = createViewModel;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher) => ActivityFetchers[sourceTypeName] = activityFetcher;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader) => DayViewLoaders[sourceTypeName] = dayViewLoader;

        public Timeline Create(string timelineTypeName, string sourceTypeName)
        {
            var timeline = TimelineFactories[timelineTypeName]();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            return typeof(T) == typeof(Group) ? new Group() as T : (T)(object)EntityFactories[timeline.TimelineType.TypeName]();
        }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        public SourceType(string typeName, Func<string> getTitle, int order)
        {
            TypeName = typeName;
            GetTitle = getTitle;
            Order = order;
        }

        public string TypeName { get; }
        public Func<string> GetTitle { get; }
        public int Order { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string icon32Path) { Icon32Path = icon32Path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader);
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public Group Group { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }
}
