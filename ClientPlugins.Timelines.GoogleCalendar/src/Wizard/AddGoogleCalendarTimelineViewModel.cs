/*
 * Builds a wizard page that adds a Google Calendar timeline or edits an existing one. For a new
 * timeline, the authorize command gets a credential stored under a freshly generated key and then
 * loads that account's calendar list. For an edited timeline, the list is loaded on view load with
 * the timeline's own key, and previously chosen calendars are ticked. Moving on from the page runs
 * UpdateTimeline on the UI dispatcher, which keeps only the ticked calendars and adds or updates
 * the timeline in the shared wizard state.
 */
using ClientPlugins.Timelines.GoogleCalendar.Entities;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using ManicTime.GoogleCalendar;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel
        : WizardModel<TimelineEditorWizardState>
    {
        #region Fields

        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService _googleCalendarService;
        private string _title;
        private bool _connectionStatusVisible;
        private Exception _error;
        private GoogleCalendarListItem[] _calendarList;
        private bool _calendarListVisible;
        private string _connectionErrorHelpTopic;
        /// <summary>
        /// Set only by the authorize command; for a new timeline it gates ConnectionSuccessful and
        /// UpdateTimeline, and is reset to null when authorization throws.
        /// </summary>
        private UserCredential _userCredential;
        /// <summary>
        /// Exists only while an authorization is running, which is what lets OnCancel tell an
        /// in-flight sign-in from an idle page.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        #endregion

        #region Properties

        public DelegateCommand AuthorizeCommand
        {
            get;
            private set;
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if (_title == value)
                    return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
        public bool ConnectionStatusVisible
        {
            get
            {
                return _connectionStatusVisible;
            }
            set
            {
                if (_connectionStatusVisible == value)
                    return;
                _connectionStatusVisible = value;
                // ConnectionSuccessful has no backing field, so the view is told to re-read it
                // whenever the status area is shown or hidden.
                OnPropertyChanged(nameof(ConnectionSuccessful));
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }
        public Exception Error
        {
            get
            {
                return _error;
            }
            set
            {
                if (_error == value)
                    return;
                _error = value;
                // The error dialog appears each time a different exception is assigned; assigning
                // the same instance again shows nothing.
                ViewHelper.ShowError(WindowHost, _error);
                OnPropertyChanged(nameof(Error));
            }
        }
        public GoogleCalendarListItem[] CalendarList
        {
            get
            {
                return _calendarList;
            }
            set
            {
                if (_calendarList == value)
                    return;
                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }
        public bool CalendarListVisible
        {
            get
            {
                return _calendarListVisible;
            }
            set
            {
                if (_calendarListVisible == value)
                    return;
                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }
        public string ConnectionErrorHelpTopic
        {
            get
            {
                return _connectionErrorHelpTopic;
            }
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;
                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }
        public bool ConnectionSuccessful
        {
            get
            {
                // For a new timeline with no credential this is false; otherwise it is true only
                // when no error has been recorded.
                if (State.EditedTimeline == null && _userCredential == null)
                    return false;
                else
                    return Error == null;
            }
        }

        /// <summary>
        /// Generated once per page instance; a new timeline's credential is stored and its
        /// calendars fetched under this key, and it becomes the timeline's TimelineKey.
        /// </summary>
        private readonly string _timelineKey = Guid.NewGuid().ToString();
        #endregion

        #region Constructors

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;
            Name = Translation.Current["Google_AddGoogleCalendar"];
            Title = Translation.Current["Google_AddGoogleCalendar"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            // Signs in first, then always tries to load calendars, so the status area is shown
            // after success, cancellation or failure alike.
            AuthorizeCommand = new DelegateCommand(async () =>
            {
                try
                {
                    IsRefreshing = true;
                    ShowCancelButton = true;
                    // Created before awaiting so OnCancel can reach it while the credential
                    // request is pending.
                    _cancellationTokenSource = new CancellationTokenSource();
                    await AuthorizeAsync(_cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _userCredential = null;
                    Error = ex;
                }
                finally
                {
                    ShowCancelButton = false;
                    IsRefreshing = false;
                    // Cleared after every attempt so a later OnCancel does nothing once sign-in is
                    // over.
                    _cancellationTokenSource = null;
                }

                try
                {
                    await UpdateConnectionStatus();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
                // IsLastPage is constant, but raising it lets the wizard refresh its buttons after
                // the connection attempt.
                OnPropertyChanged(nameof(IsLastPage));
                ConnectionStatusVisible = true;
            });
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            bool isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ?
                    State.EditedTimeline.DisplayName : Translation.Current["Google_TimelineTitle"];
                // An edited timeline already has a stored credential, so its calendars are loaded
                // straight away with no sign-in. A failed request is shown, not thrown.
                try
                {
                    await UpdateConnectionStatus();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }
            // Sign-in is offered only for new timelines; an edited timeline keeps the key it
            // already has.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        #endregion

        #region Private Methods

        private async Task UpdateConnectionStatus()
        {
            // A null edited timeline means the page is creating a new one, which uses this page's
            // own key.
            var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (editedTimeline == null)
            {
                CalendarList = await _googleCalendarService.GetCalendarList(_timelineKey);
            }
            else
            {
                CalendarList = await _googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);
                if (editedTimeline.CalendarsToShow != null)
                {
                    // Ticks each fetched calendar whose Id is in the saved selection. For example,
                    // saved ids a and c against a fetched list a, b, c tick a and c and leave b
                    // unticked; saved ids no longer in the list are ignored.
                    EnumerableHelper.Each(CalendarList, item =>
                    {
                        if (editedTimeline.CalendarsToShow.Contains(item.Id))
                            item.IsChecked = true;
                    });
                }
            }
            CalendarListVisible = true;
        }

        private async Task<bool> AuthorizeAsync(CancellationToken cancellationToken)
        {
            // The result is stored in the field rather than returned alone, because UpdateTimeline
            // and ConnectionSuccessful read it later.
            _userCredential = await _googleCalendarService.GetCredentialsAsync(_timelineKey, cancellationToken);
            return _userCredential != null;
        }

        #endregion

        #region Overrides

        public override async Task<bool> CanMoveToNextPage()
        {
            // UpdateTimeline sets bound properties and may show a dialog, so it is marshalled onto
            // the UI thread from a background task.
            return await Task.Factory.StartNew(() => { return System.Windows.Application.Current.Dispatcher.Invoke(() => UpdateTimeline()); });
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // There is no following page; this page finishes the wizard.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Only an in-progress sign-in is cancelled, and the wizard is then closed with a
            // Cancel result; when idle this override does nothing.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        #endregion




        #region Private Methods

        /// <summary>
        /// Creates a new timeline or updates the edited one from the view model.
        /// </summary>
        private bool UpdateTimeline()
        {
            // Hides the status area while the timeline is being saved; it is shown again only on a
            // validation error.
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline cannot be saved before authorization has produced a credential.
                if (_userCredential == null)
                    return false;
                timeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);
                timeline.SourceAddress = "";
                // Ties the timeline to the credential stored during sign-in under the same key.
                timeline.TimelineKey = _timelineKey;
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
            }
            else
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Google_TimelineTitle"];
            // Every saved timeline, new or edited, gets a fixed five-minute update interval.
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);
            var calList = CalendarList.Where(v => v.IsChecked).ToArray();
            // At least one calendar must be ticked; otherwise an error carrying a localization key
            // is shown, and returning false keeps the wizard on this page.
            if (!calList.Any())
            {
                Error = new ArgumentException("Google_AtLeastOneCalendarRequired");
                ConnectionStatusVisible = true;
                return false;
            }
            timeline.CalendarsToShow = calList.Select(v => v.Id).ToArray();
            
            // The same instance is either added as new or passed back as an update of the edited
            // timeline in the shared wizard state.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);
            return true;
        }
        #endregion
    }
}
