/*
 * Holds an access token, its UTC expiry, the account email and a serialized token cache with its
 * format, filled by the constructor, from a Microsoft identity library sign-in result, or from
 * string fields stored on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials
{
    internal DateTimeOffset ValidUntilUtc { get; private set; }
    internal string? AccessToken { get; private set; }
    internal string? Email { get; private set; }
    internal byte[] SerializedTokenCache { get; private set; }
    internal string SerializedTokenCacheFormat { get; private set; }

    public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
    {
        ValidUntilUtc = validUntilUtc;
        AccessToken = accessToken;
        Email = email;
        SerializedTokenCache = serializedTokenCache;
    }

    public Office365Credentials()
    {
    }

    public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
    {
        // ExpiresOn is converted to UTC so ValidUntilUtc holds a zero offset whatever offset the
        // result reported.
        ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
        AccessToken = authResult.AccessToken;
        Email = authResult.Account.Username;
        SerializedTokenCache = serializedTokenCache;
        SerializedTokenCacheFormat = serializedTokenCacheFormat;
    }

    public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
    {
        try
        {
            ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
        }
        catch (FormatException)
        {
            // An unparsable expiry falls back to the earliest possible DateTimeOffset.
            ValidUntilUtc = default;
        }

        AccessToken = timeline.AccessToken;
        // Each char becomes one byte, keeping only its low 8 bits, so 'A' (65) gives 65; Email
        // keeps its previous value here.
        SerializedTokenCache = timeline.SerializedTokenCache.Select(x => (byte)x).ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
    }
}
