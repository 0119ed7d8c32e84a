/*
 * Same keys as part of Member, but every value, including "dsxcad:xCADAttributes" and
 * "dsxcad:AuthoringFile", is read as a plain string rather than a nested object.
 */
using System;

using Newtonsoft.Json;

namespace GalteTix.Models.CadDesignIntegration {
    public class NlsLabel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("modified")]
        public string Modified { get; set; }

        [JsonProperty("created")]
        public string Created { get; set; }

        [JsonProperty("revision")]
        public string Revision { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("dsxcad:xCADAttributes")]
        public string DsxcadXCadAttributes { get; set; }

        [JsonProperty("cadtype")]
        public string Cadtype { get; set; }

        [JsonProperty("dsxcad:AuthoringFile")]
        public string DsxcadAuthoringFile { get; set; }
    }
}
