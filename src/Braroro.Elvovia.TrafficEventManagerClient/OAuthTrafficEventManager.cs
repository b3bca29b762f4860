/*
 * Obtains and caches an OAuth access token through a password grant. ExecuteGetAccessToken returns
 * the cached token while it is still valid, and otherwise fetches a new one via GetToken, which
 * posts the credentials as a form and converts the reply with GetResponseAccessToken. The token
 * and its refresh time are shared state guarded by a one-slot semaphore, and expiry is measured
 * from the local time when the token arrived.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public class OAuthTrafficEventManager
    {
        private DateTime? lastRefresh;

        private AccessToken accessToken;
        private readonly OAuthConfig authConfig;
        private readonly HttpClient client;

        public bool IsAuthEnabled => authConfig.IsAuthEnabled;
        public bool BypassCertificateValidation => authConfig.BypassCertificateValidation;
        private readonly SemaphoreSlim executionLock = new SemaphoreSlim(1, 1);
        public OAuthTrafficEventManager(OAuthConfig authConfig)
        {
            this.authConfig = authConfig;
            // An empty base address means AccessTokenUrl must be absolute.
            client = HttpClientFactory.Get(string.Empty, authConfig.BypassCertificateValidation);
        }

        internal AccessToken ExecuteGetAccessToken(bool forceNewToken)
        {
            // This fast path skips the semaphore while a cached token is still valid;
            // forceNewToken always proceeds to a fetch.
            if (!TokenIsExpired(accessToken, lastRefresh) && !forceNewToken)
                return accessToken;

            try
            {
                executionLock.Wait();
                // The check is repeated under the lock, so threads that queued behind a refresh
                // reuse the token it produced instead of fetching again.
                if ((!lastRefresh.HasValue || TokenIsExpired(accessToken, lastRefresh)) || forceNewToken)
                {
                    accessToken = GetToken();
                    // The refresh time is stamped after the reply arrives. With ExpiresIn 300 and
                    // a token received at 10:00:00, the token counts as expired from 10:05:00
                    // onward.
                    lastRefresh = DateTime.Now;
                    return accessToken;
                }
                else
                {
                    return accessToken;
                }
            }
            finally
            {
                executionLock.Release();
            }
        }

        private AccessToken GetToken()
        {
            // The form sends the resource-owner password grant, with ClientSecretId posted as
            // client_secret.
            var formUrlEncoder = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "password" },
                    { "username", authConfig.Username },
                    { "password", authConfig.Password },
                    { "client_secret", authConfig.ClientSecretId },
                    { "client_id", authConfig.ClientId },
                }.ToArray());

            // The parameters argument is null, so AccessTokenUrl is posted unchanged, and a
            // non-2xx reply throws from inside the locked refresh.
            var keyCloakToken = client.PostWithJsonResponse<KeyCloakToken>(authConfig.AccessTokenUrl, authConfig.BypassCertificateValidation, null, formUrlEncoder);

            return GetResponseAccessToken(keyCloakToken);
        }

        private AccessToken GetResponseAccessToken(KeyCloakToken result)
        {
            try
            {
                // Only the token and the two lifetimes are copied, and the type is fixed to
                // "Bearer". A null result raises NullReferenceException, which is rethrown wrapped
                // with the message below.
                AccessToken accessToken = new AccessToken()
                {
                    Token = result.Token,
                    TokenType = "Bearer",
                    ExpiresIn = result.ExpiresIn,
                    RefreshTokenExpiresIn = result.RefreshTokenExpiresIn
                };
                return accessToken;
            }
            catch (Exception e)
            {
                throw new Exception("error to deserialize from json", e);
            }
        }

        private bool TokenIsExpired(AccessToken accessToken, DateTime? lastRefresh)
        {
            if (accessToken == null || !lastRefresh.HasValue)
                return true;
            // The comparison uses <=, so a token is already treated as expired at the exact second
            // its lifetime ends.
            DateTime expirationTime = lastRefresh.Value.AddSeconds(accessToken.ExpiresIn);
            return expirationTime <= DateTime.Now;
        }

    }
}
