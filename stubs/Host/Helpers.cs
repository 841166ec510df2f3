// Host stand-in: the helpers of the desktop program that the plug-ins call (day shifting, colours,
// threads, logging, files, COM, the stored-password service and the timeline store).
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>
    /// A day number counts the days since 0001-01-01; a shifted day starts at its date plus the shift.
    /// </summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int day, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(day) + dayStartShift;

        public static DateTime AsEndDateTime(int day, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(day + 1) + dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(DateTime time) => time;

        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionHelper
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) => Describe(displayName, description);

        public static string GetPluginDetailsDescription(this string displayName, string description) => Describe(displayName, description);

        private static string Describe(string displayName, string description)
        {
            return string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>
    /// The program's log: standard error.
    /// </summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"error: {exception.GetType().Name}: {exception.Message}");

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    /// <summary>
    /// Colours are 0xRRGGBB integers; ARGB ones carry the alpha in the top byte.
    /// </summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        public static int ToRgb(string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        public static int ToArgb(this string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    /// <summary>
    /// The same text gives the same colour in every run.
    /// </summary>
    public static class RandomColorGenerator
    {
        public static int GetRandomColor(string text)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(text));
            return ColorHelper.RgbValuesToColor(hash[0], hash[1], hash[2]);
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
    }

    public static class DateTimeFormatHelper
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);

        public static DateTime ToClockLocalTime(this DateTime time) => time.ToLocalTime();
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Drawing.Color FromArgb(int argb) => System.Drawing.Color.FromArgb(argb);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>
        /// There is no COM here, so no program is ever running to attach to.
        /// </summary>
        public static object GetActiveObject(string progId)
        {
            const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);
            throw new COMException($"{progId} is not running (no COM here)", MK_E_UNAVAILABLE);
        }
    }
}

namespace Finkit.ManicTime.Shared.Cs
{
    /// <summary>
    /// The program's hidden strings are not decoded here: an id reads as its own number.
    /// </summary>
    public static class av
    {
        public static string id(int id) => id.ToString(CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>
    /// The program's password encryption is not rebuilt: a stored password is given back as stored.
    /// </summary>
    public class IPE
    {
        public string Decrypt(string storedPassword) => storedPassword;
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>
    /// The program's timeline store is not here: saving stamps the timeline and gives it back.
    /// </summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}
