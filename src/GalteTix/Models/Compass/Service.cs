/*
 * One entry in the Compass service list; GetUrlForService matches Id against known service ids and
 * uses Url as that service's base address.
 */
using System;

using Newtonsoft.Json;

namespace GalteTix.Models.Compass
{
    public class Service
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("url")]
        public Uri Url { get; set; }

        [JsonProperty("public")]
        public bool Public { get; set; }
    }
}
