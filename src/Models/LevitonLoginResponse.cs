using Newtonsoft.Json;

namespace LevitonDecoraDriver.Models
{
    /// <summary>
    /// Answer of POST /Person/login: a LoopBack access token whose id is the token itself.
    /// </summary>
    public class LevitonLoginResponse
    {
        [JsonProperty("id")]
        public string AccessToken { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        /// <summary>ISO 8601 time the token was issued.</summary>
        [JsonProperty("created")]
        public string Created { get; set; }

        [JsonProperty("ttl")]
        public long TimeToLiveSeconds { get; set; }
    }
}
