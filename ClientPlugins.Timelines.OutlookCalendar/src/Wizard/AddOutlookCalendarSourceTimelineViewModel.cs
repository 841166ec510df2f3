/*
 * Edits either a new calendar timeline or an existing one held in the wizard state. OnViewLoaded
 * fills in the title, the category switch and the folder list, checking the folders of the edited
 * timeline. CanMoveToNextPage then writes these values into a timeline and hands it to the state
 * to add or update. Each property raises PropertyChanged only on a real change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// The only wizard page of a calendar timeline: lists the mail client's calendar folders and on
    /// Next adds or updates the timeline with the checked ones.
    /// </summary>
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private string _title;
        private bool _useCategories;
        private Exception _error;
        /// <summary>
        /// Starts empty rather than null, so ConfigureTimeline still runs when listing the folders
        /// failed, and then reports that no calendar is checked.
        /// </summary>
        private OutlookCalendarModelItem[] _calendarList = new OutlookCalendarModelItem[0];

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                    return;

                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool UseCategories
        {
            get { return _useCategories; }
            set
            {
                if (_useCategories == value)
                    return;

                _useCategories = value;
                OnPropertyChanged("UseCategories");
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value)
                    return;

                _error = value;
                OnPropertyChanged("Error");
            }
        }

        public OutlookCalendarModelItem[] CalendarList
        {
            get { return _calendarList; }
            set
            {
                if (_calendarList == value)
                    return;

                _calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            _timelineFactory = timelineFactory;

            // Both start from the same translated type name; the edited timeline's name replaces
            // Title when the view loads.
            Name = Translation.Current["Wizard_TimelineSetup_Outlook_TypeName"];
            Title = Translation.Current["Wizard_TimelineSetup_Outlook_TypeName"];
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Null when a new timeline is being added; the cast throws if the state holds a
            // timeline of another type.
            var editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            if (editedTimeline != null)
            {
                Title = editedTimeline.DisplayName;
                UseCategories = editedTimeline.UseCategories;
            }

            // A failure to list the folders is logged and shown through Error, and CalendarList
            // keeps its previous value.
            try
            {
                // The folders of an edited timeline start checked.
                CalendarList = OutlookCalendarImporter.GetAllCalendarFolders().Select(f => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = f,
                    IsChecked = editedTimeline != null && editedTimeline.OutlookCalendars.Any(c => c.OutlookCalendarId == f.Id)
                }).ToArray();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                Error = e;
            }
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage() { return null; }
        public override bool IsLastPage => true;

        public override Task<bool> CanMoveToNextPage()
        {
            // The timeline is written synchronously and the result is wrapped in a finished Task.
            // The result is true only when at least one calendar was checked.
            return Task.FromResult(ConfigureTimeline());
        }

        private bool ConfigureTimeline()
        {
            var checkedFolders = CalendarList.Where(c => c.IsChecked).Select(c => c.OutlookCalendarFolder).ToArray();
            // Nothing is added or updated when no calendar is checked, so the wizard stays on this page.
            if (!checkedFolders.Any())
            {
                Error = new ArgumentException(Translation.Current["Outlook_TimelineSetup_NoCalendarsSelected"]);
                return false;
            }

            // A new timeline comes from the factory with the plug-in's timeline and source type
            // names; an edited one is changed in place.
            var outlookTimeline = (OutlookCalendarTimeline)State.EditedTimeline ?? (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
            // An empty title gets the translated placeholder name instead.
            outlookTimeline.DisplayName = String.IsNullOrEmpty(Title) ? Translation.Current["Wizard_TimelineSetup_Blank_TimelineTitleEmpty"] : Title;
            // Every save sets the update interval back to five minutes, whatever the edited
            // timeline had before.
            outlookTimeline.UpdateInterval = TimeSpan.FromMinutes(5);
            outlookTimeline.UseCategories = UseCategories;
            // Each calendar's group keeps a colour of its own, made from the folder's name.
            outlookTimeline.OutlookCalendars = checkedFolders.Select(f => new OutlookCalendar { Name = f.Name, OutlookCalendarId = f.Id, Color = RandomColorGenerator.GetRandomColor(f.Name) }).ToList();

            // The calendar list was replaced as a whole above, so a folder that was unchecked
            // drops out of the timeline. Whether to add or update follows the same EditedTimeline
            // test as the creation step.
            if (State.EditedTimeline == null)
                State.AddTimeline(outlookTimeline);
            else
                State.UpdateTimeline(outlookTimeline);
            return true;
        }
    }
}
