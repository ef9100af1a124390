/*
 * Describes a license: its tier, feature switches and numeric limits, plus daily and active
 * counters for requests and webhooks. Four operations check, record and release webhook usage
 * against those limits; their rules are left to implementers.
 */
using System;

namespace FoxServer
{
    public interface ILicenseService
    {
        string Tier { get; }
        bool AllowServerStatus { get; }
        long MaxConnections { get; }
        long MaxServers { get; }
        long MaxDailyRequests { get; }
        long DailyRequestCount { get; }
        DateTime LastRequestReset { get; }
        bool AllowHttps { get; }
        bool AllowJwt { get; }
        bool AllowWebhooks { get; }
        int MaxWebhooksPerDay { get; }
        int MaxActiveWebhooks { get; }
        int DailyWebhookCount { get; }
        int ActiveWebhooks { get; }
        // Advanced features
        bool AdvancedLogging { get; }
        bool AllowWhiteLabel { get; }
        bool PrioritySupportEnabled { get; }
        bool CustomConfigurationAllowed { get; }
        bool HasSLA { get; }
        void ValidateWebhookLimits(Server server);
        void ReleaseActiveWebhook();
        void RegisterWebhookUsage();
        bool CanCreateWebhook();
    }
}
