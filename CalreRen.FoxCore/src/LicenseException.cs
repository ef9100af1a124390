/*
 * Exception for licensing failures that can carry the current tier, the blocked feature and the
 * tier that feature needs, plus helpers that only format message text.
 */
using System;

namespace CalreRen.FoxCore
{
    public class LicenseException : Exception
    {
        /// <summary>
        /// Set from the currentTier argument; the other two constructors leave it at the enum's
        /// default value.
        /// </summary>
        public PatreonTier LicenseType { get; set; }
        public string Feature { get; set; }
        public PatreonTier RequiredTier { get; set; }

        public LicenseException(string message) : base(message) { }

        public LicenseException(string message, Exception innerException) : base(message, innerException) { }

        public LicenseException(string message, PatreonTier currentTier, string feature, PatreonTier requiredTier) 
            : base(message)
        {
            LicenseType = currentTier;
            Feature = feature;
            RequiredTier = requiredTier;
        }

        /// <summary>
        /// Returns text without storing it or reading Feature or RequiredTier, so a caller passes
        /// it to a constructor.
        /// </summary>
        public string CreateFeatureNotAllowedMessage(string feature, PatreonTier requiredTier)
        {
            return $"The '{feature}' feature requires a {requiredTier} subscription or higher";
        }

        /// <summary>
        /// For example, ("projects", 5, 3) yields "...Current: 5, Maximum allowed: 3"; nothing
        /// compares current with maximum.
        /// </summary>
        public string CreateLimitExceededMessage(string limitType, int current, int maximum)
        {
            return $"You have exceeded the limit for {limitType}. Current: {current}, Maximum allowed: {maximum}";
        }
    }
}
