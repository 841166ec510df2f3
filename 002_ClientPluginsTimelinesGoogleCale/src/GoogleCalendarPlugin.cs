using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	[Plugin]
	public class GoogleCalendarPlugin
	{
		const string nameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

		/// <summary>
		/// Shares its value with TimelineTypeName.
		/// </summary>
		public const string SourceTypeName = "ManicTime/GoogleCalendar";

		public const string TimelineTypeName = "ManicTime/GoogleCalendar";
	}
}
