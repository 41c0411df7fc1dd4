using System;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// Decides the subscription expiry from the subscription packet. No packet can be verified
    /// here, so every packet is refused: the app runs on the free map.
    /// </summary>
    public static class Licensing
    {
        /// <summary>
        /// Returns DateTime.MinValue (no expiry) for every packet and device.
        /// </summary>
        public static DateTime LicenseExpiryDate(string subscriptionPacket, string deviceId)
        {
            return DateTime.MinValue;
        }
    }
}
