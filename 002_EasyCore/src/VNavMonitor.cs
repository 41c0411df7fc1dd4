/*
 * Raises a one-time "Start Desc." warning from the motion frames. It fires when the aircraft moves
 * at or above taxi speed toward the flight plan's last waypoint and would need a vertical speed
 * above the configured threshold to reach 1000 ft above that waypoint. Init must run first so that
 * each MotionData frame reaches ProcessUpdate. _notificationDone then blocks repeats until ground
 * speed drops below taxi speed.
 */
namespace EasyCore;

public class VNavMonitor
{
    private static VNavMonitor _instance;
    protected bool _notificationDone;

    public static VNavMonitor Instance() {
        if (_instance == null) { _instance = new VNavMonitor(); }
	    
        return _instance;
    }
    
    private VNavMonitor() {
	    _notificationDone = false;
    }

    public void Init() {
	    //subscribe to receive updates with new frames
	    MotionData.Instance().NotifyEvent += ProcessUpdate;
    }
    
    public void ProcessUpdate(MotionData motionData)
    {
	    if (!motionData.SignalIntegrity) {return;}
	    Settings settings = Settings.GetInstance();
	    if (settings.StartDescentWarnings && motionData.GroundSpeed >= settings.AircraftTaxiSpeed && !_notificationDone) {
	       FlightPlan flightPlan = FlightPlan.Instance();
	       
	       if (flightPlan.NoofWayPoints > 0) {
		       int waypointIndex = flightPlan.GetNextWaypointIndex();
		       if (flightPlan.WayPointIndexValid(waypointIndex) && waypointIndex == flightPlan.NoofWayPoints - 1) {
			       // Sixty times the current ground speed is taken off the remaining distance
			       // before the descent time is worked out.
			       double distanceToNextWaypointM = flightPlan.GetDistanceToNextWaypoint() - motionData.GroundSpeed*60.0;
			       if (distanceToNextWaypointM <= 0.0) {distanceToNextWaypointM = 1.0;} //avoid div-by-zero
			       double timeToDescentsec  = distanceToNextWaypointM / settings.DescentSpeed;
			       double recAlt = flightPlan.WayPointForIndex(waypointIndex)!.Height  + Convert.FeetToMeters(1000.0);
			       // Example: a distance of 10000 and a ground speed of 100 leave 4000, which at a
			       // DescentSpeed of 100 takes 40 s; an altitude of 3000 against a waypoint at 500
			       // m (target 804.8) then gives 54.88.
			       double recVSpeed = (((motionData.Altitude - recAlt)/ timeToDescentsec));
			       if (recVSpeed > settings.BeginDescentVSpeed) {
				       Warnings.Instance().AddWarning("Start Desc.", WarningCategory.BEGIN_DESCENT_CATEGORY, 0, 1000, "BeginDescent");
				       _notificationDone = true;
			       }
			       
		       }
	       }

	       
	    }
	    else {
		    // The else branch also runs when warnings are off or have already fired, but only
		    // slowing below taxi speed re-arms the warning.
		    if (motionData.GroundSpeed < settings.AircraftTaxiSpeed) { _notificationDone = false; }
	    }
	    
    }
    
    

}
