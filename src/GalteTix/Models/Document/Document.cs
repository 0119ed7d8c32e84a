using System.Collections.Generic;

using Newtonsoft.Json;

namespace GalteTix.Models.Document
{
    public class Document
    {
        [JsonProperty("data")]
        public List<Data> Data { get; set; } = new List<Data>();
    }

    public class Data
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("updateAction")]
        public string UpdateAction { get; set; }

        [JsonProperty("dataelements")]
        public DataElements DataElements { get; set; }

        [JsonProperty("relateddata")]
        public RelatedData RelatedData { get; set; }
    }

    public class DataElements
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("comments")]
        public string Comments { get; set; }

        [JsonProperty("revision")]
        public string Revision { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("receipt")]
        public string Receipt { get; set; }

        [JsonProperty("parentDirection")]
        public string ParentDirection { get; set; }

        [JsonProperty("parentId")]
        public string ParentId { get; set; }

        [JsonProperty("parentRelName")]
        public string ParentRelName { get; set; }
    }

    public class RelatedData
    {
        [JsonProperty("files")]
        public List<File> Files { get; set; }

        [JsonProperty("parents")]
        public List<Data> Parents { get; set; }
    }

    public class File
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("updateAction")]
        public string UpdateAction { get; set; }

        [JsonProperty("dataelements")]
        public FileDataElements DataElements { get; set; }
    }

    public class FileDataElements
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
