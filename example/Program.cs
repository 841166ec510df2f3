// The start: plays the host program's part through the host stand-in's plug-in loader.
//   dotnet run --project example -- <data folder> plugins
//   dotnet run --project example -- <data folder> day <timelines.json> <yyyy-MM-dd>
//   dotnet run --project example -- <data folder> query <timelines.json> <first yyyy-MM-dd> <last yyyy-MM-dd>
//   dotnet run --project example -- <data folder> document <process> <window title> [process id]
using System.Globalization;
using System.Text.Json;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// At least the data folder and a command are needed. Usage errors exit with 2 and success exits
// with 0.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <data folder> plugins | day <timelines.json> <yyyy-MM-dd> | query <timelines.json> <first day> <last day> | document <process> <window title> [process id]");
    return 2;
}

// The data folder is made absolute first, and the host is disposed when the program ends.
using var host = new PluginHost(Path.GetFullPath(args[0]));
var registry = host.Registry;
// Read once; the day command uses it to turn a day number into that day's start and end.
var dayStartShift = host.Settings.GetSnapshot().GetDayStartShift();
switch (args[1])
{
    // Lists what the loaded plug-ins registered, under one heading per kind.
    case "plugins":
        Print("timeline types", registry.TimelineTypes.Keys);
        Print("source types", registry.SourceTypes.Keys);
        Print("day view loaders", registry.DayViewLoaders.Select(p => $"{p.Key}: {p.Value.GetType().FullName}"));
        Print("activity fetchers", registry.ActivityFetchers.Select(p => $"{p.Key}: {p.Value.GetType().FullName}"));
        Print("wizard factories", registry.AddTimelineViewModelFactories.Keys);
        Print("document retrievers", host.DocumentRetrievers.Select(r => r.GetType().FullName));
        break;
    case "day":
        // The day command takes the timelines file and then one date.
        var day = Day(args[3]);
        foreach (var timeline in ReadTimelines(args[2]))
        {
            // A source type with no registered loader throws KeyNotFoundException below, outside
            // the catch in PrintActivities, and ends the run. Continuations run asynchronously, so
            // completing the task from the loader's callback does not run waiting code on the
            // loader's thread.
            var loaded = new TaskCompletionSource<Activity[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A loader may first report that it started, with no result and no error.
            registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp },
                WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift),
                (results, error) =>
                {
                    // An error or a non-null result completes the task. Whichever comes first
                    // wins, because later TrySet calls do nothing.
                    if (error != null)
                        loaded.TrySetException(error);
                    else if (results[timeline] != null)
                        loaded.TrySetResult(results[timeline].Activities);
                });
            // Waits at most one minute. A loader that never reports gives a TimeoutException,
            // which is printed as the timeline's error.
            PrintActivities(timeline, () => loaded.Task.WaitAsync(TimeSpan.FromMinutes(1)).GetAwaiter().GetResult());
        }
        break;
    case "query":
        // ToArray inside the lambda makes the lazy fetcher run within PrintActivities, so its
        // exceptions are printed. No query text is passed, and the node behavior is the default.
        foreach (var timeline in ReadTimelines(args[2]))
            PrintActivities(timeline, () => registry.ActivityFetchers[timeline.SourceTypeName].Enumerate(timeline, Day(args[3]), Day(args[4]), null, default).ToArray());
        break;
    case "document":
        // The process id is optional; a non-numeric one makes int.Parse throw before any retriever
        // runs.
        var application = new ApplicationInfo { ProcessName = args[2], WindowTitle = args[3], ProcessId = args.Length > 4 ? int.Parse(args[4]) : null };
        foreach (var retriever in host.DocumentRetrievers)
        {
            // Each retriever is asked on its own, so one that throws does not stop the others.
            try
            {
                var document = retriever.GetDocument(application);
                Console.WriteLine($"{retriever.GetType().Name}: " + (document == null ? "nothing" : $"{document.DocumentGroupName} | {document.DocumentName} | {document.DocumentType}"));
            }
            catch (Exception e)
            {
                Console.WriteLine($"{retriever.GetType().Name}: error: {e.Message}");
            }
        }
        break;
    default:
        Console.Error.WriteLine($"unknown command: {args[1]}");
        return 2;
}
return 0;

// A day counts whole days since DateTime.MinValue, so the second day of year 1 gives 1. Any other
// date format throws FormatException.
static int Day(string date) => (DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture) - DateTime.MinValue).Days;

static void Print(string heading, IEnumerable<string> lines)
{
    Console.WriteLine(heading + ":");
    foreach (var line in lines)
        Console.WriteLine("  " + line);
}

static void PrintActivities(Timeline timeline, Func<Activity[]> load)
{
    Console.WriteLine($"{timeline.DisplayName}:");
    try
    {
        // An activity with no group prints an empty first column, and times are shown in local
        // time.
        foreach (var a in load())
            Console.WriteLine($"  {a.Group?.DisplayName} | {a.StartTime.ToLocalTime():yyyy-MM-dd HH:mm} | {a.EndTime.ToLocalTime():yyyy-MM-dd HH:mm} | {a.DisplayName} | {(a.IsActive ? "active" : "inactive")}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"  error: {e.GetType().Name}: {e.Message}");
    }
}

// Each timeline of the file is made through its type's registered factory. A property goes through
// the timeline's public property of that name where it has one, else into Properties (strings as strings).
List<Timeline> ReadTimelines(string path)
{
    // Web defaults match names without regard to case and accept quoted numbers when a value is
    // deserialized into a typed property.
    var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    var timelines = new List<Timeline>();
    foreach (var entry in JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateArray())
    {
        var type = entry.GetProperty("type").GetString();
        // sourceType is optional and defaults to the timeline type.
        var timeline = registry.Create(type, entry.TryGetProperty("sourceType", out var sourceType) ? sourceType.GetString() : type);
        if (entry.TryGetProperty("name", out var name))
            timeline.DisplayName = name.GetString();
        if (entry.TryGetProperty("properties", out var properties))
        {
            foreach (var property in properties.EnumerateObject())
            {
                var member = timeline.GetType().GetProperty(property.Name);
                // GetProperty matches names case-sensitively, so a name written in another case
                // goes into Properties. A value that does not fit the property's type throws
                // JsonException, which is not caught and ends the run. Values that are not strings
                // are cloned, so they stay usable after the parsed document is gone.
                if (member?.CanWrite == true)
                    member.SetValue(timeline, property.Value.Deserialize(member.PropertyType, options));
                else
                    timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
            }
        }
        timelines.Add(timeline);
    }
    return timelines;
}
