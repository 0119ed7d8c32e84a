using Newtonsoft.Json;

namespace GalteTix.Models.Passport
{
    public class GetTransientTokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
    }
}
