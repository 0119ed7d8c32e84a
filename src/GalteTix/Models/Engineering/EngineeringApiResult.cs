using System.Collections.Generic;

using Newtonsoft.Json;

namespace GalteTix.Models.Engineering
{
    public class EngineeringApiResult
    {
        [JsonProperty("totalItems")]
        public long TotalItems { get; set; }

        [JsonProperty("member")]
        public List<EngineeringMember> Member { get; set; }
    }

    public class EngineeringMember
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("revision")]
        public string Revision { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("cestamp")]
        public string Cestamp { get; set; }

        [JsonProperty("referencedObject")]
        public EngineeringReferencedObject ReferencedObject { get; set; }
    }
}
