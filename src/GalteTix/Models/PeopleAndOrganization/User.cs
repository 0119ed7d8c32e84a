using Newtonsoft.Json;

namespace GalteTix.Models.PeopleAndOrganization
{
    public class User
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("firstname")]
        public string Firstname { get; set; }

        [JsonProperty("lastname")]
        public string Lastname { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("preferredcredentials")]
        public Preferredcredentials Preferredcredentials { get; set; }
    }

    public class Preferredcredentials
    {
        [JsonProperty("role")]
        public CredentialItem Role { get; set; }

        [JsonProperty("organization")]
        public CredentialItem Organization { get; set; }

        [JsonProperty("collabspace")]
        public CredentialItem Collabspace { get; set; }
    }

    public class CredentialItem
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
