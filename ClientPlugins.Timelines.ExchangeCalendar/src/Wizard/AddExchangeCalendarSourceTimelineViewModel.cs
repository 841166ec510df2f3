/*
 * Drives the final wizard page that adds or edits an Office 365 calendar timeline. For an existing
 * timeline, OnViewLoaded copies its stored credentials into the shared credentials object and runs
 * the connection test at once; for a new one, the user starts the test through
 * TestConnectionCommand. A successful test authenticates, loads the calendar items and pre-checks
 * those the timeline already had selected. When the wizard moves on, CanMoveToNextPage hops to a
 * pool thread, then back onto the UI dispatcher, to clean up the interval and run
 * ConfigureTimeline, which writes the settings and selected calendar IDs into the timeline and
 * adds or updates it in the wizard state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        /// <summary>
        /// Starts false and is set true only when an existing timeline is loaded; its negation is
        /// what gets passed to RefreshTokenSilentlyAsync, and nothing resets it afterwards.
        /// </summary>
        private bool _refreshTokenSilently;
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;
        private bool _noCalendarsSelectedMessageVisible;
        private string _connectionErrorHelpTopic;
        private bool _calendarListVisible;
        private Office365CalendarViewModelItem[] _calendarList;
        /// <summary>
        /// Non-null only while a connection test is running; OnCancel uses that to decide whether
        /// there is anything to cancel.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public DelegateCommand TestConnectionCommand { get; set; }

        public string UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                if (_updateInterval == value)
                    return;

                _updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }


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

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                    return;

                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public bool IsAuthSuccess
        {
            get { return _isAuthSuccess; }
            set
            {
                if (_isAuthSuccess == value)
                    return;

                _isAuthSuccess = value;
                OnPropertyChanged("IsAuthSuccess");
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

        public bool NoCalendarsSelectedMessageVisible
        {
            get { return _noCalendarsSelectedMessageVisible; }
            set
            {
                if (_noCalendarsSelectedMessageVisible == value)
                    return;

                _noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged("NoCalendarsSelectedMessageVisible");
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get { return _connectionErrorHelpTopic; }
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;

                _connectionErrorHelpTopic = value;
                OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        public bool CalendarListVisible
        {
            get { return _calendarListVisible; }
            set
            {
                if (_calendarListVisible == value)
                    return;

                _calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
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

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
        {
            _timelineFactory = timelineFactory;
            _credentials = credentials;
            _authentication = authentication;
            _office365CalenderService = office365CalenderService;

            Name = Translation.Current["Wizard_TimelineSetup_Exchange_TypeName"];
            Title = Translation.Current["Wizard_TimelineSetup_Exchange_TypeName"];
            // The value is in seconds, so 300 is five minutes, the same as the 5 * 60 fallback
            // ConfigureTimeline uses for an empty interval.
            UpdateInterval = "300";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(OnTestConnectionCommand) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }


        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                Title = String.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Wizard_TimelineSetup_Blank_TimelineTitleEmpty"] : State.EditedTimeline.DisplayName;
                // Written with the invariant culture so int.Parse can read it back; 300 seconds
                // gives "300", while a fractional value such as 90.5 gives "90.5", which fails
                // int.TryParse later and is replaced by "1800".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                // The cast throws InvalidCastException if the edited timeline is some other
                // timeline type.
                var exchangeTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                if (exchangeTimeline.AccessToken != null)
                    _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

                _refreshTokenSilently = true;
                // OnTestConnectionCommand is async void, so it returns at its first await and the
                // next line disables the button while the test runs; a failed test turns it back
                // on through UpdateNextButtonState.
                OnTestConnectionCommand();
                TestConnectionCommand.CanExecute = false;
            }
        }

        private async void OnTestConnectionCommand()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;
            try
            {
                try
                {
                    IsRefreshing = true;
                    ShowCancelButton = true;

                    _cancellationTokenSource = new CancellationTokenSource();
                    // Because of ConfigureAwait(false), the code after this await, including the
                    // property setters and the catch block, may run on a pool thread rather than
                    // the UI thread.
                    await _authentication.RefreshTokenSilentlyAsync(!_refreshTokenSilently, _cancellationTokenSource.Token).ConfigureAwait(false);
                    await PopulateCalendarListAsync().ConfigureAwait(false);
                    IsAuthSuccess = true;
                }
                catch (Exception e)
                {
                    Error = e;
                    ConnectionStatusVisible = true;
                    IsAuthSuccess = false;
                    ApplicationLog.WriteError(e);
                    CalendarListVisible = false;
                    // UpdateNextButtonState is marshalled through the UI dispatcher because this
                    // catch may be running off the UI thread.
                    Application.Current.Dispatcher.Invoke(new Func<bool>(UpdateNextButtonState));
                }
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // The source is only dropped here, not disposed; OnCancel disposes it when it
                // cancels.
                _cancellationTokenSource = null;
            }
        }

        private async Task PopulateCalendarListAsync()
        {
            // If user has changed settings, name etc. we need preserve the current values.
            var exchangeCalendar = (ExchangeCalendarTimeline)State.EditedTimeline;

            // Replaces the whole array, so any check marks the user set before a repeated test are
            // lost, and only IDs already stored on the timeline are checked again.
            CalendarList = await _office365CalenderService.GetCalendarViewModelItems();

            if (exchangeCalendar != null && exchangeCalendar.SelectedCalendars != null)
            {
                // Matching items are only ever checked, never unchecked, so every item comes out
                // unchecked except those whose ID is in SelectedCalendars.
                CalendarList.Each(c =>
                {
                    // The cached calendar IDs will not be the same as those created out date the office 365 package
                    // after sign out, because that library does not cache the IDs. We could compare on some other data point,
                    // e.g. start of registration or email, but those we do not want to show in UI. So only check items
                    // if they are the same, to avoid sudden change by timelines suddenly not having been checked.
                    if(exchangeCalendar.SelectedCalendars.Contains(c.Id))
                        c.IsChecked = true;
                });
            }

            CalendarListVisible = true;
        }

        private int GetTimelineEditorColor()
        {
            // A new timeline gets the fixed RGB colour (35, 159, 215); an edited one keeps its own
            // colour.
            return State.EditedTimeline != null ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(35, 159, 215);
        }
        private bool ConfigureTimeline()
        {
            try
            {
                // An edited timeline is changed in place, while a new one comes from the factory
                // using the plugin's timeline type name and source type name.
                var exchangeTimeline = State.EditedTimeline != null ? (ExchangeCalendarTimeline)State.EditedTimeline : (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
                if (State.EditedTimeline == null)
                    exchangeTimeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                exchangeTimeline.DisplayName = String.IsNullOrEmpty(Title) ? Translation.Current["Wizard_TimelineSetup_Blank_TimelineTitleEmpty"] : Title;
                // When this is reached through CheckIfCanMoveToNextPage, UpdateInterval has
                // already been replaced by "1800" if it was empty or not an integer. Any other
                // value that int.Parse rejects lands in the catch below.
                exchangeTimeline.UpdateInterval = TimeSpan.FromSeconds(String.IsNullOrEmpty(UpdateInterval) ? 5 * 60 : int.Parse(UpdateInterval));

                // Token data is copied only when the shared credentials hold a token cache;
                // otherwise the timeline keeps its previous token fields, and its colour is left
                // as it was.
                if (_credentials.SerializedTokenCache != null)
                {
                    // Each element of the credentials' cache is cast to int and stored as a new
                    // array on the timeline.
                    exchangeTimeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(d => (int) d).ToArray();
                    exchangeTimeline.AccessToken = _credentials.AccessToken;
                    exchangeTimeline.ValidUntilUtc = _credentials.ValidUntilUtc.FormatIso8601();
                    exchangeTimeline.Color = GetTimelineEditorColor();
                    // The stored auth-success and auth-error properties are removed because they
                    // described the credentials being replaced here.
                    exchangeTimeline.Properties.TryRemove(ExchangeCalendarTimeline.PROPERTY_KEY_IS_AUTH_SUCCESSFUL, out _);
                    exchangeTimeline.Properties.TryRemove(ExchangeCalendarTimeline.PROPERTY_KEY_AUTHENTICATION_ERROR, out _);
                    exchangeTimeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
                }

                exchangeTimeline.SourceAddress = "";
                // If no test has succeeded, CalendarList is still null and Where throws
                // ArgumentNullException; the catch then records that exception in Error and
                // returns false.
                var selectedCalendars = CalendarList.Where(c => c.IsChecked).ToArray();
                // With no calendars checked, a modal message is shown and the flag lets
                // CheckIfCanMoveToNextPage hide the general connection status in favour of this
                // specific message.
                if (selectedCalendars.Any() == false)
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["Exchange_TimelineSetup_NoCalendarsSelected"], Translation.Current["MessageCaption_Information"], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;
                exchangeTimeline.SelectedCalendars = selectedCalendars.Select(d=>d.Id).ToArray();

                // The timeline is added to or updated in the wizard state only after all of its
                // fields, including the selected calendar IDs, have been set.
                if (State.EditedTimeline == null)
                    State.AddTimeline(exchangeTimeline);
                else
                    State.UpdateTimeline(exchangeTimeline);
                return true;
            }
            catch (Exception e)
            {
                IsAuthSuccess = false;
                Error = e;
                return false;
            }
        }

        /// <summary>
        /// There is no following page, so finishing this page is the end of the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() { return null; }
        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Cancel does anything only while a sign-in is in progress, and in that case it also
            // closes the wizard.
            // Read once: the sign-in's finally may clear the field on a pool thread meanwhile.
            var cancellationTokenSource = _cancellationTokenSource;
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private bool UpdateNextButtonState()
        {
            // Assigns true to CanExecute and returns that value, giving the Func<bool> shape that
            // Dispatcher.Invoke needs.
            return TestConnectionCommand.CanExecute = true;
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Task.Run keeps the awaiting caller off the UI thread, but the work inside is sent
            // straight back to the UI dispatcher, and the pool thread blocks until that work
            // finishes.
            return Task.Run(() => CheckIfCanMoveToNextPage());
        }

        private bool CheckIfCanMoveToNextPage()
        {
            // Runs on the UI thread because ConfigureTimeline shows a message box and sets bound
            // properties.
            return Application.Current.Dispatcher.Invoke(new Func<bool>(() =>
            {
                // We could add a validation text box for this, but this is easy.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
                    UpdateInterval = "1800";
                if (ConfigureTimeline())
                    return true;
                // For example, if no calendar was checked, the flag is true and the connection
                // status stays hidden. If ConfigureTimeline failed by throwing, the flag is false
                // and the status is shown alongside the recorded Error.
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                return false;
            }));
        }
    }
}
