using System;

namespace FoxServer
{
    /// <summary>
    /// Configuration class for a middleware
    /// </summary>
    public class MiddlewareConfig
    {
        [Newtonsoft.Json.JsonProperty("auth")]
        public AuthConfig Auth { get; set; }
        
        [Newtonsoft.Json.JsonProperty("logging")]
        public LoggingConfig Logging { get; set; }
        
        [Newtonsoft.Json.JsonProperty("hooks")]
        public bool Hooks { get; set; }
        
        [Newtonsoft.Json.JsonProperty("sse")]
        public bool SSE { get; set; }

        [Newtonsoft.Json.JsonProperty("webhooks")]
        public WebhookConfig Webhooks { get; set; }
    }

    /// <summary>
    /// Configuration class for authentication middleware
    /// </summary>
    public class AuthConfig
    {
        [Newtonsoft.Json.JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// If the JSON leaves these keys out, the defaults are "pre" timing and "/auth/login".
        /// </summary>
        [Newtonsoft.Json.JsonProperty("timing")]
        public string Timing { get; set; } = "pre";
        [Newtonsoft.Json.JsonProperty("loginendpoint")]
        public string LoginEndpoint { get; set; } = "/auth/login";
        [Newtonsoft.Json.JsonProperty("secret")]
        public string Secret { get; set; }

        /// <summary>
        /// Without a value in the JSON this stays 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("tokenexpirationseconds")]
        public int TokenExpirationSeconds { get; set; }
        

    }

    /// <summary>
    /// Configuration class for logging middleware
    /// </summary>
    public class LoggingConfig
    {
        [Newtonsoft.Json.JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [Newtonsoft.Json.JsonProperty("path")]
        public string Path { get; set; }

        [Newtonsoft.Json.JsonProperty("fileprefix")]
        public string FilePrefix { get; set; }

        /// <summary>
        /// "Simple" is used when the JSON leaves the format out; the Format under Options has no
        /// default and stays null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("format")]
        public string Format { get; set; } = "Simple";

        /// <summary>
        /// Options and the other nested sections stay null when absent from the JSON, so readers
        /// must check them before use.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("options")]
        public LoggingOptions Options { get; set; }

    }

    /// <summary>
    /// Configuration class for detailed logging options
    /// </summary>
    public class LoggingOptions
    {
        [Newtonsoft.Json.JsonProperty("requests")]
        public bool Requests { get; set; }

        [Newtonsoft.Json.JsonProperty("responses")]
        public bool Responses { get; set; }

        [Newtonsoft.Json.JsonProperty("errors")]
        public bool Errors { get; set; }

        [Newtonsoft.Json.JsonProperty("performance")]
        public bool Performance { get; set; }

        [Newtonsoft.Json.JsonProperty("format")]
        public string Format { get; set; }
    }
}
