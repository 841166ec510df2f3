using System.Text.Json;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

// Tests change the process's environment and standard error, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public static class TestData
{
    public static readonly DateTime Day = new(2026, 12, 15);

    public static int DayNumber(DateTime date) => (date - DateTime.MinValue).Days;

    public static string Json(object value) => JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    /// <summary>
    /// A new data folder holding the given files.
    /// </summary>
    public static string DataDir(params (string name, object content)[] files)
    {
        var dir = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (var (name, content) in files)
            File.WriteAllText(Path.Combine(dir, name), content as string ?? Json(content));
        return dir;
    }

    public static Timeline NewTimeline(PluginHost host, string typeName) => host.Registry.Create(typeName, typeName);

    /// <summary>
    /// One timeline's day through the loader registered for its source type, as the host loads it;
    /// the error the loader reports is thrown.
    /// </summary>
    public static Activity[] LoadDay(PluginHost host, Timeline timeline, DateTime from, DateTime to)
    {
        var loaded = new TaskCompletionSource<Activity[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to, (results, error) =>
        {
            if (error != null)
                loaded.TrySetException(error);
            else if (results[timeline] != null)
                loaded.TrySetResult(results[timeline].Activities);
        });
        return loaded.Task.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    public static Activity[] Query(PluginHost host, Timeline timeline, DateTime first, DateTime last)
    {
        return host.Registry.ActivityFetchers[timeline.SourceTypeName].Enumerate(timeline, DayNumber(first), DayNumber(last), null, default).ToArray();
    }
}
