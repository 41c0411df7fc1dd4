/*
 * Keys for each displayable navigation statistic, explicitly numbered 0 to 20 so a key keeps its
 * number if entries are reordered. True and magnetic variants are separate keys.
 */
namespace EasyCore
{
    public enum NavStatItemKeys
    {
        FuelRemaining = 0,
        FuelUsed = 1,
        TrackTrue = 2,
        TrackMagnetic = 3,
        GPSAltitude = 4,
        AGLHeight = 5,
        GroundElevation = 6,
        GroundSpeed = 7,
        DistanceNextWaypoint = 8,
        DistanceDestination = 9,
        ETANextWaypoint = 10,
        ETADestination = 11,
        ETENextWaypoint = 12,
        ETEDestination = 13,
        DistanceOffTrack = 14,
        FlightTime = 15,
        BearingNextWaypointTrue = 16,
        BearingNextWaypointMagnetic = 17,
        TurnNextWaypoint = 18,
        Waypoint = 19,
        MapRenderTime = 20
    }
}
