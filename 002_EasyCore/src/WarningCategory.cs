/*
 * Kinds of warning, with UNKNOWN_CATEGORY as 0 and the rest numbered in order from 1.
 */
namespace EasyCore
{ 
    public enum WarningCategory
    {
        UNKNOWN_CATEGORY = 0,
        TERRAIN_CATEGORY,
        OBSTACLE_CATEGORY,
        FUEL_CATEGORY,
        BEGIN_DESCENT_CATEGORY,
        AIRSPACE_CATEGORY,
        TRACK_SPACE_FULL_CATEGORY,
        TRACK_SPACE_LOW_CATEGORY
    }
}
