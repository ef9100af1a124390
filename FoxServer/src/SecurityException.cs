/*
 * An exception carrying a security level, a violation type and a local-time detection stamp, with
 * helpers that format a violation message and a multi-line log of those fields.
 */
using System;
using System.Runtime.Serialization;

namespace FoxServer
{
    public class SecurityException : Exception
    {
        /// <summary>
        /// Set when the object is built, so it marks construction time rather than the moment it is
        /// thrown.
        /// </summary>
        public DateTime DetectedAt { get; set; } = DateTime.Now;
        public SecurityException() : base() { }
        public SecurityException(string message) : base(message) { }
        public SecurityException(string message, Exception innerException) : base(message, innerException) { }
        protected SecurityException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public string SecurityLevel { get; set; }
        public string ViolationType { get; set; }

        /// <summary>
        /// Only this constructor fills SecurityLevel and ViolationType; the others leave them null,
        /// which shows as blank in the detailed log.
        /// </summary>
        public SecurityException(string message, string securityLevel, string violationType) : base(message)
        {
            this.SecurityLevel = securityLevel;
            this.ViolationType = violationType;
        }

        /// <summary>
        /// Uses the current local time, independent of any exception's DetectedAt.
        /// </summary>
        public static string CreateSecurityViolationMessage(string violationType)
        {
            return $"Security violation detected: {violationType} at {DateTime.Now}";
        }

        public string GetDetailedSecurityLog()
        {
            return $"Security Exception Log:{Environment.NewLine}" +
                   $"Message: {Message}{Environment.NewLine}" +
                   $"Security Level: {SecurityLevel}{Environment.NewLine}" +
                   $"Violation Type: {ViolationType}{Environment.NewLine}" +
                   $"Detected At: {DetectedAt}{Environment.NewLine}" +
                   $"Stack Trace: {StackTrace}";
        }
    }
}
