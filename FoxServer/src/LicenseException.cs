using System;

namespace FoxServer
{
    /// <summary>
    /// Raised when a license file cannot be read or a configured feature goes past the tier's
    /// limits.
    /// </summary>
    public class LicenseException : Exception
    {
        /// <summary>
        /// The current tier, not the required one.
        /// </summary>
        public PatreonTier LicenseType { get; set; }
        /// <summary>
        /// With the message-only constructor, Feature stays null and both tiers keep the enum's
        /// default value.
        /// </summary>
        public string Feature { get; set; }
        public PatreonTier RequiredTier { get; set; }

        public LicenseException(string message) : base(message) { }

        public LicenseException(string message, PatreonTier currentTier, string feature, PatreonTier requiredTier)
            : base(message)
        {
            LicenseType = currentTier;
            Feature = feature;
            RequiredTier = requiredTier;
        }
    }
}
