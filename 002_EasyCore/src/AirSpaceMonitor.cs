/*
 * Checks the aircraft's position and altitude against airspace polygons stored in the navigation
 * database and keeps a short list of airspaces it is inside, about to leave or about to enter.
 * Init hooks ProcessUpdate3D to MotionData updates and follows map swaps through
 * Controller.MapChanged. Each update queries candidate features by quad key, tests the current
 * point and a projected point through PointInAirspace, then derives distances with
 * CalculateAirspaceEntryExit. The singleton keeps state between calls: cached bounding rectangles,
 * the last altitude and the vertical-speed filter, and the previous leaving/entering result that
 * decides when the airspace warning is raised. ProcessUpdate is a separate scan that looks only
 * for boundary crossings along the straight forward path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

using EasyCore.Geography;

namespace EasyCore
{
    /// <summary>
    /// Single shared instance, created lazily by Instance(). The private constructor stops other
    /// code from making a second one, so every subscriber sees the same detected list and history.
    /// </summary>
    public class AirspaceMonitor
    {
        /// <summary>
        /// Caps the nearest-first list built by ProcessUpdate. ProcessUpdate3D does not use it but
        /// adds at most three entries anyway: inside, leaving and entering.
        /// </summary>
        public const int MaxAirspacesListed = 3;

        private static AirspaceMonitor _instance;

        /// <summary>
        /// Bounding rectangles keyed by feature id, filled on first request by
        /// GetAirspaceBoundingRect. Entries last as long as the singleton; HandleMapChanged swaps
        /// _map but leaves this cache as it is.
        /// </summary>
        private Dictionary<int, GeoRect> _airspaceRectInfo = new Dictionary<int, GeoRect>();
        /// <summary>
        /// Altitude passed to the previous VerticalSpeed call, in the same units as
        /// MotionData.Altitude, because it is converted to feet only after differencing. Starts at
        /// 0.
        /// </summary>
        private double _lastAltitude;
        /// <summary>
        /// Smooths the clamped per-update altitude deltas from VerticalSpeed. Its output, not the
        /// raw delta, becomes the vertical speed used for the projected altitude.
        /// </summary>
        private FIRFilter _vsFilter = new FIRFilter(60);

        protected Map _map;
        /// <summary>
        /// Replaced by a new list on each ProcessUpdate3D pass and each ProcessUpdate pass that
        /// gets past its signal check. A caller holding an older reference keeps the older result.
        /// The field is null until one of them first runs.
        /// </summary>
        public List<DistanceRankedAirspace> _detectedAirspaces;

        /// <summary>
        /// Result of the previous ProcessUpdate3D pass. It is compared with the new leaving
        /// airspace and entering flag so that the warning is raised only on a change. Both are
        /// reset when the query returns no rows.
        /// </summary>
        private DistanceRankedAirspace prevLeavingAirspace;
        private bool prevEnteringNewAirspace;

        public static AirspaceMonitor Instance()
        {
            if (_instance == null) _instance = new AirspaceMonitor();
            return _instance;
        }
        private AirspaceMonitor() { }

        public List<DistanceRankedAirspace> DetectedAirspaces { get { return _detectedAirspaces; } }
        /// <summary>
        /// Returns null before the first update. Otherwise ENTERING and LEAVING entries take
        /// precedence, and INSIDE entries are returned only when there are none; the result can be
        /// empty.
        /// </summary>
        public List<DistanceRankedAirspace> AirspaceWarningAirspaces
        {
            get
            {
                List<DistanceRankedAirspace> airspaces = null;
                if (_detectedAirspaces != null)
                {
                    airspaces = 
                        _detectedAirspaces.Where(a => a.AirspaceStatus == DistanceRankedAirspace.AirspaceStatusTypes.ENTERING || 
                        a.AirspaceStatus == DistanceRankedAirspace.AirspaceStatusTypes.LEAVING).ToList();   // Prepare above alert
                    if (airspaces.Count == 0)
                    {
                        airspaces = _detectedAirspaces.Where(a => a.AirspaceStatus == DistanceRankedAirspace.AirspaceStatusTypes.INSIDE).ToList(); // Inside alert 
                    }
                }
                return airspaces;
            }
        }

        public void Init(Map map)
        {
            _map = map;
            // Both handlers are added with += and no -= first, so each Init call adds another
            // subscription and ProcessUpdate3D would then run once per subscription.
            MotionData.Instance().NotifyEvent += new MotionDataChange(ProcessUpdate3D);
            Controller.Instance().MapChanged += new MapChangedEventHandler(HandleMapChanged);
        }
        void HandleMapChanged(Map newMap)
        {
            _map = newMap;
        }

        /// <summary>
        /// Turns a stored airspace limit into feet above sea level, given the terrain altitude in
        /// feet. 0 stays 0. Values below 500, negatives included, are flight levels, so 65 gives
        /// 6500. From 500 up, an exact multiple of 10 is taken as already absolute, so 1500 stays
        /// 1500. Any remainder marks the limit as terrain-relative: 1505 gives groundAlt 150 and
        /// rem 5, so the result is terrainAltitude + 1500 and the remainder itself is dropped.
        /// </summary>
        double ConvertAirspaceAltitudeToAbsolute(double altitude, double terrainAltitude)
        {
            if (altitude == 0)
                return altitude;

            if (altitude < 500)     // Flight level
            {
                return altitude * 100;
            }

            const int factor = 10;
            // The int cast truncates, which for these values (all at least 500) is the same as
            // rounding down.
            double groundAlt = (int)(altitude / factor);
            double rem = altitude - (groundAlt * factor);
            if (rem > 0)
            {
                return terrainAltitude + (groundAlt * factor);
            }
            else
            {
                return altitude;
            }
        }

        /// <summary>
        /// Returns the feature's lon/lat extent. It is read from the database once per id and then
        /// served from _airspaceRectInfo. PointInAirspace uses it to reject positions cheaply
        /// before loading the full polygon.
        /// </summary>
        GeoRect GetAirspaceBoundingRect(int airspaceID)
        {
            GeoRect rect = new GeoRect(new GeoPoint(-180, -90), new GeoPoint(180, 90));

            if (!_airspaceRectInfo.TryGetValue(airspaceID, out rect))
            {
                double minLon = 180;
                double maxLon = -180;
                double minLat = 90;
                double maxLat = -90;

                DBFeature dbFeature = new DBFeature(_map.DBConnectionNav, airspaceID);
                foreach(GeoPoint point in dbFeature.Points)
                {
                    minLon = Math.Min(point.Lon, minLon);
                    maxLon = Math.Max(point.Lon, maxLon);
                    minLat = Math.Min(point.Lat, minLat);
                    maxLat = Math.Max(point.Lat, maxLat);
                }
                // NW takes the smallest longitude and largest latitude, and SE the largest
                // longitude and smallest latitude. If the feature has no points, the start values
                // remain, so each minimum is above its maximum.
                rect.NW.Lon = minLon;
                rect.NW.Lat = maxLat;
                rect.SE.Lon = maxLon;
                rect.SE.Lat = minLat;

                _airspaceRectInfo.Add(airspaceID, rect);
            }

            return rect;
        }

        // altitude is geometric altitude (MSL)
        bool PointInAirspace(int airspaceID, double airspaceAltMin, double airspaceAltMax, double terrainAltitude, GeoPoint aircraftPosition, double aircraftAltitude)
        {
            // Limits are resolved against the terrain altitude at the point being tested. A
            // terrain-relative limit therefore gives a different band at the current position and
            // at the projected position.
            double altMin = ConvertAirspaceAltitudeToAbsolute(airspaceAltMin, terrainAltitude);
            double altMax = ConvertAirspaceAltitudeToAbsolute(airspaceAltMax, terrainAltitude);

            // Tests run from cheapest to dearest: altitude band, cached bounding box, then the
            // full polygon fetched from the database. Any failure returns false without running
            // the later steps.
            if (aircraftAltitude >= altMin && aircraftAltitude <= altMax)
            {
                GeoRect boundingRect = GetAirspaceBoundingRect(airspaceID);
                if (boundingRect.Contains(aircraftPosition))
                {
                    DBFeature dbFeature = new DBFeature(_map.DBConnectionNav, airspaceID);
                    // polygon
                    List<GeoPoint> polygon = (List<GeoPoint>)dbFeature.Points;

                    if (GeomUtils.PointInPolygon(aircraftPosition, polygon))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a smoothed climb rate in feet per update: the change since the last call is
        /// converted from metres to feet, clamped, then filtered. The feet-per-second note holds
        /// when updates come once per second. On the first call _lastAltitude is still 0, so the
        /// whole altitude counts as one delta; for example, 1000 m gives about 3281 ft, which is
        /// clamped to 66.66.
        /// </summary>
        double VerticalSpeed(double altitude)
        {
            double vDelta = altitude - _lastAltitude;
            _lastAltitude = altitude;
            vDelta = Convert.MetersToFeet(vDelta);
            // Clamp to valid range
            vDelta = Math.Max(-66.6, Math.Min(66.66, vDelta));
            return _vsFilter.Sample(vDelta); // feet per second
        }

        /// <summary>
        /// Ranks airspace layer types from 99 (AirspaceFAP) down to 89 (AirspaceFIR). Any other
        /// type scores 0, so it wins only when nothing has been chosen yet.
        /// </summary>
        int AirspaceTypePriority(LayerType airspaceType)
        {
            int priority = 0;
            switch (airspaceType)
            {
                case LayerType.AirspaceFAP: priority = 99; break;
                case LayerType.AirspaceFAD: priority = 98; break;
                case LayerType.AirspaceFAR: priority = 97; break;
                case LayerType.AirspaceFANP: priority = 96; break;
                case LayerType.AirspaceATZ: priority = 95; break;
                case LayerType.AirspaceCTR: priority = 94; break;
                case LayerType.AirspaceTMA: priority = 93; break;
                case LayerType.AirspaceCTA: priority = 92; break;
                case LayerType.AirspaceUTA: priority = 91; break;
                case LayerType.AirspaceSpecial: priority = 90; break;
                case LayerType.AirspaceFIR: priority = 89; break;
                default: break;
            }
            return priority;
        }
        bool HigherPriorityAirspaceType(LayerType currentAirspaceType, DistanceRankedAirspace currentlyRankedAirspace)
        {
            // With no candidate yet, any airspace wins. The comparison is strict, so of two
            // airspaces whose types have the same priority, the one read first from the query
            // keeps its place.
            if (currentlyRankedAirspace == null) return true;
            return (AirspaceTypePriority(currentAirspaceType) > AirspaceTypePriority(currentlyRankedAirspace.airspaceType));
        }

        /// <summary>
        /// Works out how far ahead the aircraft leaves (entering false) or enters (entering true)
        /// an airspace along the vector from the current position to the projected position, which
        /// is range metres long. rangeInMetres is the horizontal distance to the boundary crossing.
        /// verticalRange is the climb or descent in feet to the relevant limit; it is set when
        /// there is no crossing or when the crossing falls outside the altitude band. rangeInMetres
        /// = -99 marks an entry with no crossing while both ends are within the band, and
        /// ProcessUpdate3D replaces that value.
        /// </summary>
        DistanceRankedAirspace CalculateAirspaceEntryExit(DistanceRankedAirspace airspace, bool entering, GeoPoint airplaneCurrentPosition, GeoPoint projectedPosition, double currentAirplaneAltitude, double projectedAltitude, double range, bool inPlace)
        {
            DBFeature dbFeature = new DBFeature(_map.DBConnectionNav, airspace.id);

            double intersectionDistFactor = 0, rangeInMetres = 0, verticalRange = 0;
            if (dbFeature.BoundaryIntersectsVector(airplaneCurrentPosition, projectedPosition, true, ref intersectionDistFactor))
            {
                // The given range is scaled by intersectionDistFactor, so with range 6000 and
                // factor 0.25 the crossing lies 1500 m ahead. If there is no crossing,
                // rangeInMetres stays 0.
                rangeInMetres = range * intersectionDistFactor;
            }

            double terrainAltitudeFt = Convert.MetersToFeet(Controller.Instance().Map.AltitudeFromDEM(airplaneCurrentPosition));
            double airspaceMinAltitudeFeet = ConvertAirspaceAltitudeToAbsolute(airspace.altMin, terrainAltitudeFt);
            double airspaceMaxAltitudeFeet = ConvertAirspaceAltitudeToAbsolute(airspace.altMax, terrainAltitudeFt);
            bool rangeReduced = false;
            if (rangeInMetres > 0)
            {
                // The altitude at the crossing is interpolated linearly. Current 2000 ft,
                // projected 3000 ft, range 6000 m and a crossing at 3000 m give 2500 ft. With
                // limits of 3000 to 5000 ft that misses the band, so rangeReduced is set and a
                // vertical range is worked out below.
                double altitudeChangePerMetre = (projectedAltitude - currentAirplaneAltitude) / range;
                double intersectionAltitude = currentAirplaneAltitude + (altitudeChangePerMetre * rangeInMetres);
                if (intersectionAltitude > airspaceMaxAltitudeFeet || intersectionAltitude < airspaceMinAltitudeFeet)
                {
                    rangeReduced = true;
                }
            }

            bool airspaceFlown = false;
            // An entry with no boundary crossing but both ends inside the altitude band gets the
            // -99 marker. That value is not 0 and rangeReduced is false here, so the vertical
            // range below is skipped and stays 0.
            if (entering && rangeInMetres == 0)
            {
                if (currentAirplaneAltitude >= airspaceMinAltitudeFeet && currentAirplaneAltitude <= airspaceMaxAltitudeFeet)
                {
                    if (projectedAltitude >= airspaceMinAltitudeFeet && projectedAltitude <= airspaceMaxAltitudeFeet)
                    {
                        airspaceFlown = true;
                        rangeInMetres = -99;
                    }
                }
            }

            // Vertical range is the signed distance from the current altitude to the limit the
            // aircraft is heading for. Entering while climbing uses the floor, otherwise the
            // ceiling; leaving while climbing uses the ceiling, otherwise the floor. For example,
            // entering with a floor of 3000 ft from 2000 ft while climbing gives +1000. Level
            // flight counts as not climbing.
            if (rangeInMetres == 0 || (rangeReduced && !airspaceFlown))
            {
                if (entering)
                {
                    // Entry
                    if (projectedAltitude > currentAirplaneAltitude)
                    {
                        verticalRange = airspaceMinAltitudeFeet - currentAirplaneAltitude;
                    }
                    else
                    {
                        verticalRange = airspaceMaxAltitudeFeet - currentAirplaneAltitude;
                    }
                }
                else
                {
                    // Exit 
                    if (projectedAltitude > currentAirplaneAltitude)
                    {
                        verticalRange = airspaceMaxAltitudeFeet - currentAirplaneAltitude;
                    }
                    else
                    {
                        verticalRange = airspaceMinAltitudeFeet - currentAirplaneAltitude;
                    }
                }
            }

            // In place, the passed object is updated and returned and keeps its
            // altMinFeet/altMaxFeet. ProcessUpdate3D uses this mode for the entering airspace.
            if (inPlace)
            {
                airspace.rangeInMetres = rangeInMetres;
                airspace.verticalRange = verticalRange;
                airspace.AirspaceStatus = entering ? DistanceRankedAirspace.AirspaceStatusTypes.ENTERING : DistanceRankedAirspace.AirspaceStatusTypes.LEAVING;
                return airspace;
            }

            // The copy carries identity, limits, frequency and the new ranges, but not
            // altMinFeet/altMaxFeet, which stay at their defaults. ProcessUpdate3D uses this mode
            // for the leaving airspace, so the INSIDE entry it came from is left unchanged.
            return new DistanceRankedAirspace()
            {
                id = airspace.id,
                airspaceType = airspace.airspaceType,
                name = airspace.name,
                altMin = airspace.altMin,
                altMax = airspace.altMax,
                freq = airspace.freq,
                rangeInMetres = rangeInMetres,
                verticalRange = verticalRange,
                AirspaceStatus = entering ? DistanceRankedAirspace.AirspaceStatusTypes.ENTERING : DistanceRankedAirspace.AirspaceStatusTypes.LEAVING
            };

        }

        /// <summary>
        /// Per-motion-update pass hooked by Init. It finds at most one airspace the aircraft is in
        /// now and one it would be in after AirspaceForwardTimeWarning at the current ground speed,
        /// track and smoothed vertical speed, choosing by type priority when several match.
        /// Different ids yield a LEAVING entry for the current airspace and an ENTERING entry for
        /// the projected one. The results replace _detectedAirspaces and drive the airspace
        /// warning.
        /// </summary>
        public void ProcessUpdate3D(MotionData motionData)
        {
            Console.WriteLine("AirspaceMonitor - Start");

            DistanceRankedAirspace currentAirspace = null;
            DistanceRankedAirspace airspaceInProjectedPosition = null;
            Settings settings = Settings.GetInstance();
            double vsInFeetPerSec = VerticalSpeed(motionData.Altitude);
            // Projected climb or descent over the warning window; for example, 10 ft/s over a 60 s
            // window gives 600 ft, which is added to the current altitude in feet for the
            // projected point.
            double projectedAltitudeChangeInFeet = vsInFeetPerSec * settings.AirspaceForwardTimeWarning;


            // Replaced before the quad-key step, even when nothing is found or that step is
            // skipped, so readers never see entries from a previous pass.
            _detectedAirspaces = new List<DistanceRankedAirspace>(); // Detected airspaces
            GeoPoint airspaceWarnProjectedPosition = new GeoPoint(0,0);
            double airspaceWarnProjectedAltitude = 0;


            // Position comes from the MotionData singleton, while altitude, speed and track come
            // from the event argument.
            GeoPoint currentPosition = MotionData.Instance().Position;

            double currentAltitude = Convert.MetersToFeet(motionData.Altitude);
            // Look-ahead distance is forward time times ground speed, for example 60 × 50 = 3000.
            // It sizes the quad-key search around the aircraft and places the projected point.
            double metresFromAC = settings.AirspaceForwardTimeWarning * motionData.GroundSpeed;
            int[] quadKeysWithinFlightRange = QuadKey.GetOverlappingQuadKeys(currentPosition, metresFromAC);
            uint quadKeyNoofRecords = 0;

            string quadKeysWithinFlightRangeString = "";
            foreach (int quad in quadKeysWithinFlightRange)
            {
                // Builds a comma-separated key list for the SQL IN clause; quadKeyNoofRecords ends
                // up as the number of keys.
                if (quadKeyNoofRecords++ > 0) quadKeysWithinFlightRangeString += ", ";
                quadKeysWithinFlightRangeString += quad.ToString();
            }

            // With no quad keys the query is not run, and the warning and the previous
            // leaving/entering state are left as they were.
            if (quadKeyNoofRecords > 0)
            {
                // Extract all points of features falling in the overlapping QuadKeys
                using SqliteCommand query = new SqliteCommand("SELECT DISTINCT A.Id, A.Name, A.AltMin, A.AltMax, A.Freq, X.TypeId " +
                    "FROM Feature A, Layer X, MultiQuadFeatureQuadKeyMatch B WHERE " +
                    "A.Id = B.FeatureId AND " +
                    "B.QuadKey IN (" + quadKeysWithinFlightRangeString + ") AND " +
                    "A.LayerId = X.Id AND " +
                    "X.TypeId & " + ((ulong)settings.AirspaceWarningLayers).ToString() + " <> 0", _map.DBConnectionNav);

                using SqliteDataReader reader = query.ExecuteReader();
                // When no rows come back, the detected list stays empty, and the warning and the
                // previous state are cleared in the else below.
                if (reader.HasRows)
                {
                    // The TypeId mask keeps only layers selected in AirspaceWarningLayers, and
                    // DISTINCT stops a feature that spans several quad keys from being tested
                    // twice. Rows come back in no fixed order, which decides ties in
                    // HigherPriorityAirspaceType.
                    while (reader.Read())
                    {
                        // NULL columns fall back to id 0, empty strings, 0 limits (which
                        // ConvertAirspaceAltitudeToAbsolute leaves at 0) and the AirspaceFIR type.
                        // Features excluded by date are skipped before anything else is read.
                        int airspaceId = (reader.IsDBNull(0)) ? 0 : System.Convert.ToInt32(reader[0]);
                        if (_map.DateExcludedFeature(airspaceId))
                        {
                            continue;
                        }
                        string airspaceName = (reader.IsDBNull(1)) ? "" : System.Convert.ToString(reader[1]);
                        double airspaceMinAlt = (reader.IsDBNull(2)) ? 0.0 : System.Convert.ToDouble(reader[2]);
                        double airspaceMaxAlt = (reader.IsDBNull(3)) ? 0.0 : System.Convert.ToDouble(reader[3]);
                        string airspaceFrequency = (reader.IsDBNull(4)) ? "" : System.Convert.ToString(reader[4]);
                        LayerType airspaceType = (reader.IsDBNull(5)) ? LayerType.AirspaceFIR : (LayerType)System.Convert.ToUInt64(reader[5]);

                        // Current position
                        double terrainAltitude = Convert.MetersToFeet(Controller.Instance().Map.AltitudeFromDEM(currentPosition));
                        // A match counts only if its type outranks the airspace chosen so far. By
                        // the end of the loop, currentAirspace is therefore the highest-priority
                        // airspace containing the aircraft.
                        bool inCurrentAirspace = PointInAirspace(airspaceId, airspaceMinAlt, airspaceMaxAlt, terrainAltitude, currentPosition, currentAltitude);
                        if (inCurrentAirspace)
                            inCurrentAirspace = HigherPriorityAirspaceType(airspaceType, currentAirspace);

                         // Projected position
                        bool airspaceInProjectedPath = inCurrentAirspace;
                        // Below taxi speed no projected point is computed. The projected result
                        // copies the current one and airspaceWarnProjectedPosition stays (0,0).
                        // Both candidates then share an id, so no LEAVING or ENTERING entry is
                        // made.
                        if (motionData.GroundSpeed >= settings.AircraftTaxiSpeed)
                        {
                            airspaceWarnProjectedPosition = AviationForumla.PositionWithBearingAndDistance(currentPosition, motionData.TrueTrack, metresFromAC);
                            airspaceWarnProjectedAltitude = currentAltitude + projectedAltitudeChangeInFeet;
                            double terrainAltitudeProjected = Convert.MetersToFeet(Controller.Instance().Map.AltitudeFromDEM(airspaceWarnProjectedPosition));
                            airspaceInProjectedPath = PointInAirspace(airspaceId, airspaceMinAlt, airspaceMaxAlt, terrainAltitudeProjected, airspaceWarnProjectedPosition, airspaceWarnProjectedAltitude);
                            if (airspaceInProjectedPath)
                                airspaceInProjectedPath = HigherPriorityAirspaceType(airspaceType, airspaceInProjectedPosition);
                        }

                        if (inCurrentAirspace || airspaceInProjectedPath)
                        {
                            // Both limits in feet use the terrain at the current position, even
                            // for an airspace matched only at the projected point. They are stored
                            // as altMinFeet/altMaxFeet.
                            double airspaceMinAltFeet = ConvertAirspaceAltitudeToAbsolute(airspaceMinAlt, terrainAltitude);
                            double airspaceMaxAltFeet = ConvertAirspaceAltitudeToAbsolute(airspaceMaxAlt, terrainAltitude);

                            if (inCurrentAirspace)
                            {
                                currentAirspace = new DistanceRankedAirspace()
                                {
                                    id = airspaceId,
                                    airspaceType = airspaceType,
                                    name = airspaceName,
                                    altMin = airspaceMinAlt,
                                    altMax = airspaceMaxAlt,
                                    freq = airspaceFrequency,
                                    altMinFeet = airspaceMinAltFeet,
                                    altMaxFeet = airspaceMaxAltFeet,
                                    AirspaceStatus = DistanceRankedAirspace.AirspaceStatusTypes.INSIDE
                                };
                            }
                            if (airspaceInProjectedPath)
                            {
                                airspaceInProjectedPosition = new DistanceRankedAirspace()
                                {
                                    id = airspaceId,
                                    airspaceType = airspaceType,
                                    name = airspaceName,
                                    altMin = airspaceMinAlt,
                                    altMax = airspaceMaxAlt,
                                    freq = airspaceFrequency,
                                    altMinFeet = airspaceMinAltFeet,
                                    altMaxFeet = airspaceMaxAltFeet,
                                    AirspaceStatus = DistanceRankedAirspace.AirspaceStatusTypes.ENTERING
                                };
                            }
                        }
                    }

                    DistanceRankedAirspace newLeavingAirspace = null;
                    bool newEnteringAirspace = false;

                    // A current airspace that differs from the projected one, or has none ahead,
                    // is being left. A projected airspace that differs from the current one, or
                    // arrives when there is none now, is being entered. The same id on both means
                    // staying inside, and only the INSIDE entry is listed.
                    if (currentAirspace != null || airspaceInProjectedPosition != null)
                    {
                        if (currentAirspace != null)
                        {
                            if (airspaceInProjectedPosition == null || currentAirspace.id != airspaceInProjectedPosition.id)
                            {
                                newLeavingAirspace = CalculateAirspaceEntryExit(currentAirspace, false, currentPosition, airspaceWarnProjectedPosition, currentAltitude, airspaceWarnProjectedAltitude, metresFromAC, false);
                            }
                        }
                        if (airspaceInProjectedPosition != null)
                        {
                            if (currentAirspace == null || currentAirspace.id != airspaceInProjectedPosition.id)
                            {
                                newEnteringAirspace = true;
                                // Updated in place, so airspaceInProjectedPosition itself receives
                                // status ENTERING and its ranges; the return value is not needed.
                                CalculateAirspaceEntryExit(airspaceInProjectedPosition, true, currentPosition, airspaceWarnProjectedPosition, currentAltitude, airspaceWarnProjectedAltitude, metresFromAC, true);
                            }
                        }
                    }

                    if (newEnteringAirspace)
                    {
                        // The -99 marker (no boundary crossing, both ends within the band) is
                        // replaced with the leaving airspace's ranges when one exists; otherwise
                        // the range becomes 0.
                        if (airspaceInProjectedPosition.rangeInMetres == -99)
                        {
                            if (newLeavingAirspace != null)
                            {
                                airspaceInProjectedPosition.rangeInMetres = newLeavingAirspace.rangeInMetres;
                                airspaceInProjectedPosition.verticalRange = newLeavingAirspace.verticalRange;
                            }
                            else
                            {
                                airspaceInProjectedPosition.rangeInMetres = 0;
                            }
                        }
                    }

                    // List order is INSIDE, then LEAVING, then ENTERING, at most three entries.
                    // The LEAVING entry is a copy of the INSIDE one with the same id.
                    if (currentAirspace != null)
                        _detectedAirspaces.Add(currentAirspace);
                    if (newLeavingAirspace != null)
                        _detectedAirspaces.Add(newLeavingAirspace);
                    if (newEnteringAirspace)
                        _detectedAirspaces.Add(airspaceInProjectedPosition);

                    // A leaving airspace counts as new when the previous update had none or another
                    // one.
                    bool isNewLeavingAirspace = (newLeavingAirspace != null && (prevLeavingAirspace == null || prevLeavingAirspace.id != newLeavingAirspace.id));


                    if (newLeavingAirspace != null || newEnteringAirspace)
                    {
                        // The warning is added only on a change: a different leaving airspace, or
                        // the entering flag switching either way. An unchanged situation does not
                        // add it again, nor does any while AirspaceWarnings is off.
                        if (settings.AirspaceWarnings && (isNewLeavingAirspace || (newEnteringAirspace != prevEnteringNewAirspace)))
                        {
                            Warnings.Instance().AddWarning("Airspace", WarningCategory.AIRSPACE_CATEGORY, 0, 0, "Airspace");
                        }
                    }
                    else
                    {
                        // With neither a leaving nor an entering airspace, the warning is removed,
                        // even while the aircraft is inside an airspace.
                        Warnings.Instance().RemoveWarning(WarningCategory.AIRSPACE_CATEGORY, 0);
                    }
                    // Saved whether or not a warning was added, so a pass with AirspaceWarnings
                    // off still updates the baseline for the next comparison.
                    prevLeavingAirspace = newLeavingAirspace;
                    prevEnteringNewAirspace = newEnteringAirspace;
                }
                else
                {
                    // No candidate features at all: the warning is cleared and the previous result
                    // forgotten, so the next leaving or entering airspace counts as new.
                    Warnings.Instance().RemoveWarning(WarningCategory.AIRSPACE_CATEGORY, 0);
                    prevLeavingAirspace = null;
                    prevEnteringNewAirspace = false;
                }
                query.Dispose();
            }

            Console.WriteLine("AirspaceMonitor - End");
        }

        /// <summary>
        /// Lists up to MaxAirspacesListed airspaces whose boundary the straight forward path
        /// crosses, nearest first. Init subscribes ProcessUpdate3D, not this method. Both are
        /// gated on AirspaceWarnings: this one wholly, ProcessUpdate3D only for its warning.
        /// </summary>
        public void ProcessUpdate(MotionData motionData)
        {
            // Without signal integrity it returns before _detectedAirspaces is replaced or the
            // warning is touched, so both keep the previous pass's values.
            if (!motionData.SignalIntegrity)
                return;

            bool airspaceWarning = false;
            Settings settings = Settings.GetInstance();
            _detectedAirspaces = new List<DistanceRankedAirspace>();
            // With warnings off or below taxi speed, the list stays empty and the warning is
            // removed at the end.
            if (settings.AirspaceWarnings && motionData.GroundSpeed >= settings.AircraftTaxiSpeed)
            {
                // Forward time window in seconds
                double warningRangeInMetres = settings.AirspaceForwardTimeWarning * motionData.GroundSpeed;

                GeoPoint currentPosition = MotionData.Instance().Position;

                // A local flat projection centred on the aircraft, with the same metres-per-degree
                // factor on both axes, so the forward path can be laid out in metres and mapped
                // back to lon/lat.
                EquiRectangularProjection proj = new EquiRectangularProjection();
                proj.CentrePoint = currentPosition;
                proj.LonToXFactor = Convert.RadiansDistanceToMeters(Convert.DegreesToRadians(1));
                proj.LatToYFactor = Convert.RadiansDistanceToMeters(Convert.DegreesToRadians(1));

                // Projected path
                Point airplanePositionRelative = proj.Project(currentPosition);
                // The compass track is turned into a Cartesian angle so that cos and sin give the
                // X and Y offsets of the path end.
                double aircraftHeadingRadians = Convert.DegreesToRadians(GeomUtils.CompassBearingToCartesianAngleDegrees(motionData.TrueTrack));
                var projectedRelativePoint = new Point(airplanePositionRelative.X + (Math.Cos(aircraftHeadingRadians) * warningRangeInMetres),
                                 airplanePositionRelative.Y + (Math.Sin(aircraftHeadingRadians) * warningRangeInMetres));

                // The box spanning both path ends, with NW at the smaller X and larger Y, limits
                // the quad-key search to the area the path covers.
                Point boundsNW = new Point(Math.Min(airplanePositionRelative.X, projectedRelativePoint.X), Math.Max(airplanePositionRelative.Y, projectedRelativePoint.Y));
                Point boundsSE = new Point(Math.Max(airplanePositionRelative.X, projectedRelativePoint.X), Math.Min(airplanePositionRelative.Y, projectedRelativePoint.Y));

                var forwardPathBounds = new GeoRect(proj.InverseProjection(boundsNW), proj.InverseProjection(boundsSE));
                GeoPoint projectedPosition = proj.InverseProjection(projectedRelativePoint);

                int[] quadKeysWithinFlightRange = QuadKey.GetOverlappingQuadKeys(forwardPathBounds);
                uint quadKeyNoofRecords = 0;

                string quadKeysWithinFlightRangeString = "";
                foreach (int quad in quadKeysWithinFlightRange)
                {
                    if(quadKeyNoofRecords++ > 0) quadKeysWithinFlightRangeString += ", ";
                    quadKeysWithinFlightRangeString += quad.ToString();
                }

                if (quadKeyNoofRecords > 0)
                {
                    // Extract all points of features falling in the overlapping QuadKeys
                    SqliteCommand query = new SqliteCommand("SELECT DISTINCT A.Id, A.Name, A.AltMin, A.AltMax, A.Freq " +    // Select non-duplicate airspace Ids
                        "FROM Feature A, Layer X, MultiQuadFeatureQuadKeyMatch B WHERE " +
                        "A.Id = B.FeatureId AND " +
                        "B.QuadKey IN (" + quadKeysWithinFlightRangeString + ") AND " +
                        "A.LayerId = X.Id AND " +
                        "X.TypeId & " + ((ulong)settings.AirspaceWarningLayers).ToString() + " <> 0", _map.DBConnectionNav);

                    SqliteDataReader reader = query.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            int airspaceId = (reader.IsDBNull(0)) ? 0 : System.Convert.ToInt32(reader[0]);
                            if (_map.DateExcludedFeature(airspaceId))
                            {
                                continue;
                            }

                            string airspaceName = (reader.IsDBNull(1)) ? "" : System.Convert.ToString(reader[1]);
                            double airspaceMinAlt = (reader.IsDBNull(2)) ? 0.0 : System.Convert.ToDouble(reader[2]);
                            double airspaceMaxAlt = (reader.IsDBNull(3)) ? 0.0 : System.Convert.ToDouble(reader[3]);
                            string airspaceFrequency = (reader.IsDBNull(4)) ? "" : System.Convert.ToString(reader[4]);

                            double intersectionDistFactor = 0;
                            var intersectionPts = new List<Point>();

                            DBFeature dbFeature = new DBFeature(_map.DBConnectionNav, airspaceId);
                            // Only features whose boundary the path crosses are kept.
                            // intersectionDistFactor says where along the path the crossing lies
                            // and is used for ordering and for rangeInMetres.
                            if (dbFeature.BoundaryIntersectsVector(currentPosition, projectedPosition, true, ref intersectionDistFactor, intersectionPts))
                            {
                                // place in sorted order, closest first
                                int index = 0;

                                // Finds the first entry farther away than this crossing. Equal
                                // factors go after existing entries, so earlier rows win ties.
                                for (; index < _detectedAirspaces.Count; index++)
                                {
                                    if (intersectionDistFactor < _detectedAirspaces[index].intersectionDistanceFactor)
                                    {
                                        break;
                                    }
                                }

                                // insert or append
                                if (index < MaxAirspacesListed)
                                {
                                    // When the list is full, the farthest entry is dropped to make
                                    // room. Example: factors 0.2, 0.5 and 0.8 with a new 0.4 give
                                    // index 1, 0.8 is dropped, and the list becomes 0.2, 0.4, 0.5.
                                    // A new 0.9 gets index 3 and is not listed.
                                    if (_detectedAirspaces.Count == MaxAirspacesListed)
                                    {
                                        _detectedAirspaces.RemoveAt(MaxAirspacesListed - 1);
                                    }

                                    double rangeInMetres = warningRangeInMetres * intersectionDistFactor;
                                    // Entries built here leave airspaceType and AirspaceStatus at
                                    // their defaults.
                                    _detectedAirspaces.Insert(index, new DistanceRankedAirspace() { intersectionDistanceFactor = intersectionDistFactor, id = airspaceId, name = airspaceName, altMin = airspaceMinAlt, altMax = airspaceMaxAlt, freq = airspaceFrequency, rangeInMetres = rangeInMetres });
                                }

                                // Set for every crossing, including ones too far away to be
                                // listed, so the warning can be on while the list shows only
                                // nearer airspaces.
                                airspaceWarning = true;
                            }
                        }
                    }
                    reader.Close();
                    query.Dispose();
                }
            }
            if (airspaceWarning)
            {
                Warnings.Instance().AddWarning("Airspace", WarningCategory.AIRSPACE_CATEGORY, 0, 120000, "Airspace");
            }
            else
            {
                Warnings.Instance().RemoveWarning(WarningCategory.AIRSPACE_CATEGORY, 0);
            }
        }
    }
}
