/*
 * Bit flags, one per map layer kind, stored in a 64-bit enum so masks can combine layers and test
 * membership with bitwise operators. Each single layer is one bit, from 1 up to 1 << 38. The named
 * groups at the end are unions of those bits.
 */
using System;

namespace EasyCore
{
    [Flags]
    public enum LayerType : UInt64
    {
        None = 0,
        /// <summary>
        /// FirstLayer and LastLayer alias Road and Unknown, which bound the single-layer bits: Road
        /// is bit 0 and Unknown is bit 38.
        /// </summary>
        FirstLayer = Road,
        Road = 1,
        Railway = 1 << 1,
        River = 1 << 2,
        Political = 1 << 3,
        Urban = 1 << 4,
        DEM = 1 << 5,
        AirfieldMicrolight = 1 << 6,
        AirfieldRegistered = 1 << 7,
        AirfieldUnregistered = 1 << 8,
        NDB = 1 << 9,
        ReportingPointVFR = 1 << 10,
        ReportingPoint = 1 << 11,
        VORDME = 1 << 12,
        VOR = 1 << 13,
        AirfieldHelipad = 1 << 14,
        UserWaypoints = 1 << 15,
        Obstacles = 1 << 16,
        AirspaceATZ = 1 << 17,
        AirspaceCTA = 1 << 18,
        AirspaceCTR = 1 << 19,
        AirspaceFAD = 1 << 20,
        AirspaceFAP = 1 << 21,
        AirspaceFAR = 1 << 22,
        AirspaceFIR = 1 << 23,
        AirspaceSpecial = 1 << 24,
        AirspaceTMA = 1 << 25,
        AirspaceUTA = 1 << 26,
        AirspaceFANP = 1 << 27,
        TrackOther = 1 << 28,
        Runways = 1 << 29,
        OwnVisControl = 1 << 30,
        /// <summary>
        /// From bit 31 on, the 1UL suffix is needed. 1 &lt;&lt; 31 would be a negative int
        /// constant, which cannot convert to a UInt64 value.
        /// </summary>
        FlightPlan = 1UL << 31,
        TrackCurrent = 1UL << 32,
        WebCams = 1UL << 33,
        ParaHang = 1UL << 34,
        RubberBandUserWaypoints = 1UL << 35,
        Destinations = 1UL << 36,
        Dam = 1UL << 37,

        Unknown = 1UL << 38,


        LastLayer = Unknown,
        /// <summary>
        /// All sets every bit, including the bits above Unknown that name no layer.
        /// </summary>
        All = 0xFFFFFFFFFFFFFFFF,
        NavAids = ReportingPointVFR | ReportingPoint | VORDME | VOR | UserWaypoints | NDB |
                                AirfieldMicrolight | AirfieldUnregistered | AirfieldRegistered | AirfieldHelipad,
        Airfields = AirfieldMicrolight | AirfieldUnregistered | AirfieldRegistered | AirfieldHelipad,
        AirfieldsMinusHelipads = AirfieldMicrolight | AirfieldUnregistered | AirfieldRegistered,
        Airspaces = AirspaceFAD | AirspaceTMA | AirspaceCTR | AirspaceUTA |
                                AirspaceCTA | AirspaceFANP | AirspaceSpecial |
                                AirspaceFAR | AirspaceFAP | AirspaceATZ | AirspaceFIR,
        Beacons = ReportingPointVFR | ReportingPoint | VORDME | VOR | UserWaypoints | NDB
    }
}
