/*
 * Holds the list found under the "member" key of relatedData.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace GalteTix.Models.CadDesignIntegration {
    public class RelatedData
    {
        [JsonProperty("member")]
        public List<RelatedDataMember> Members { get; set; }
    }
}
