/*
 * Raises or clears an obstacle warning on each motion update. Init stores the map and subscribes
 * ProcessUpdate to motion-data notifications, and HandleMapChanged to map changes. An update
 * proceeds only with valid signal, warnings enabled and ground speed at least taxi speed. It
 * projects the aircraft onto a flat metric plane and searches a square whose half-side is the
 * distance covered in the forward warning time. It queries layer-19 features in the overlapping
 * quad keys that are at or above a clearance-derived height. An obstacle inside that distance and
 * within half the angle range of the true track adds the warning; otherwise it is removed.
 */
using Microsoft.Data.Sqlite;

using EasyCore.Geography;

namespace EasyCore;

public class ObstacleWarning {
    private static ObstacleWarning? _instance;

    protected Map? _map;

	public static ObstacleWarning Instance () {
		if (_instance == null) {
			_instance = new ObstacleWarning();
        }
		return _instance;
    }
	
	private ObstacleWarning () {}
	
	/// <summary>
	/// Each call adds another pair of subscriptions, so calling it twice makes ProcessUpdate run
	/// twice per motion update.
	/// </summary>
	public void Init (Map? map) {
		_map = map;
		MotionData.Instance().NotifyEvent += new MotionDataChange(this.ProcessUpdate);
		Controller.Instance().MapChanged += new MapChangedEventHandler(this.HandleMapChanged);
    }

    private void HandleMapChanged(Map? newMap) {
		_map = newMap;
    }

    public void ProcessUpdate(MotionData motionData) {
        if (!(motionData.SignalIntegrity)) {
            return;
        }
        var settings = Settings.GetInstance();
        if ((settings.ObstacleWarnings) && (motionData.GroundSpeed >= settings.AircraftTaxiSpeed)) {
            bool warn = false;
            double angleRange = settings.ObstacleAngleRange;
            // Speed times time gives the look-ahead distance; for example, a warning time of 30 at
            // a speed of 50 gives a half-side of 1500.
            double thresholdRange = settings.ObstacleForwardTimeWarning * motionData.GroundSpeed;
            GeoPoint origin = MotionData.Instance().Position;
            EquiRectangularProjection proj = new EquiRectangularProjection();
            proj.CentrePoint = origin;
            // Both axes use the distance of one degree of arc, so plane units are metres around
            // the aircraft.
            proj.LonToXFactor = Convert.RadiansDistanceToMeters(Math.PI / 180);
            proj.LatToYFactor = Convert.RadiansDistanceToMeters(Math.PI / 180);
            Point pAircraft = proj.Project(origin);
            double centreX = pAircraft.X;
            double centreY = pAircraft.Y;
            // Y grows northward, so the top-left corner has the larger Y.
            Point topLeft = new Point (centreX - thresholdRange, centreY + thresholdRange);
            Point bottomRight = new Point(centreX + thresholdRange, centreY - thresholdRange);
            int[] quadKeys = QuadKey.GetOverlappingQuadKeys(new GeoRect(proj.InverseProjection(topLeft), proj.InverseProjection(bottomRight)));
            uint allQuadKeyCount = 0;
            string quadKeyStr = "";
            // The counter both places the separators and records whether any key was found.
            foreach (int quadKey in quadKeys) {
                if (allQuadKeyCount++ != 0) {
                    quadKeyStr += ", ";
                }
                quadKeyStr += quadKey.ToString();
            }
            // With no keys, no query runs and warn stays false, so the warning is removed.
            if (allQuadKeyCount != 0) {
                double maxSafeObstacleHeightInFeet = Convert.MetersToFeet(motionData.Altitude - settings.ObstacleClearanceHeight);
    			var query = new SqliteCommand(@"SELECT Lat, Lon FROM Feature WHERE LayerId = 19 AND QuadKey IN ("+quadKeyStr+") AND CAST(Elevation AS DOUBLE) >= @maxSafeObstacleHeightInFeet", _map.DBConnectionNav);
    			var maxSafeObstacleHeightInFeetParam = query.CreateParameter();
    			maxSafeObstacleHeightInFeetParam.ParameterName = "maxSafeObstacleHeightInFeet";
    			maxSafeObstacleHeightInFeetParam.Value = maxSafeObstacleHeightInFeet;
    			query.Parameters.Add (maxSafeObstacleHeightInFeetParam);
                var result = query.ExecuteReader();
                if (result.HasRows) {
                    while (result.Read ()) {
                        // A null coordinate is read as 0.
                        double latitude = result.IsDBNull(0)?0:System.Convert.ToDouble(result[0]);
                        double longitude = result.IsDBNull(1)?0:System.Convert.ToDouble(result[1]);
                        var flatObstacle = proj.Project(new GeoPoint(longitude, latitude));
                        var course = GeomUtils.CalculateCourse(pAircraft, flatObstacle);
                        var currentAngularDistance = GeomUtils.AngularDistance(course, motionData.TrueTrack);
                        // Half the range on each side of the track; the first obstacle that
                        // matches ends the scan.
                        if (currentAngularDistance < angleRange/2 && GeomUtils.Magnitude(pAircraft, flatObstacle) < thresholdRange) {
                            warn = true;
                            break;
                        }
                    }
                }
                result.Close();
                query.Dispose();
            }
            if (warn) {
                Warnings.Instance().AddWarning("Obstacle", WarningCategory.OBSTACLE_CATEGORY, 0, 120000,"Obstacle");
            } else {
                Warnings.Instance().RemoveWarning(WarningCategory.OBSTACLE_CATEGORY, 0);
            }   
        }
    }
}
