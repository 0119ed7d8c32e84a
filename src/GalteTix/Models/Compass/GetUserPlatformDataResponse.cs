using System.Collections.Generic;

using Newtonsoft.Json;

namespace GalteTix.Models.Compass
{
    public class GetUserPlatformDataResponse
    {
        [JsonProperty("platforms")]
        public List<Platform> Platforms { get; set; }

        [JsonProperty("roles")]
        public List<Role> Roles { get; set; }
    }
}
