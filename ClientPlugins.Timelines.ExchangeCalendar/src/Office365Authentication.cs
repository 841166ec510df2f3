namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Finkit.ManicTime.Shared.Logging;
    using Microsoft.Identity.Client;

    /// <summary>
    /// Signs the user in or renews access, keeping the MSAL token cache as bytes between runs.
    /// </summary>
    public class Office365Authentication
    {
        private readonly Office365Credentials globalCredentials;
        private byte[] serializedTokenCache;

        private const string CACHE_FORMAT_MS_MSAL_V3 = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            // Setup a new authentication object
            var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                                                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                                                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                                                .Build();
            // Captures the cache after sign-in so the new tokens can be stored with the
            // credentials.
            app.UserTokenCache.SetAfterAccess(this.AfterAccessNotification);

            // Initiate the interactive signing process - this opens a browser window and asks the user to log in
            var authResult = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);

            // and set our global authentication result object to the new access token
            this.globalCredentials.SetGlobalCredentials(authResult, this.serializedTokenCache, CACHE_FORMAT_MS_MSAL_V3);
        }

        /// <summary>
        /// Silent renewal falls back to browser sign-in when MSAL says user interaction is
        /// required; other errors are only logged.
        /// </summary>
        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // First, attempt to get the authentication result silently
                this.serializedTokenCache = this.globalCredentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                                           .WithRedirectUri(AuthenticationConstants.ReplyUri)
                                           .Build();
                    // Fill MSAL's empty in-memory cache from the stored bytes before any lookup;
                    // without it no accounts are found.
                    app.UserTokenCache.SetBeforeAccess(this.BeforeAccessNotification);
                    var accounts = await app.GetAccountsAsync().ConfigureAwait(false);

                    // Try to get the authentication result silently
                    // Request a new Access Token using the RefreshToken. If it throws an exception, the refresh token is not valid (anymore). 
                    // Then request a new access and refresh token.
                    app.UserTokenCache.SetAfterAccess(this.AfterAccessNotification);
                    // With no cached account this passes null, which MSAL rejects with
                    // MsalUiRequiredException and so leads to interactive sign-in.
                    var authResult = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                                              .ExecuteAsync();

                    // Store it in-memory, so it can be used by the plugin
                    this.globalCredentials.SetGlobalCredentials(authResult, this.serializedTokenCache, CACHE_FORMAT_MS_MSAL_V3);
                }
            }
            catch (Exception ex)
            {
                // Interactive sign-in here is not guarded, so its failures reach the caller.
                if (ex is MsalUiRequiredException)
                {
                    await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in changes to the cache, write out the changes.
            if (args.HasStateChanged)
            {
                // Only changed caches are reserialized; otherwise the loaded bytes are kept as
                // they are.
                this.serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }

        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            // This is more complex than you would hope due to MSAL needing to support both serialization formats.
            if (this.serializedTokenCache != null)
            {
                try
                {
                    // Stored caches may be in the older ADAL format, so a failed MSAL read falls
                    // back to it before giving up with an empty cache.
                    args.TokenCache.DeserializeMsalV3(this.serializedTokenCache, false);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(this.serializedTokenCache);
                    }
                    catch (Exception exFallback)
                    {
                        ApplicationLog.WriteError(exFallback);
                    }
                }
            }
        }
    }
}
