namespace EasyCockpitAndroid
{
    public static class LicensingUI
    {
        /// <summary>
        /// Main switches to the full map when it finds this set after the settings screen closes.
        /// Nothing sets it, since no subscription can be verified.
        /// </summary>
        public static bool SwitchToFullMap { get; set; }
    }
}
