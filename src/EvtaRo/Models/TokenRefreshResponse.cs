/*
 * Maps the access_token, refresh_token and id_token fields of a JSON token response through
 * Newtonsoft.Json attributes; a field absent from the JSON keeps its empty-string default.
 */
using Newtonsoft.Json;

namespace EvtaRo.Models
{
    public class TokenRefreshResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; } = string.Empty;

        [JsonProperty("id_token")]
        public string IdToken { get; set; } = string.Empty;
    }
}
