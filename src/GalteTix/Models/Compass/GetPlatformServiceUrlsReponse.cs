using System.Collections.Generic;

using Newtonsoft.Json;

namespace GalteTix.Models.Compass
{
    public class GetPlatformServiceUrlsReponse
    {
        [JsonProperty("platforms")]
        public List<Platform> Platforms { get; set; }
    }

    public class Platform
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("services")]
        public List<Service> Services { get; set; }
    }
}
