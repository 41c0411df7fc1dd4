/*
 * Flight log source kinds, radial display modes and the callback type for settings changes.
 */
using EasyCore.Geography;

namespace EasyCore
{
    public enum FlightLogFileSource
    {
        UserFlight,
        SymModeFlight,
        LegacyTrack
    }

    public enum OBIRadialType
    {
        OBIRadialOut,
        OBIRadialTrackTp
    }

    public delegate void SettingsChange(Settings settings);
}
