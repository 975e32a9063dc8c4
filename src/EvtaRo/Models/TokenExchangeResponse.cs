using Newtonsoft.Json;

namespace EvtaRo.Models
{
    /// <summary>
    /// The identity provider's answer to exchanging an ID token for an access token.
    /// </summary>
    public class TokenExchangeResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; } = string.Empty;
    }
}
