/*
 * Attribute block sent when creating or updating a representation. Fields marked
 * NullValueHandling.Ignore are left out of the JSON when null, while title and description are
 * always written, as null if unset.
 */
using Newtonsoft.Json;

namespace GalteTix.Models.CadDesignIntegration {
    public class Attributes
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("cadtype", NullValueHandling = NullValueHandling.Ignore)]
        public string Cadtype { get; set; }

        [JsonProperty("weaktype", NullValueHandling = NullValueHandling.Ignore)]
        public string Weaktype { get; set; }

        [JsonProperty("cestamp", NullValueHandling = NullValueHandling.Ignore)]
        public string Cestamp { get; set; }

        [JsonProperty("dsxcad:xCADAttributes", NullValueHandling = NullValueHandling.Ignore)]
        public DsxcadXCadAttributes DsxcadXCadAttributes { get; set; }

        [JsonProperty("dsxcad:AuthoringFile", NullValueHandling = NullValueHandling.Ignore)]
        public DsxcadAuthoringFile DsxcadAuthoringFile { get; set; }
    }
}
