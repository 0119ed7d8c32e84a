/*
 * Wraps an Attributes block under the "attributes" key as a request body.
 */
using Newtonsoft.Json;

namespace GalteTix.Models.CadDesignIntegration {

    public class CreateOrUpdateNonPsRepresentationRequest
    {
        [JsonProperty("attributes")]
        public Attributes Attributes { get; set; }
    }
}
