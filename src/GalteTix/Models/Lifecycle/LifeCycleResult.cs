using System.Collections.Generic;

using Newtonsoft.Json;

namespace GalteTix.Models.Lifecycle
{
    /// <summary>
    /// Answer of the public lifecycle API (dslc)
    /// </summary>
    public class LifeCycleResult
    {
        [JsonProperty("results")]
        public List<ResultEntry> Results { get; set; }
    }

    /// <summary>
    /// Answer of the private lifecycle API
    /// </summary>
    public class LifeCycleResultPrivate : LifeCycleResult
    {
    }

    /// <summary>
    /// Answer of the private duplicate structure API
    /// </summary>
    public class DuplicateStructureResult : LifeCycleResult
    {
    }

    public class ResultEntry
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("revision")]
        public string Revision { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("reservedBy")]
        public string ReservedBy { get; set; }

        [JsonProperty("nextStates")]
        public List<string> NextStates { get; set; }

        [JsonProperty("attributes")]
        public Dictionary<string, string> Attributes { get; set; }

        [JsonProperty("errors")]
        public List<ResultError> Errors { get; set; }
    }

    public class ResultError
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
