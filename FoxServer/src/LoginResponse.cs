/*
 * Serializes a token and its lifetime in seconds under lowercase "token" and "expiresin" keys.
 */
using Newtonsoft.Json;

namespace FoxServer
{
   public class LoginResponse
    {
        [JsonProperty("token")]
        public string? Token { get; set; }

        [JsonProperty("expiresin")]
        public int ExpiresIn { get; set; }
    }
}
