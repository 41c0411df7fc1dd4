/*
 * Four Android dialog activities built on DialogViewController, each producing its rows as an
 * element list in GetElements. The TAF/METAR dialog merges airfield names from two local weather
 * files into a spinner and rebuilds the report rows under it whenever the selection changes. The
 * waypoint list, waypoint details and coordinate editor pass data through public static fields
 * instead of intent extras. The caller sets those fields, starts the child for a result, and reads
 * the same fields back in OnActivityResult when the result is Ok. The details and coordinate views
 * commit their edits in OnBackPressed, while Cancel returns Canceled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;

using Geo = EasyCore.Geography;
using Conv = EasyCore.Convert;

using EasyCore;
using AndroidX.Core.Content;
using Java.IO;

using Console = System.Console;

namespace EasyCockpitAndroid
{
	[Activity(Label = "TAFS - METARS")]			
	public class TafsMetarsDialog : DialogViewController
	{
		/// <summary>
		/// Spinner of merged airfield names; its SelectionValue decides which reports Populate
		/// loads.
		/// </summary>
		SpinnerElement _airfieldsList;

		protected override List<Element> GetElements ()
		{
			List<string> tafAirfields = TafMetars.GetAirfields (LocalFileStore.Instance().FilePath ("EasyWeather/TAFs.aspx"));
			List<string> metarAirfields = TafMetars.GetAirfields (LocalFileStore.Instance().FilePath ("EasyWeather/METARs.aspx"));
			// Distinct drops airfields listed in both files and OrderBy sorts the rest, e.g.
			// ["B","A"] and ["A"] give ["A","B"].
			List<string> airfields = Enumerable.Concat(tafAirfields, metarAirfields).Distinct().OrderBy (x => x).ToList();
            // Starts at index 0, so the first sorted airfield's reports are shown on open.
            _airfieldsList = new SpinnerElement("Airfields", airfields.ToArray(), 0, false);
            _airfieldsList.SelectionChanged += AirfieldsListSelectionChanged;

            var root = new List<Element> { _airfieldsList };

            // With no airfields the spinner has no selection to look up, so only the spinner row
            // is returned.
            if (airfields.Count > 0)
            {
                Populate(root);
            }

            return root;
        }

        private void AirfieldsListSelectionChanged()
        {
            // Element 0 is always the spinner; everything after it is report rows from the
            // previous selection, which are removed before repopulating.
            List<Element> elements = Elements();

            if (elements.Count > 1)
            {
                elements.RemoveRange(1, elements.Count - 1);
            }
           
            Populate(elements);
            Reload(elements);
        }

        private void Populate(List<Element> elements)
        {
            // Both files are read again on every selection change. METARs are added before TAFs,
            // so the METAR section appears first.
            List<Tuple<string, string>> tafs = TafMetars.GetTafMetar(LocalFileStore.Instance().FilePath("EasyWeather/TAFs.aspx"), _airfieldsList.SelectionValue);
            List<Tuple<string, string>> metars = TafMetars.GetTafMetar(LocalFileStore.Instance().FilePath("EasyWeather/METARs.aspx"), _airfieldsList.SelectionValue);

            PopulateTafMetar(elements, metars, "METAR");
            PopulateTafMetar(elements, tafs, "TAFS");
        }

        /// <summary>
        /// Each report tuple adds three rows: a category header, then Item1 and Item2 as multiline
        /// text. Only the first header carries the type and later ones are " ", so two METARs give
        /// "METAR", two rows, " ", two rows.
        /// </summary>
        private void PopulateTafMetar(List<Element> root, List<Tuple<string, string>> tafMetars, string type)
        {
            if (tafMetars.Count > 0)
            {
                for (int i = 0; i < tafMetars.Count; i++)
                {
                    root.Add(new CategoryElement(i == 0 ? type : " "));
                    root.Add(new MultilineElement(tafMetars[i].Item1, null));
                    root.Add(new MultilineElement(tafMetars[i].Item2, null));
                }
            }
        }
    }

	[Activity(Label = "User Waypoints")]			
	public class UserWaypointsDialog : DialogViewController
	{
		/// <summary>
		/// Request codes tell OnActivityResult which child activity returned.
		/// </summary>
		const int USER_WAYPOINT_DETAILS_VIEW = 101;
		const int FLIGHTPLAN_LEG_CHOOSER = 102;
		
		/// <summary>
		/// Must equal the number of rows GetElements adds before the first waypoint (two categories
		/// and two options). Context-menu positions are offset by it.
		/// </summary>
		static int _headerCount = 4;

        /// <summary>
        /// Holds the new waypoint across the leg-chooser round trip until that result arrives.
        /// </summary>
        private EasyCore.FlightPlanWayPoint _flightPlanWayPoint;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Enables the long-press menu handled by OnCreateContextMenu and
            // OnContextItemSelected.
            RegisterForContextMenu (FindViewById<ListView> (Resource.Id.ListView));
        }
		
		protected override List<Element> GetElements ()
		{
			List<Element> root = new List<Element>();
            root.Add(new CategoryElement("Options"));
            root.Add(new StringElement("Add Waypoint", OnAddWayPoint));
            root.Add(new StringElement("Email User Waypoints", OnEmailWayPoints));
			root.Add (new CategoryElement ("Waypoints"));
			int i = 0;
			foreach (UserWaypoint w in UserWaypoints.Instance().Waypoints()) {
				// A per-iteration copy is captured because i keeps changing; capturing i itself
				// would make every row open the index equal to the final count.
				int waypointIndex = i;
				root.Add (new NavigationElement (String.Format("{0} - {1}", w.ID, w.Name), () => OnWayPointEdit(waypointIndex)));
				i++;
			}
			return root;
		}
		
		private void OnAddWayPoint()
		{
			// -1 marks a new waypoint, and a null Feature makes the details view create a fresh
			// one.
			UserWaypointDetailsView.WaypointIndex = -1;
			UserWaypointDetailsView.Feature = null;
			StartActivityForResult(typeof(UserWaypointDetailsView), USER_WAYPOINT_DETAILS_VIEW);
		}

		private void OnEmailWayPoints()
        {
            Intent emailIntent = new Intent(Intent.ActionSend);
            emailIntent.PutExtra(Intent.ExtraSubject, "EasyCockpit user waypoints");
            emailIntent.PutExtra(Intent.ExtraText, "EasyCockpit user waypoint file has been attached. ");
			string filename = "user_points.dat";
            // A missing file gets an alert instead of an empty attachment.
            if (LocalFileStore.Instance().FileExists(filename))
            {
                try
                {
                    File file = new File(LocalFileStore.Instance().FilePath("user_points.dat"));
                    // Makes the file readable by everyone, not only the owner.
                    file.SetReadable(true, false);
                    // GetUriForFile throws if the authority does not match a registered
                    // FileProvider; the catch below turns that into an alert.
                    Android.Net.Uri uri = FileProvider.GetUriForFile(this.ApplicationContext, "com.ZenlaLin.EasyCockpit.fileprovider", file);
                    emailIntent.PutExtra(Intent.ExtraStream, uri);
                    // The message/rfc822 type narrows the share chooser toward email apps.
                    emailIntent.SetType("message/rfc822");
                    this.StartActivity(emailIntent);
                }
                catch (Exception e)
                {
                    Alert.ShowAlert(this, "Error", "Failed to email user waypoints. " + e.Message);
                }
            }
            else
            {
                Alert.ShowAlert(this, "Error", "No user waypoints available to email.");
            }
        }

        private void OnWayPointEdit(int index)
        {
            // The index follows the order of Waypoints(), which is also the row order built in
            // GetElements.
            UserWaypointDetailsView.WaypointIndex = index;
            UserWaypointDetailsView.Feature = null;
            StartActivityForResult(typeof(UserWaypointDetailsView), USER_WAYPOINT_DETAILS_VIEW);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			if (requestCode == USER_WAYPOINT_DETAILS_VIEW && resultCode == Result.Ok)
			{
				int waypointIndex = UserWaypointDetailsView.WaypointIndex;
				UserWaypoint waypoint = UserWaypointDetailsView.Feature;
                bool addWaypointToFlightPlan = UserWaypointDetailsView.AddToFlightPlan;
				
				// -1 means the details view created the waypoint, so it is added; otherwise it
				// replaces the waypoint at that index.
				if (waypointIndex == -1)
				{
					UserWaypoints.Instance().AddWaypoint (waypoint);
				}
				else
				{
					UserWaypoints.Instance().EditWaypoint(waypoint, waypointIndex);
				}

                if (addWaypointToFlightPlan)
                {
                    // With fewer than two waypoints there is no leg to choose, so the waypoint is
                    // appended directly. Otherwise the leg chooser picks where it goes.
                    if (FlightPlan.Instance().NoofWayPoints < 2)
                    {
                        FlightPlan.Instance().AddWayPoint(new FlightPlanWayPoint (waypoint));
                    }
                    else
                    {
                        _flightPlanWayPoint = new FlightPlanWayPoint (waypoint);
				        FlightPlanLegChooserDialog.InitLegIndices = null;
				        FlightPlanLegChooserDialog.AddAtEndOfFlightPlan = true;
				        StartActivityForResult (typeof(FlightPlanLegChooserDialog), FLIGHTPLAN_LEG_CHOOSER);
                    }
                }

                // Rebuilds the list so added or renamed waypoints show. This runs immediately,
                // before any leg-chooser result.
                Reload ();
            }
			else if (requestCode == FLIGHTPLAN_LEG_CHOOSER && resultCode == Result.Ok)
			{
				int index = FlightPlanLegChooserDialog.SelectedIndex;
				// -1 means no leg was picked and nothing is inserted. Otherwise the waypoint goes
				// to position SelectedIndex + 1, so 0 puts it at position 1.
				if (index != -1)
				{
					FlightPlan.Instance().InsertWayPoint(_flightPlanWayPoint, index + 1, null);
				}
			}
		}
		
		public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
		{
			AdapterView.AdapterContextMenuInfo adapterMenuInfo = (AdapterView.AdapterContextMenuInfo)menuInfo;
			// Only waypoint rows get the Delete item; header and option rows get an empty menu.
			if (adapterMenuInfo.Position >= UserWaypointsDialog._headerCount)
			{
				menu.Add ("Delete");
			}
		}
		
		public override bool OnContextItemSelected(IMenuItem item)
		{
			AdapterView.AdapterContextMenuInfo info = (AdapterView.AdapterContextMenuInfo)item.MenuInfo;
			// Delete is the only item, so any selection deletes. The adapter position minus the
			// header count gives the waypoint index, e.g. position 5 deletes waypoint 1.
			UserWaypoints.Instance().DeleteWaypoint(info.Position - UserWaypointsDialog._headerCount);
			Reload ();
			return true;
		}
	}
	
	[Activity(Label = "New Waypoint")]			
	public class UserWaypointDetailsView : DialogViewController
	{
		/// <summary>
		/// Static handoff with the caller. WaypointIndex -1 means new, otherwise it is the store
		/// index. Feature carries the edited waypoint back, and AddToFlightPlan carries the
		/// checkbox.
		/// </summary>
		public static int WaypointIndex = -1;
		public static UserWaypoint Feature;
		public static bool AddToFlightPlan;
		
		/// <summary>
		/// Request code for the coordinate editor.
		/// </summary>
		const int LATLON_EDITOR = 101;
		
		EntryElement _id;
		EntryElement _name;
		EntryElement _frequency;
		EntryElement _latlonFreeForm;

		StringElement _lon;
		StringElement _lat;
	    BooleanElement _addToFlightPlan;
		
		protected override List<Element> GetElements ()
		{
			List<Element> root = new List<Element>();

			// For a new waypoint, an existing Feature is kept and a new one is made only when
			// null. For an edit, a clone is edited, so the stored waypoint is unchanged until the
			// list applies EditWaypoint on Ok, and Cancel discards it.
			if (WaypointIndex == -1)
			{
				if (Feature == null)
				{
					Feature = new UserWaypoint();
				}
			}
			else
			{
				Feature = UserWaypoints.Instance().Waypoints().ElementAt(WaypointIndex).Clone() as UserWaypoint;
			}

			_id = new EntryElement ("ID", Feature.ID, InputTypes.ClassText | InputTypes.TextFlagNoSuggestions, null);
			_name = new EntryElement ("Name", Feature.Name, InputTypes.ClassText | InputTypes.TextFlagNoSuggestions, null);
			_frequency = new EntryElement ("Frequency", Feature.Frequency, InputTypes.ClassText | InputTypes.TextFlagNoSuggestions, null);
			// The lambdas read Feature.Lon and Feature.Lat at tap time, so the editor opens with
			// the current value, not the value at build time.
			_lon = new StringElement ("Longitude", Utils.GenerateLatLonString (Feature.Lon, Utils.LatLon.Longitude), () => LonLatTapped(Feature.Lon, Utils.LatLon.Longitude));
			_lat = new StringElement ("Latitude", Utils.GenerateLatLonString (Feature.Lat, Utils.LatLon.Latitude), () => LonLatTapped(Feature.Lat, Utils.LatLon.Latitude));
            _addToFlightPlan = new BooleanElement("Add to Flight Plan", false);

            // Starts empty; each value change tries to parse the whole text as a latitude and
            // longitude.
            _latlonFreeForm = new EntryElement ("Lat, Lon", "", InputTypes.ClassText | InputTypes.TextFlagNoSuggestions, null);
			_latlonFreeForm.ValueChanged += () => LatLonFreeFormUpdated();

			Title = string.IsNullOrEmpty (Feature.Name) ? "New Waypoint" : Feature.Name;

			root.Add(_id);
			root.Add(_name);
			root.Add(_frequency);
			root.Add(_lat);
			root.Add(_lon);
			root.Add(new CategoryElement(""));
            root.Add(_addToFlightPlan);
            root.Add(new CategoryElement(""));
			root.Add(new StringElement("Use Current Position", OnCurrentPosition));
			root.Add(_latlonFreeForm);
			root.Add(new CategoryElement(""));
			root.Add(new ButtonElement("Cancel", OnCancel));
		
			return root;
		}

		void LonLatTapped(double coordinate, Utils.LatLon type)
		{
			LatLonEditorView.Coordinate = coordinate;
			LatLonEditorView.LatLon = type;

			StartActivityForResult(typeof(LatLonEditorView), LATLON_EDITOR);
		}
		
		private void OnCurrentPosition()
		{
			MotionData motionData = MotionData.Instance();
			Feature.Lon = motionData.Position.Lon;
			Feature.Lat = motionData.Position.Lat;
			ReloadLatLon();
		}
		
		private void LatLonFreeFormUpdated()
		{
			// A successful parse sets both coordinates and refreshes the rows. A null result
			// leaves Feature unchanged and shows an alert.
			var latLon = Utils.ParseLatLonString (_latlonFreeForm.Value);
			if (latLon != null)
			{
				Feature.Lat = latLon.Value.Lat;
				Feature.Lon = latLon.Value.Lon;
				ReloadLatLon();
			}
            else
            {
                Alert.ShowAlert(this, "Error", "Unable to parse lat, lon string.");
            }
		}
		
		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			if (requestCode == LATLON_EDITOR && resultCode == Result.Ok)
			{
				Utils.LatLon type = LatLonEditorView.LatLon;
				double coordinate = LatLonEditorView.Coordinate;
				// Feature changes only when the editor returned a different value. Any type other
				// than Longitude is treated as latitude.
				if (type == Utils.LatLon.Longitude && coordinate != Feature.Lon)
				{
					Feature.Lon = coordinate;
					this.ReloadLatLon ();
				}
				else if (type != Utils.LatLon.Longitude && coordinate != Feature.Lat)
				{
					Feature.Lat = coordinate;
					this.ReloadLatLon ();
				}
			}
		}
		
		/// <summary>
		/// Rebuilds both display strings from Feature after any coordinate change.
		/// </summary>
		private void ReloadLatLon()
		{
			_lon.Value = Utils.GenerateLatLonString (Feature.Lon, Utils.LatLon.Longitude);
			_lat.Value = Utils.GenerateLatLonString (Feature.Lat, Utils.LatLon.Latitude);
		}
		
		private void OnCancel()
		{
			// The list dialog acts only on Ok, so Canceled discards the edits.
			SetResult(Result.Canceled);
			Finish ();
		}
		
		public override void OnBackPressed()
		{
            // An empty name blocks leaving; returning without calling base keeps the activity
            // open. ID and frequency may be empty.
            if (_name.Value.Length < 1)
            {
                Alert.ShowAlert(this, "Error", "User waypoint requires a name.");
                return;
            }

            Feature.ID = _id.Value;
			Feature.Name = _name.Value;
			Feature.Frequency = _frequency.Value;
			// Called after ID, name and frequency are copied from the entries, so the label uses
			// the new values.
			Feature.InitLabel();
            AddToFlightPlan = _addToFlightPlan.Value;
            SetResult (Result.Ok);
			base.OnBackPressed ();
		}
	}
	
	[Activity(Label = "Edit Coordinate")]			
	public class LatLonEditorView : DialogViewController
	{
		/// <summary>
		/// Static in/out: the caller sets Coordinate and LatLon. On an Ok result, Coordinate holds
		/// the new signed value.
		/// </summary>
		public static double Coordinate;
		public static Utils.LatLon LatLon;

		SpinnerElement _hemisphere;
		EntryElement _degrees;
		EntryElement _minutes;
		EntryElement _seconds;
		
		/// <summary>
		/// The displayed strings are kept so OnBackPressed can detect whether anything was edited.
		/// </summary>
		string _originalDegrees;
		string _originalMinutes;
		string _originalSeconds;
		int _originalHemisphereIndex;
		
		protected override List<Element> GetElements ()
		{
			List<Element> root = new List<Element>();
			string title = "Edit ";
			title += LatLon == Utils.LatLon.Latitude ? "Latitude" : "Longitude";
			Title = title;
			
			int degrees;
			int minutes;
			double seconds;
			// The magnitude is split into parts; the sign is shown only by the hemisphere spinner.
			Conv.DegreesToDegreesMinutesSeconds(Math.Abs(Coordinate), out degrees, out minutes, out seconds);
			
			// These feed the other formats. If the split yields 51, 30 and 45.0, minutesAsDouble
			// is 30.75 and secondsAsInt is 45.
			double degreesAsDouble = Math.Abs (Coordinate);
			double minutesAsDouble = minutes + seconds/60.0;
			int secondsAsInt = (int)Math.Round (seconds);
			
			Settings.LatLonUnits displayFormat = Settings.GetInstance().UserLatLonUnits;
			
			if (displayFormat == Settings.LatLonUnits.dptd)
			{
				// Latitude is padded to two integer digits and longitude to three, both with four
				// decimals.
				string floatPointFormat = LatLon == Utils.LatLon.Latitude ? "{0:00.0000}" : "{0:000.0000}";
				_originalDegrees = String.Format(floatPointFormat, degreesAsDouble);
			
			}
			else
			{
				_originalDegrees = degrees.ToString ();
			}
			
			if (displayFormat == Settings.LatLonUnits.dm)
			{
				_originalMinutes = String.Format ("{0:F2}", minutesAsDouble);
			}
			else
			{
				_originalMinutes = minutes.ToString ();
			}
			
			if (displayFormat == Settings.LatLonUnits.dmspts)
			{
				_originalSeconds = String.Format ("{0:F2}", seconds);
			}
			else
			{
				_originalSeconds = secondsAsInt.ToString ();
			}

            InputTypes textFlags = InputTypes.NumberFlagDecimal | InputTypes.ClassNumber;

            _degrees = new EntryElement ("Degrees", _originalDegrees, textFlags, null);
			_minutes = new EntryElement (displayFormat == Settings.LatLonUnits.dm ? "Decimal Minutes" : "Minutes", _originalMinutes, textFlags, null);
			_seconds = new EntryElement (displayFormat == Settings.LatLonUnits.dmspts ? "Decimal Seconds" : "Seconds", _originalSeconds, textFlags, null);
			
			// Negative values select W or S. A latitude of exactly 0 also shows S, while longitude
			// 0 shows E.
			int hemisphereIndex = Coordinate < 0 ? 1 : 0;
			if (LatLon == Utils.LatLon.Latitude && Coordinate == 0)
			{
				hemisphereIndex = 1;
			}
			_originalHemisphereIndex = hemisphereIndex;
			string[] choices = new string[] { LatLon == Utils.LatLon.Longitude ? "E" : "N", LatLon == Utils.LatLon.Longitude ? "W" : "S" };
			_hemisphere = new SpinnerElement("Hemisphere", choices, hemisphereIndex, false);
			root.Add (_hemisphere);
			
			root.Add (_degrees);
			// dptd shows degrees only, dm adds decimal minutes, and the other formats also show
			// seconds.
			if (displayFormat != Settings.LatLonUnits.dptd)
			{
				root.Add (_minutes);
				
				if (displayFormat != Settings.LatLonUnits.dm)
				{
					root.Add (_seconds);
				}
			}
			
			root.Add(new CategoryElement(""));
			root.Add(new ButtonElement("Cancel", OnCancel));
			
			return root;
		}
		
		private void OnCancel()
		{
			SetResult(Result.Canceled);
			Finish ();
		}
		
		public override void OnBackPressed()
		{
			bool valid = true;
			
			// When nothing changed, Coordinate keeps its exact original value instead of being
			// rebuilt from rounded display strings. Hidden entries still hold their originals, so
			// they compare equal.
			if (_degrees.Value != _originalDegrees || _minutes.Value != _originalMinutes || _seconds.Value != _originalSeconds
				|| _hemisphere.SelectionIndex != _originalHemisphereIndex)
			{
				try
				{
					double hemisphereAsDouble = _hemisphere.SelectionIndex == 0 ? 1 : -1;
					double degreesAsDouble = ParseDoubleEntry(_degrees.Value);
					double minutesAsDouble = 0;
					double secondsAsDouble = 0;
					
					// Entries hidden in the current format contribute 0.
					if (Settings.GetInstance().UserLatLonUnits != Settings.LatLonUnits .dptd)
					{
						minutesAsDouble = ParseDoubleEntry(_minutes.Value);

						if (Settings.GetInstance().UserLatLonUnits != Settings.LatLonUnits.dm)
						{
							secondsAsDouble = ParseDoubleEntry(_seconds.Value);
						}
					}
					
					// E.g. 51, 30 and 45 give 51 + 0.5 + 0.0125 = 51.5125.
					double coordinateAsDouble = degreesAsDouble + minutesAsDouble/60.0 + secondsAsDouble/3600.0;
					
					double maxDegrees = LatLon == Utils.LatLon.Latitude ? 90.0 : 180.0;
					// The checks run on the magnitude before the sign is applied. For latitude, 90
					// degrees and 30 minutes fails because the total exceeds 90.
					valid = degreesAsDouble >= 0 && degreesAsDouble <= maxDegrees &&
						minutesAsDouble >= 0 && minutesAsDouble < 60 &&
						secondsAsDouble >= 0 && secondsAsDouble < 60 &&
						coordinateAsDouble >= 0 && coordinateAsDouble <= maxDegrees;
					coordinateAsDouble *= hemisphereAsDouble;
					
					if (valid)
					{
						Coordinate = coordinateAsDouble;
					}
				}
				catch (Exception)
				{
					// Any parse failure counts as invalid input.
					valid = false;
				}
			}
			
			if (!valid)
			{
                // Returning keeps the editor open and Coordinate unchanged.
                Alert.ShowAlert(this, "Error", "Invalid coordinate data entered.");
                return;
			}
			
			SetResult (Result.Ok);
			base.OnBackPressed ();
		}

        private double ParseDoubleEntry(string value)
        {
            // Commas become dots before an invariant-culture parse, so "51,5" and "51.5" both give
            // 51.5.
            return Double.Parse(value.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
