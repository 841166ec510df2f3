namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Plain loopback redirect; MSAL uses it for the browser sign-in of a public client.
        /// </summary>
        public const string ReplyUri = "http://localhost";

        // Needs to match the settings in the portal.office.com > Azure Active Directory > App registrations > ManicTime Exchange Calendar.
        public static string[] GraphScopes = new[] { "User.Read", "Calendars.Read", "Calendars.Read.Shared", "Mail.Read" };
    }
}
