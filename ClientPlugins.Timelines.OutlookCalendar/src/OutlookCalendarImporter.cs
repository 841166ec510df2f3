/*
 * Reads appointments from the Outlook desktop client over late-bound COM and turns them into
 * plugin activities grouped by Outlook category or by subject, and lists the calendar folders a
 * user can pick from. GetEvents attaches to a running Outlook, or starts one if attaching fails,
 * loads every category as a group into an OutlookGroups list, then walks each requested calendar.
 * For each calendar it installs a calendar-level default group, filters and sorts the items, and
 * clips each matching item to the requested range. GetAllCalendarFolders walks the folder tree
 * recursively through GetCalendarFolders, and every COM object obtained along the way is released
 * with Marshal.ReleaseComObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Group list that holds one group per Outlook category plus a single replaceable default
    /// group, which is the fallback when an item's category has no matching group.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Groups assigned to outlook categories don't have fixed ids.
        /// All activities w/o category group should be assigned to this group.
        /// </summary>
        private Group defaultGroup;

        public Group DefaultGroup
        {
            get { return defaultGroup; }
        }

        public void SetDefaultGroup(Group defaultGroup)
        {
            // Only the most recent default stays in the list, so after GetEvents has walked
            // several calendars the list holds the category groups plus the last calendar's group;
            // on the first call the field is null, and Contains returns false unless a null was
            // added.
            if (Contains(this.defaultGroup))
                Remove(this.defaultGroup);
            this.defaultGroup = defaultGroup;
            Add(this.defaultGroup);
        }

        /// <summary>
        /// Mapping between OutlookCalendarColours.txt and OutlookCalendarColourslist.txt
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // Only codes 0 to 25 are mapped and anything else throws, so callers must range-check
            // first, as GetEvents does before calling this.
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(132, 203, 252);
                case 1:
                    return ColorHelper.RgbValuesToColor(33, 111, 179);
                case 2:
                    return ColorHelper.RgbValuesToColor(18, 69, 119);
                case 3:
                    return ColorHelper.RgbValuesToColor(151, 153, 252);
                case 4:
                    return ColorHelper.RgbValuesToColor(71, 71, 179);
                case 5:
                    return ColorHelper.RgbValuesToColor(36, 36, 119);
                case 6:
                    return ColorHelper.RgbValuesToColor(165, 253, 249);
                case 7:
                    return ColorHelper.RgbValuesToColor(136, 179, 178);
                case 8:
                    return ColorHelper.RgbValuesToColor(80, 119, 117);
                case 9:
                    return ColorHelper.RgbValuesToColor(112, 253, 141);
                case 10:
                    return ColorHelper.RgbValuesToColor(62, 179, 4);
                case 11:
                    return ColorHelper.RgbValuesToColor(49, 161, 74);
                case 12:
                    return ColorHelper.RgbValuesToColor(180, 220, 247);
                case 13:
                    return ColorHelper.RgbValuesToColor(200, 200, 200);
                case 14:
                    return ColorHelper.RgbValuesToColor(105, 105, 105);
                case 15:
                    return ColorHelper.RgbValuesToColor(74, 74, 74);
                case 16:
                    return ColorHelper.RgbValuesToColor(251, 235, 154);
                case 17:
                    return ColorHelper.RgbValuesToColor(112, 131, 179);
                case 18:
                    return ColorHelper.RgbValuesToColor(48, 51, 119);
                case 19:
                    return ColorHelper.RgbValuesToColor(178, 151, 253);
                case 20:
                    return ColorHelper.RgbValuesToColor(34, 70, 179);
                case 21:
                    return ColorHelper.RgbValuesToColor(14, 33, 118);
                case 22:
                    return ColorHelper.RgbValuesToColor(149, 252, 211);
                case 23:
                    return ColorHelper.RgbValuesToColor(137, 253, 167);
                case 24:
                    return ColorHelper.RgbValuesToColor(64, 179, 87);
                case 25:
                    return ColorHelper.RgbValuesToColor(24, 117, 46);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Resolves an item's comma-separated category string to a group, using the default group
        /// for empty input or an unknown category.
        /// </summary>
        public Group GetGroup(string categories)
        {
            // These cases shouldn't happen since default group is created in AbstractTimelineImporter.GetActivities
            if (DefaultGroup == null)
                throw new Exception("Outlook default group should not be null");

            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;

            // Only the first listed category counts and the match on DisplayName is exact and
            // case-sensitive, e.g. "Work, Travel" is looked up as "Work" and never as "Travel".
            var category = categories.Split(',').First().Trim();
            var group = this.FirstOrDefault(m => m.DisplayName == category);
            // If category doesn't have group assigned to it yet, add it to default group
            // (Groups are assigned to events by assigning GUID.
            // Since there will be no primary category, GUID will remain null)
            // MO-179
            if (group == null) group = DefaultGroup;

            return group;
        }
    }

    /// <summary>
    /// Stateless entry points that each open their own Outlook COM session and release it before
    /// returning.
    /// </summary>
    public static class OutlookCalendarImporter
    {
        /// <param name="from">Must be DateTimeKind.Utc</param>
        /// <param name="to">Must be DateTimeKind.Utc</param>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Builds activities for all items in the given calendars that overlap from..to. Every
            // created activity and group comes from the caller's factory delegates, and the
            // returned times are clipped to the range.
            object outlookInstance = null;
            try
            {
                // The outer catch handles COMException from either attach attempt by creating a
                // new Outlook instance instead of attaching.
                try
                {
                    try
                    {
                        // try to connect to already running instance of Outlook
                        outlookInstance = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException x)
                    {
                        // Only a FileNotFoundException whose message carries this code is logged
                        // and retried once; any other one is rethrown to the caller.
                        if (!x.Message.Contains("0x80040154"))
                            throw;

                        ApplicationLog.WriteError(x);
                        outlookInstance = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException x)
                {
                    // because Outlook is not running, instantiate new Outlook object
                    ApplicationLog.WriteError(x);
                    outlookInstance = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // rootFolder is used later to look up calendars by their stored id, and
                // mapiNamespace supplies both the categories and the default calendar folder.
                var rootFolder = outlookInstance.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, outlookInstance, Array.Empty<object>());
                var activities = new List<Activity>();
                var groups = new OutlookGroups();
                var mapiNamespace = outlookInstance.GetType().InvokeMember("GetNamespace", System.Reflection.BindingFlags.InvokeMethod, null, outlookInstance, new object[] { "MAPI" });

                // GetColor
                Group group = default;

                // If reading categories fails with a COMException, the groups that were already
                // added stay in the list and the import goes on, so items whose category has no
                // group fall back to the calendar group.
                try
                {
                    var outlookCategories = (System.Collections.IEnumerable)mapiNamespace.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, mapiNamespace, Array.Empty<object>());
                    foreach (var category in outlookCategories)
                    {
                        group = getNewGroup();
                        group.DisplayName = category.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, category, Array.Empty<object>()).ToString();
                        group.DisplayKey = group.DisplayName;
                        // A category with no colour (outside 0-25) keeps the new group's colour.
                        var outlookColor = (int)category.GetType().InvokeMember("Color", System.Reflection.BindingFlags.GetProperty, null, category, Array.Empty<object>());
                        if (outlookColor >= 0 && outlookColor <= 25)
                            group.Color = OutlookGroups.MapOutlookColorToColor(outlookColor);
                        // Category groups use their name as SourceId, so a renamed category
                        // becomes a different group on the next import.
                        group.SourceId = group.DisplayName;
                        groups.Add(group);
                    }
                    Marshal.ReleaseComObject(outlookCategories);
                }
                catch (COMException) { }

                // The "g" format uses the current culture and has no seconds, so this Restrict
                // filter is only coarse; the loop below tests the exact bounds again. Items match
                // when they start before the range ends and end after it starts.
                var filter = "[Start] <= '" + to.ToString("g") + "' And [End] >= '" + from.ToString("g") + "'";

                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A null calendar id selects Outlook's default calendar folder; any other id
                    // is looked up through the root folder's Item method.
                    var calendarFolder = outlookCalendar.OutlookCalendarId == null ?
                                          mapiNamespace.GetType().InvokeMember("GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, null, mapiNamespace, new object[] { 9 }) :
                                          rootFolder.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, rootFolder, new object[] { outlookCalendar.OutlookCalendarId });

                    var folderCalendarItems = calendarFolder.GetType().InvokeMember("Items", System.Reflection.BindingFlags.InvokeMethod, null, calendarFolder, null);

                    // Each calendar gets its own group with the calendar's configured colour and
                    // name, and it becomes the default group for category lookups while this
                    // calendar's items are read.
                    group = getNewGroup();
                    group.Color = outlookCalendar.Color;
                    group.DisplayName = outlookCalendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.SourceId = outlookCalendar.OutlookCalendarId;
                    groups.SetDefaultGroup(group);

                    // Sorting by start ascending and turning on IncludeRecurrences must both
                    // happen before Restrict, so that recurring meetings expand into separate
                    // occurrences within the filter.
                    folderCalendarItems.GetType().InvokeMember("Sort", System.Reflection.BindingFlags.InvokeMethod, null, folderCalendarItems, new object[] { "[Start]", false });

                    folderCalendarItems.GetType().InvokeMember("IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, null, folderCalendarItems, new object[] { true });

                    var folderItems = folderCalendarItems.GetType().InvokeMember("Restrict", System.Reflection.BindingFlags.InvokeMethod, null, folderCalendarItems, new object[] { filter });

                    var item = folderItems.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, folderItems, Array.Empty<object>());

                    // Created anew for each calendar, so the same subject in two calendars yields
                    // two separate subject groups.
                    Dictionary<string, Group> groupsBySubject = new Dictionary<string, Group>();

                    while (item != null)
                    {
                        var itemStart = (DateTime)item.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>());
                        var itemEnd = (DateTime)item.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>());
                        var isAllDayEvent = (bool)item.GetType().InvokeMember("AllDayEvent", System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>());

                        // Because && binds tighter than ||, an item is kept either when it is not
                        // all-day, overlaps from..to and has a positive length, or when it is
                        // all-day and its unshifted start falls on or before from's start date
                        // under the day-start shift; the end of an all-day item is never checked.
                        if (!isAllDayEvent && itemStart <= to && itemEnd >= from && itemStart < itemEnd ||
                            isAllDayEvent && DateTimeHelper.FromUnshiftedDateTime(itemStart) <= from.AsStartDate(dayStartShift)) // Restrict no longer works for all day events. Probably because of GMT conversions.
                        {
                            var itemSubject = item.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>()).ToString();
                            var itemLocation = item.GetType().InvokeMember("Location", System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>()).ToString();
                            var itemOrganizer = item.GetType().InvokeMember("Organizer", System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>()).ToString();
                            var itemId = item.GetType().InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>()).ToString();
                            var busyStatus = item.GetType().InvokeMember("BusyStatus", System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>()).ToString();

                            var activity = getNewActivity();
                            activity.SourceId = itemId;

                            // The organizer is appended in brackets when present, e.g. subject
                            // "Sync" with organizer "X" gives "Sync [X]".
                            activity.DisplayName = itemSubject + (string.IsNullOrEmpty(itemOrganizer) ? string.Empty : " [" + itemOrganizer + ']');

                            var categories = item.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>()).ToString();
                            // With categories on, grouping goes through OutlookGroups.GetGroup;
                            // otherwise items are grouped by subject, ignoring case.
                            if (useCategories)
                            {
                                activity.Group = groups.GetGroup(categories);
                            }
                            else
                            {
                                var key = itemSubject;
                                // The key is lower-cased, so "Standup" and "standup" share a group
                                // whose DisplayName, SourceId and colour come from whichever
                                // spelling appeared first. The colour is derived from that subject
                                // text.
                                if (!groupsBySubject.ContainsKey(key.ToLower()))
                                {
                                    var subjectGroup = getNewGroup();
                                    subjectGroup.DisplayName = key;
                                    subjectGroup.DisplayKey = subjectGroup.DisplayName;
                                    subjectGroup.Color = RandomColorGenerator.GetRandomColor(key);
                                    subjectGroup.SourceId = key;
                                    groupsBySubject.Add(key.ToLower(), subjectGroup);
                                }
                                activity.Group = groupsBySubject[key.ToLower()];
                            }

                            // Combines location and busy status: both empty gives an empty string,
                            // a lone status stays as it is, a lone location becomes "Location:
                            // Room A", and with both the location line comes before the status on
                            // a new line.
                            var description = string.IsNullOrEmpty(itemLocation) && string.IsNullOrEmpty(busyStatus) ? string.Empty :
                                                string.IsNullOrEmpty(itemLocation) ? busyStatus :
                                                    string.IsNullOrEmpty(busyStatus) ? "Location: " + itemLocation :
                                                        "Location: " + itemLocation + Environment.NewLine + busyStatus;

                            activity.TooltipDescription = description;
                            // The raw description assigned above is replaced here; the details and
                            // tooltip texts are both built from the display name and the combined
                            // description.
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

                            // All-day items cover the whole requested range and are marked
                            // inactive, whatever their own start and end are.
                            if (isAllDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed items are clipped to the range; with from at 09:00 and to
                                // at 17:00, an item running 08:30 to 10:00 becomes 09:00 to 10:00.
                                activity.StartTime = from > itemStart ? from : itemStart;
                                activity.EndTime = to < itemEnd ? to : itemEnd;
                            }
                            activities.Add(activity);
                        }

                        // Each item is released before GetNext fetches the next one, so only one
                        // item's COM reference is held at a time.
                        Marshal.ReleaseComObject(item);
                        item = folderItems.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, folderItems, Array.Empty<object>());
                    }

                    // The per-calendar COM objects are released in reverse order of acquisition
                    // once the item loop ends.
                    Marshal.ReleaseComObject(folderItems);
                    Marshal.ReleaseComObject(folderCalendarItems);
                    Marshal.ReleaseComObject(calendarFolder);
                }

                Marshal.ReleaseComObject(mapiNamespace);
                Marshal.ReleaseComObject(rootFolder);

                return activities.ToArray();
            }
            finally
            {
                // The Outlook instance is released whether the import succeeds or throws; it may
                // be one that was attached to rather than started here.
                if (outlookInstance != null)
                    Marshal.ReleaseComObject(outlookInstance);
            }
        }
        /// <summary>
        /// Returns every appointment folder as a backslash-joined display path with its EntryID. It
        /// always creates an Outlook instance through its ProgID and does not first try to attach
        /// to a running one.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookInstance = null;

            try
            {
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                // Type.GetTypeFromProgID returns null when the ProgID is not registered, which is
                // turned into an explicit error here instead of failing inside Activator.
                if (outlookType == null)
                    throw new InvalidOperationException("Could not get type object for Outlook.Application");

                outlookInstance = Activator.CreateInstance(outlookType);
                var rootFolder = outlookInstance.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, outlookInstance, Array.Empty<object>());
                var folders = rootFolder.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, rootFolder, Array.Empty<object>());

                var list = new List<OutlookCalendarFolder>();
                // The walk starts at level 0 with an empty path, so top-level folder names appear
                // without a leading separator.
                GetCalendarFolders(list, "", folders, 0);

                Marshal.ReleaseComObject(rootFolder);
                Marshal.ReleaseComObject(folders);
                return list;
            }
            finally
            {
                if (outlookInstance != null)
                    Marshal.ReleaseComObject(outlookInstance);
            }
        }
        /// <summary>
        /// Depth-first walk of one folder collection, adding calendar folders to list with their
        /// full path and recursing into children.
        /// </summary>
        private static void GetCalendarFolders(List<OutlookCalendarFolder> list, string parentFolderNamePath, object folders, int iLevel)
        {
            // Enumeration goes through GetFirst and GetNext until a null is returned. The try,
            // catch and finally form the whole loop body, so a failing folder is logged and
            // skipped, and it is still released.
            for (var folder = folders.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, folders, null); folder != null; folder = folders.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, folders, null))
                try
                {
                    int folderType = (int)folder.GetType().InvokeMember("DefaultItemType", System.Reflection.BindingFlags.GetProperty, null, folder, Array.Empty<object>());
                    var folderName = folder.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, folder, Array.Empty<object>());

                    // The path passed to the recursion below is built the same way as the Name
                    // stored here.
                    if (folderType == 1) //appointments
                    {
                        var folderId = folder.GetType().InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, folder, Array.Empty<object>());

                        list.Add(new OutlookCalendarFolder
                        {
                            Name = string.IsNullOrEmpty(parentFolderNamePath) ? folderName.ToString() : parentFolderNamePath + '\\' + (folderName == null ? null : folderName.ToString()),
                            Id = folderId.ToString()
                        });
                    }

                    var subFolders = folder.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, folder, Array.Empty<object>());
                    // A folder is descended into when it is itself a calendar or sits at level 0
                    // or 1. For example, under "Mailbox\Calendar" the child "Team" at level 2 is
                    // listed and searched further, but a non-calendar folder at level 2 is only
                    // checked and not opened.
                    if (folderType == 1 || iLevel <= 1)
                        GetCalendarFolders(list, string.IsNullOrEmpty(parentFolderNamePath) ? folderName.ToString() : parentFolderNamePath + '\\' + (folderName == null ? null : folderName.ToString()), subFolders, iLevel + 1);

                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Released in finally so that a folder whose properties threw is still freed
                    // before GetNext moves on.
                    Marshal.ReleaseComObject(folder);
                }
        }
    }
}
