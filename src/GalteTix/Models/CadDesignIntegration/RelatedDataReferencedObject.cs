/*
 * The object a link points to, identified by source, type, id and relative path, the same fields
 * AttachRequest sends.
 */
using Newtonsoft.Json;

namespace GalteTix.Models.CadDesignIntegration {
    public class RelatedDataReferencedObject
    {
        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("relativePath")]
        public string RelativePath { get; set; }
    }
}
