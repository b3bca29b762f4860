/*
 * Defines the shape of an OAuth bearer token and its lifetimes in seconds. The JSON attributes map
 * snake_case names, but OAuthTrafficEventManager fills this class by copying fields from a
 * KeyCloakToken rather than by deserializing it.
 */
using Newtonsoft.Json;

namespace Braroro.Elvovia.TrafficEventManagerClient
{
    internal class AccessToken
    {
        [JsonProperty("token_type")]
        internal string TokenType { get; set; }

        [JsonProperty("access_token")]
        internal string Token { get; set; }

        [JsonProperty("expires_in")]
        internal int ExpiresIn { get; set; }

        [JsonProperty("refresh_token")]
        internal string RefreshToken { get; set; }

        [JsonProperty("refresh_token_expires_in")]
        internal int RefreshTokenExpiresIn { get; set; }
    }
}
