/*
 * A table row with five text columns for a flight plan: waypoint, distance, ground speed, track
 * and time en route.
 */
using Android.Views;
using Android.Widget;
using Android.Runtime;
using EasyCore;

namespace EasyCockpitAndroid
{
	public class FlightPlanElement : MultiTextFieldsElement
	{
		/// <summary>
		/// The values, if given, fill the five columns in that order.
		/// </summary>
		public FlightPlanElement (params string[] initialValues)
			: base (Resource.Layout.flightplan_row, new int[]{ Resource.Id.table_waypoint, Resource.Id.table_distance, Resource.Id.table_groundspeed, Resource.Id.table_dtk, Resource.Id.table_ete }, initialValues)
		{
		}
		public void Update (string waypoint, string distance, string groundspeed, string dtk, string ete) 
		{
			SetField (Resource.Id.table_waypoint, waypoint);
			SetField (Resource.Id.table_distance, distance);
			SetField (Resource.Id.table_groundspeed, groundspeed);
			SetField (Resource.Id.table_dtk, dtk);
			SetField (Resource.Id.table_ete, ete);
		}
	}
}
