/*
 * Result of a CAD design integration query: a total count, the member objects and an nlsLabel
 * block, together with the authoring-file and xCAD attribute types nested in Attributes and
 * Member.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace GalteTix.Models.CadDesignIntegration {
    public class CadDesignIntegrationApiResult
    {
        [JsonProperty("totalItems")]
        public long TotalItems { get; set; }

        [JsonProperty("member")]
        public List<Member> Member { get; set; }

        [JsonProperty("nlsLabel")]
        public NlsLabel NlsLabel { get; set; }
    }

    public class DsxcadAuthoringFile
    {
        [JsonProperty("filename")]
        public string Filename { get; set; }

        [JsonProperty("receipt")]
        public string Receipt { get; set; }

        [JsonProperty("MD5")]
        public string Md5 { get; set; }
    }

    public class DsxcadXCadAttributes
    {
        [JsonProperty("cadorigin")]
        public string Cadorigin { get; set; }
    }
}
