// Stand-in for the package RestSharp.Serializers.NewtonsoftJson, whose only served version (108.0.3)
// is made for RestSharp 108 and doesn't work with the RestSharp 106 API that GalteTix uses.
// It holds what GalteTix calls: UseNewtonsoftJson, registering a RestSharp 106 serializer that
// reads and writes JSON with Newtonsoft.Json and the settings given.
using Newtonsoft.Json;
using RestSharp.Serialization;

namespace RestSharp.Serializers.NewtonsoftJson
{
    /// <summary>
    /// RestSharp 106 serializer that uses Newtonsoft.Json.
    /// </summary>
    public class JsonNetSerializer : IRestSerializer
    {
        private readonly JsonSerializerSettings settings;

        /// <summary>
        /// Create a serializer that uses the given settings.
        /// </summary>
        public JsonNetSerializer(JsonSerializerSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Content type of the serialized bodies.
        /// </summary>
        public string ContentType { get; set; } = "application/json";

        /// <summary>
        /// Content types that this serializer reads.
        /// </summary>
        public string[] SupportedContentTypes { get; } = { "application/json", "text/json", "text/x-json", "text/javascript", "*+json" };

        /// <summary>
        /// Format of the serialized bodies.
        /// </summary>
        public DataFormat DataFormat { get; } = DataFormat.Json;

        /// <summary>
        /// Serialize an object to JSON.
        /// </summary>
        public string Serialize(object obj) => JsonConvert.SerializeObject(obj, settings);

        /// <summary>
        /// Serialize the value of a body parameter to JSON.
        /// </summary>
        public string Serialize(Parameter parameter) => Serialize(parameter.Value);

        /// <summary>
        /// Deserialize the content of a response.
        /// </summary>
        public T Deserialize<T>(IRestResponse response) => JsonConvert.DeserializeObject<T>(response.Content, settings);
    }

    /// <summary>
    /// Extension registering the Newtonsoft.Json serializer on a RestSharp client.
    /// </summary>
    public static class RestClientExtensions
    {
        /// <summary>
        /// Use Newtonsoft.Json, with the given settings, to serialize and deserialize JSON.
        /// </summary>
        public static IRestClient UseNewtonsoftJson(this IRestClient client, JsonSerializerSettings settings)
            => client.UseSerializer(() => new JsonNetSerializer(settings));
    }
}
