using System.Collections.Generic;

using Newtonsoft.Json;

namespace GalteTix.Models.Lifecycle
{
    public class GetStateGraphResponse
    {
        [JsonProperty("results")]
        public List<StateGraph> Results { get; set; }
    }

    public class StateGraph
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("current")]
        public string Current { get; set; }

        [JsonProperty("states")]
        public List<StateGraphState> States { get; set; }
    }

    public class StateGraphState
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("nextStates")]
        public List<string> NextStates { get; set; }
    }
}
