/*
 * Timeline subclass that keeps its calendar list and category flag in the inherited Properties
 * dictionary under string keys. Each getter writes a default back when the lookup yields null, so
 * later reads and anything reading Properties see a concrete value.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
                if (outlookCalendars == null)
                {
                    // Assigning through the setter stores this same list, so items later added to
                    // the returned list are kept in Properties.
                    outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
                }

                return outlookCalendars;
            }
            set
            {
                Properties["OutlookCalendars"] = value;
            }
        }

        public bool UseCategories
        {
            get
            {
                // Reading as a nullable bool separates an unset value from a stored false.
                var useCategories = GetPropertyValueOrDefault<bool?>("UseCategories");
                if (useCategories == null)
                {
                    UseCategories = false;
                    return false;
                }
                return useCategories.GetValueOrDefault();
            }
            set
            {
                Properties["UseCategories"] = value;
            }
        }

        public OutlookCalendarTimeline(
            Finkit.ManicTime.Plugins.Timelines.TimelineType timelineType, 
            string typeName, 
            string genericTypeName, 
            Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
