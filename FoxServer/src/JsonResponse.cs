using Newtonsoft.Json;

namespace FoxServer
{
    /// <summary>
    /// Represents a standard JSON response structure
    /// </summary>
    public class JsonResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; } = null;

    }

    /// <summary>
    /// Extended response that includes watermark information
    /// </summary>
    public class JsonResponseWithWatermark : JsonResponse
    {
        /// <summary>
        /// This adds a fixed identifier to the serialized JSON; it has no JsonProperty attribute,
        /// so its serialized name is the property name.
        /// </summary>
        public string PoweredBy => "FoxServer/2.0";
    }
}
