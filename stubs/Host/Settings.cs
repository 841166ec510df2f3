// Host stand-in: the program's settings, read from settings.json in the data folder.
using System.IO;
using System.Text.Json;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        string DataDir();
        TimeSpan GetDayStartShift();
        T Get<T>(string key);
    }

    public class GlobalAppSettings
    {
        private readonly string dataDir;

        public GlobalAppSettings(string dataDir)
        {
            this.dataDir = dataDir;
        }

        /// <summary>
        /// Every snapshot reads settings.json afresh, so the arguments change nothing here.
        /// </summary>
        public IGlobalAppSettingsSnapshot GetSnapshot(object owner = null, bool refresh = false) => new Snapshot(dataDir);

        /// <summary>
        /// The stand-in raises no change while it runs: the subscriber reads the snapshot it is given at start.
        /// </summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged) => new Subscription();

        private sealed class Subscription : IDisposable
        {
            public void Dispose()
            {
            }
        }

        private sealed class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly string dataDir;
            private readonly JsonElement settings;

            public Snapshot(string dataDir)
            {
                this.dataDir = dataDir;
                var path = Path.Combine(dataDir, "settings.json");
                settings = File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)).RootElement : default;
            }

            public string DataDir() => dataDir;

            public TimeSpan GetDayStartShift() => Get<TimeSpan?>("DayStartShift") ?? TimeSpan.Zero;

            public T Get<T>(string key)
            {
                return settings.ValueKind == JsonValueKind.Object && settings.TryGetProperty(key, out var value) ? value.Deserialize<T>() : default;
            }
        }
    }
}
