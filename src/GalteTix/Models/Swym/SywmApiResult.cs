using Newtonsoft.Json;

namespace GalteTix.Models.Swym
{
    public class SywmApiResult
    {
        [JsonProperty("result")]
        public SwymUser Result { get; set; }
    }

    public class SwymUser
    {
        [JsonProperty("login")]
        public string Login { get; set; }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("last_name")]
        public string LastName { get; set; }
    }
}
