namespace FoxServer
{
    /// <summary>
    /// Defines patreon tier
    /// </summary>
    public enum PatreonTier
    {
        /// <summary>
        /// Free tier without access to premium features
        /// </summary>
        Free = 0,
        /// <summary>
        /// Enables user access to community tier
        /// </summary>
        Symbolic = 1,
        /// <summary>
        /// Enables user access to community tier
        /// </summary>
        Community = 3,
        /// <summary>
        /// Enable user access to premium tier
        /// </summary>
        /// <remarks>
        /// The following tier are treated as a PaidTier:
        /// PatreonTier.Starter, 
        /// PatreonTier.Professional,
        /// PatreonTier.Enterprise
        /// </remarks>
        Starter = 10,
        /// <summary>
        /// Enable user access to premium tier
        /// </summary>
        /// <remarks>
        /// The following tier are treated as a PaidTier:
        /// PatreonTier.Starter, 
        /// PatreonTier.Professional,
        /// PatreonTier.Enterprise
        /// </remarks>
        Professional = 25,
        /// <summary>
        /// Enable user access to premium tier
        /// </summary>
        /// <remarks>
        /// The following tier are treated as a PaidTier:
        /// PatreonTier.Starter, 
        /// PatreonTier.Professional,
        /// PatreonTier.Enterprise
        /// </remarks>
        Enterprise = 60
    };

    /// <summary>
    /// Defines possible options for server response
    /// </summary>
    public enum ResponseType
    {
        /// <summary>
        /// Request type that indicates that no response will be sended to client before execute user code
        /// </summary>
        None = 0,
        /// <summary>
        /// Request type that indicates forwarding body to client is desired
        /// </summary>
        Json = 1,
        /// <summary>
        /// Request type that indicates forwarding the output file given
        /// </summary>
        File = 2,
        /// <summary>
        /// Request type that indicates to execute calling user defined method and deal with response internally
        /// </summary>
        UserDefined = 3
    };

    /// <summary>
    /// Possible log levels
    /// </summary>
    /// <remarks>
    /// The order of LogLevels is [INFO, WARNING, ERROR, CRITIAL, DEBUG]
    /// </remarks>
    public enum LogLevel
    {
        INFO = 0,
        WARNING = 1,
        ERROR = 2,
        CRITIAL = 3,
        DEBUG = 4
    }

    /// <summary>
    /// Possible webhook status values
    /// </summary>
    public enum WebhookStatus
    {
        Pending = 0,
        Processing = 1,
        Delivered = 2,
        Failed = 3,
        Cancelled = 4
    }
}
