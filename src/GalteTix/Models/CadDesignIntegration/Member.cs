/*
 * One object from the member list: identity, revision, state, owner, organization and collabspace,
 * its CAD attributes and authoring file, and its related links. Modified and created stay strings
 * with no date parsing, and no field here is marked to be left out when null.
 */
using System;

using Newtonsoft.Json;

namespace GalteTix.Models.CadDesignIntegration {
    public class Member
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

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

        [JsonProperty("organization")]
        public string Organization { get; set; }

        [JsonProperty("collabspace")]
        public string Collabspace { get; set; }

        [JsonProperty("dsxcad:xCADAttributes")]
        public DsxcadXCadAttributes DsxcadXCadAttributes { get; set; }

        [JsonProperty("cadtype")]
        public string Cadtype { get; set; }

        [JsonProperty("dsxcad:AuthoringFile")]
        public DsxcadAuthoringFile DsxcadAuthoringFile { get; set; }

        /// <summary>
        /// Links of this object, each naming a referenced object.
        /// </summary>
        [JsonProperty("relatedData")]
        public RelatedData RelatedData { get; set; }

        [JsonProperty("cestamp")]
        public string Cestamp { get; set; }
    }
}
