using Newtonsoft.Json;

namespace GalteTix.Models.Engineering
{
    public class EngineeringItemRequest
    {
        [JsonProperty("attributes")]
        public EngineeringAttributes Attributes { get; set; }
    }

    public class EngineeringItemInstanceRequest
    {
        [JsonProperty("referencedObject")]
        public EngineeringReferencedObject ReferencedObject { get; set; }

        [JsonProperty("attributes")]
        public EngineeringAttributes Attributes { get; set; }
    }

    public class EngineeringAttributes
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("cestamp")]
        public string Cestamp { get; set; }
    }

    public class EngineeringReferencedObject
    {
        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("identifier")]
        public string Identifier { get; set; }

        [JsonProperty("relativePath")]
        public string RelativePath { get; set; }
    }
}
