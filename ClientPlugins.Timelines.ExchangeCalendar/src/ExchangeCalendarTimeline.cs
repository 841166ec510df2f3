/*
 * Keeps an Exchange calendar timeline's settings and sign-in state as entries in the inherited
 * Properties dictionary. Each property reads and writes under a key equal to its own name. Values
 * from the sign-in flow, such as the access token and the serialized token cache, sit beside
 * display settings like the colour and the chosen calendars.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using Finkit.ManicTime.Plugins.Timelines;

    public class ExchangeCalendarTimeline : Timeline
    {
        public const string PROPERTY_KEY_IS_AUTH_SUCCESSFUL = "IsAuthSuccessful";
        public const string PROPERTY_KEY_AUTHENTICATION_ERROR = "AuthenticationError";

        /// <summary>
        /// Keys come from nameof, so renaming a property changes its key, and values saved under
        /// the old name are no longer found.
        /// </summary>
        public int Color
        {
            get { return this.GetPropertyValueOrDefault<int>(nameof(this.Color)); }
            set { this.Properties[nameof(this.Color)] = value; }
        }

        public string AccessToken
        {
            get => this.GetPropertyValueOrDefault<string>(nameof(this.AccessToken));
            set => this.Properties[nameof(this.AccessToken)] = value;
        }

        /// <summary>
        /// Held as ints, while the authentication class handles the token cache as a byte array.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => this.GetPropertyValueOrDefault<int[]>(nameof(this.SerializedTokenCache));
            set => this.Properties[nameof(this.SerializedTokenCache)] = value;
        }

        public string ValidUntilUtc
        {
            get => this.GetPropertyValueOrDefault<string>(nameof(this.ValidUntilUtc));
            set => this.Properties[nameof(this.ValidUntilUtc)] = value;
        }

        /// <summary>
        /// Names the token cache format; the authentication class passes "MsalV3" here.
        /// </summary>
        public string SerializedTokenCacheFormat
        {
            get => this.GetPropertyValueOrDefault<string>(nameof(this.SerializedTokenCacheFormat));
            set => this.Properties[nameof(this.SerializedTokenCacheFormat)] = value;
        }

        public string ExchangeCalendarId
        {
            get => this.GetPropertyValueOrDefault<string>(nameof(this.ExchangeCalendarId));
            set => this.Properties[nameof(this.ExchangeCalendarId)] = value;
        }

        public string[] SelectedCalendars
        {
            get => this.GetPropertyValueOrDefault<string[]>(nameof(this.SelectedCalendars));
            set => this.Properties[nameof(this.SelectedCalendars)] = value;
        }

        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, System.Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
