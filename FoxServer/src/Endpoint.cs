/*
 * Holds one API endpoint entry as read from JSON: the route, the backend procedure it maps to, the
 * HTTP method and whether the endpoint is public.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace FoxServer
{
    /// <summary>
    /// Represents an API endpoint configuration
    /// </summary>
    public sealed class Endpoint
    {
        [JsonProperty("apiroute")]
        public string ApiRoute { get; set; }

        [JsonProperty("backendprocedure")]
        public string BackendProcedure { get; set; }

        [JsonProperty("httpmethod")]
        public string HttpMethod { get; set; }

        [JsonProperty("ispublic")]
        public bool IsPublic { get; set; }
    }
}
