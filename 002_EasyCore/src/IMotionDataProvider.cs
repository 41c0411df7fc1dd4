/*
 * Source of current position, altitude, ground speed and true track, plus whether hardware is
 * present.
 */
using EasyCore.Geography;

namespace EasyCore
{
    public interface IMotionDataProvider
    {


        GeoPoint Position { get; }

        double Altitude { get; } 


        double GroundSpeed { get; }


        double TrueTrack { get; }

        bool HardwareAvailable { get; }
    }
}
