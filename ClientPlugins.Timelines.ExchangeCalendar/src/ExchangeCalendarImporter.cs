/*
 * Turns calendar entries for one timeline into ManicTime activities for a from–to range. The
 * public entry points pick a source from the timeline's settings. A stored User and Password use
 * the Exchange web service path; otherwise an access token uses the Office 365 path; with neither,
 * the call throws. Both paths request items up to one day past to, then filter each item, build
 * its display text, attach a group and set its times. All-day items are kept only when their start
 * matches the shifted from, and they then cover the whole range as inactive activities.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// Reads one timeline for the day view and the fetcher. A timeline that holds an access token
    /// first restores the shared cloud credentials from its saved settings.
    /// </summary>
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalenderService,
        IPE iIpe,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        // The credentials object is a singleton shared across timelines, so it is loaded from this
        // timeline before any service call reads it.
        if (timeline.AccessToken != null)
            credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

        // Groups and activities come from the entity factory for this timeline, and the stored
        // password is decrypted with iIpe just before the request.
        return GetEvents(timeline,
            () => timelineEntityFactory.Create<Group>(timeline),
            () => timelineEntityFactory.Create<Activity>(timeline),
            from,
            to,
            office365CalenderService,
            iIpe.Decrypt,
            dayStartShift);
    }

    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalenderService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        // Username and password take precedence over an access token; a timeline with a Password
        // but no User falls through to the token check.
        if (timeline.Properties.TryGetValue("Password", out var password))
        {
            if (timeline.Properties.TryGetValue("User", out var username))
            {
                // The end is pushed out one day so that items reaching past to are returned and
                // can be filtered or clipped below.
                var items = ExchangeCalendarService.GetCalendarItems((string)username,
                    decryptPassword((string)password),
                    from,
                    to.AddDays(1));
                return GetEvents(getNewActivity: getNewActivity,
                                getNewGroup: getNewGroup,
                                items: items.ToArray(),
                                from: from,
                                to: to,
                                dayStartShift: dayStartShift);
            }
        }

        if (timeline.AccessToken != null)
        {
            // The calendar fetch is started before the time zone lookup so that both requests can
            // overlap; both results are then waited on synchronously.
            ValueTask<CalendarWithItems[]> eventGetterTask = office365CalenderService.GetSelectedCalendarsWithItems(from, to.AddDays(1), timeline)
            .ToArrayAsync();



            Office365TimeZone timezone = office365CalenderService.GetTimezoneSetting(timeline).Result;
            CalendarWithItems[] calendarWithItems = eventGetterTask.Result;
            // All calendars share one group exactly when the timeline has no selected calendars.
            return GetEvents(getNewActivity: getNewActivity,
                            getNewGroup: getNewGroup,
                            calendarWithItems: calendarWithItems,
                            from: from,
                            to: to,
                            dayStartShift: dayStartShift,
                            timezone: timezone,
                            shouldUseAllCalendars: timeline.SelectedCalendars.IsNullOrEmpty());
        }
        // Reached when there is no access token and the User and Password pair is incomplete.
        throw new Exception("Error while authenticating");
    }

    private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarWithItems, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timezone, bool shouldUseAllCalendars)
    {

        // The mailbox time zone id must be known to the system, or FindSystemTimeZoneById throws
        // and no activities are returned.
        var timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezone.TimeZone);
        var eventList = new List<Activity>();

        foreach (var calendarWithItem in calendarWithItems)
        {
            Group currentGroup;
            // With no calendars selected, every calendar gets the fixed Exchange Calendar group
            // identity; otherwise each calendar gets its own group named and coloured after it, so
            // its SourceId is the calendar name.
            if (shouldUseAllCalendars)
            {
                currentGroup = getNewGroup().WithSingleGroup();
            }
            else
            {
                currentGroup = getNewGroup().WithSingleGroup(
                name: calendarWithItem.CalendarData.Name,
                color: calendarWithItem.CalendarData.Color);
            }


            foreach (var item in calendarWithItem.Items)
            {
                // An all-day item is kept only if its start equals from after the day start shift
                // is applied, which drops all-day items from the extra requested day.
                if (item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                {
                    continue;
                }

                // GetTimes works in the mailbox time zone against the shifted range; a null result
                // drops a timed item, while for all-day items the result is never read.
                var startEnd = CalendarItemService.GetTimes(item, timezoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                if (!item.IsAllDay && startEnd == null)
                {
                    continue;
                }

                var activity = getNewActivity();
                activity.SourceId = item.Id;
                // For subject Standup, location Room 4 and categories Work and Team, the name is
                // Standup(Room 4)[Work, Team]; empty parts add nothing.
                activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : "(" + item.Location.DisplayName + ")") +
                    (item.Categories != null && item.Categories.Count > 0 ? "[" + string.Join(", ", item.Categories) + "]" : "");
                string name = item.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(name);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(name);
                activity.Group = currentGroup;

                if (item.IsAllDay)
                {
                    // All-day items fill the whole unshifted requested range and are marked
                    // inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = startEnd.StartTime;
                    activity.EndTime = startEnd.EndTime;
                }

                eventList.Add(activity);
            }
        }

        return eventList.ToArray();
    }

    /// <summary>
    /// Gives a group the fixed identity and default colour used when no calendars are selected; the
    /// legacy path sets the same values inline.
    /// </summary>
    private static Group WithSingleGroup(this Group group)
    {
        group.DisplayName = "Exchange Calendar";
        group.SourceId = "Exchange Calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(0xe1, 0xbe, 0xe7);
        return group;
    }

    private static Group WithSingleGroup(this Group group, string name, string color)
    {
        group.DisplayName = name;
        group.DisplayKey = group.DisplayName;
        // A calendar with no colour falls back to the same default colour as the fixed group.
        group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(0xe1, 0xbe, 0xe7);
        group.SourceId = name;
        return group;
    }

    /// <summary>
    /// Exchange web service path: one group serves every item, and times are converted with
    /// ToClockLocalTime instead of a mailbox time zone.
    /// </summary>
    private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] items, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var group = getNewGroup();
        group.Color = ColorHelper.RgbValuesToColor(0xe1, 0xbe, 0xe7);
        group.DisplayName = "Exchange Calendar";
        group.DisplayKey = group.DisplayName;
        group.SourceId = "Exchange Calendar";

        var eventList = new List<Activity>();

        foreach (CalendarItemType calendarItem in items)
        {
            if (calendarItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToClockLocalTime())
            {
                continue;
            }

            // The request's range was widened by a day, so a timed item that lies outside the
            // range is skipped rather than clipped into it.
            if (!calendarItem.IsAllDayEvent && (calendarItem.Start.ToClockLocalTime() >= to || calendarItem.End.ToClockLocalTime() <= from))
            {
                continue;
            }

            var activity = getNewActivity();
            activity.SourceId = calendarItem.ItemId.Id;
            activity.DisplayName = calendarItem.Subject + (string.IsNullOrEmpty(calendarItem.Location) ? "" : "(" + calendarItem.Location + ")") +
                (calendarItem.Categories != null && calendarItem.Categories.Length != 0 ? "[" + string.Join(", ", calendarItem.Categories) + "]" : "");
            string name = calendarItem.Subject;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(name);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(name);
            activity.Group = group;

            if (calendarItem.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Fit the activity to the [fromDate, toDate] day
                activity.StartTime = from > calendarItem.Start.ToClockLocalTime() ? from : calendarItem.Start.ToClockLocalTime();
                // With from 10:00, to 18:00 and an item running 09:00 to 11:00, the activity runs
                // 10:00 to 11:00.
                activity.EndTime = to < calendarItem.End.ToClockLocalTime() ? to : calendarItem.End.ToClockLocalTime();
            }


            eventList.Add(activity);
        }

        return eventList.ToArray();
    }
}
