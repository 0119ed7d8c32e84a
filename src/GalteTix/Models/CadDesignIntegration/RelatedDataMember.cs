/*
 * One link of an object: its link type, the object it points to and a cestamp string.
 */
using Newtonsoft.Json;

namespace GalteTix.Models.CadDesignIntegration {
    public class RelatedDataMember
    {
        [JsonProperty("cadlinktype")]
        public string CadLinkType { get; set; }

        [JsonProperty("referencedObject")]
        public RelatedDataReferencedObject ReferencedObject { get; set; }

        [JsonProperty("cestamp")]
        public string Cestamp { get; set; }
    }
}
