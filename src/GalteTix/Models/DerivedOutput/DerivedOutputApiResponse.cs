using System.Collections.Generic;

using Newtonsoft.Json;

namespace GalteTix.Models.DerivedOutput
{
    public class DerivedOutputApiResponse
    {
        [JsonProperty("totalItems")]
        public long TotalItems { get; set; }

        [JsonProperty("member")]
        public List<DerivedOutputMember> Member { get; set; }
    }

    public class DerivedOutputMember
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("cestamp")]
        public string Cestamp { get; set; }

        [JsonProperty("derivedoutputfiles")]
        public List<DerivedOutputFile> DerivedOutputFiles { get; set; }
    }

    public class DerivedOutputFile
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("filename")]
        public string Filename { get; set; }

        [JsonProperty("receipt")]
        public string Receipt { get; set; }

        [JsonProperty("format")]
        public string Format { get; set; }

        [JsonProperty("checksum")]
        public string Checksum { get; set; }
    }
}
