/*
 * Request body that names a link to attach; each property is written under the JSON key in its
 * attribute, e.g. Id as "ID".
 */
using Newtonsoft.Json;

namespace GalteTix.Models.CadDesignIntegration {
    public class AttachRequest
    {
        [JsonProperty("cadlinktype")]
        public string Cadlinktype { get; set; }

        [JsonProperty("ID")]
        public string Id { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("relativePath")]
        public string RelativePath { get; set; }
    }
}
