/*
 * Holds the credentials, endpoint URLs and flags used for token acquisition.
 */
namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public class OAuthConfig
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string AccessTokenUrl { get; set; }
        public string AuthenticateUrl { get; set; }
        public string RefreshTokenUrl { get; set; }
        public int TimeRetriveToken { get; set; }
        public string RedirectUri { get; set; }
        public int RestTimeout { get; set; }
        public string ResponseType { get; set; } = "code";
        public string Scope { get; set; } = "read";
        public string ClientId { get; set; }
        public string ClientSecretId { get; set; }
        public bool IsAuthEnabled { get; set; }
        public bool BypassCertificateValidation { get; set; }

        /// <summary>
        /// Only these seven values are set here. AuthenticateUrl, RefreshTokenUrl, RedirectUri,
        /// TimeRetriveToken and RestTimeout stay null or 0 unless assigned, and ResponseType and
        /// Scope keep "code" and "read".
        /// </summary>
        public OAuthConfig(string username, string password, string accessTokenUrl,
            string clientId, string clientSecretId,
            bool isAuthEnabled, bool bypassCertificateValidation)
        {
            Username = username;
            Password = password;
            AccessTokenUrl = accessTokenUrl;
            ClientId = clientId;
            ClientSecretId = clientSecretId;
            IsAuthEnabled = isAuthEnabled;
            BypassCertificateValidation = bypassCertificateValidation;
        }
    }
}
