/*
 * Defines a timeline type that keeps a group color and a list of calendars to show as entries in
 * the inherited Properties store, read back through GetPropertyValueOrDefault. It adds no fields
 * of its own, so these values live wherever the base class keeps its properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;
using Finkit.ManicTime.Shared.Cs;

#nullable enable
namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get
            {
                // The getter and setter must use the same key, or a stored value would never be
                // read back.
                return GetPropertyValueOrDefault<int>(av.id(32122));
            }
            set
            {
                Properties[av.id(32122)] = value;
            }
        }

        public string[] CalendarsToShow
        {
            get
            {
                return GetPropertyValueOrDefault<string[]>(av.id(32232));
            }
            set
            {
                Properties[av.id(32232)] = value;
            }
        }

        /// <summary>
        /// Passes every argument unchanged to the base Timeline and sets nothing else.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
