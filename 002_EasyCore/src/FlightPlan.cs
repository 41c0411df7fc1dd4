/*
 * Keeps one shared flight plan: an ordered list of waypoints, a parallel list of per-leg settings
 * where leg k runs from waypoint k to waypoint k+1, and the index of the waypoint being flown to.
 * Each MotionData update recomputes distance, time, off-track distance, bearing and turn figures,
 * moves the next-waypoint index on once the current leg is finished, and steps a flight timer
 * state machine. Editing methods keep the two lists and the index in step by going through
 * InsertWayPoint and DeleteWayPoint. Plans are read from two binary layouts, told apart by their
 * first UInt32, and Save writes only the newer one. Map code also uses it for hits near waypoints
 * or legs, rubber-band dragging and a centre and range that frame the route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using EasyCore.Geography;

namespace EasyCore
{
    public class FlightPlan
    {

        public          const uint              FLIGHTPLAN_COOKIE               = 239;
        public          const uint              FLIGHTPLAN_VERSION              = 2;

        /// <summary>
        /// First UInt32 of a plan file. ProbeFileType reads it to pick between
        /// LoadFubarFlightPlanFormat and Load, and Save writes FLIGHTPLAN_VERSION_HEADER.
        /// </summary>
        public          const uint              FUBAR_FLIGHTPLAN_VERSION_HEADER = 131311;
        public          const uint              FLIGHTPLAN_VERSION_HEADER       = 15663106;

        /// <summary>
        /// NoFlight lasts until filtered ground speed first goes above taxi speed. InFlight lasts
        /// until it drops below taxi speed. EndFlight lasts until it rises above taxi speed again,
        /// which starts a new timing.
        /// </summary>
        public enum FlightState { NoFlight = 0, InFlight = 1, EndFlight = 2 };
        /// <summary>
        /// Created on the first call to Instance and then shared by every caller.
        /// </summary>
        static private FlightPlan       _instance;

        /// <summary>
        /// These figures are zeroed and recomputed on every motion update by
        /// HandleMotionDataNotifyEvent, and the getters return whatever the last update left.
        /// </summary>
        double                          _distanceToNextWaypoint = 0;
        double                          _eteToNextWaypoint = 0;
        double                          _distanceToDestination = 0;
        double                          _eteToDestination = 0;
        double                          _distanceOffTrack = 0;
        double                          _bearingToNextWaypoint = 0;
        double                          _turnToNextWaypoint = 0;
        /// <summary>
        /// Both times keep the default DateTime.MinValue until FlightTimerCalc sets them, and
        /// GetFlightTime treats that value as unset.
        /// </summary>
        DateTime                        _startFlightTime;
        DateTime                        _endFlightTime;
        FlightState                     _currentFlightState = FlightState.NoFlight;


        /// <summary>
        /// Creates the plan on first use. Whenever Settings holds a pending demo request, the
        /// current plan is cleared and replaced by the demo one, and the flag is reset so the
        /// rebuild happens once per request.
        /// </summary>
        static public FlightPlan Instance()
        {
            if (_instance == null)
            {
                _instance = new FlightPlan();
            }

            if (Settings.GetInstance().CreateDemoPlanRequest)
            {
                _instance.Clear();
                _instance.CreateDemoFlightPlan();
                
                Settings.GetInstance().CreateDemoPlanRequest = false;
            }

            return _instance;
        }

    
        /// <summary>
        /// Ground speed samples pass through this filter before FlightTimerCalc compares them with
        /// taxi speed.
        /// </summary>
        FIRFilter                       _gsFilter = new FIRFilter(10);
        List<FlightPlanWayPoint>        _wayPoints = new List<FlightPlanWayPoint>();
        
        /// <summary>
        /// Once there are n waypoints with n of at least 2, InsertWayPoint and DeleteWayPoint keep
        /// n-1 entries here, one per leg.
        /// </summary>
        List<LegInfo>                   _legInfos = new List<LegInfo>();
        String                          _name = "";
        List<FlightPlanWayPoint>        _preDirectToWayPoints = new List<FlightPlanWayPoint>();
        List<LegInfo>                   _preDirectToLegInfos = new List<LegInfo>();
        /// <summary>
        /// Starts at 1, so the first active leg is leg 0. The current leg always runs from waypoint
        /// _iNextWayPoint-1 to waypoint _iNextWayPoint.
        /// </summary>
        Int32                           _iNextWayPoint = 1;


        // protected constructor to enforce singleton
        protected FlightPlan()
        {
            // Subscribing here gives the single instance every motion update from the moment it
            // exists.
            MotionData.Instance().NotifyEvent += new MotionDataChange(HandleMotionDataNotifyEvent);
        }

        /// <summary>
        /// Looks up each fixed name with FindFeature at 0,0 and appends the features it finds. It
        /// does not clear the plan first, so callers clear it before calling.
        /// </summary>
        public bool CreateDemoFlightPlan()
        {
            List<string>    wayPointIds = new List<string>() { "FACT", "Caltex Refinery", "Clifton", "Kommetjie", "Cape Point", "Seal Island", "Macassar Beach", "FASH" };

            foreach (string id in wayPointIds)
            {
                IFeature feature = Controller.Instance().Map.FindFeature(id, 0.0, 0.0);
                if (feature != null)
                {
                    AddWayPoint(new FlightPlanWayPoint(feature));
                }
            }

            _name = "Demo FlightPlan";

            // Names FindFeature does not resolve are skipped, so the plan is made only when at
            // least two of them are found.
            return _wayPoints.Count >= 2;
        }


        // notifications
        void HandleMotionDataNotifyEvent(MotionData motionData)
        {
            // Zeroing first means an early return leaves zeros, not the figures from an earlier
            // update.
            _distanceToNextWaypoint = 0;
            _eteToNextWaypoint = 0;
            _distanceToDestination = 0;
            _eteToDestination = 0;
            _distanceOffTrack = 0;
            _bearingToNextWaypoint = 0;
            _turnToNextWaypoint = 0;

            var settings = Settings.GetInstance();

            // With fewer than two waypoints the next index is out of range, and only the flight
            // timer is advanced.
            int     nextWPIndex = GetNextWaypointIndex();
            if (! WayPointIndexValid(nextWPIndex))
            {
                FlightTimerCalc(motionData);
                return;
            }

            _distanceToNextWaypoint = Geography.AviationForumla.GreatCircleDistance(motionData.Position, _wayPoints[nextWPIndex].Position);
            // Below taxi speed the planned cruise speed is used so the time stays finite on the
            // ground. Example: a distance of 10000 at a ground speed of 50 gives 200.
            if (motionData.GroundSpeed >= settings.AircraftTaxiSpeed)
            {
                _eteToNextWaypoint = _distanceToNextWaypoint / motionData.GroundSpeed;
            }
            else
            {
                _eteToNextWaypoint = _distanceToNextWaypoint / settings.CruiseSpeed;
            }

            // The destination totals start with the aircraft-to-next figures and then add each
            // planned leg from the next waypoint on. Example: next=2 with 5 waypoints adds legs 2
            // and 3, that is 2→3 and 3→4.
            _distanceToDestination = _distanceToNextWaypoint;
            _eteToDestination = _eteToNextWaypoint;
            for (Int32 index = nextWPIndex;index<_wayPoints.Count-1;index++)
            {
                CalculateLegInfo legInfo = GetCalculateLegInfo(index);

                _distanceToDestination += legInfo.Range;
                _eteToDestination += legInfo.ETE;
            }

            // Off-track distance and bearing are both measured against the same next waypoint.
            _distanceOffTrack = CalculateDistanceOffTrack();
            _bearingToNextWaypoint = Geography.AviationForumla.RhumbLineTrueCourse(motionData.Position, _wayPoints[nextWPIndex].Position);

            // The smaller turn wins, right turns are positive and left turns are negative.
            double anticlockwise = GeomUtils.AntiClockwiseCourse(motionData.TrueTrack, _bearingToNextWaypoint);
            double clockwise = GeomUtils.ClockwiseCourse(motionData.TrueTrack, _bearingToNextWaypoint); 
            if (clockwise < anticlockwise)
            {
                _turnToNextWaypoint = clockwise;
            }
            else
            {
                _turnToNextWaypoint = -anticlockwise;
            }

            // check for automatic incrementing of current leg  
            if (motionData.SignalIntegrity && motionData.GroundSpeed >= settings.AircraftTaxiSpeed)
            {

                Int32       currentWPIndex = nextWPIndex - 1;
                if (WayPointIndexValid(currentWPIndex))
                {
                    FlightPlanWayPoint                  currentWP = WayPointForIndex(currentWPIndex);
                    FlightPlanWayPoint                  nextWP = WayPointForIndex(nextWPIndex);
                    GeoPoint                            aircraftPt = motionData.Position;
                    GeoPoint                            currentWPPoint = currentWP.Position;
                    GeoPoint                            nextWPPoint = nextWP.Position;


                    // All three points are projected around the aircraft so the test runs in flat
                    // local coordinates.
                    var     projection = new EquiRectangularProjection { CentrePoint = aircraftPt };
                    var     acCurrentPt = projection.Project(aircraftPt);
                    var     currentWPCurrentPt = projection.Project(currentWPPoint);
                    var     nextWPCurrentPt = projection.Project(nextWPPoint);


                    // A result of 1.0 or more from CalculatePointProjectionOntoLine is taken to
                    // mean the aircraft has reached or passed the next waypoint along the current
                    // leg.
                    if (GeomUtils.CalculatePointProjectionOntoLine(acCurrentPt, currentWPCurrentPt, nextWPCurrentPt) >= 1.0F)
                    {
                        // The index only moves when another waypoint follows. At the last waypoint
                        // it stays where it is.
                        if (WayPointIndexValid(++nextWPIndex))
                        {
                            // The waypoint just reached, which is the old next one, is stamped
                            // with the UTC time of passing before the index moves.
                            _wayPoints[_iNextWayPoint].UTCTimeOfPassing = DateTime.UtcNow;
                            _iNextWayPoint = nextWPIndex;
                            // The figures are worked out again for the new next waypoint.
                            HandleMotionDataNotifyEvent(motionData);
                            // The recursive call has already advanced the flight timer, and
                            // returning here keeps it from being advanced twice for one update.
                            return;
                        }
                    }
                }
            }

            // Reached when the leg was not moved on, so the timer is advanced exactly once per
            // update.
            FlightTimerCalc(motionData);
        }

        // direct to next waypoint 
        public void DirectToNextWayPoint()
        {
            // Skips the waypoint now being flown to and goes direct to the one after it. When no
            // such waypoint exists, the index check in DirectToWayPoint(Int32) leaves the plan
            // unchanged.
            DirectToWayPoint(_iNextWayPoint + 1);
        }

        // direct to a new waypoint at index
        public void DirectToWayPoint(IFeature waypoint, Int32 index)
        {
            // delegate
            DirectToWayPoint(new FlightPlanWayPoint(waypoint), index);
        }

        // direct to the existing waypoint at index
        public void DirectToWayPoint(Int32 index)
        {
            if (index < 0 || index >= _wayPoints.Count)
            {
                return;
            }
            
            // A target behind the aircraft is handled by the private overload with index -1, which
            // replaces the whole plan with a two-point route.
            if (index < _iNextWayPoint)
            {
                DirectToWayPoint(_wayPoints[index], -1);
                return;
            }

            BackupCurrentFlightPlan();

            // The new DT-F point marks where the aircraft is now, and it becomes the start of the
            // direct leg.
            GeoPoint    position = MotionData.Instance().Position;
            var         newLocation = new BasicFeature("DT-F", position.Lon, position.Lat, null);
            if (index != _iNextWayPoint)
            {
                // Route layout: leg k joins waypoints k and k+1, so the waypoint list runs one
                // longer than the leg list. Dropping waypoints _iNextWayPoint..index-1 drops as
                // many legs, from the one into _iNextWayPoint on; the leg into waypoint index stays
                // and becomes the leg from the inserted DT-F point, whose insert adds the leg into
                // it. Example: next=2, index=5 removes waypoints 2,3,4 and legs 1,2,3.
                _wayPoints.RemoveRange(_iNextWayPoint, index - _iNextWayPoint);
                _legInfos.RemoveRange(_iNextWayPoint - 1, index - _iNextWayPoint);
            }

            // Inserting at _iNextWayPoint leaves the index unchanged and adds a default leg into
            // DT-F. The increment then makes the target, which is now right after DT-F, the next
            // waypoint. Example: next=2 and index=5 leave the target at 2. DT-F goes in at 2, the
            // target moves to 3, and next becomes 3.
            InsertWayPoint(new FlightPlanWayPoint(newLocation), _iNextWayPoint, null);
            _iNextWayPoint += 1;
        }

        /// <summary>
        /// Index -1 rebuilds the plan as DT-F followed by the given waypoint. Any other index
        /// removes the waypoints from index-1 down to the next one, then puts DT-F and the given
        /// waypoint in their place.
        /// </summary>
        void DirectToWayPoint(FlightPlanWayPoint waypoint, Int32 index)
        {
            BackupCurrentFlightPlan();

            GeoPoint      position = MotionData.Instance().Position;
            var newLocation = new BasicFeature("DT-F", position.Lon, position.Lat, null);
            if (index == -1)
            {
                Clear();
                AddWayPoint(new FlightPlanWayPoint(newLocation));
                AddWayPoint(waypoint);
                return;
            }
            
            Int32   from = index - 1;
            Int32   to = _iNextWayPoint;
            
            // Deletion runs from the highest index down, so each remaining index still names the
            // same waypoint. DeleteWayPoint can lower _iNextWayPoint along the way, which is why
            // 'to' is captured first and the index is set outright at the end. Example: index=5
            // and next=2 delete 4, 3 and 2. When index is not above next, nothing is deleted and
            // both points go in front of the current next waypoint.
            for (Int32 i = from; i >= to; i--)
            {
                DeleteWayPoint(i);
            }
            
            // The indices here are taken after the deletions. DT-F goes at the old next position
            // and the new waypoint goes right after it, as the next one.
            InsertWayPoint(new FlightPlanWayPoint(newLocation), to, null);
            InsertWayPoint(waypoint, to + 1, null);
            _iNextWayPoint = to + 1;
        }

        private void BackupCurrentFlightPlan()
        {
        }



        // leg info
        LegInfo GetDefaultLegInfo()
        {
            // New legs take cruise altitude, consumption and speed from Settings, with wind
            // direction and wind speed set to zero.
            var settings = Settings.GetInstance();

            return new LegInfo(settings.CruiseAltitude, settings.AircraftCruiseConsumption, settings.CruiseSpeed, 0.0F, 0);
        }

        // enumerable access to wayPoints
        public IEnumerable<FlightPlanWayPoint> WayPoints()
        {
            // Returns the internal list itself, so changes made through it skip the leg
            // bookkeeping done by InsertWayPoint and DeleteWayPoint.
            return _wayPoints;
        }

        public List<FlightPlanWayPoint> WayPointList
        {
            get { return _wayPoints; }
        }

        public Int32 NoofWayPoints
        {
            get { return _wayPoints.Count; }
        }

        /// <summary>
        /// Returns the index of each leg for which PointOnLineAbeamPoint reports the point abeam,
        /// with every leg projected around the point itself. With fewer than two waypoints the list
        /// is empty.
        /// </summary>
        public List<Int32>       GetLegsAbeamToGeoPoint(GeoPoint abeamToGeo)
        {
            List<Int32>     legsAbeam = new List<int>();
            
            Int32   noofLegs = NoofWayPoints - 1;
            for (Int32 i = 0; i < noofLegs; i++)
            {
                FlightPlanWayPoint legStart = WayPointForIndex(i);
                FlightPlanWayPoint legEnd = WayPointForIndex(i + 1);
                GeoPoint legStartGeo = legStart.Position;
                GeoPoint legEndGeo = legEnd.Position;
                GeoPoint abeamToPointGeo = abeamToGeo;

                var             projection = new Geography.EquiRectangularProjection { CentrePoint = abeamToPointGeo };
                var             legStartPt = projection.Project(legStartGeo);
                var             legEndPt = projection.Project(legEndGeo);
                var             abeamToPoint = projection.Project(abeamToPointGeo);

                Point   legAbeamCurrent;
                Boolean areAbeam = GeomUtils.PointOnLineAbeamPoint(legStartPt, legEndPt, abeamToPoint, out legAbeamCurrent);
                if (areAbeam)
                {
                    legsAbeam.Add(i);
                }
            }

            return legsAbeam;
        }

        /// <summary>
        /// All three outputs start as -1 or a default GeoPoint, and they stay that way when nothing
        /// is hit or there are fewer than two waypoints. Waypoints are tested first, and a waypoint
        /// hit returns before any leg is tested. Distances are compared in projected units, centred
        /// on the point.
        /// </summary>
        public void PointIsOnFlightPlan(GeoPoint pointGeo, double proximityDegrees, out Int32 flightPlanWayPointIndex, out Int32 flightPlanLegIndex, out GeoPoint intersectGeoPoint)
        {
            flightPlanLegIndex = -1;
            flightPlanWayPointIndex = -1;
            intersectGeoPoint = new GeoPoint();

            if (NoofWayPoints < 2)
            {
                return;
            }
            
            var projection = new EquiRectangularProjection();
            projection.CentrePoint = pointGeo;
            Point point = projection.Project(pointGeo);

            // first check for proximity to a waypoint
            Int32 waypointCount;
            // The loop condition ends the search at the first waypoint within the proximity, so
            // earlier waypoints win over later ones.
            for (waypointCount = 0; waypointCount < NoofWayPoints && flightPlanWayPointIndex < 0; waypointCount++)
            {
                Point wayPoint = projection.Project(WayPointForIndex(waypointCount).Position);
                if (GeomUtils.Magnitude(point, wayPoint) < proximityDegrees)
                {
                    flightPlanWayPointIndex = waypointCount;
                    intersectGeoPoint = WayPointForIndex(waypointCount).Position;
                }
            }

            if (flightPlanWayPointIndex >= 0)
            {
                return;
            }

            // then check for proximity to a leg
            int         noofLegs = NoofWayPoints - 1;
            Int32       legCount;
            // The first leg that comes within the proximity wins, and the closest point on that
            // leg is converted back to a GeoPoint.
            for (legCount = 0; legCount < noofLegs && flightPlanLegIndex < 0; legCount++)
            {
                FlightPlanWayPoint FlightPlanStart = WayPointForIndex(legCount);
                FlightPlanWayPoint FlightPlanEnd = WayPointForIndex(legCount + 1);
                GeoPoint legStartGeo = FlightPlanStart.Position;
                GeoPoint legEndGeo = FlightPlanEnd.Position;

                Point legStart = projection.Project(legStartGeo);
                Point legEnd = projection.Project(legEndGeo);
                Point intersect;
                double distance = GeomUtils.DistanceOfPointFromLine(point, legStart, legEnd, out intersect);
                if (distance < proximityDegrees)
                {
                    flightPlanLegIndex = legCount;
                    intersectGeoPoint = projection.InverseProjection(intersect);
                }
            }
        }

        /// <summary>
        /// Returns false for fewer than two waypoints and leaves the ref values as they were.
        /// Otherwise the centre is the middle of the waypoints' bounding box. The range is the
        /// larger of the box's east and south extents, converted to nautical miles and then capped.
        /// </summary>
        public bool GetFlightPlanExtremes(ref double centreLat, ref double centreLon, ref double range)
        {
            if (NoofWayPoints < 2)
            {
                return false;
            }
            
            // The projection is centred on the corner at minimum longitude and maximum latitude.
            double maxLat = Double.MinValue;
            double minLat = Double.MaxValue;
            double maxLon = Double.MinValue;
            double minLon = Double.MaxValue;
            for (int i = 0; i < NoofWayPoints; i++)
            {
                GeoPoint  wayPointGeo = WayPointForIndex(i).Position;

                maxLat = Math.Max(maxLat, wayPointGeo.Lat);
                minLat = Math.Min(minLat, wayPointGeo.Lat);
                maxLon = Math.Max(maxLon, wayPointGeo.Lon);
                minLon = Math.Min(minLon, wayPointGeo.Lon);
            }

            GeoPoint    cornerGeo = new GeoPoint(minLon, maxLat);
            var         projection = new EquiRectangularProjection { CentrePoint = cornerGeo };
            var         cornerCurrent = projection.Project(cornerGeo);
            var         destCurrent = projection.Project(new GeoPoint(maxLon, maxLat));
            double      distanceEast = GeomUtils.Magnitude(cornerCurrent, destCurrent);
            destCurrent = projection.Project(new GeoPoint(minLon, minLat));
            double      distanceSouth = GeomUtils.Magnitude(cornerCurrent, destCurrent);

            // The larger projected extent is handled as an angle in degrees and goes through
            // radians and metres to nautical miles. Example: extents of 0.5 and 1.2 keep 1.2
            // before conversion.
            range = Math.Max(distanceEast, distanceSouth);
            range = Convert.MetersToNauticalMiles(Convert.RadiansDistanceToMeters(Convert.DegreesToRadians(range)));

            // The cap is the last entry of PossibleRangeSelections, or 140 when that list is
            // empty.
            double[] rangePossibles = Settings.GetInstance().PossibleRangeSelections();
            if (rangePossibles.Length > 0)
            {
                range = Math.Min(range, rangePossibles[rangePossibles.Length - 1]);
            }
            else
            {
                range = Math.Min(range, 140.0);
            }


            // The centre is the midpoint of the box, not the corner the projection was centred on.
            centreLat = minLat + (maxLat - minLat) / 2;
            centreLon = minLon + (maxLon - minLon) / 2;

            return true;
        }


        
        // process rubberbandhits, returns the features at the drag point (airspaces moved to their crossing with the leg) and a new rubber band waypoint
        public List<IFeature>  ProcessRubberBandingAction(double hitAreaHalfEdgeinDegrees, double rubberBandAirspaceIntersectRadiusDegrees)
        {
            // Collects the map features in a square around the drag point. Airspaces found there
            // can be moved to where their boundary crosses the leg next to the drag, and a user
            // waypoint at the drag point is appended to the results.
            Settings    settings = Settings.GetInstance();

            GeoPoint                        hitPosition = settings.RubberBandingDragPoint;
            // pt1 is the north-west corner and pt2 the south-east corner of a square whose half
            // edge is hitAreaHalfEdgeinDegrees.
            GeoPoint                        pt1 = new GeoPoint(hitPosition.Lon - hitAreaHalfEdgeinDegrees, hitPosition.Lat + hitAreaHalfEdgeinDegrees);
            GeoPoint                        pt2 = new GeoPoint(hitPosition.Lon + hitAreaHalfEdgeinDegrees, hitPosition.Lat - hitAreaHalfEdgeinDegrees);
            var                             pos = new GeoRect(pt1, pt2);
            List<IFeature>                  results = (List<IFeature>)Controller.Instance().Map.FeaturesByGeoRect(pos, false, true, false, false, false, false);

            // intersection testing
            Int32       prevIndex = -1;
            Int32       nextIndex = -1;
            // In insert mode the new point goes on the leg from index-1 to index. When an existing
            // waypoint is moved, its neighbours are index-1 and index+1, and the first and last
            // waypoints get no airspace snapping.
            if (settings.RubberBandingInsertMode) 
            {
                // find line intersections between prev & next
                prevIndex = settings.RubberBandingWptIndex - 1;
                nextIndex = settings.RubberBandingWptIndex;
            }
            else if (settings.RubberBandingWptIndex > 0 && settings.RubberBandingWptIndex < NoofWayPoints - 1)
            {
                // find line intersections between prev & next
                prevIndex = settings.RubberBandingWptIndex - 1;
                nextIndex = settings.RubberBandingWptIndex + 1;
            }

            if (prevIndex >= 0 && nextIndex >= 0) 
            {
                FlightPlanWayPoint          prevWP = WayPointForIndex(prevIndex);
                FlightPlanWayPoint          nextWP = WayPointForIndex(nextIndex);
                GeoPoint                    prevPoint = new GeoPoint(prevWP.Lon, prevWP.Lat);
                GeoPoint                    nextPoint = new GeoPoint(nextWP.Lon, nextWP.Lat);

                // Airspace boundary crossings on the straight line between the neighbours, sorted
                // by great-circle distance from the previous waypoint.
                var                         iPoints = Controller.Instance().Map.VectorAirspaceIntersections(prevPoint, nextPoint).OrderBy(tuple => Geography.AviationForumla.GreatCircleDistance(prevPoint, tuple.Item2));

                for (Int32 index = 0; index < results.Count; index++)
                {
                IFeature    feature = results[index];

                    // For each airspace hit, only the first crossing with the same label is looked
                    // at, which is the one nearest the previous waypoint. If that crossing lies
                    // within the radius of the drag point, a DBFeature is moved onto it. Either
                    // way the search for that airspace stops there.
                    if ((feature.LayerType & LayerType.Airspaces) != 0)
                    {
                        foreach (Tuple<IFeature, GeoPoint> tuple in iPoints)
                        {
                            if (tuple.Item1.Label == feature.Label)
                            {
                                double  dist = Geography.AviationForumla.GreatCircleDistance(hitPosition, tuple.Item2);
                                // The radius is given in degrees and is converted to metres so it
                                // can be compared with the great-circle distance.
                                double  rubberBandAirspaceIntersectRadius = Convert.RadiansDistanceToMeters(Convert.DegreesToRadians(rubberBandAirspaceIntersectRadiusDegrees));
                                if (dist < rubberBandAirspaceIntersectRadius)
                                {
                                    var dbFeature = feature as DBFeature;
                                    if (dbFeature == null)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        dbFeature.AssignPosition(tuple.Item2.Lon, tuple.Item2.Lat);
                                        feature = dbFeature;
                                        results[index] = dbFeature;
                                        break;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // create a picture point at hitpoint if not currently at wp or for insert
            string label = "";
            // In move mode the label is the name of the waypoint being dragged, so its own USR
            // name can be kept.
            if (!settings.RubberBandingInsertMode)
            {
                label = WayPointList[settings.RubberBandingWptIndex].Name;
            }

            string   id = "";
            string   searchName = "USR199";
            // Goes through USR1 to USR199. A dragged waypoint that already has one of these names
            // keeps it, even when a lower number is free. Otherwise the lowest name not used in
            // the plan is taken. Example: a plan with USR1 and USR2 in insert mode gets USR3. If
            // every name is taken, id stays empty.
            for (int i = 1; i < 200; i++)
            {
                searchName = string.Format("USR{0}", i);
                if (label.Length > 0 && label == searchName)
                {
                    id = searchName;
                    break;
                }
                else
                {
                    if (!WayPoints().Any(w => w.Name == searchName) && id.Length == 0)
                    {
                        id = searchName;
                    }
                }
            }

            double      lon = settings.RubberBandingDragPoint.Lon;
            double      lat = settings.RubberBandingDragPoint.Lat;
            // The new user waypoint sits exactly at the drag point and is always the last entry
            // returned.
            var         rubberBandFeature = new BasicFeature(id, lon, lat, LayerType.RubberBandUserWaypoints, id, "");
            results.Add(rubberBandFeature);
                
            return results;
        }

        /// <summary>
        /// Appends to results the plan waypoints that lie inside hitRect and whose ID starts with
        /// USR, ignoring case under the current culture. Waypoints whose ID is already in results
        /// are left out, so the same waypoint does not come back twice.
        /// </summary>
        public void FlightPlanHits(GeoRect hitRect, List<IFeature> results)
        {
            var             flightPlanHitResults = new List<string>();
            foreach (var hitResult in results)
            {
                flightPlanHitResults.Add(hitResult.ID);
            }

        
            foreach (FlightPlanWayPoint w in _wayPoints)
            {
                if (hitRect.Contains(new GeoPoint(w.Lon, w.Lat)) && w.ID.IndexOf("USR", StringComparison.CurrentCultureIgnoreCase) == 0 && !flightPlanHitResults.Contains(w.ID))
                {
                    results.Add(w);
                }
            }
        }
        

        public Boolean WayPointIndexValid(Int32 index)
        {
            return index >= 0 && index < NoofWayPoints;
        } 

        /// <summary>
        /// Returns null, rather than throwing, for any index outside the list.
        /// </summary>
        public FlightPlanWayPoint WayPointForIndex(Int32 index)
        {
            if (WayPointIndexValid(index))
            {
                return _wayPoints[index];
            }

            return null;
        }

        /// <summary>
        /// A leading '+' marks coordinates entered by the user. The name is looked up without the
        /// '+', while the waypoint that is made keeps the full ID. Stored coordinates are used when
        /// forced or when the feature found sits at 0,0, and the feature's Frequency is kept. A
        /// name that is not found becomes a bare feature at the stored coordinates. An empty ID
        /// throws IndexOutOfRangeException at the first-character check.
        /// </summary>
        FlightPlanWayPoint LookupWayPoint(string LoadedID, double LoadedLon, double LoadedLat)
        {
            FlightPlanWayPoint WayPoint;
	
            string LookupID = LoadedID;
	
            bool  ForceCoord = false;
            if (LookupID[0] == '+') // this denotes that user entered coordinates for PED
            {
                LookupID =LookupID.Remove(0, 1);
                ForceCoord = true;
            }


            IFeature WP = Controller.Instance().Map.FindFeature(LookupID, LoadedLon, LoadedLat);
	
            if (WP != null)
            {
                if ((WP.Lat == 0 && WP.Lon == 0) | ForceCoord)
                {
                    WayPoint = new FlightPlanWayPoint(new BasicFeature(LoadedID, LoadedLon, LoadedLat, WP.Frequency));
                }
                else
                {
                    WayPoint = new FlightPlanWayPoint(WP);
                }
            }
            else
            {
                WayPoint = new FlightPlanWayPoint(new BasicFeature(LoadedID, LoadedLon, LoadedLat, null));
            }
            return WayPoint;
        }

        /// <summary>
        /// Layout: header, waypoint count, then for each waypoint a byte length and chars for the
        /// ID and for a raw ID, lon, lat and an altitude; then a leg count and per leg altitude,
        /// speed, fuel rate, a double and an Int16. A null reader or a different header returns
        /// false and leaves the plan untouched.
        /// </summary>
        public bool Load(BinaryReader inputReader)
        {
            int i, j;
   	        // validate header
	        bool done = false;

	        if (inputReader != null)
            {
                if (inputReader.ReadUInt32() == FLIGHTPLAN_VERSION_HEADER)
                {
                    // clear the current flightplan data
                    Clear();

                    int waypointCount = inputReader.ReadInt32();
        
                    // read in waypoints
                    for (i = 0; i < waypointCount; i++)
                    {
                        // read ID
                        int InputStringLength = inputReader.ReadInt32();
                        // The length is in bytes, and the reader is opened with Encoding.Unicode
                        // at two bytes per char. Example: a length of 8 reads 4 chars.
                        string LoadedID = new string (inputReader.ReadChars(InputStringLength / 2));
            
                        // read RawID
                        InputStringLength = inputReader.ReadInt32();
                        // The raw ID is read only to move the stream past it.
                        new string (inputReader.ReadChars(InputStringLength / 2));
            
                        // read coordinates
                        double LoadedLon = inputReader.ReadDouble();
                        double LoadedLat = inputReader.ReadDouble();
            
                        // read attitude
                        inputReader.ReadDouble();
            
                        // create waypoint and put it in the list
                        AddWayPoint(LookupWayPoint(LoadedID, LoadedLon, LoadedLat));
                    }
                    
                    // AddWayPoint has already made default legs, and the loop below overwrites
                    // them with stored values.
                    int legInfoCount = inputReader.ReadInt32(); 
        
                    // read in legInfos
                    for (j = 0; j < Math.Min(legInfoCount, waypointCount - 1); j++)
                    {
                        double CruiseAlt = inputReader.ReadDouble();
                        double TrueAirspeed = inputReader.ReadDouble();
                        double FuelRate = inputReader.ReadDouble();
                        inputReader.ReadDouble();
                        inputReader.ReadInt16();
            
                        // The file stores speed before fuel rate, while LegInfo takes fuel rate
                        // first. Wind is reset to zero because its stored values are skipped.
                        _legInfos[j] = new LegInfo(CruiseAlt, FuelRate, TrueAirspeed, 0.0, 0);
                    }

                    // all done
                    done = true;
               }
            }

            return done;
        }

        /// <summary>
        /// Each ID is a length-prefixed string read with ReadString. Every waypoint except the last
        /// is followed by five values for the leg out of it: altitude, speed, fuel rate, wind
        /// direction and an Int32 wind speed.
        /// </summary>
        public bool LoadFubarFlightPlanFormat(BinaryReader inputReader)
        {
	        // validate header
	        bool bDone = false ;

            if (inputReader != null && inputReader.ReadUInt32() == FUBAR_FLIGHTPLAN_VERSION_HEADER)
            {
                // clear the current flightplan data
                Clear();
                int nWaypointCount = inputReader.ReadInt32();
                // Each waypoint's data is the leg out of it, which is added with the next waypoint.
                LegInfo previousLegInfo = null;
        
                // read in waypoints
                for (int i = 0; i < nWaypointCount; i++)
                {
                    // read ID
                    string LoadedID = inputReader.ReadString();
            
                    // read coordinates
                    double LoadedLon = inputReader.ReadDouble();
                    double LoadedLat = inputReader.ReadDouble();
            
                    // create waypoint and put it in the list
                    FlightPlanWayPoint newWayPoint = LookupWayPoint(LoadedID, LoadedLon, LoadedLat);
            
                    // read waypoint data only if not last waypoint. Last waypoint has no data
                    if (i < (nWaypointCount - 1))
                    {
                        // read cruise alt
                        double CruiseAlt = inputReader.ReadDouble();
            
                        // read cruise speed
                        double CruiseSpeed = inputReader.ReadDouble();
            
                        // read fuel rate
                        double FuelRate = inputReader.ReadDouble(); 
            
                        double WindDirection = inputReader.ReadDouble();
            
                        int WindSpeed = inputReader.ReadInt32();
            
                        LegInfo     legInfo = new LegInfo(CruiseAlt, FuelRate, CruiseSpeed, WindDirection, WindSpeed);

                        // Example with 3 waypoints: wp0 is added with null and gets no leg because
                        // it is alone, and L0 is held. wp1 is added with L0 as leg 0, and L1 is
                        // held. wp2 is then added with L1 as leg 1.
                        AddWayPoint(newWayPoint, previousLegInfo);
                        previousLegInfo = legInfo;
                    }
                    else
                    {
                        // the last waypoint takes the leg read with the one before it
                        AddWayPoint(newWayPoint, previousLegInfo);
                    }
                }

                // all done
                bDone = true;
            }

            return bDone;
        }

        /// <summary>
        /// Any file name containing "Demo FlightPlan" builds the demo plan instead of reading a
        /// file. Other names have their header probed and are passed to the matching reader. An
        /// unknown header loads nothing and leaves the waypoints as they were, with the name
        /// cleared.
        /// </summary>
        public bool Load(string filename)
        {
            bool    loaded = false;
            if (filename.IndexOf("Demo FlightPlan") < 0)
            {
                Settings.GetInstance().CurrentSimulationType = Settings.SimulationType.FLY_USER_FLIGHTPLAN;
                uint                fileType = ProbeFileType(filename);
                if (fileType == FLIGHTPLAN_VERSION_HEADER)
                {
                    // Encoding.Unicode makes ReadChars read two-byte chars, which matches the
                    // halved lengths in Load.
                    using (BinaryReader inputReader = LocalFileStore.Instance().GetBinaryReader(filename, Encoding.Unicode))
                    {
                        // handle unicode file encoding
                         loaded = Load(inputReader);
                    }
                }
                else if (fileType == FUBAR_FLIGHTPLAN_VERSION_HEADER)
                {
                    using (BinaryReader inputReader = LocalFileStore.Instance().GetBinaryReader(filename))
                    {
                        loaded = LoadFubarFlightPlanFormat(inputReader);
                        if (loaded)
                        {
                            // The reader is closed before Save opens a writer on the same file.
                            // The file is then rewritten in the newer layout, so the next load
                            // takes the first branch.
                            inputReader.Close();
                            Save(filename); // save in new format
                        }
                    }
                }
            }
            else
            {
                Clear();
                loaded = CreateDemoFlightPlan();
                Settings.GetInstance().CurrentSimulationType = Settings.SimulationType.FLY_DEMO_FLIGHTPLAN;
            }

            if (loaded)
            {
                // The name becomes the full file name string that was passed in.
                _name = filename;
            }
            else
            {
                _name = "";
            }

            return loaded;
        }

        /// <summary>
        /// Opens the file on its own just to read the first UInt32, so each load opens the file
        /// twice.
        /// </summary>
        uint ProbeFileType(string filename)
        {
            uint                fileType = 0;
            using (BinaryReader inputReader = LocalFileStore.Instance().GetBinaryReader(filename))
            {
                fileType = inputReader.ReadUInt32();
            }

            return fileType;
        }

        /// <summary>
        /// Writes the header, the waypoint count and each waypoint's own Save output, then the leg
        /// count and each leg. A null writer writes nothing, yet true is still returned.
        /// </summary>
        public bool Save(BinaryWriter outputWriter)
        {
	        if (outputWriter != null)
            {
                outputWriter.Write(FLIGHTPLAN_VERSION_HEADER);

                outputWriter.Write(NoofWayPoints);

                for (int i = 0; i < NoofWayPoints; i++)
                {
                    WayPointForIndex(i).Save(outputWriter);
                }

                outputWriter.Write(_legInfos.Count);

                for (int j = 0; j < _legInfos.Count; j++)
                {
                    LegInfo     legInfo = GetLegInfo(j);
                    if (legInfo!= null)
                    {
                        legInfo.Save(outputWriter);
                    }
                }
            }
	        return true;
        }

        public bool Save(string filename)
        {
            bool        saved = false;
            // Writes with Encoding.Unicode, which is the same encoding the Load(BinaryReader) path
            // reads with.
            using (BinaryWriter outputWriter = LocalFileStore.Instance().GetBinaryWriter(filename, Encoding.Unicode))
            {
                saved = Save(outputWriter);
            }

            return saved;
        }

        /// <summary>
        /// Unlike Clear, this keeps the plan's name.
        /// </summary>
        public bool Delete()
        {
            _wayPoints.Clear();
            _legInfos.Clear();
            _iNextWayPoint = 1;
	        return true;
        }

        /// <summary>
        /// Only the waypoints trade places, and the legs stay where they are by index. Indices
        /// outside the list throw from the List indexer.
        /// </summary>
        public void SwapWayPoints(Int32 wayPointIndex1, Int32 wayPointIndex2)
        {
            FlightPlanWayPoint wayPoint = _wayPoints[wayPointIndex1];
            _wayPoints[wayPointIndex1] = _wayPoints[wayPointIndex2];
            _wayPoints[wayPointIndex2] = wayPoint;
        }

        public void Reverse()
        {
            // Reversing both lists keeps leg k between waypoints k and k+1, so the leg from A to B
            // now serves B to A with the same settings.
            _wayPoints.Reverse();
            _legInfos.Reverse();
            _iNextWayPoint = 1;


            // The plan is renamed "first - last" from the labels, or just the first label when it
            // has one waypoint.
            string              label = _wayPoints.Count > 0 ? _wayPoints[0].Label : "";
            if (_wayPoints.Count >= 2)
            {
                label += " - " + _wayPoints[_wayPoints.Count - 1].Label;
            }
            SetName(label);
            return;
        }

        public void Clear()
        {
            _wayPoints.Clear();
            _legInfos.Clear();
            // Resetting the index to 1 makes leg 0 the active leg again.
            _iNextWayPoint = 1;
            _name = "";
        }

        public string GetName()
        {
	        return _name;
        }

        public void SetName(string name)
        {
            _name = name;
        }

        public LegInfo GetLegInfo(Int32 index)
        {
            // Returns null at or beyond the end. A negative index throws from the List indexer.
            if (index >= _legInfos.Count)
            {
                return null;
            }

            return _legInfos[index];
        }

        /// <summary>
        /// Works out range, course, heading, ground speed, time and fuel for one leg from its two
        /// waypoints and its stored settings. An index outside the leg list returns a default
        /// object. The heading accounts for the leg's wind, and the magnetic variation at the start
        /// waypoint is subtracted. Example: a true course of 100 with a variation of 20 gives a
        /// magnetic course of 80.
        /// </summary>
        public CalculateLegInfo GetCalculateLegInfo(Int32 index)
        {
            var     calculateLegInfo = new CalculateLegInfo();
            if (index < _legInfos.Count && index >= 0)
            {
                FlightPlanWayPoint          startWP = _wayPoints[index];
                FlightPlanWayPoint          endWP = _wayPoints[index + 1];
                calculateLegInfo.Range = Geography.AviationForumla.GreatCircleDistance(startWP.Position, endWP.Position);
                double                      trueCourse = Geography.AviationForumla.RhumbLineTrueCourse(startWP.Position, endWP.Position);
                calculateLegInfo.Course = (uint) Math.Round(trueCourse);
                double                      groundSpeed;
                double                      trueHeading = FlightCalculator.HeadingRequired(trueCourse, _legInfos[index].Speed, _legInfos[index].WindDirection, _legInfos[index].WindSpeed, out groundSpeed);
                double                      magVarDegrees = MagneticVariationModel.CalculateMagneticVariation((float) _wayPoints[index].Position.Lat, (float)_wayPoints[index].Position.Lon, (float) _wayPoints[index].Height);
                calculateLegInfo.Heading = (uint) Math.Round(GeomUtils.AngularAddition(trueHeading, -magVarDegrees));
                calculateLegInfo.MagneticCourse = (uint) Math.Round(GeomUtils.AngularAddition(trueCourse, -magVarDegrees));
                calculateLegInfo.GroundSpeed = groundSpeed;
            
                // The division result is truncated to a whole number of seconds by the uint cast.
                calculateLegInfo.ETE = (uint) (calculateLegInfo.Range / calculateLegInfo.GroundSpeed);

                // fuel rate is per hour, ete is in secs, so the rate is turned into a rate per second
                double      ratePerSecond = _legInfos[index].FuelConsumptionRate / 3600;
                // Example: a rate of 36 per hour is 0.01 per second, so an ETE of 1800 s gives 18.
                calculateLegInfo.FuelUsed = calculateLegInfo.ETE * ratePerSecond;
            }

            return calculateLegInfo;
        }

        public void AddWayPoint(FlightPlanWayPoint waypoint)
        {
            // Appending goes through InsertWayPoint, so the leg into the new last waypoint gets
            // default settings.
            InsertWayPoint(waypoint, _wayPoints.Count, null);
        }
        
        public void AddWayPoint(FlightPlanWayPoint waypoint, LegInfo legInfo)
        {
            InsertWayPoint(waypoint, _wayPoints.Count, legInfo);
        }

        /// <summary>
        /// The first waypoint gets no leg. For any later insert a leg is added at pos-1, or at 0
        /// when pos is 0. Example: with A,B,C and legs AB,BC, inserting X at 1 gives A,X,B,C. The
        /// new leg serves A→X, and the old AB settings now serve X→B.
        /// </summary>
        public void InsertWayPoint(FlightPlanWayPoint waypoint, Int32 pos, LegInfo legInfo)
        {
            // check for insertion of waypoint, just add
            _wayPoints.Insert(pos, waypoint);
            
            if (_wayPoints.Count > 1)
            {
                int     legInfoPos = (pos == 0) ? 0: (pos - 1);
                if (legInfo != null)
                {
                    _legInfos.Insert(legInfoPos, legInfo);
                }
                else
                {
                    _legInfos.Insert(legInfoPos, GetDefaultLegInfo());
                }

                // An insert before the next waypoint shifts it right. The index is moved with it
                // so it keeps pointing at the same waypoint. An insert exactly at _iNextWayPoint
                // leaves the index, so the new point becomes the next waypoint.
                if (pos < _iNextWayPoint)
                {
                    _iNextWayPoint++;
                }
            }

            return;
        }
        
        /// <summary>
        /// Indices at or beyond the count are ignored, and a negative index throws from RemoveAt.
        /// Example: removing index 2 from A,B,C,D drops leg 1 (B→C). The old C→D leg then serves
        /// B→D.
        /// </summary>
        public void DeleteWayPoint(Int32 index) 
        {
            // check for validity of the operation
            if (index >= _wayPoints.Count)		// not that much to delete here
	        {
                return;
	        }
	
            _wayPoints.RemoveAt(index);
	            
            // At index>0 the leg into the removed point is the one dropped; at index 0, the leg out
            // of it. A lone waypoint has no leg.
            if (_legInfos.Count > 0)
            {
                _legInfos.RemoveAt(Math.Max(0, index - 1));
                // A removal at or before the next index lowers it by one, never below 1. When no
                // legs are left, the index is not changed.
                if (index <= _iNextWayPoint)
                {
                    _iNextWayPoint = Math.Max(1, _iNextWayPoint - 1);
                }
            }
        }

        /// <summary>
        /// Both moves go through InsertWayPoint and DeleteWayPoint, so the leg count and the next
        /// index follow, and the inserted leg takes default settings. Example of a forward move
        /// from 1 to 3 in A,B,C,D: B is inserted at 4, giving A,B,C,D,B, and removing index 1 gives
        /// A,C,D,B.
        /// </summary>
        public void MoveWayPoint(Int32 originalIndex, Int32 destinationIndex) 
        {
            if (originalIndex == destinationIndex)
            {
                return;
            }
            
            if (destinationIndex > originalIndex)
            {
                InsertWayPoint(_wayPoints[originalIndex], destinationIndex + 1, null);
                DeleteWayPoint(originalIndex);
            }
            else
            {
                FlightPlanWayPoint holder = _wayPoints[originalIndex];
                DeleteWayPoint(originalIndex);
                InsertWayPoint(holder, destinationIndex, null);
            }
        }

        /// <summary>
        /// The projected distance is handled as degrees and converted to metres. An invalid index
        /// returns 0, the same as a zero distance.
        /// </summary>
        public double GetDistanceInMetresToWaypoint(Int32 index)
        {
            if (WayPointIndexValid(index))
            {
                FlightPlanWayPoint          wayPoint = WayPointForIndex(index);
                GeoPoint                    aircraftPosition = MotionData.Instance().Position;
                GeoPoint                    wayPointPosition = wayPoint.Position;
                var                         projection = new EquiRectangularProjection { CentrePoint = aircraftPosition };
                var                         aircraftCurrentPt = projection.Project(aircraftPosition);
                var                         wayPointCurrentPt = projection.Project(wayPointPosition);

                return Convert.RadiansDistanceToMeters(Convert.DegreesToRadians(GeomUtils.Magnitude(aircraftCurrentPt, wayPointCurrentPt)));
            }

            return 0;
        }

        public double    GetDistanceToNextWaypoint()
        {
            return _distanceToNextWaypoint;
        }
        
        public double   GetDistanceToDestination()
        {
            return _distanceToDestination;
        }

        public double GetETEToNextWaypoint()
        {
            return _eteToNextWaypoint;
        }
        
        public double   GetETEToDestination()
        {
            return _eteToDestination;
        }

        public double GetDistanceOffTrack()
        {
            return _distanceOffTrack;
        }

        /// <summary>
        /// Measures from the current leg, using the aircraft's true track, and returns metres, or 0
        /// when there is no current leg. This reads MotionData now, while GetDistanceOffTrack
        /// returns the value saved at the last update.
        /// </summary>
        public double CalculateDistanceOffTrack()
        {
            Int32       nextWPIndex = GetNextWaypointIndex();
            if (WayPointIndexValid(nextWPIndex))
            {
                Int32       currentWPIndex = nextWPIndex - 1;
                if (WayPointIndexValid(currentWPIndex))
                {
                    FlightPlanWayPoint          currentWP = WayPointForIndex(currentWPIndex);
                    FlightPlanWayPoint          nextWP = WayPointForIndex(nextWPIndex);
                    GeoPoint                    aircraftGeoPt = MotionData.Instance().Position;
                    GeoPoint                    currentWPGeoPt = currentWP.Position;
                    GeoPoint                    nextWPGeoPt = nextWP.Position;


                    var                         projection = new EquiRectangularProjection { CentrePoint = aircraftGeoPt };
                    var                         acCurrentPt = projection.Project(aircraftGeoPt);
                    var                         currentWPCurrentPt = projection.Project(currentWPGeoPt);
                    var                         nextWPCurrentPt = projection.Project(nextWPGeoPt);
                    Point                       acCurrentPtIntersect;
                    var                         distOffTrack = GeomUtils.DistanceOfMovingPointFromLine(acCurrentPt, currentWPCurrentPt, nextWPCurrentPt, MotionData.Instance().TrueTrack, out acCurrentPtIntersect);


                    return Convert.RadiansDistanceToMeters(Convert.DegreesToRadians(distOffTrack));
                }
            }

            return 0;
        }

        public double GetBearingToNextWaypoint()
        {
            return _bearingToNextWaypoint;
        }

        public double GetTurnToNextWaypoint()
        {
            return _turnToNextWaypoint;
        }

        public Int32 GetNextWaypointIndex()
        {
            return _iNextWayPoint;
        }

        /// <summary>
        /// An invalid index leaves the next index unchanged, but the passing stamp is still set
        /// whenever index-1 is valid and index is above 1. Example: with 4 waypoints, index 4
        /// leaves the next index alone but stamps waypoint 3. Waypoint 0 is never stamped here.
        /// </summary>
        public void SetNextWaypointIndex(Int32 index)
        {
            if (WayPointIndexValid(index))
            {
                _iNextWayPoint = index;
            }

            if (index > 1 && WayPointIndexValid(index - 1))
            {
                _wayPoints[index - 1].UTCTimeOfPassing = DateTime.UtcNow;
            }
        }
        
        public void ResetNextWaypointIndex()
        {
            _iNextWayPoint = 1;
        }

        /// <summary>
        /// Samples without signal integrity are skipped, so they never reach the filter. The
        /// comparisons are strict, so a speed equal to taxi speed keeps the current state.
        /// </summary>
        void FlightTimerCalc(MotionData motionData)
        {
            if (!motionData.SignalIntegrity)
            {
                return;
            }

            double          gs = _gsFilter.Sample(motionData.GroundSpeed);
            Settings        settings = Settings.GetInstance();

        
            switch (_currentFlightState)
            {
                case FlightState.NoFlight:
                {
                    if (gs > settings.AircraftTaxiSpeed)
                    {
                        _startFlightTime = DateTime.UtcNow;
                        _currentFlightState = FlightState.InFlight;
                    }
                    break;
                }
                case FlightState.InFlight:
                {
                    if (gs < settings.AircraftTaxiSpeed)
                    {
                        _endFlightTime = DateTime.UtcNow;
                        _currentFlightState = FlightState.EndFlight;
                    }
                    break;
                }
                case FlightState.EndFlight:
                {
                    if (gs > settings.AircraftTaxiSpeed)
                    {
                        // new DateTime(0) equals DateTime.MinValue, so GetFlightTime counts up to
                        // the present while the new flight lasts.
                        _endFlightTime = new DateTime(0);
                        _startFlightTime = DateTime.UtcNow;
                        _currentFlightState = FlightState.InFlight;
                    }
                    break;
                }
                default:
                    break;
            }
        }


        public FlightState GetFlightState()
        {
            return _currentFlightState;
        }

        public DateTime GetFlightStartTime()
        {
            return _startFlightTime;
        }

        public DateTime GetFlightEndTime()
        {
            return _endFlightTime;
        }

        /// <summary>
        /// Returns seconds: 0 before any flight, the running time while no end is set, and the
        /// fixed duration once one is set. Example: a start at 10:00:00 and an end at 10:45:00 give
        /// 2700.
        /// </summary>
        public double GetFlightTime()
        {
            if (_startFlightTime.Equals(DateTime.MinValue)) 
            {
                return 0;
            }

            if (_endFlightTime.Equals(DateTime.MinValue))
            {
                return (DateTime.UtcNow - _startFlightTime).TotalSeconds;
            }

            return (_endFlightTime - _startFlightTime).TotalSeconds;
        }
    }
}
