/*
 * Role entry from Compass; every field is left out of the JSON when null, and the numeric fields
 * are nullable so a missing value stays distinct from zero.
 */
using Newtonsoft.Json;

namespace GalteTix.Models.Compass {
    public class Role
    {
        [JsonProperty("casual", NullValueHandling = NullValueHandling.Ignore)]
        public long? Casual { get; set; }

        [JsonProperty("customerid", NullValueHandling = NullValueHandling.Ignore)]
        public string Customerid { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("platform", NullValueHandling = NullValueHandling.Ignore)]
        public long? Platform { get; set; }
    }
}
