/*
 * Defines the configuration objects that Newtonsoft.Json fills from JSON, each property bound to a
 * lowercase key by its JsonProperty attribute. MiddlewareConfig is the root for the middleware
 * settings and nests AuthConfig, LoggingConfig and WebhookConfig. LoggingConfig nests
 * LoggingOptions, and WebhookConfig nests a queue, a logger and a list of WebhookSubscriber
 * entries. Property initializers act as defaults for keys absent from the JSON, since the
 * serializer leaves unmentioned properties at their constructed values. HotReloadConfig,
 * LifecycleConfig and ServerStatusConfig are not referenced by MiddlewareConfig.
 */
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
        
        /// <summary>
        /// Hooks and SSE are plain on/off switches, unlike the sections that carry their own
        /// enabled flag inside a nested object.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("hooks")]
        public bool Hooks { get; set; }
        
        [Newtonsoft.Json.JsonProperty("sse")]
        public bool SSE { get; set; }

        /// <summary>
        /// Auth, Logging and Webhooks have no initializer, so each one stays null when its key is
        /// missing from the JSON.
        /// </summary>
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
        /// "pre" is used only when the key is absent; an explicit JSON null replaces it with null
        /// under the serializer's default null handling.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("timing")]
        public string Timing { get; set; } = "pre";
        /// <summary>
        /// Same rule as Timing: the default login path applies only when "loginendpoint" is
        /// missing.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("loginendpoint")]
        public string LoginEndpoint { get; set; } = "/auth/login";
        [Newtonsoft.Json.JsonProperty("secret")]
        public string Secret { get; set; }

        /// <summary>
        /// An int with no initializer, so a missing key gives 0.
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
        /// "Simple" applies when the key is absent; the Format inside LoggingOptions is separate
        /// and has no default.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("format")]
        public string Format { get; set; } = "Simple";

        /// <summary>
        /// Stays null when "options" is missing, so none of the four flags below exist in that
        /// case.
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

    /// <summary>
    /// Configuration class for hot reload of an api server's backend
    /// </summary>
    public class HotReloadConfig
    {
        [Newtonsoft.Json.JsonProperty("enabled")]
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// The Ms suffix marks milliseconds, so the defaults are half a second for debounce, one
        /// second between retries and thirty seconds for a request timeout.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("debouncems")]
        public int DebounceMs { get; set; } = 500;

        /// <summary>
        /// Up to three retries are allowed unless the JSON says otherwise.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("maxretries")]
        public int MaxRetries { get; set; } = 3;

        [Newtonsoft.Json.JsonProperty("retrydelayms")]
        public int RetryDelayMs { get; set; } = 1000;

        [Newtonsoft.Json.JsonProperty("requesttimeoutms")]
        public int RequestTimeoutMs { get; set; } = 30000;

        /// <summary>
        /// Defaults to true, unlike the two flags after it, which default to false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cleanupoldshadows")]
        public bool CleanupOldShadows { get; set; } = true;

        [Newtonsoft.Json.JsonProperty("logverbose")]
        public bool LogVerbose { get; set; } = false;

        [Newtonsoft.Json.JsonProperty("notifyclients")]
        public bool NotifyClients { get; set; } = false;
    }

    /// <summary>
    /// Configuration class for the backend's application lifecycle class
    /// </summary>
    public class LifecycleConfig
    {
        [Newtonsoft.Json.JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [Newtonsoft.Json.JsonProperty("classname")]
        public string ClassName { get; set; }
    }

    /// <summary>
    /// Configuration class for the server status section
    /// </summary>
    public class ServerStatusConfig
    {
    }

    /// <summary>
    /// Configuration class for webhooks middleware
    /// </summary>
    public class WebhookConfig
    {
        [Newtonsoft.Json.JsonProperty("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Queue, Logger and Subscribers are null when their keys are missing.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("queue")]
        public WebhookQueueConfig Queue { get; set; }

        [Newtonsoft.Json.JsonProperty("logger")]
        public WebhookLoggerConfig Logger { get; set; }

        [Newtonsoft.Json.JsonProperty("subscribers")]
        public System.Collections.Generic.List<WebhookSubscriber> Subscribers { get; set; }
    }

    public class WebhookQueueConfig
    {
        [Newtonsoft.Json.JsonProperty("workers")]
        public int Workers { get; set; } = 1;

        [Newtonsoft.Json.JsonProperty("path")]
        public string Path { get; set; }
    }

    public class WebhookLoggerConfig
    {
        [Newtonsoft.Json.JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [Newtonsoft.Json.JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// An int with no default, so a missing key gives 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("retentiondays")]
        public int RetentionDays { get; set; }
    }

    /// <summary>
    /// A webhook receiver. Secret is encrypted with SecurityHelper; Timeout is in seconds and
    /// Backoff lists the retry delays in seconds. Events names the backend procedures that fire it.
    /// </summary>
    public class WebhookSubscriber
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("url")]
        public string Url { get; set; }

        [Newtonsoft.Json.JsonProperty("secret")]
        public string Secret { get; set; }

        [Newtonsoft.Json.JsonProperty("headers")]
        public System.Collections.Generic.Dictionary<string, string> Headers { get; set; }

        [Newtonsoft.Json.JsonProperty("timeout")]
        public int Timeout { get; set; }

        [Newtonsoft.Json.JsonProperty("retries")]
        public int Retries { get; set; }

        [Newtonsoft.Json.JsonProperty("backoff")]
        public int[] Backoff { get; set; }

        [Newtonsoft.Json.JsonProperty("events")]
        public System.Collections.Generic.List<string> Events { get; set; }
    }
}
