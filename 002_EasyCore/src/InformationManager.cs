/*
 * Implements INavStatItem once for each navigation statistic, pairing a fixed key, a full name and
 * a short label with GetItemDisplayData, which formats one value as text. Values come from the
 * MotionData passed in (track, altitude, ground speed, position, magnetic variation) or from
 * singletons: Settings for units and taxi speed, FlightPlan for waypoint distances, times and
 * bearings, FuelAnalyser for fuel, and Controller for terrain elevation and render time. Values
 * that carry units are converted from base units with Convert.BaseUnitsToUserUnits and then given
 * the user's unit label. The track, bearing, turn and time items add a short tag such as "Trk" or
 * "ETA" when typeIndicator is true; the other items ignore it. Only the render time item keeps
 * state between calls.
 */
using System;

namespace EasyCore
{
	/// <summary>
	/// Fuel remaining comes from the FuelAnalyser singleton and is shown in the user's fuel units;
	/// motionData and typeIndicator are not used. Adding 0.5 before the int cast rounds 12.6 to 13
	/// and 12.4 to 12.
	/// </summary>
	public class FuelRemainingDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.FuelRemaining;
		public string DisplayName => "Fuel remaining";
		public string AbbreviatedDisplayName => "F REM";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			Settings s = Settings.GetInstance();
			// Rounded to the nearest whole unit after conversion to the user's fuel units.
			return string.Format("{0} {1}",
				(int)(Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Fuel, FuelAnalyser.Instance().FuelRemaining()) + 0.5),
				s.FuelUnitDescription(s.UserFuelUnits, true));
		}
	}
	
	/// <summary>
	/// Fuel used follows the same pattern as fuel remaining, rounding the converted value from
	/// FuelAnalyser.FuelUsed to a whole number.
	/// </summary>
	public class FuelUsedDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.FuelUsed;
		public string DisplayName => "Fuel used";
		public string AbbreviatedDisplayName => "F USED";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			Settings s = Settings.GetInstance();
			// Rounded to the nearest whole unit after conversion to the user's fuel units.
			return string.Format("{0} {1}",
				(int)(Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Fuel, FuelAnalyser.Instance().FuelUsed()) + 0.5),
				s.FuelUnitDescription(s.UserFuelUnits, true));
		}
	}
	
	public class TrueTrackDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.TrackTrue;
		public string DisplayName => "Track - true";
		public string AbbreviatedDisplayName => "TRK-T";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			if (typeIndicator)
			{
				// The int cast drops the fraction rather than rounding it, and D3 pads to three
				// digits, so a track of 5.7 shows as "Trk 005° t".
				return string.Format("Trk {0:D3}° t", (int)motionData.TrueTrack);
			}
			return string.Format($"{(int)motionData.TrueTrack:D3}° t");
		}
	}
	
	public class MagneticTrackDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.TrackMagnetic;
		public string DisplayName => "Track - magnetic";
		public string AbbreviatedDisplayName => "TRK-M";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			if (typeIndicator)
			{
				// Formatted the same way as the true track item, but it uses MagneticTrack and an
				// "m" suffix.
				return string.Format("Trk {0:D3}° m", (int)motionData.MagneticTrack);
			}
			return string.Format($"{(int)motionData.MagneticTrack:D3}° m");
		}
	}
	
	public class GPSAltitudeDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.GPSAltitude;
		public string DisplayName => "GPS altitude";
		public string AbbreviatedDisplayName => "GPS ALT";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			Settings s = Settings.GetInstance();
			// Altitude is truncated rather than rounded, so 1234.9 converted units shows as 1234.
			double altitude = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Altitude, motionData.Altitude);
			string altUnits = s.AltitudeUnitDescription(s.UserAltitudeUnits, true);
			return string.Format("{0} {1}", (int)altitude, altUnits);
		}
	}
	
	public class AGLAltitudeDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.AGLHeight;
		public string DisplayName => "AGL height";
		public string AbbreviatedDisplayName => "AGL";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			Settings s = Settings.GetInstance();
			// Terrain elevation under the current position comes from the map's DEM. Subtracting
			// it before unit conversion gives height above ground, which comes out negative if the
			// reported altitude is below the DEM value.
			double groundAlt = Controller.Instance().Map.AltitudeFromDEM(motionData.Position);
			double aglAlt = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Altitude, motionData.Altitude - groundAlt);
			string altUnits = s.AltitudeUnitDescription(s.UserAltitudeUnits, true);
			return string.Format("{0} {1}", (int)aglAlt, altUnits);
		}
	}
	
	public class GroundAltitudeDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key
		{
			get
			{
				return NavStatItemKeys.GroundElevation;
			}
		}
		public string DisplayName
		{
			get
			{
				return "Ground elevation";
			}
		}
		public string AbbreviatedDisplayName
		{
			get
			{
				return "GND ELEV";
			}
		}
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			Settings s = Settings.GetInstance();
			// Uses the same DEM lookup as the AGL item, but shows the ground elevation on its own,
			// converted and truncated.
			double groundAlt = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Altitude, Controller.Instance().Map.AltitudeFromDEM(motionData.Position));
			string altUnits = s.AltitudeUnitDescription(s.UserAltitudeUnits, true);
			return string.Format("{0} {1}", (int)groundAlt, altUnits);
		}
	}
	
	public class GroundSpeedDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.GroundSpeed;
		public string DisplayName => "Ground speed";
		public string AbbreviatedDisplayName => "GND SPD";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			Settings s = Settings.GetInstance();
			// Ground speed is converted to the user's speed units and truncated to a whole number.
			double groundspeed = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Speed, motionData.GroundSpeed);
			string spdUnits = s.SpeedUnitDescription(s.UserSpeedUnits, true);
			return string.Format("{0} {1}", (int)groundspeed, spdUnits);
		}
	}
	
	public class DistanceToNextWaypointDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.DistanceNextWaypoint;
		public string DisplayName => "Distance to next waypoint";
		public string AbbreviatedDisplayName => "DST WP";
		
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			Settings s = Settings.GetInstance();
			var fp = FlightPlan.Instance();
			// Unlike altitudes, distances keep one decimal place through F1, so a converted
			// distance of 3.46 shows as 3.5.
			double dst = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, fp.GetDistanceToNextWaypoint());
			string distUnits = s.DistanceUnitDescription(s.UserDistanceUnits, true);
			return string.Format("{0:F1} {1}", dst, distUnits);
		}
	}
	
	public class DistanceToDestinationDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.DistanceDestination;
		public string DisplayName => "Distance to destination";
		public string AbbreviatedDisplayName => "DST DEST";
	
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			Settings s = Settings.GetInstance();
			var fp = FlightPlan.Instance();
			// The total remaining distance from FlightPlan is formatted the same way as the
			// next-waypoint distance.
			double dst = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, fp.GetDistanceToDestination());
			string distUnits = s.DistanceUnitDescription(s.UserDistanceUnits, true);
			return string.Format("{0:F1} {1}", dst, distUnits);
		}
	}
	
	public class ETAAtNextWaypointDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.ETANextWaypoint;
		public string DisplayName => "ETA at next waypoint";
		public string AbbreviatedDisplayName => "ETA WP";
	
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			var fp = FlightPlan.Instance();
			double taxiingSpeed = Settings.GetInstance().AircraftTaxiSpeed;
			// At or below the configured taxi speed, no estimate is computed and dashes are shown
			// instead.
			if (motionData.GroundSpeed > taxiingSpeed)
			{
				// Always round up by 30 seconds so that ETA is not earlier than we arrive in practice and so can never say 00:00
				DateTime eta = DateTime.UtcNow.AddSeconds(fp.GetETEToNextWaypoint() + 30);
				// eta is built from DateTime.UtcNow, so the time shown is UTC hours and minutes
				// with seconds dropped; for example, 14:07:50 shows as 14:07.
				if (typeIndicator)
					return string.Format("ETA {0:D2}:{1:D2}", eta.Hour, eta.Minute);
				else
					return string.Format($"{eta.Hour:D2}:{eta.Minute:D2}");
			}
			else
			{
				if (typeIndicator)
					return "ETA -:-";
				else
					return "-:-";
			}
		}
	}
	
	public class ETAAtDestinationDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.ETADestination;
		public string DisplayName => "ETA at destination";
		public string AbbreviatedDisplayName => "ETA DEST";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			Settings s = Settings.GetInstance();
			var fp = FlightPlan.Instance();
			double taxiingSpeed = s.AircraftTaxiSpeed;
			if (motionData.GroundSpeed > taxiingSpeed)
			{
				// The destination estimate is worked out here as remaining distance over current
				// ground speed, and AddSeconds treats the quotient as seconds. This differs from
				// the waypoint ETA, which takes its ETE from FlightPlan. The taxi speed test above
				// ensures GroundSpeed exceeds AircraftTaxiSpeed before the division.
				double d = fp.GetDistanceToDestination();
				double ete = d / motionData.GroundSpeed;
				// Always round up by 30 seconds so that ETA is not earlier than we arrive in practice and so can never say 00:00
				DateTime eta = DateTime.UtcNow.AddSeconds(ete + 30);
				if (typeIndicator)
					return string.Format("ETA {0:D2}:{1:D2}", eta.Hour, eta.Minute);
				else
					return string.Format($"{eta.Hour:D2}:{eta.Minute:D2}");
			}
			else
			{
				if (typeIndicator)
					return "ETA -:-";
				else
					return "-:-";
			}
		}
	}
	
	public class ETEToNextWaypointDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.ETENextWaypoint;
		public string DisplayName => "ETE to next waypoint";
		public string AbbreviatedDisplayName => "ETE WP";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			var fp = FlightPlan.Instance();
			double taxiSpeed = Settings.GetInstance().AircraftTaxiSpeed;
			if (motionData.GroundSpeed > taxiSpeed)
			{
				// Always round up by 30 seconds so that ETE is not earlier than we arrive in practice and so can never say 00:00
				TimeSpan tts = new TimeSpan(0, 0, (int)fp.GetETEToNextWaypoint() + 30);
				// The int cast drops the fractional seconds of the ETE before the 30 is added.
				// Hours and Minutes are TimeSpan components, so 3570 s plus 30 gives 3600 s, shown
				// as 01:00.
				if (typeIndicator)
					return string.Format("ETE {0:D2}:{1:D2}", tts.Hours, tts.Minutes);
				else
					return string.Format($"{tts.Hours:D2}:{tts.Minutes:D2}");
			}
			else
			{
				if (typeIndicator)
					return "ETE -:-";
				else
					return "-:-";
			}
		}
	}
	
	public class ETEToDestinationDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.ETEDestination;
		public string DisplayName => "ETE to destination";
		public string AbbreviatedDisplayName => "ETE DEST";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			var fp = FlightPlan.Instance();
			double taxiingSpeed = Settings.GetInstance().AircraftTaxiSpeed;
			if (motionData.GroundSpeed > taxiingSpeed)
			{
				// Always round up by 30 seconds so that ETE is not earlier than we arrive in practice and so can never say 00:00
				TimeSpan ttd = new TimeSpan(0, 0, (int)fp.GetETEToDestination() + 30);
				// Built in the same way as the waypoint ETE, but from FlightPlan's ETE to the
				// destination.
				if (typeIndicator)
					return string.Format("ETE {0:D2}:{1:D2}", ttd.Hours, ttd.Minutes);
				else
					return string.Format($"{ttd.Hours:D2}:{ttd.Minutes:D2}");
			}
			else
			{
				if (typeIndicator)
					return "ETE -:-";
				else
					return "-:-";
			}
		}
	}
	
	public class DistanceOffTrackDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.DistanceOffTrack;
		public string DisplayName => "Distance off track";
		public string AbbreviatedDisplayName => "OFF TRK";
	
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			Settings s = Settings.GetInstance();
			var fp = FlightPlan.Instance();

			// The sign of the off-track distance chooses the side of the arrow: negative values
			// get a left arrow before the number, and positive values get a right arrow after it.
			double offtrack = fp.GetDistanceOffTrack();
			offtrack = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, offtrack);
			string distUnits = s.DistanceUnitDescription(s.UserDistanceUnits, true);

			// The threshold is applied after unit conversion, so any value within 0.1 user units
			// either side, such as -0.04, prints as 0.0 with no arrow.
			if (Math.Abs(offtrack) < 0.1)
			{
				return string.Format("{0:F1} {1}", 0, distUnits);
			}
			else if (offtrack < 0)
			{
				// The value is negated so the left-side figure prints without a minus sign; for
				// example, -2.37 shows as "<- 2.4".
				return string.Format("<- {0:F1} {1}", -offtrack, distUnits);
			}
			else if (offtrack > 0)
			{
				return string.Format("{0:F1} -> {1}", offtrack, distUnits);
			}

			// This line is reached only when offtrack is NaN, because every other value satisfies
			// one of the three tests above.
			return "";
		}
	}
	
	public class FlightTimeDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.FlightTime;
		public string DisplayName => "Flight time";
		public string AbbreviatedDisplayName => "FT";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			var fp = FlightPlan.Instance();
			// GetFlightTime is truncated to whole seconds, and only the hours and minutes
			// components of the TimeSpan are shown.
			TimeSpan flighttime = new TimeSpan(0, 0, (int)fp.GetFlightTime());
			if (typeIndicator)
				return string.Format("FT {0:D2}:{1:D2}", flighttime.Hours, flighttime.Minutes);
			else
				return string.Format($"{flighttime.Hours:D2}:{flighttime.Minutes:D2}");
		}
	}
	
	public class TrueBearingToNextWaypointDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.BearingNextWaypointTrue;
		public string DisplayName => "Bearing to next waypoint - true";
		public string AbbreviatedDisplayName => "BRG-T";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			var fp = FlightPlan.Instance();
			if (typeIndicator)
			{
				// The true bearing to the next waypoint is truncated and padded to three digits,
				// in the same way as the track items.
				return string.Format("Brg {0:D3}° t", (int)fp.GetBearingToNextWaypoint());
			}
			return string.Format($"{(int)fp.GetBearingToNextWaypoint():D3}° t");
		}
	}
	
	public class MagneticBearingToNextWaypointDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.BearingNextWaypointMagnetic;
		public string DisplayName => "Bearing to next waypoint - magnetic";
		public string AbbreviatedDisplayName => "BRG-M";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			var fp = FlightPlan.Instance();
			double bearing = fp.GetBearingToNextWaypoint();
			// Subtracting the magnetic variation turns the true bearing into a magnetic one, and a
			// single 360 correction brings it back into range; for example, 10 - 15 = -5 becomes
			// 355.
			bearing -= motionData.MagneticVariation;
			if (bearing > 360)
				bearing -= 360;
			else if (bearing < 0)
				bearing += 360;
			if (typeIndicator)
			{
				return string.Format("Brg {0:D3}° m", (int)bearing);
			}
			else
			{
				return string.Format($"{(int)bearing:D3}° m");
			}
		}
	}
	
	public class TurnToNextWaypointDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.TurnNextWaypoint;
		public string DisplayName => "Turn to next waypoint";
		public string AbbreviatedDisplayName => "TURN";
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			var fp = FlightPlan.Instance();
			// A negative turn is shown as a left turn with its magnitude, so -45.3 gives "L045°";
			// zero and positive values show as right turns.
			double turn = fp.GetTurnToNextWaypoint();
			string dir = "R";
			if (turn < 0)
				dir = "L";
			turn = Math.Abs(turn);
			if (typeIndicator)
				return string.Format("Trn {0}{1:D3}°", dir, (int)turn);
			else
				return string.Format($"{dir}{(int)turn:D3}°");
		}
	}
	
	public class NextWaypointNameDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.Waypoint;
		public string DisplayName => "Waypoint";
		public string AbbreviatedDisplayName => "WP";
	
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			var fp = FlightPlan.Instance();
			int nextWp = fp.GetNextWaypointIndex();
			// An index at or beyond NoofWayPoints means there is no next waypoint, and "---" is
			// shown.
			if (nextWp < fp.NoofWayPoints)
			{
				return string.Format("{0}", fp.WayPointForIndex(nextWp).Label);
			}
			else
			{
				return "---";
			}
		}
	}

	/// <summary>
	/// Shows the controller's map render time smoothed as the mean of the last four samples, with
	/// one sample taken on each display call.
	/// </summary>
	public class MapRenderTimeDisplayItem : INavStatItem
	{
		public NavStatItemKeys Key => NavStatItemKeys.MapRenderTime;
		public string DisplayName => "Map render time";
		public string AbbreviatedDisplayName => "DRAW T";
		/// <summary>
		/// A ring buffer holds the last four samples. Its slots start at zero, so until four calls
		/// have been made the zeros pull the average down.
		/// </summary>
		private int[] _values = new Int32[4];
		public string GetItemDisplayData(MotionData motionData, bool typeIndicator)
		{
			return string.Format("{0} ms", Sample(Controller.Instance().MapRenderTime));
		}
		private int Sample(int val)
		{
			// The new sample overwrites the slot at _valIndex modulo the buffer length, and the
			// index advances on every call, so the oldest sample is always the one replaced.
			_values[_valIndex++ % _values.Length] = val;
			int v = 0;
			for (int i = 0; i < _values.Length; i++)
			{
				v += _values[i];
			}
			// Integer division truncates, so samples of 20, 21, 0 and 0 give 41 / 4 = 10.
			return v / _values.Length;
		}
		/// <summary>
		/// Counts the samples taken so far and serves as the write position for the ring buffer.
		/// </summary>
		int _valIndex;
	}
}
