/*
 * Turns calendar data from GoogleCalendarService into timeline activities. Each calendar becomes
 * one group made by the caller's factory, and each kept event becomes an activity attached to that
 * group. Timed events are clipped to the requested range, while all-day events are kept only if
 * they cover the whole range.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarImporter
	{
		readonly GoogleCalendarService googleCalendarService;

		readonly GlobalAppSettings globalAppSettings;

		public GoogleCalendarImporter(
			GoogleCalendarService googleCalendarService,
			GlobalAppSettings globalAppSettings)
		{
			this.googleCalendarService = googleCalendarService;
			this.globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Blocks on the service task through Result, then flattens every calendar's activities
		/// into one array. Groups and activities come from the caller's factories.
		/// </summary>
		public Activity[] GetEvents(
			string timelineKey,
			Func<Group> createGroup,
			Func<Activity> createActivity,
			string[] calendarIds,
			DateTime from,
			DateTime to)
		{
			return googleCalendarService
				.GetCalendarEvents(timelineKey, from, to, calendarIds)
				.Result
				.SelectMany(a =>
				{
					var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
					var group = createGroup();
					// DisplayKey takes the DisplayName that createGroup left, so this must run
					// before the title overwrites DisplayName.
					group.DisplayKey = group.DisplayName;
					group.Color = a.Color;
					group.DisplayName = a.Title;
					group.SourceId = a.Id;

					return a.CalendarEvents
						.Where(e =>
						{
							if (!e.IsAllDay)
							{
								return true;
							}

							// An all-day event is kept only when it spans the whole range. Its
							// converted start must not be after the shifted start of from, and its
							// converted end must reach the shifted start of to.
							var start = e.StartTime;
							if (DateTimeHelper.FromUnshiftedDateTime(start.DateTime)
								> from.AsStartDate(dayStartShift))
							{
								return false;
							}

							var end = e.EndTime;
							return DateTimeHelper.FromUnshiftedDateTime(end.DateTime)
								>= to.AsStartDate(dayStartShift);
						})
						.Select(e =>
						{
							var activity = createActivity();
							// Prefixing the calendar's id ties the activity id to both the
							// calendar and the event.
							activity.SourceId = $"{group.SourceId}|{e.Id}";
							// For example, Summary "Standup" with Location "Room 2" gives "Standup
							// (Room 2)", and a null or empty location gives just "Standup".
							activity.DisplayName =
								$"{e.Summary}{(string.IsNullOrEmpty(e.Location) ? "" : $" ({e.Location})")}";

							if (e.IsAllDay)
							{
								// All-day activities span exactly from to to and are flagged
								// active.
								activity.StartTime = from;
								activity.EndTime = to;
								activity.IsActive = true;
							}
							else
							{
								// For example, with from 09:00 and to 17:00, an event from 08:00
								// to 10:00 becomes 09:00 to 10:00.
								activity.StartTime = from > e.StartTime.DateTime
									? from
									: e.StartTime.DateTime;
								activity.EndTime = to < e.EndTime.DateTime
									? to
									: e.EndTime.DateTime;
							}

							activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(e.Description);
							activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(e.Description);
							activity.Group = group;

							return activity;
						});
				})
				.ToArray();
		}
	}
}
