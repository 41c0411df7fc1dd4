using EasyCore.Geography;
using System;

namespace EasyCore
{
    /// <summary>
    /// Raises warnings if we get too close to terrain on the aircraft track.
    /// </summary>
    public class TerrainWarning
    {
        /// <summary>
        /// Created on the first Instance() call and reused afterwards.
        /// </summary>
        private static TerrainWarning _instance = null;

        protected DEMLayer _demLayer;

        /// <summary>
        /// Singleton class so you should not be calling the constructor. Instead this static method
        /// should be called to obtain a reference to the singleton.
        /// </summary>
        /// <returns>The singleton class.</returns>
        public static TerrainWarning Instance()
        {
            if (_instance == null)
            {
                _instance = new TerrainWarning();
            }

            return _instance;
        }

        /// <summary>
        /// Constructor is private since this is a singleton class and you should use the static method to get a reference.
        /// </summary>
        private TerrainWarning()
        {
        }

        /// <summary>
        /// Called to initialise the Terrain Warning.
        /// </summary>
        public void Init(DEMLayer demLayer)
        {
            // record the DEM layer
            _demLayer = demLayer;

            // register with the motion data event handlers
            MotionData.Instance().NotifyEvent += new MotionDataChange(ProcessUpdate);

            // register with the controller map change so we can follow DEM layer changes
            Controller.Instance().MapChanged += new MapChangedEventHandler(HandleMapChanged);

        }

        public void HandleMapChanged(Map newMap)
        {
            // A new map brings its own DEM layer, and the grid interval used for probing follows
            // it.
            _demLayer = newMap.MapDEMLayer;
        }
        /// <summary>
        /// Called to update terrain warnings
        /// </summary>
        /// <param name="motionData">Current aircraft motion data</param>
        public void ProcessUpdate(MotionData motionData)
        {
            // Without a valid signal the update returns before any warning is added or removed, so
            // the current warning state is kept.
            if (!motionData.SignalIntegrity)
            {
                return;
            }

            Settings settings = Settings.GetInstance();

            // no warnings when the aircraft is too slow or close to the departure/arrival airfield,
            // where nearby terrain and topology effects would otherwise trigger them
            if (settings.TerrainWarnings && motionData.GroundSpeed >= settings.AircraftTaxiSpeed && !NearDepartureArrivalAirfield())
            {
                // determine the grid-size in metres
                double gridSizeM = _demLayer.DEMIntervalInMetres;
                // determine how far ahead along the track we are going to probe for terrain
                double probeRangeM = settings.TerrainForwardTimeWarning * motionData.GroundSpeed;
                // determine number of grid squares across that data will be sought
                int gridExtent = (int)((probeRangeM / gridSizeM) +1) * 2;
                // for diagonal probing calculate the distance from centreline of track to corners of probed square
                double halfDiagonalDistanceM = gridSizeM/2 / 0.7;  //  dividing by 0.7 approximates multiplying by sqrt 2

                // create a projection with the aircraft as the centre point so we can easily obtain the probe forward from the aircraft along the
                // track line and in front of the aircraft  we can then create a grid to probe DEM data for
                GeoPoint centrePoint = MotionData.Instance().Position;

                EquiRectangularProjection projection = new EquiRectangularProjection();
                projection.CentrePoint = centrePoint;

                // both axes use the same metres-per-degree factor, so projected X and Y are metres from the aircraft
                projection.LonToXFactor = Convert.RadiansDistanceToMeters(Math.PI / 180.0);
                projection.LatToYFactor = Convert.RadiansDistanceToMeters(Math.PI / 180.0);

                Point centrePointScreenCoordinates = projection.Project(centrePoint);

                // Top-left corner of a square twice the probe range wide and centred on the
                // aircraft, so the grid reaches the probe range in every direction before the cone
                // test trims it.
                double minX = centrePointScreenCoordinates.X - probeRangeM;
                double maxY = centrePointScreenCoordinates.Y + probeRangeM;
                // define the angle range in which terrain warnings are to be calculated
                // range will be centred on the Ground Track/Course

                double angleRange = settings.TerrainAngleRange;
       
                // is in cartesian angle coordinates
                // the track line of the aircraft runs through the centre line

                // tracks are degrees
                double leftWayAngle = Convert.DegreesToRadians(GeomUtils.CompassBearingToCartesianAngleDegrees(GeomUtils.AngularAddition(motionData.TrueTrack, -angleRange / 2)));
                // The cone edges sit half the angle range either side of true track. For example,
                // track 090 with a 30 degree range gives 075 and 105. They are turned into
                // cartesian radians so Cos and Sin can place the edge points below.
                double rightWayAngle = Convert.DegreesToRadians(GeomUtils.CompassBearingToCartesianAngleDegrees(GeomUtils.AngularAddition(motionData.TrueTrack, angleRange / 2)));
                // The left and right points lie one probe range from the aircraft. With the centre
                // point they form the triangle whose edges are tested further down.
                Point leftWayPoint = new Point(centrePointScreenCoordinates.X + Math.Cos(leftWayAngle) * probeRangeM,
                                               centrePointScreenCoordinates.Y + Math.Sin(leftWayAngle) * probeRangeM);

                Point rightWayPoint = new Point(centrePointScreenCoordinates.X + Math.Cos(rightWayAngle) * probeRangeM,
                                              centrePointScreenCoordinates.Y + Math.Sin(rightWayAngle) * probeRangeM);
               

                bool terrainWarningRaised = false;

                // Rows run down from maxY and columns run right from minX, one grid interval
                // apart. Example: a 60 s warning time at 50 m/s gives a 3000 m probe range. With a
                // 90 m grid, (int)(3000/90 + 1) = 34, doubled to 68 squares, covering 6120 m. That
                // is just over the 6000 m square centred on the aircraft.
                for (int gridY = 0; gridY < gridExtent; gridY++)
                {
                    for (int gridX = 0; gridX < gridExtent; gridX++)
                    {
                        // iterate over the grid finding if any terrain is in the navigation cone
                        // but is too close by

                        Point probePoint = new Point(minX + gridX * gridSizeM, maxY - gridY * gridSizeM);

                        GeoPoint probeGridPosition = projection.InverseProjection(probePoint);

                        double altitudeOfProbedGrid = _demLayer.AltitudeFromDEM(probeGridPosition);

                        // Only points leaving less than the clearance height between the aircraft
                        // and the ground are examined further. Greater clearance never raises a
                        // warning, whatever the bearing.
                        if (motionData.Altitude - altitudeOfProbedGrid <settings.TerrainClearanceHeight)
                        {
                            // too close to terrain in terms of distance but is it in our cone of flight toward a course
                            if (GeomUtils.AngularDistance(GeomUtils.CalculateCourse(centrePointScreenCoordinates, probePoint), motionData.TrueTrack) < angleRange / 2)
                            {
                                // The bearing from the aircraft to the point lies inside the cone.
                                // This break leaves only the column loop; the check after it ends
                                // the row loop.
                                terrainWarningRaised = true;
                                break;
                            }
                            // perhaps the grid point is close to our major axis centre line so we measure for these points also

                            // Distance from line(left_line, centre_line, right_line) < grid_size/2 of all points
                            // grid offset from left_line, centre_line and right line by half a grid width
                            Point closestPoint;
                           
                            // A point outside the cone by bearing still counts if a triangle edge
                            // passes within the half diagonal of its square, so squares straddling
                            // an edge are not missed. With a 90 m grid that distance is 45 / 0.7,
                            // about 64 m.
                            if (  GeomUtils.DistanceOfPointFromLine(probePoint, centrePointScreenCoordinates, leftWayPoint, out closestPoint) < halfDiagonalDistanceM ||
                                  GeomUtils.DistanceOfPointFromLine(probePoint, centrePointScreenCoordinates, rightWayPoint, out closestPoint) < halfDiagonalDistanceM ||
                                  GeomUtils.DistanceOfPointFromLine(probePoint, leftWayPoint, rightWayPoint, out closestPoint) < halfDiagonalDistanceM)
                            {
                                terrainWarningRaised = true;
                                break;
                            }
                        }
                    }

                    if (terrainWarningRaised)
                    {
                        Warnings.Instance().AddWarning("Terrain",WarningCategory.TERRAIN_CATEGORY, 0, 120000, "Terrain");
                        break;
                    }
                }

                // Cleared only after a full scan found no qualifying point.
                if (!terrainWarningRaised)
                {
                    Warnings.Instance().RemoveWarning(WarningCategory.TERRAIN_CATEGORY,0);
                }

            }
        }

        /// <summary>
        /// Checks whether we are within the near range of the first or last waypoint of the flightplan. If so, it is assumed we are
        /// somewhere near the departure or arrival airfield and should therefore not be warning for terrain.
        /// This is to ignore situation where near airfields we were receiving terrain warnings.
        /// </summary>
        public bool NearDepartureArrivalAirfield()
        {
            int totalWaypoints = FlightPlan.Instance().NoofWayPoints;

            // With fewer than two waypoints there is no departure and arrival pair, so this check
            // never returns true.
            if (totalWaypoints >=2)
            {
                double distanceFromAirfield = Settings.GetInstance().TerrainAirfieldNearRange;

                if (FlightPlan.Instance().GetDistanceInMetresToWaypoint(0) < distanceFromAirfield ||
                    FlightPlan.Instance().GetDistanceInMetresToWaypoint(totalWaypoints - 1) < distanceFromAirfield)
                {
                    return true;
                }               
            }
            return false;
        }
    }
}
