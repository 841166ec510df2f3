/*
 * Provides calendar data by first making sure the shared credentials are not close to expiring and
 * then passing their access token to the data-access client. Each public read except
 * GetCalendarViewModelItems runs the credential check itself; that method gets it through
 * GetCalendars. Whenever the check re-authenticates and a timeline was given, the token, expiry
 * and token cache are copied onto that timeline and saved through the timelines message client.
 * Calendars with items are yielded one calendar at a time.
 */
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        /// <summary>
        /// Shared credentials that are read after each authentication call, so the token passed to
        /// the API is whatever they hold once authentication returns.
        /// </summary>
        private readonly Office365Credentials _globCredentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _apiClient;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            _globCredentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _apiClient = dataAccessApi;
        }

        /// <summary>
        /// The from and to window is passed unchanged to every calendar's item query.
        /// </summary>
        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to,
            ExchangeCalendarTimeline? timeline = default)
        {
            await EnsureCredentialsAreValid(timeline).ConfigureAwait(false);

            var allCalendars = await _apiClient.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
            var selectedCalendars = timeline?.SelectedCalendars;

            // A timeline with selected ids keeps only calendars whose Id is in that list, and
            // selected ids the API no longer returns produce nothing. A null timeline or an empty
            // selection falls back to the default calendars only.
            var filteredCalendars = !selectedCalendars.IsNullOrEmpty()
                ? allCalendars.Where(c => selectedCalendars!.Contains(c.Id)).ToList()
                : allCalendars.Where(c => c.IsDefault).ToList();

            foreach (var calendar in filteredCalendars)
            {
                // All items of one calendar are collected into an array before yielding, so each
                // CalendarWithItems is complete, and calendars are fetched one after another
                // rather than in parallel.
                var calendarItems = await GetCalendarItems(calendar.Id,
                    from, to).ToArrayAsync();

                yield return new CalendarWithItems(calendar, calendarItems);
            }

            // Relays the API's items without changing them, using the token as it stood after the
            // credential check.
            async IAsyncEnumerable<CalendarItem> GetCalendarItems(string calendarId, DateTime itemsFrom, DateTime itemsTo)
            {
                await foreach (var item in _apiClient.GetCalendarItemsForCalendar(_globCredentials.AccessToken,
                                   calendarId, itemsFrom, itemsTo).ConfigureAwait(false))
                {
                    yield return item;
                }
            }
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = default)
        {
            await EnsureCredentialsAreValid(timeline).ConfigureAwait(false);

            return await _apiClient.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Calls GetCalendars without a timeline, so any refreshed credentials are not saved to a
        /// timeline here.
        /// </summary>
        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var calendars = await GetCalendars().ConfigureAwait(false);
            // Every item starts unchecked, and a calendar with no color gets the default calendar
            // color.
            var items = calendars.Select(a => new Office365CalendarViewModelItem
            {
                Id = a.Id,
                Name = a.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(a.Color.IsNullOrEmpty()
                    ? Office365DefaultCalendarColor.Get()
                    : a.Color.ToArgb())
            });

            return items.ToArray();
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = default)
        {
            await EnsureCredentialsAreValid(timeline).ConfigureAwait(false);
            return await _apiClient.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
        }

        private async Task EnsureCredentialsAreValid(ExchangeCalendarTimeline? timeline = default,
            CancellationToken cancellationToken = default)
        {
            // Refresh margin. If ValidUntilUtc is 10:20 and it is now 10:00, then 10:20 is earlier
            // than 10:30, so the code refreshes. A token valid until 10:45 is kept.
            const int minutes = 30;
            if (_globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(minutes)))
            {
                // With no serialized token cache there is nothing to refresh silently, so full
                // authentication runs instead.
                if (_globCredentials.SerializedTokenCache == null)
                {
                    await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }

                // Without a timeline, new credentials are only held in the shared object and are
                // not persisted.
                if (timeline != null)
                {
                    SaveCredentials(timeline);
                }
            }
        }

        private void SaveCredentials(ExchangeCalendarTimeline timeline)
        {
            // Save token
            timeline.AccessToken = _globCredentials.AccessToken;
            // Expiry is stored on the timeline as an ISO 8601 string.
            timeline.ValidUntilUtc = _globCredentials.ValidUntilUtc.FormatIso8601();

            // Save token cache
            timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(x => (int)x).ToArray();
            timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

            // Update timeline
            var savedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = savedTimeline.Timestamp;
        }
    }
}
