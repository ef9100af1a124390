/*
 * Holds the last device validation time, the attempt count and the error text.
 */
using System;

namespace FoxServer
{
    public class DeviceState
    {
        public DateTime LastDeviceValidation { get; set; }
        public int ValidationAttempts { get; set; }
        public string LastError { get; set; }
    }
}
