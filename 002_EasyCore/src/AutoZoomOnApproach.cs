/*
 * Shrinks the map display range automatically as the aircraft nears its destination on the final
 * flight-plan leg, using a fixed table of distance thresholds and display ranges in nautical
 * miles. Init fills the table and subscribes ProcessUpdate to MotionData, so Init must run first.
 */
using System;

namespace EasyCore
{
	public class AutoZoomOnApproach
	{
		protected static AutoZoomOnApproach _instance;
		protected AutoZoomParams[] _autoZoomSettings;

		public static AutoZoomOnApproach Instance()
		{
			if (_instance == null) _instance = new AutoZoomOnApproach();
			return _instance;
		}
		protected AutoZoomOnApproach()
		{
		}

		public void Init()
		{
			// From: 2002 NASA VMS DR Final
			_autoZoomSettings = new AutoZoomParams[]
            {
                new AutoZoomParams(destinationRange:3.9, displayRange:4.0),
                new AutoZoomParams(destinationRange:5.8, displayRange:6.0),
                new AutoZoomParams(destinationRange:9.5, displayRange:10.0),
                new AutoZoomParams(destinationRange:19.0, displayRange:20.0),
                new AutoZoomParams(destinationRange:38.0, displayRange:40.0),
                new AutoZoomParams(57.0, 60.0),
            };
			MotionData.Instance().NotifyEvent += ProcessUpdate;
		}

		public void ProcessUpdate(MotionData motionData)
		{
			if (!motionData.SignalIntegrity)
				return;

			var settings = Settings.GetInstance();
			if (settings.AutoZoomOnApproach && motionData.GroundSpeed >= settings.AircraftTaxiSpeed && !settings.ZoomingActively)
			{
				FlightPlan flightPlan = FlightPlan.Instance();
				if (flightPlan.NoofWayPoints > 0)
				{
					int nextWayPointIndex = flightPlan.GetNextWaypointIndex();
					if (flightPlan.WayPointIndexValid(nextWayPointIndex))
					{
						if (nextWayPointIndex == flightPlan.NoofWayPoints-1) // Final approach
						{
							double currDisplayRange = settings.DisplayRange;
							double distToDestination = Convert.MetersToNauticalMiles(flightPlan.GetDistanceToDestination());
							double newDisplayRange = currDisplayRange;
							// Takes the first row whose distance threshold is above the distance
							// left and whose display range is below the current one, so it only
							// ever zooms in. At 5 NM with range 20, row 3.9 fails and row 5.8 sets
							// 6; at range 6, no row applies.
							for (int i = 0; i < _autoZoomSettings.Length; i++)
							{
								if (distToDestination < _autoZoomSettings[i].DestinationRange && currDisplayRange > _autoZoomSettings[i].DisplayRange)
								{
									newDisplayRange = _autoZoomSettings[i].DisplayRange;
									break;
								}
							}

							if (newDisplayRange != currDisplayRange)
							{
								settings.DisplayRange = newDisplayRange;
							}
						}
					}
				}
			}

		}
	}
}
