/*
 * Shows the current flight plan as a table of waypoints with per-leg distance, ground speed, track
 * and time, followed by a list of editing and file actions. Each action either changes the shared
 * FlightPlan.Instance() and calls Reload, or starts a child activity with a request code.
 * OnActivityResult routes that code to a handler, which reads the choice from the child's static
 * fields. Lists of saved names are kept in _savedFlightPlanNames while the child is open, so a
 * returned index maps back to a name. That list is cleared once the handler has used it.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.App;
using EasyCore;
using System.Linq;
using EasyCore.Geography;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// Runs as an Android activity; the label is the title shown while it is open.
    /// </summary>
    [Activity (Label = "Flight Plan")]			
    public class FlightPlanDialog : DialogViewController
    {
        /// <summary>
        /// Request codes passed to StartActivityForResult and matched in OnActivityResult; the
        /// first is 101 and the rest follow in order (DeleteFlightPlan is 102, and so on).
        /// </summary>
        private enum ActivityRequests : int {AddWayPoint=101, DeleteFlightPlan, LoadFlightPlan, AddAbeam, FlightLegChooserForABeam, FlightLegChooserForAirspaceIntersection, AirspaceSelection, ImportKmlKmzFlightPlan, EmailFlightPlans, SaveFlightPlanAs }
		static List<string>    	_savedFlightPlanNames;			// used to preserve values for select dialog
		/// <summary>
		/// Index of the first waypoint of the leg chosen for an abeam or airspace point; the new
		/// waypoint is inserted at this index plus one, between the leg's two ends.
		/// </summary>
		int						_selectedFlightPlanLeg;
		/// <summary>
		/// Airspace crossings of the chosen leg, ordered by distance from the leg start; the index
		/// returned by the airspace chooser is looked up in this same sequence.
		/// </summary>
		IEnumerable<Tuple<IFeature, GeoPoint>> _airspaceHits;
        /// <summary>
        /// Set by the Centre action before this activity closes, for other code to read as a
        /// request to zoom to the flight plan.
        /// </summary>
        public static bool RequestAutoZoom = false;

        /// <summary>
        /// Builds the list in display order: a bold header row, one row per waypoint, a totals row,
        /// then the action rows. Row positions matter because the context menu maps list position p
        /// to waypoint p-1.
        /// </summary>
        protected override List<Element> GetElements()
		{
			FlightPlanElement ele;
			double totalRange=0,totalRangeUserUnits;
			uint totalEte=0;
            Element element;

            // Runs on every rebuild, so a differing cruise speed is raised each time the list is
            // drawn until it is fixed or declined.
            CheckCruiseSpeed();

            SelectableElements = true;
			RegisterForContextMenu (FindViewById<ListView> (Resource.Id.ListView));
            var elements = new List<Element> ();

			elements.Add (new FlightPlanElement ("Waypt", "Dist", "GS", "DTK", "ETE")	{ Bold=true});
			int index = 0;
			foreach (FlightPlanWayPoint wpt in FlightPlan.Instance ().WayPoints ()) {
				ele = new FlightPlanElement ();
				// The first waypoint starts the route and has no leg into it, so its row shows
				// only the label.
				if (index == 0) {
					ele.Update (wpt.Label, "", "", "", "");
				} else {
					// Leg i runs from waypoint i to waypoint i+1, so the leg that ends at this
					// waypoint is index-1.
					CalculateLegInfo theLegInfo = FlightPlan.Instance ().GetCalculateLegInfo (index - 1);
					double distance = EasyCore.Convert.BaseUnitsToUserUnits (Settings.UnitCategory.Distance, theLegInfo.Range);
					// Large distances drop the decimal place: 1234.56 shows as "1235", while 12.34
					// shows as "12.3".
					string Range = string.Format ((distance >= 1000 ? "{0:F0}" : "{0:F1}"), distance);
					string GroundSpeed = string.Format ("{0:F0}", EasyCore.Convert.BaseUnitsToUserUnits (Settings.UnitCategory.Speed, theLegInfo.GroundSpeed));
					// Pads the course to three digits, so 5 shows as "005°".
					string Bearing = string.Format ("{0:D3}°", theLegInfo.MagneticCourse);
					string ete = Utils.FormatTimeInterval (theLegInfo.ETE, Utils.TimeResolution.HoursMinutes, true);
					ele.Update (wpt.Label, Range, GroundSpeed, Bearing, ete);

					// Totals are summed in base units and converted once below, so per-leg
					// rounding does not pile up in the total.
					totalRange += theLegInfo.Range;
					totalEte += theLegInfo.ETE;
				}
				elements.Add (ele);
				index++;
			}
			ele = new FlightPlanElement ();
			string total = Utils.FormatTimeInterval (totalEte, Utils.TimeResolution.HoursMinutes, true);
			totalRangeUserUnits = EasyCore.Convert.BaseUnitsToUserUnits (Settings.UnitCategory.Distance, totalRange);
			// Same rule as the leg rows: a total of 1000 or more in user units has no decimal
			// place.
			string strRange = string.Format ((totalRangeUserUnits >= 1000 ? "{0:F0}" : "{0:F1}"), totalRangeUserUnits);
			ele.Update ("Totals", strRange, "", "", total);
			elements.Add (ele);

			elements.Add (new CategoryElement ("Options"));
            element = new StringElement("Add Waypoint", () => { OnAddWayPoint(); });
            elements.Add(element);
            element = new StringElement("Add Abeam Waypoint", () => { OnAbeam(); });
            elements.Add(element);
            element = new StringElement("Add Airspace Intersection", () => { OnAirspaceIntersection(); });
            elements.Add(element);
            element = new StringElement("Clear Flight Plan", () => { OnClear(); });
            elements.Add(element);
            element = new StringElement("Invert Flight Plan", () => { OnInvert(); });
            elements.Add(element);
            element = new StringElement("Centre Flight Plan", () => { OnCentre(); });
            elements.Add(element);
            // A category with an empty caption separates the editing actions from the file
            // actions.
            elements.Add (new CategoryElement (""));
            element = new StringElement("Load Flight Plan", () => { OnLoad(); });
            elements.Add(element);
            element = new StringElement("Save Flight Plan", () => { OnSave(); });
            elements.Add(element);
            element = new StringElement("Save Flight Plan As", () => { OnSaveAs(); });
            elements.Add(element);
            element = new StringElement("Delete Flight Plans", () => { OnDelete(); });
            elements.Add(element);
            element = new StringElement("Import from Kml/Kmz File", () => { OnImportKml(); });
            elements.Add(element);
            element = new StringElement("Email Flight Plans", () => { OnEmailFlightPlans(); });
            elements.Add(element);
            return elements;
		}
		private void OnClear(){
			FlightPlan.Instance ().Clear ();
            Reload ();
		}
		private void OnInvert(){
			FlightPlan.Instance ().Reverse ();
			Reload ();
		}
		private void OnCentre(){
            RequestAutoZoom = true;

            // Closes this activity with an OK result so the caller can act on RequestAutoZoom.
            SetResult(Result.Ok);
			Finish();
		}
        private void OnAddWayPoint(){
			StartActivityForResult(typeof(WaypointFinder),(int) ActivityRequests.AddWayPoint);
		}

		/// <summary>
		/// A null feature means nothing was chosen, and the plan is left unchanged.
		/// </summary>
		private void OnWayPointFinderExit(IFeature waypoint){
			if (waypoint != null) {
				FlightPlan.Instance ().AddWayPoint (new FlightPlanWayPoint( waypoint ));
				Reload ();
			}
		}


		private void OnAbeam(){

			FlightPlan flightPlan = FlightPlan.Instance ();
			// An abeam point needs a leg, and a leg needs two waypoints.
			if (flightPlan.NoofWayPoints <= 1) {
				Alert.ShowAlert (this,"Error","Need a flightplan with at least 2 waypoints");
				return;
			}
			// With exactly two waypoints, leg 0 is the only leg, so the leg chooser is skipped.
			if (flightPlan.NoofWayPoints == 2) {
				AddABeamToSelectedLeg (0);
				return;
			}


			FlightPlanLegChooserDialog.InitLegIndices = null; // null lists every leg
			FlightPlanLegChooserDialog.AddAtEndOfFlightPlan = false;
			StartActivityForResult (typeof(FlightPlanLegChooserDialog), (int)ActivityRequests.FlightLegChooserForABeam);
		}


		private void OnFlightPlanLegChooserCloseForABeam( int index ){
			if (index != -1) {
				AddABeamToSelectedLeg (index);
			}
		}

		/// <summary>
		/// Stores the leg first because the point is picked in a separate activity, and its result
		/// handler reads the leg back from _selectedFlightPlanLeg.
		/// </summary>
		void AddABeamToSelectedLeg( int legFirstWaypointIndex ) {
			_selectedFlightPlanLeg = legFirstWaypointIndex;
			StartActivityForResult (typeof(WaypointFinder), (int)ActivityRequests.AddAbeam);
		}

		/// <summary>
		/// Finds the point on the chosen leg nearest the picked feature and inserts it into the
		/// leg. The work is done in a flat projection centred on the picked point, and the result
		/// is mapped back to latitude and longitude.
		/// </summary>
		private void OnWayPointFinderExitForAbeam(IFeature waypoint){

			if (waypoint != null) {
				FlightPlan flightPlan = FlightPlan.Instance ();
				// Both ends of the leg must still exist; if either index is out of range, nothing
				// happens.
				if (flightPlan.WayPointIndexValid (_selectedFlightPlanLeg) && flightPlan.WayPointIndexValid (_selectedFlightPlanLeg + 1)) {
					FlightPlanWayPoint wp1 = flightPlan.WayPointForIndex (_selectedFlightPlanLeg);
					FlightPlanWayPoint wp2 = flightPlan.WayPointForIndex (_selectedFlightPlanLeg + 1);
					GeoPoint p1 = wp1.Position;
					GeoPoint p2 = wp2.Position;
					GeoPoint p3 = new GeoPoint (waypoint.Lon, waypoint.Lat);
					EquiRectangularProjection projection = new EquiRectangularProjection ();
					projection.CentrePoint = p3;
					Point projectedP1 = projection.Project (p1);
					Point projectedP2 = projection.Project (p2);
					Point projectedP3 = projection.Project (p3);
					Point abeamPointInProjection;
					// Returns false when the perpendicular from the picked point does not land on
					// the leg; the user is then warned and no waypoint is added.
					if (GeomUtils.PointOnLineAbeamPoint(projectedP1,projectedP2 ,projectedP3, out abeamPointInProjection)) {
						GeoPoint abeamPoint = projection.InverseProjection (abeamPointInProjection);
						// The new waypoint takes the picked feature's label with a "+" in front
						// and keeps its frequency.
						FlightPlanWayPoint newWp = new FlightPlanWayPoint (new BasicFeature ("+" + waypoint.Label, abeamPoint.Lon, abeamPoint.Lat,waypoint.Frequency));
						flightPlan.InsertWayPoint (newWp, _selectedFlightPlanLeg + 1, null);
						Reload ();
					} else {
						Alert.ShowAlert (this, "Warning", "Selected point is not abeam the selected flight leg.");
					}
				}
			}
			
		}


		private void OnAirspaceIntersection(){

			FlightPlan flightPlan = FlightPlan.Instance ();
			if (flightPlan.NoofWayPoints <= 1) {
				Alert.ShowAlert (this,"Error","Need a flightplan with at least 2 waypoints");
				return;
			}
			// As with abeam points, a two-waypoint plan has only leg 0, so no leg chooser is
			// shown.
			if (flightPlan.NoofWayPoints == 2) {
				AddAirspaceIntersection (0);
				return;
			}

			FlightPlanLegChooserDialog.InitLegIndices = null; // null lists every leg
			FlightPlanLegChooserDialog.AddAtEndOfFlightPlan = false;
			StartActivityForResult (typeof(FlightPlanLegChooserDialog), (int)ActivityRequests.FlightLegChooserForAirspaceIntersection);
		}
		
		private void OnFlightPlanLegChooserClose( int index ){
			if (index != -1) {
				AddAirspaceIntersection (index);
			}
		}
		
		/// <summary>
		/// Looks for airspace boundaries crossed by the leg that starts at waypoint index. The hits
		/// are sorted by great-circle distance from the leg start, so the chooser lists them in the
		/// order they are flown. If there are no hits, a warning is shown and the chooser is not
		/// opened.
		/// </summary>
		void AddAirspaceIntersection( int index ) {

			FlightPlan flightPlan = FlightPlan.Instance ();
			Map currentMap = Controller.Instance ().Map;

			FlightPlanWayPoint wp1 = flightPlan.WayPointForIndex (index);
			FlightPlanWayPoint wp2 = flightPlan.WayPointForIndex (index + 1);
			GeoPoint p1 = new GeoPoint(wp1.Lon,wp1.Lat);
			GeoPoint p2 = new GeoPoint(wp2.Lon,wp2.Lat);
			_airspaceHits = currentMap.VectorAirspaceIntersections (p1, p2).OrderBy ( (Tuple<IFeature, GeoPoint> tuple) => {
				return EasyCore.Geography.AviationForumla.GreatCircleDistance (p1, tuple.Item2);
			});
			if (_airspaceHits.Count () == 0) {
				Alert.ShowAlert (this, "Warning", "No airspace intersections detected");
				return;
			}
			// The leg is stored only when there is something to choose, because the chooser's
			// result handler uses it as the insertion point.
			_selectedFlightPlanLeg = index;
			AirspaceChooserDialog.Airspaces = _airspaceHits;
			AirspaceChooserDialog.FromPt = p1;
			StartActivityForResult (typeof(AirspaceChooserDialog), (int)ActivityRequests.AirspaceSelection);
		}
		
		/// <summary>
		/// Turns the chosen crossing into a waypoint named after the airspace ID, placed at the
		/// crossing point and carrying the airspace's frequency. It is inserted just after the leg
		/// start.
		/// </summary>
		private void OnAirspaceChooserClose( int selectedAirspaceIndex ){
			if (selectedAirspaceIndex != -1) {
				FlightPlan flightPlan = FlightPlan.Instance ();
				// The chooser's index counts positions in the ordered _airspaceHits sequence.
				var airspaceHit = _airspaceHits.ElementAt (selectedAirspaceIndex);
				BasicFeature intersection = new BasicFeature (airspaceHit.Item1.ID, airspaceHit.Item2.Lon, airspaceHit.Item2.Lat,airspaceHit.Item1.Frequency);
				flightPlan.InsertWayPoint (new FlightPlanWayPoint (intersection), _selectedFlightPlanLeg + 1, null);
				Reload ();
			}
			// Clears the static hand-off once the result has been handled.
			AirspaceChooserDialog.Airspaces = null;
		}



		/// <summary>
		/// Lists the saved .efp plans by name without extension and opens a single-choice selector
		/// on them.
		/// </summary>
		private void OnLoad(){
			if (!StorageAvailable ())
				return;
            IEnumerable<string> files = LocalFileStore.Instance().EnumerateMatchingFiles("*.efp", "", false);

            _savedFlightPlanNames = new List<string>();
			// In simulation mode the demo entry is placed first, so every saved file moves down
			// one position in the list.
			if (Settings.GetInstance().SimulationMode == true) {  // for demo using a simulator, add a basic flightplan
				_savedFlightPlanNames.Add("Demo FlightPlan");
			}
			foreach (string pathname in files) {
                _savedFlightPlanNames.Add(Path.GetFileNameWithoutExtension(pathname));
			}

			StringSelectorViewController.MainCaption = "Load Flight Plan";
			StringSelectorViewController.SectionCaption = "Saved Flight Plans";	
			StringSelectorViewController.StringValues = _savedFlightPlanNames;
			StartActivityForResult (typeof( StringSelectorViewController ),(int) ActivityRequests.LoadFlightPlan);
		}
		
		/// <summary>
		/// Loads the chosen name with ".efp" added back, then redraws the table; an index out of
		/// range does nothing.
		/// </summary>
		private void SelectFileDialogClosed(int selectedValIndex ) {            
            if ( _savedFlightPlanNames != null && selectedValIndex >= 0 && selectedValIndex < _savedFlightPlanNames.Count) {                    
                FlightPlan.Instance().Load(_savedFlightPlanNames[selectedValIndex ]+".efp");                    
                    Reload();
            }
            _savedFlightPlanNames = null;
        }

        /// <summary>
        /// Suggests a file name and asks the user to confirm it. It uses the plan's current name
        /// when it has one. Otherwise it uses "first - last" waypoint labels, so a route A, B, C
        /// suggests "A - C".
        /// </summary>
        private void OnSave()
        {
            if (!StorageAvailable())
                return;
            FlightPlan theFLP = FlightPlan.Instance();
            if (theFLP.NoofWayPoints == 0)
            {
                Alert.ShowAlert(this, "Error", "The current flight plan is empty.");
                return;
            }

            string name = Path.GetFileNameWithoutExtension (theFLP.GetName());
            if (name.Length == 0)
            {
                name = theFLP.WayPointForIndex(0).Label;
                // A single-waypoint plan is named after that one waypoint.
                if (theFLP.NoofWayPoints >= 2)
                {
                    name = name + " - " + theFLP.WayPointForIndex(theFLP.NoofWayPoints - 1).Label;
                }
            }

            PresentSaveFileDialog(name);
        }


        /// <summary>
        /// Text input with suggestions turned off. This also serves as the retry path when the user
        /// declines to overwrite, with the typed name filled in again.
        /// </summary>
        private void PresentSaveFileDialog(string defaultFileName)
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle("Enter Filename");
            EditText edit = new EditText(this);
            edit.Text = defaultFileName;
            edit.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagNoSuggestions;
            alert.SetView(edit);

            alert.SetNegativeButton("Cancel", delegate { });
            alert.SetPositiveButton("Ok", delegate
            {
                // Names of three characters or fewer are ignored, and the dialog closes without
                // saving.
                if (edit.Text.Length > 3)
                {
                    SaveFileDialogClosed(edit.Text);
                }
            });
            alert.Show();
        }

        /// <summary>
        /// Adds ".efp" to the name. If a file of that name exists, the user is asked first: Yes
        /// overwrites and No reopens the name dialog.
        /// </summary>
        protected void SaveFileDialogClosed(string enteredStringValue)
        {            
            if (enteredStringValue != null)
            {
                string filename = enteredStringValue + ".efp";
                if (LocalFileStore.Instance().FileExists(filename))
                {
                    Alert.ShowAlertConfirmation(this, "Existing FlightPlan", "Flightplan already exists, press Yes to overwrite, No to cancel", "Yes", "No",
                        new System.Action(() => { SaveFlighplanFile(filename); }),
                        new System.Action(() => { PresentSaveFileDialog (enteredStringValue); }));
                } else {
                    SaveFlighplanFile(filename);
                }
            }
        }

        /// <summary>
        /// Stores the file name in the plan before saving, so a later Save suggests the same name.
        /// The saved path is then passed to the Android media scanner.
        /// </summary>
        private void SaveFlighplanFile(string filename)
        {
            FlightPlan.Instance().SetName(filename);
            FlightPlan.Instance().Save(filename);
            Android.Media.MediaScannerConnection.ScanFile(this, new string[] { LocalFileStore.Instance().FilePath(filename)}, null, null);
        }

        /// <summary>
        /// Like Load, but the user picks an existing plan to overwrite; there is no demo entry
        /// here.
        /// </summary>
        private void OnSaveAs()
        {
            if (!StorageAvailable())
                return;
            FlightPlan theFLP = FlightPlan.Instance();
            if (theFLP.NoofWayPoints == 0)
            {
                Alert.ShowAlert(this, "Error", "The current flight plan is empty.");
                return;
            }
            IEnumerable<string> files = LocalFileStore.Instance().EnumerateMatchingFiles("*.efp", "", false);

            _savedFlightPlanNames = new List<string>();

            foreach (string pathname in files)
            {
                _savedFlightPlanNames.Add(Path.GetFileNameWithoutExtension(pathname));
            }

            StringSelectorViewController.MainCaption = "Save Flight Plan As";
            StringSelectorViewController.SectionCaption = "Saved Flight Plans";
            StringSelectorViewController.StringValues = _savedFlightPlanNames;

            StartActivityForResult(typeof(StringSelectorViewController), (int)ActivityRequests.SaveFlightPlanAs);
        }


        /// <summary>
        /// Picking a name always leads to a confirmation, because every listed name is an existing
        /// file.
        /// </summary>
        private void SelectFileDialogClosedForSaveAs(int selectedValIndex)
        {
            if (_savedFlightPlanNames != null && selectedValIndex >= 0 && selectedValIndex < _savedFlightPlanNames.Count)
            {
                string filename = _savedFlightPlanNames[selectedValIndex] + ".efp";
                Alert.ShowAlertConfirmation(this, "Existing FlightPlan", "Existing flightplan will be overwritten, press Yes to continue, No to cancel", "Yes", "No",
                        new System.Action(() => { SaveFlighplanFile(filename); }),
                        new System.Action(() => { }));
            }
            _savedFlightPlanNames = null;
        }


		/// <summary>
		/// Opens a multi-select list of saved plans for deletion.
		/// </summary>
		private void OnDelete(){
			if (!StorageAvailable ())
				return;
            IEnumerable<string> files = LocalFileStore.Instance().EnumerateMatchingFiles("*.efp", "", false);

            _savedFlightPlanNames = new List<string>();

			foreach (string pathname in files) {
                _savedFlightPlanNames.Add(Path.GetFileNameWithoutExtension(pathname));
			}

			MultiStringSelectorViewController.MainCaption = "Delete Flight Plans";
			MultiStringSelectorViewController.SectionCaption = "Saved Flight Plans";	
			MultiStringSelectorViewController.ButtonCaption = "Delete";	
			MultiStringSelectorViewController.StringValues = _savedFlightPlanNames;			
			StartActivityForResult (typeof( MultiStringSelectorViewController ), (int)ActivityRequests.DeleteFlightPlan);
		}
		
		/// <summary>
		/// Deletes each chosen index that falls inside the list; indices out of range are skipped.
		/// </summary>
		private void SelectFileDialogClosedForDelete(List<int> selectedValIndexList ) {            
			if ( _savedFlightPlanNames != null ) {                    			
				foreach( int selectedValIndex in selectedValIndexList )
				if (selectedValIndex >= 0 && selectedValIndex < _savedFlightPlanNames.Count) {
                        LocalFileStore.Instance().DeleteFile(_savedFlightPlanNames[selectedValIndex ]+".efp");		                    
                }
            }
            _savedFlightPlanNames = null;
        }

		/// <summary>
		/// Lists .kml files and then .kmz files, each group sorted by name. Full file names with
		/// extensions are kept because the chosen entry is resolved directly to a path.
		/// </summary>
		private void OnImportKml(){
			if (!StorageAvailable ())
				return;

			//find all kml and kmz and present them in a selectable list
			var kmlfiles = LocalFileStore.Instance().EnumerateMatchingFiles("*.kml", "", false).OrderBy ( (string s) =>  s );
            var kmzfiles = LocalFileStore.Instance().EnumerateMatchingFiles("*.kmz", "", false).OrderBy ((string s) => s);

			var comboList = new List<string>();
			foreach (string pathname in kmlfiles) {
				comboList.Add(Path.GetFileName (pathname));
		    }
            foreach (string pathname in kmzfiles)
            {
                comboList.Add (Path.GetFileName (pathname));
            }
            
            _savedFlightPlanNames = comboList;

			StringSelectorViewController.MainCaption = "Import Flight Plan from Kml/Kmz file";
			StringSelectorViewController.SectionCaption = "Available Files";	
			StringSelectorViewController.StringValues = _savedFlightPlanNames;			
			StartActivityForResult (typeof( StringSelectorViewController ), (int)ActivityRequests.ImportKmlKmzFlightPlan);

		}
		
		/// <summary>
		/// Reads the chosen file's line string into a flight plan. The helper returns how many
		/// plans it read and fills doneMessage with the text shown to the user.
		/// </summary>
		private void SelectKmlKmzFileDialogClosed(int selectedValIndex ) {      
			string selectedFile;
			if ( _savedFlightPlanNames != null && selectedValIndex >= 0 && selectedValIndex < _savedFlightPlanNames.Count) {    

				string localPath;

				string doneMessage = "";
				
				selectedFile = _savedFlightPlanNames [selectedValIndex];
				localPath = LocalFileStore.Instance ().FilePath (selectedFile);			
				int flightplancount = EasyCore.KmlUtils.ReadKMLLineString ( localPath, ref doneMessage );
				// When nothing is read, only the message is shown and the current plan is not
				// redrawn.
				if (flightplancount == 0){
					Alert.ShowAlert (this,"Kml/Kmz Import Info",doneMessage);
				} else {
					// switch to simulator
					EasyCore.Settings.GetInstance ().CurrentSimulationType = EasyCore.Settings.SimulationType.FLY_USER_FLIGHTPLAN;
					// On success the simulator is set to fly the user's plan, and the user is
					// offered a save named after the imported file without its extension.
					doneMessage +=  "\nShould flight plan be saved?";
					Alert.ShowAlertConfirmation (this, "Kml/Kmz Import Info", doneMessage,"Yes","No",
					                             new System.Action(() => { PresentSaveFileDialog (Path.GetFileNameWithoutExtension (selectedFile)); }),
					                             new System.Action(() => {  }) );
                    Reload();
				}

                // The imported file is removed from local storage whether or not the import read
                // anything; a failed delete is ignored.
                try
                {
                    EasyCore.LocalFileStore.Instance().DeleteFile(localPath);
                }
                catch
                {
                }

			}
            _savedFlightPlanNames = null;
        }

		/// <summary>
		/// Entry 0 of the list is "All flight plans"; saved plans start at index 1.
		/// </summary>
		private void OnEmailFlightPlans(){
			if (!StorageAvailable ())
				return;
			IEnumerable<string> files = LocalFileStore.Instance().EnumerateMatchingFiles("*.efp", "", false);
			
			_savedFlightPlanNames = new List<string>();
			
			_savedFlightPlanNames.Add ("All flight plans");
			foreach (string pathname in files) {
				_savedFlightPlanNames.Add(Path.GetFileNameWithoutExtension(pathname));
			}
			
			MultiStringSelectorViewController.MainCaption = "Email Flight Plans";
			MultiStringSelectorViewController.SectionCaption = "Saved Flight Plans";	
			MultiStringSelectorViewController.ButtonCaption = "Send";	
			MultiStringSelectorViewController.StringValues = _savedFlightPlanNames;			
			StartActivityForResult (typeof( MultiStringSelectorViewController ), (int)ActivityRequests.EmailFlightPlans);
		}
		
		/// <summary>
		/// If the first selected index is 0, every .efp file is sent and any other choices are
		/// ignored. Otherwise each chosen index above 0 is turned into a file path, and the email
		/// is started only when at least one path was found.
		/// </summary>
		private void SelectFileDialogClosedForEmail(List<int> selectedValIndexList ) {            
			if (selectedValIndexList.Count > 0)
			{
                List<string> paths = new List<string>();
                if (selectedValIndexList[0] == 0)
				{ 
					IEnumerable<string> files = LocalFileStore.Instance().EnumerateMatchingFiles("*.efp", "", false);
					EmailFlightPlans(files);
				} else  {
					if (_savedFlightPlanNames != null) {					
					    foreach( int selectedValIndex in selectedValIndexList )
					    if (selectedValIndex > 0 && selectedValIndex < _savedFlightPlanNames.Count) {                    			
						            String localPath = LocalFileStore.Instance ().FilePath (_savedFlightPlanNames [selectedValIndex] + ".efp");	
						            paths.Add(localPath);
					    }
				    }
                    if ( paths.Count > 0 ){
						EmailFlightPlans(paths);
                    }
			    }
            }
            _savedFlightPlanNames = null;
        }

		/// <summary>
		/// Builds one email with each file attached as a content URI from the app's FileProvider.
		/// The subject and body are singular when exactly one file is passed in.
		/// </summary>
		private void EmailFlightPlans( IEnumerable<string> emailFlightPlansList ){

			Intent emailIntent = new Intent (Android.Content.Intent.ActionSendMultiple);			
			string subject = "EasyCockpit flight plans";
			string body = "EasyCockpit flight plans have been attached. ";
			int count = emailFlightPlansList.Count<string> ();
			if (count == 1) {
				subject = "EasyCockpit flight plan";
				body = "EasyCockpit flight plan has been attached. ";
			}
			emailIntent.PutExtra (Android.Content.Intent.ExtraSubject, subject);
			emailIntent.PutExtra (Android.Content.Intent.ExtraText, body);
			
			List<IParcelable> list = new List<IParcelable>();
			Android.Net.Uri uri;
			foreach ( string flightPlanFile in emailFlightPlansList ) {
				// A file that cannot be turned into a URI is skipped without notice, so the email
				// carries only the files that worked.
				try	{
					Java.IO.File file = new Java.IO.File ( LocalFileStore.Instance().FilePath (flightPlanFile));
                    file.SetReadable(true, false);
                    uri= AndroidX.Core.Content.FileProvider.GetUriForFile(ApplicationContext, "com.ZenlaLin.EasyCockpit.fileprovider", file);

                    list.Add (uri);
				} catch (Exception) {
				}
			}
			if ( list.Count > 0 ){
				emailIntent.PutParcelableArrayListExtra (Android.Content.Intent.ExtraStream, list);
				// The message/rfc822 type asks Android for email apps to handle the send.
				emailIntent.SetType("message/rfc822");				
				StartActivity (emailIntent);
			}
			else {
				Alert.ShowAlert (this, "Error", "No flight plan files available to email.");
			}
		}
        



		private bool StorageAvailable(){
			// "mounted" is the state Android reports when external storage can be read and
			// written; in any other state the user is warned.
			if (Android.OS.Environment.ExternalStorageState != "mounted") {
				Alert.ShowAlert (this,"Error", "No storage available for flight plans.");
				return false;
			}
			return true;
		}


		/// <summary>
		/// Menu item IDs, matched in OnContextItemSelected.
		/// </summary>
		private enum ContextMenuIDs : int { MoveUp, Delete, MoveDown, Info }
		
		/// <summary>
		/// The menu appears only on waypoint rows: list position 0 is the header, and positions
		/// from 1 to the waypoint count are waypoints. Move Up is hidden for the first waypoint and
		/// Move Down for the last. Info appears only if the map can find the waypoint, by ID or
		/// else by name.
		/// </summary>
		public override void OnCreateContextMenu (IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
		{
			AdapterView.AdapterContextMenuInfo info = (AdapterView.AdapterContextMenuInfo )menuInfo;
			var noOfWaypoints = FlightPlan.Instance ().NoofWayPoints;
			if ( info.Position > 0 && info.Position <= noOfWaypoints) {
				if (info.Position > 1) {
					menu.Add( 0, (int)ContextMenuIDs.MoveUp, 0, "Move Up");
				}
				menu.Add( 0, (int)ContextMenuIDs.Delete, 0, "Delete");
				if (info.Position < noOfWaypoints) {
					menu.Add (0, (int)ContextMenuIDs.MoveDown, 0, "Move Down");
				}
				FlightPlanWayPoint wpInfo = FlightPlan.Instance().WayPointForIndex(info.Position-1);
				IFeature feat = Controller.Instance().Map.FindFeature ( wpInfo.ID.Length > 0 ? wpInfo.ID : wpInfo.Name, 0, 0 );
				if (feat != null) {
					menu.Add( 0, (int)ContextMenuIDs.Info, 0, "Info");
				}
			}
		}

		public override bool OnContextItemSelected(IMenuItem item)
		{
			AdapterView.AdapterContextMenuInfo info = (AdapterView.AdapterContextMenuInfo )item.MenuInfo;
			// Removes the header row's offset to get the waypoint index.
			int index = info.Position - 1;
			switch (item.ItemId)
			{
			case (int)ContextMenuIDs.MoveUp:
				FlightPlan.Instance().MoveWayPoint (index, index - 1);
				break;
			case (int)ContextMenuIDs.Delete:
				FlightPlan.Instance().DeleteWayPoint (index);
				break;
			case (int)ContextMenuIDs.MoveDown:
				FlightPlan.Instance().MoveWayPoint (index, index + 1);
				break;
			case (int)ContextMenuIDs.Info:
				FlightPlanWayPoint wpInfo = FlightPlan.Instance().WayPointForIndex(index);
				IFeature feat = Controller.Instance().Map.FindFeature ( wpInfo.ID.Length > 0 ? wpInfo.ID : wpInfo.Name, 0, 0 );
				if (feat != null) {
					WaypointDetails.Feature = feat;
					StartActivity (typeof(WaypointDetails));
				}
				break;
			}
			// The table is rebuilt after every choice, including Info.
			Reload ();
			return true;		
		}


		/// <summary>
		/// Only OK results are handled, and each is passed on with the static selection the child
		/// left behind. Cancelled results leave all state as it was.
		/// </summary>
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			if (requestCode == (int)ActivityRequests.AddWayPoint && resultCode == Result.Ok) {
				OnWayPointFinderExit(WaypointFinder.SelectedFeature);
			} else if (requestCode == (int)ActivityRequests.DeleteFlightPlan && resultCode == Result.Ok) {			
				SelectFileDialogClosedForDelete(MultiStringSelectorViewController.SelectedIndexList);
			} else if (requestCode == (int)ActivityRequests.SaveFlightPlanAs && resultCode == Result.Ok) {
                SelectFileDialogClosedForSaveAs(StringSelectorViewController.SelectedIndex);
            } else if (requestCode == (int)ActivityRequests.LoadFlightPlan && resultCode == Result.Ok) {			
				SelectFileDialogClosed(StringSelectorViewController.SelectedIndex);
			} else if (requestCode == (int)ActivityRequests.AddAbeam && resultCode == Result.Ok) {			
				OnWayPointFinderExitForAbeam(WaypointFinder.SelectedFeature);
			} else if (requestCode == (int)ActivityRequests.FlightLegChooserForABeam && resultCode == Result.Ok) {			
				OnFlightPlanLegChooserCloseForABeam(FlightPlanLegChooserDialog.SelectedIndex);
			} else if (requestCode == (int)ActivityRequests.FlightLegChooserForAirspaceIntersection && resultCode == Result.Ok) {			
				OnFlightPlanLegChooserClose(FlightPlanLegChooserDialog.SelectedIndex);
			} else if (requestCode == (int)ActivityRequests.AirspaceSelection && resultCode == Result.Ok) {			
				OnAirspaceChooserClose(AirspaceChooserDialog.SelectedIndex);
			} else if (requestCode == (int)ActivityRequests.ImportKmlKmzFlightPlan && resultCode == Result.Ok) {			
				SelectKmlKmzFileDialogClosed(StringSelectorViewController.SelectedIndex);
			} else if (requestCode == (int)ActivityRequests.EmailFlightPlans && resultCode == Result.Ok) {			
				SelectFileDialogClosedForEmail(MultiStringSelectorViewController.SelectedIndexList);
			}
		}

        /// <summary>
        /// Compares each leg's speed with the aircraft's cruise speed, using exact equality, and
        /// asks once if any leg differs. Yes sets every leg to the aircraft speed and reloads. That
        /// reload runs this check again, and it now finds no difference.
        /// </summary>
        void CheckCruiseSpeed()
        {
            bool shouldUpdateFlightplanCruiseSpeed = false;
            FlightPlan flightPlan = FlightPlan.Instance();
            if (flightPlan.NoofWayPoints < 2)
                return;
            double aircraftCruiseSpeed = Settings.GetInstance().CruiseSpeed;
            
            for (int i = 0; i < flightPlan.NoofWayPoints - 1; i++)
            {
                if (flightPlan.GetLegInfo(i).Speed != aircraftCruiseSpeed)
                {
                    shouldUpdateFlightplanCruiseSpeed = true;
                    break;
                }
            }
            if (shouldUpdateFlightplanCruiseSpeed)
            {
                Alert.ShowAlertConfirmation(this, "Cruise Speed Difference",
                           "The cruise speed for the current aircraft is different to the flight plan's cruise speed. Do you want to update the flight plan?", "Yes", "No", 
                            new System.Action(() => 
                                { for (int i = 0; i < flightPlan.NoofWayPoints - 1; i++)
                                        flightPlan.GetLegInfo(i).Speed = aircraftCruiseSpeed; Reload(); }), null);
            }
        }
	}
}
