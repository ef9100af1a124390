using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using SecurityHelper;

namespace FoxServer
{
    /// <summary>
    /// Reads FoxServer.lic beside the program (SecurityHelper-encrypted JSON); without it the tier
    /// is Free. Every limit follows the tier.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        private const string LicenseFileName = "FoxServer.lic";

        /// <summary>
        /// Fields left out of an entry default to zero or false. For example, Free has
        /// WebhooksPerDay 0, which makes AllowWebhooks false.
        /// </summary>
        private class TierLimits
        {
            public long Servers, Connections, DailyRequests;
            public int WebhooksPerDay, ActiveWebhooks;
            public bool Https, ServerStatus, AdvancedLogging, WhiteLabel, PrioritySupport, CustomConfiguration, SLA;
        }

        private static readonly Dictionary<PatreonTier, TierLimits> _limits = new Dictionary<PatreonTier, TierLimits>
        {
            { PatreonTier.Free, new TierLimits { Servers = 2, Connections = 10, DailyRequests = 1000 } },
            { PatreonTier.Symbolic, new TierLimits { Servers = 2, Connections = 25, DailyRequests = 5000, ServerStatus = true } },
            { PatreonTier.Community, new TierLimits { Servers = 3, Connections = 50, DailyRequests = 20000, Https = true, ServerStatus = true, AdvancedLogging = true } },
            { PatreonTier.Starter, new TierLimits { Servers = 5, Connections = 100, DailyRequests = 100000, Https = true, ServerStatus = true,
                WebhooksPerDay = 1000, ActiveWebhooks = 5, AdvancedLogging = true, WhiteLabel = true, CustomConfiguration = true } },
            { PatreonTier.Professional, new TierLimits { Servers = 10, Connections = 500, DailyRequests = 1000000, Https = true, ServerStatus = true,
                WebhooksPerDay = 10000, ActiveWebhooks = 20, AdvancedLogging = true, WhiteLabel = true, PrioritySupport = true, CustomConfiguration = true } },
            { PatreonTier.Enterprise, new TierLimits { Servers = long.MaxValue, Connections = long.MaxValue, DailyRequests = long.MaxValue, Https = true,
                ServerStatus = true, WebhooksPerDay = int.MaxValue, ActiveWebhooks = int.MaxValue, AdvancedLogging = true, WhiteLabel = true,
                PrioritySupport = true, CustomConfiguration = true, SLA = true } }
        };

        private class LicenseData
        {
            public string Tier { get; set; }
            public long DailyRequestCount { get; set; }
            /// <summary>
            /// This default holds when there is no file or the JSON omits the field, and it uses
            /// local time.
            /// </summary>
            public DateTime LastRequestReset { get; set; } = DateTime.Now;
        }

        /// <summary>
        /// Free and an empty LicenseData remain when the constructor returns early because there is
        /// no file.
        /// </summary>
        private readonly PatreonTier _tier = PatreonTier.Free;
        private readonly LicenseData _license = new LicenseData();
        private readonly object _webhookLock = new object();
        private int _dailyWebhookCount;
        private DateTime _lastWebhookReset = DateTime.Now;
        private int _activeWebhooks;

        public LicenseService(string baseDir)
        {
            string licenseFile = Path.Combine(baseDir, LicenseFileName);
            if (!File.Exists(licenseFile))
            {
                return;
            }

            try
            {
                // A file whose JSON is null leaves _license null. Reading Tier then throws, and
                // that is reported as an invalid license.
                _license = JsonConvert.DeserializeObject<LicenseData>(Cryptography.Decrypt(File.ReadAllText(licenseFile)));
                // The tier name is matched without regard to case, so "starter" and "Starter" both
                // parse.
                _tier = (PatreonTier)Enum.Parse(typeof(PatreonTier), _license.Tier, true);
            }
            catch (Exception ex)
            {
                // Only the inner message is kept; the inner exception itself is not attached.
                throw new LicenseException($"The license file {LicenseFileName} is not valid: {ex.Message}");
            }
        }

        private TierLimits Limits => _limits[_tier];

        public string Tier => _tier.ToString();
        public bool AllowServerStatus => Limits.ServerStatus;
        public long MaxConnections => Limits.Connections;
        public long MaxServers => Limits.Servers;
        public long MaxDailyRequests => Limits.DailyRequests;
        public long DailyRequestCount => _license.DailyRequestCount;
        public DateTime LastRequestReset => _license.LastRequestReset;
        public bool AllowHttps => Limits.Https;
        /// <summary>
        /// JWT is allowed on every tier, including Free.
        /// </summary>
        public bool AllowJwt => true;
        public bool AllowWebhooks => MaxWebhooksPerDay > 0;
        public int MaxWebhooksPerDay => Limits.WebhooksPerDay;
        public int MaxActiveWebhooks => Limits.ActiveWebhooks;
        public bool AdvancedLogging => Limits.AdvancedLogging;
        public bool AllowWhiteLabel => Limits.WhiteLabel;
        public bool PrioritySupportEnabled => Limits.PrioritySupport;
        public bool CustomConfigurationAllowed => Limits.CustomConfiguration;
        public bool HasSLA => Limits.SLA;

        public int ActiveWebhooks
        {
            get { lock (_webhookLock) { return _activeWebhooks; } }
        }

        public int DailyWebhookCount
        {
            get
            {
                lock (_webhookLock)
                {
                    // The daily count restarts 24 hours after its last reset.
                    if ((DateTime.Now - _lastWebhookReset).TotalHours >= 24)
                    {
                        _dailyWebhookCount = 0;
                        _lastWebhookReset = DateTime.Now;
                    }
                    return _dailyWebhookCount;
                }
            }
        }

        /// <summary>
        /// A server without webhooks, or with them disabled, is never checked and adds nothing to
        /// the active count.
        /// </summary>
        public void ValidateWebhookLimits(Server server)
        {
            WebhookConfig webhooks = server.Middleware?.Webhooks;
            if (webhooks == null || !webhooks.Enabled)
            {
                return;
            }

            if (!AllowWebhooks)
            {
                throw new LicenseException($"The 'Webhooks' feature requires a {PatreonTier.Starter} subscription or higher",
                    _tier, "Webhooks", PatreonTier.Starter);
            }

            // A null subscriber list counts as zero.
            int subscribers = webhooks.Subscribers?.Count ?? 0;
            // This compares one server's subscribers with the limit. The running total in
            // _activeWebhooks is only raised afterwards.
            if (subscribers > MaxActiveWebhooks)
            {
                throw new LicenseException($"You have exceeded the limit for active webhooks. Current: {subscribers}, Maximum allowed: {MaxActiveWebhooks}");
            }

            lock (_webhookLock)
            {
                _activeWebhooks += subscribers;
            }
        }

        public bool CanCreateWebhook()
        {
            // On tiers with WebhooksPerDay 0 this always returns false.
            return DailyWebhookCount < MaxWebhooksPerDay;
        }

        public void RegisterWebhookUsage()
        {
            lock (_webhookLock)
            {
                // The getter takes the same lock again, which Monitor allows because it is
                // re-entrant. It also applies the 24-hour reset before the increment.
                _dailyWebhookCount = DailyWebhookCount + 1;
            }
        }

        public void ReleaseActiveWebhook()
        {
            lock (_webhookLock)
            {
                _activeWebhooks--;
            }
        }
    }
}
