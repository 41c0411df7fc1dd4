/*
 * Lists "None" plus the flight plan's waypoints after the first so the user can pick the next
 * waypoint, then closes with an Ok result. The pick is left in the static SelectedIndex for the
 * caller to read once the activity returns: -1 means no waypoint, any other value is a flight plan
 * index.
 */
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Widget;
using Android.Util;

using EasyCore;

namespace EasyCockpitAndroid
{
	[Activity(Label = "Next Waypoint")]			
	public class DirectToNextWaypointChooser : DialogViewController
		{
		/// <summary>
		/// Static so the launching code can read them once this activity has finished.
		/// </summary>
		public static IFeature Feature;
		public static int SelectedIndex;
			
		protected  override List<Element>GetElements()
			{
			// Reset every time the list is built, so a value left by an earlier pick does not
			// survive; only OnSelection writes the real choice.
			SelectedIndex = 999;
			
			List<Element> rows = new List<Element>();
			
			// no waypoint selected option
			rows.Add(new StringElement("None - direct divert", () => OnSelection(-1)));
			
			FlightPlan fp = FlightPlan.Instance();
			// Starts at 1, so waypoint 0 is never offered.
			for (int index = 1; index < fp.NoofWayPoints; index++)
				{
				// Each lambda captures its own copy; capturing the loop variable would make every
				// row report the value it holds once the loop has ended.
				int theIndex = index;
				rows.Add (new StringElement(fp.WayPointForIndex(index).Label, () => OnSelection(theIndex)));
				}
				
			return rows;
			}
			
			
		private void OnSelection(int index)
			{
			SelectedIndex = index;
			SetResult(Result.Ok);				
			Finish();
			}
		}
}
