/*
 * Builds the Android list screens for an in-flight and end-of-flight log, and refreshes the
 * in-flight one from live motion data. FlightLog lays out its rows once in GetElements, then
 * HandleMotionDataChange rewrites every row's text on each motion update. It listens for those
 * updates only between OnResume and OnPause. FlightLogElement and FlightLogDetailsElement hold
 * their text in plain strings until their views exist, so rows can be filled before the list draws
 * them. FlightLogDetails shows a stored log taken from its static FlightLogInfo, which must be
 * assigned before that activity starts.
 */
using EasyCore;
using EasyCore.Geography;
using Android.App;
using Android.OS;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using System;
using System.Linq;
using Convert = EasyCore.Convert;

// This is an end of flight report, with flight plan times set against actual times.
// It is also used in flight to show position, navstats etc.
namespace EasyCockpitAndroid
{
    /// <summary>
    /// The list order is a fixed contract: position 0 is the header row, positions 1..N are the N
    /// waypoint rows, and N+1 is the totals row. OnCreateContextMenu maps list positions to
    /// waypoints using exactly this layout.
    /// </summary>
    [Activity(Label = "Flight Log")]
    public class FlightLog : DialogViewController
    {
        /// <summary>
        /// Creates every row and stores the ones that change later in fields, then runs one refresh
        /// so the rows have values before the first motion event arrives.
        /// </summary>
        protected override List<Element> GetElements()
        {
            List<Element> elements = new List<Element>();

            // Phones get 4 nav stat slots and other devices get 6; the slot number is later passed
            // to Settings.GetNavStatDisplayItem.
            int numNavStatsElements = Settings.GetInstance().DeviceType == Settings.DeviceTypes.PHONE ? 4 : 6;
            _navStats = new StringElement[numNavStatsElements];

            // Registering the list makes a long-press on a row call OnCreateContextMenu.
            RegisterForContextMenu(FindViewById<ListView>(Resource.Id.ListView));

            // Header row; Bold is set in the initializer because it is read only once, when the
            // row's view is built.
            elements.Add(new FlightLogElement("Waypt", "Dist", "GS", "DTK", "ETE", "ETA", "Frequency") { Bold = true });
            // One blank row per waypoint, in plan order. HandleMotionDataChange fills them by the
            // same index, so the count here must match the waypoint list it walks.
            foreach (FlightPlanWayPoint wayPoint in FlightPlan.Instance().WayPoints())
            {
                _flightPlanSectionElements.Add(new FlightLogElement());
            }

            // The totals row.
            _flightPlanSectionElements.Add(new FlightLogElement());

            // After this, _flightPlanSectionElements holds N waypoint rows followed by the totals
            // row.
            elements.AddRange(_flightPlanSectionElements);

            elements.Add(new CategoryElement("Airspace Details"));
            // Three fixed airspace slots, created empty; refreshes overwrite them and never add or
            // remove rows.
            for (int airspaceIndex = 0; airspaceIndex < maxAirspaceDetailElements; airspaceIndex++)
            {
                _airspaceDetailsInfo[airspaceIndex] = new AirspaceWarningElement("", "", "", "");
                elements.Add(_airspaceDetailsInfo[airspaceIndex]);
            }

            elements.Add(new CategoryElement("Current Position"));
            // The spinner starts with one blank entry, which is also what a refresh restores when
            // no reporting points are found.
            _vfrReportingPoints = new SpinnerElement("VFR", new string[] { "" });
            _lonElement = new StringElement("Longitude");
            _latElement = new StringElement("Latitude");
            _utcElement = new StringElement("Time");
            _flightTimeElement = new StringElement("Flight Time");
            elements.Add(_vfrReportingPoints);
            elements.Add(_latElement);
            elements.Add(_lonElement);
            elements.Add(_utcElement);
            elements.Add(_flightTimeElement);

            elements.Add(new CategoryElement("Nav Stats"));

            for (int navStat = 0; navStat < _navStats.Length; navStat++)
            {
                _navStats[navStat] = new StringElement("", "");
                elements.Add(_navStats[navStat]);
            }

            // Runs the refresh directly with the current motion data so the first display is not
            // blank.
            HandleMotionDataChange(MotionData.Instance());

            return elements;
        }

        protected override void OnResume()
        {
            // Subscribing only while the screen is resumed stops refreshes of an invisible screen,
            // and the handler is removed again in OnPause.
            MotionData.Instance().NotifyEvent += HandleMotionDataChange;
            base.OnResume();
        }

        protected override void OnPause()
        {
            MotionData.Instance().NotifyEvent -= HandleMotionDataChange;
            base.OnPause();
        }

        /// <summary>
        /// Walks the waypoints with a running index and picks one of four row styles: departure
        /// (index 0), already passed (before the next waypoint), the next waypoint (live distance
        /// and ETE), and later waypoints (planned leg range over speed). The totals cover only the
        /// remaining route: they are set at the next waypoint and added to for each later one,
        /// while passed legs are ignored. After the rows, it refreshes position, nearby reporting
        /// points, nav stats and airspace slots.
        /// </summary>
        private void HandleMotionDataChange(MotionData motionData)
        {
            FlightPlan flightPlan = FlightPlan.Instance();
            Settings settings = Settings.GetInstance();
            double totalRangeUserUnits = 0;
            double totalEteSeconds = 0;
            int wayPointIndex = 0;

            foreach (FlightPlanWayPoint wayPoint in flightPlan.WayPoints())
            {
                FlightLogElement element = _flightPlanSectionElements[wayPointIndex] as FlightLogElement;

                // For waypoint 0 the argument is -1. The departure branch uses neither legInfo nor
                // magneticCourse, so that result is never shown.
                CalculateLegInfo legInfo = FlightPlan.Instance().GetCalculateLegInfo(wayPointIndex - 1);
                // Pads the course to three digits, e.g. 45 becomes "045°".
                string magneticCourse = string.Format("{0:D3}°", legInfo.MagneticCourse);

                if (wayPointIndex == 0)
                {
                    string departureTime = "";
                    DateTime startTime = flightPlan.GetFlightStartTime();
                    // DateTime.MinValue means no start time has been recorded, and the ETA cell is
                    // then left blank.
                    if (!startTime.Equals(DateTime.MinValue))
                    {
                        departureTime = String.Format("{0:D2}:{1:D2}", startTime.Hour, startTime.Minute);
                    }

                    element.Update(wayPoint.Label, "", "", "", "", departureTime, wayPoint.Frequency);
                }
                else if (wayPointIndex < flightPlan.GetNextWaypointIndex())
                {
                    // A waypoint that has been passed shows its recorded passing time, and dashes
                    // in the distance, speed, track and ETE columns.
                    string plannedWaypointPassingTime = string.Format("{0:D2}:{1:D2}", wayPoint.UTCTimeOfPassing.Hour, wayPoint.UTCTimeOfPassing.Minute);
                    element.Update(wayPoint.Label, "---", "---", "---", "---", plannedWaypointPassingTime, wayPoint.Frequency);
                }
                else if (wayPointIndex == flightPlan.GetNextWaypointIndex())
                {
                    // For the next waypoint the distance is live, from the aircraft to the
                    // waypoint, not the planned leg length. Values of 1000 or more drop the
                    // decimal: 1234.56 shows "1235" and 12.34 shows "12.3".
                    double rangeUserUnits = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, flightPlan.GetDistanceToNextWaypoint());
                    string rangeText = string.Format(rangeUserUnits >= 1000 ? "{0:F0}" : "{0:F1}", rangeUserUnits);
                    // The current ground speed is shown as measured. The taxi-speed substitution
                    // applies only to later legs.
                    string groundSpeedText = string.Format("{0:F0}", Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Speed, motionData.GroundSpeed));
                    string eteText = Utils.FormatTimeInterval(flightPlan.GetETEToNextWaypoint(), Utils.TimeResolution.HoursMinutes, true);

                    DateTime eta = Utils.CalculateETA(flightPlan.GetETEToNextWaypoint(), Utils.TimeResolution.HoursMinutes);
                    string plannedWaypointPassingTime = string.Format("{0:D2}:{1:D2}", eta.Hour, eta.Minute);
                    // Plain assignment, not addition: the totals restart from this live leg, so
                    // later legs add onto the remaining figures only.
                    totalEteSeconds = flightPlan.GetETEToNextWaypoint();
                    totalRangeUserUnits = rangeUserUnits;
                    element.Update(wayPoint.Label, rangeText, groundSpeedText, magneticCourse, eteText, plannedWaypointPassingTime, wayPoint.Frequency);
                }
                else
                {
                    // Use planned cruise speed while the aircraft is taxiing.
                    double groundSpeed = motionData.GroundSpeed >= settings.AircraftTaxiSpeed ? motionData.GroundSpeed : settings.CruiseSpeed;
                    // Later waypoints use the planned leg range from legInfo rather than a live
                    // distance.
                    double rangeUserUnits = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, legInfo.Range);
                    string rangeText = string.Format(rangeUserUnits >= 1000 ? "{0:F0}" : "{0:F1}", rangeUserUnits);
                    string groundSpeedText = string.Format("{0:F0}", Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Speed, groundSpeed));
                    // Range and speed are both in base units, so this gives seconds. groundSpeed is
                    // never below the taxi speed, or else it is the cruise speed, so it is zero
                    // only if one of those settings is zero.
                    double eteSeconds = legInfo.Range / groundSpeed;
                    // ETE is cumulative so the ETA is for reaching this waypoint. For example, 600
                    // s to the next waypoint plus a 900 s leg gives an ETA of now + 1500 s. If the
                    // next waypoint index is 0, no live leg is added and the totals start from leg
                    // 1.
                    totalEteSeconds += eteSeconds;
                    totalRangeUserUnits += rangeUserUnits;
                    string eteText = Utils.FormatTimeInterval(eteSeconds, Utils.TimeResolution.HoursMinutes, true);

                    DateTime eta = Utils.CalculateETA(totalEteSeconds, Utils.TimeResolution.HoursMinutes);
                    string plannedWaypointPassingTime = string.Format("{0:D2}:{1:D2}", eta.Hour, eta.Minute);

                    element.Update(wayPoint.Label, rangeText, groundSpeedText, magneticCourse, eteText, plannedWaypointPassingTime, wayPoint.Frequency);
                }

                ++wayPointIndex;
            }

            // After the loop the index equals the waypoint count, which is the position of the
            // totals row appended last in GetElements.
            FlightLogElement totalsElement = _flightPlanSectionElements[wayPointIndex] as FlightLogElement;
            string totalRangeText = string.Format(totalRangeUserUnits >= 1000 ? "{0:F0}" : "{0:F1}", totalRangeUserUnits);
            string totalFlightTimeText = Utils.FormatTimeInterval(totalEteSeconds, Utils.TimeResolution.HoursMinutes, true);
            totalsElement.Update("Totals", totalRangeText, "", "", totalFlightTimeText, "", "");

            _lonElement.Value = Utils.GenerateLatLonString(motionData.Position.Lon, Utils.LatLon.Longitude);
            _latElement.Value = Utils.GenerateLatLonString(motionData.Position.Lat, Utils.LatLon.Latitude);
            DateTime utcNow = DateTime.UtcNow;
            _utcElement.Value = string.Format("{0:D2}:{1:D2} UTC", utcNow.Hour, utcNow.Minute);
            _flightTimeElement.Value = Utils.FormatTimeInterval(flightPlan.GetFlightTime(), Utils.TimeResolution.HoursMinutesSeconds, false);

            // The search box reaches 50 NM of degrees on each side of the aircraft. The same
            // degree offset is applied to both longitude and latitude.
            double searchAreaHalfSizeDegrees = Convert.NauticalMilesToDegreesDistance(50);
            GeoPoint aircraftPos = motionData.Position;
            // Top-left is west and north of the aircraft (lower longitude, higher latitude);
            // bottom-right is east and south.
            GeoPoint topLeft = new GeoPoint(aircraftPos.Lon - searchAreaHalfSizeDegrees, aircraftPos.Lat + searchAreaHalfSizeDegrees);
            GeoPoint bottomRight = new GeoPoint(aircraftPos.Lon + searchAreaHalfSizeDegrees, aircraftPos.Lat - searchAreaHalfSizeDegrees);
            GeoRect geoRect = new GeoRect(topLeft, bottomRight);

            // Sorts the found features nearest first by great-circle distance from the aircraft,
            // so the cap below keeps the closest ones.
            IEnumerable<IFeature> features = Controller.Instance().Map.FeaturesByGeoRect(geoRect, true, false, false, false, false, false).OrderBy(feature =>
            {
                return AviationForumla.GreatCircleDistance(aircraftPos, new GeoPoint(feature.Lon, feature.Lat));
            });

            int vfrReportingPointIndex = 0;
            // The array is sized to the smaller of the feature count and 8, and the loop breaks at
            // 8, so writes stay in range.
            string[] vfrReportingPoints = new string[Math.Min(features.Count(), maxVFRReportingPoints)];
            foreach (IFeature feature in features)
            {
                // List the first N offroute reporting points
                if (vfrReportingPointIndex++ >= maxVFRReportingPoints)
                    break;

                // Display offroute checkpost info.
                double distance = AviationForumla.GreatCircleDistance(motionData.Position, new GeoPoint(feature.Lon, feature.Lat));
                double distanceUserUnits = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, distance);
                string distanceUserUnitsDescription = settings.DistanceUnitDescription(settings.UserDistanceUnits, true);
                string friendlyDistance = string.Format("{0:F1}{1}", distanceUserUnits, distanceUserUnitsDescription);

                // The course runs from the feature to the aircraft, so the text tells where the
                // aircraft lies relative to the point. An aircraft due north of the point gives
                // about 0° and shows "N".
                double bearing = AviationForumla.RhumbLineTrueCourse(new GeoPoint(feature.Lon, feature.Lat), aircraftPos);
                string friendlyBearing = GetBearingDescription(bearing);

                // The index was already incremented in the cap check, so the slot is index - 1.
                // The first feature passes the check with 0, the index becomes 1, and the text
                // goes to slot 0.
                vfrReportingPoints[vfrReportingPointIndex - 1] = $"{friendlyDistance} {friendlyBearing} {feature.Label}";
            }

            // An empty result restores the single blank entry instead of giving the spinner an
            // empty array.
            if (vfrReportingPoints.Length > 0)
                _vfrReportingPoints.Reload(vfrReportingPoints);
            else
                _vfrReportingPoints.Reload(new string[] { "" });

            // Each slot takes its caption and value from the item configured in settings for that
            // slot number.
            for (int navStat = 0; navStat < _navStats.Length; navStat++)
            {
                INavStatItem navStatItem = settings.GetNavStatDisplayItem(navStat);
                _navStats[navStat].Caption = navStatItem.AbbreviatedDisplayName;
                _navStats[navStat].Value = navStatItem.GetItemDisplayData(motionData, true);
            }

            // All slots are blanked first, so a slot left over from an earlier refresh is cleared
            // when fewer airspaces are detected now.
            foreach (AirspaceWarningElement element in _airspaceDetailsInfo)
            {
                element.Update("", "", "", "");
            }

            // A null list leaves every slot blank.
            var monitoredAirspaceData = AirspaceMonitor.Instance().DetectedAirspaces;
            if(monitoredAirspaceData != null)
            {
                // Takes the first entries in list order, at most three.
                for (int airspaceIndex = 0; airspaceIndex < Math.Min(monitoredAirspaceData.Count, maxAirspaceDetailElements); airspaceIndex++)
                {
                    string fromAltitude = Utils.FormatAirspaceAltitude(monitoredAirspaceData[airspaceIndex].altMin);
                    string toAltitude = Utils.FormatAirspaceAltitude(monitoredAirspaceData[airspaceIndex].altMax);

                    // The default text is horizontal range in user units. A nonzero vertical range
                    // replaces it with feet, truncated by the int cast, e.g. 350.7 becomes
                    // "350ft".
                    string distance = string.Format("{0:F1}{1}", Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, monitoredAirspaceData[airspaceIndex].rangeInMetres), Settings.GetInstance().DistanceUnitDescription(Settings.GetInstance().UserDistanceUnits, true));
                    if (monitoredAirspaceData[airspaceIndex].verticalRange != 0)
                    {
                        distance = $"{(int)monitoredAirspaceData[airspaceIndex].verticalRange}ft";
                    }

                    // INSIDE replaces the text completely, LEAVING and ENTERING add to it, and any
                    // other status leaves it unchanged.
                    switch (monitoredAirspaceData[airspaceIndex].AirspaceStatus)
                    {
                        case EasyCore.DistanceRankedAirspace.AirspaceStatusTypes.INSIDE:
                            distance = "Inside";
                            break;
                        case EasyCore.DistanceRankedAirspace.AirspaceStatusTypes.LEAVING:
                            distance += " Leaving";
                            break;
                        case EasyCore.DistanceRankedAirspace.AirspaceStatusTypes.ENTERING:
                            distance += " Entering";
                            break;
                    }

                    // Vertical bounds show as "lower--upper" using the formatted minimum and
                    // maximum altitudes.
                    _airspaceDetailsInfo[airspaceIndex].Update(monitoredAirspaceData[airspaceIndex].name, string.Format("{0}--{1}", fromAltitude, toAltitude), monitoredAirspaceData[airspaceIndex].freq, distance);
                }
            }
        }

        /// <summary>
        /// Long-pressing a waypoint row opens its details directly; no menu items are added. List
        /// position p maps to waypoint p - 1 because the header occupies position 0, and the
        /// header, totals and later rows are ignored. The waypoint is looked up by ID, or by name
        /// if the ID is empty, and nothing happens if no feature is found.
        /// </summary>
        public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
            AdapterView.AdapterContextMenuInfo info = (AdapterView.AdapterContextMenuInfo)menuInfo;
            int wayPointCount = FlightPlan.Instance().NoofWayPoints;
            if (info.Position > 0 && info.Position <= wayPointCount)
            {
                FlightPlanWayPoint wayPoint = FlightPlan.Instance().WayPointForIndex(info.Position - 1);
                IFeature wayPointFeature = Controller.Instance().Map.FindFeature(wayPoint.ID.Length > 0 ? wayPoint.ID : wayPoint.Name, 0, 0);

                if (wayPointFeature != null)
                {
                    WaypointDetails.Feature = wayPointFeature;
                    StartActivity(typeof(WaypointDetails));
                }
            }
        }

        /// <summary>
        /// Splits the circle into 32 sectors of 11.25°. Every point except N takes two neighbouring
        /// sectors, so each of the 16 compass points is centred on its heading. For example, 10° is
        /// index 0 ("N"), 12° is index 1 ("NNE") and 350° is index 31 ("N"). Index 32 (360°) and
        /// anything below -11.25° fall outside 0..31 and return a single space; the cast truncates
        /// toward zero, so -5° gives index 0.
        /// </summary>
        private string GetBearingDescription(double bearing)
        {
            int index = (int)(bearing / 11.25);
            string[] directions = new string[] {"N", "NNE", "NNE", "NE", "NE", "ENE", "ENE", "E", "E", "ESE", "ESE", "SE", "SE", "SSE", "SSE",
                                    "S", "S", "SSW", "SSW", "SW", "SW", "WSW", "WSW", "W", "W", "WNW", "WNW", "NW", "NW", "NNW", "NNW", "N", "N"};

            if (index >= 0 && index < 32)
                return directions[index];

            return " ";
        }
        
        /// <summary>
        /// Waypoint rows in plan order, then the totals row; filled once in GetElements and indexed
        /// by waypoint number on every refresh.
        /// </summary>
        private List<Element> _flightPlanSectionElements = new List<Element>();
        private SpinnerElement _vfrReportingPoints;
        private StringElement _lonElement;
        private StringElement _latElement;
        private StringElement _utcElement;
        private StringElement _flightTimeElement;
        /// <summary>
        /// Sized in GetElements by device type: 4 on phones, otherwise 6.
        /// </summary>
        private StringElement[] _navStats;
        /// <summary>
        /// Fixed at three slots, created in GetElements and rewritten on each refresh.
        /// </summary>
        private AirspaceWarningElement[] _airspaceDetailsInfo = new AirspaceWarningElement[maxAirspaceDetailElements];

        /// <summary>
        /// Limit on reporting points listed in the spinner, nearest first.
        /// </summary>
        private const int maxVFRReportingPoints = 8;
        private const int maxAirspaceDetailElements = 3;
    }

    // Custom element used to show the flight log
    public class FlightLogElement : Element
    {
        /// <summary>
        /// All seven columns start as empty strings and are expected to be filled later through
        /// Update.
        /// </summary>
        public FlightLogElement():base(Resource.Layout.FlightLogElementLayout)
        {
        }

        /// <summary>
        /// The values are kept in the buffer fields until InitView copies them into the views.
        /// </summary>
        public FlightLogElement(string label, string distance, string groundspeed, string desiredtrack, string ete, string eta, string frequency) : base(Resource.Layout.FlightLogElementLayout)
        {
            _initialLabel = label;
            _initialDistance = distance;
            _initialGroundSpeed = groundspeed;
            _initialDesiredTrack = desiredtrack;
            _initialEte = ete;
            _initialEta = eta;
            _initialFrequency = frequency;
        }

        /// <summary>
        /// Each property either writes to its TextView or, before InitView has run, to the buffer,
        /// so Update is valid at any time.
        /// </summary>
        public void Update(string label, string distance, string groundspeed, string desiredtrack, string ete, string eta, string frequency)
        {
            Label = label;
            Distance = distance;
            GroundSpeed = groundspeed;
            DesiredTrack = desiredtrack;
            ETE = ete;
            ETA = eta;
            Frequency = frequency;
        }

        /// <summary>
        /// Always reports selectable; assignments are ignored.
        /// </summary>
        public override bool Selectable
        {
            get
            {
                return true;
            }
            set
            {
            }
        }

        /// <summary>
        /// Read only inside InitView, so it must be set before the view is built; setting it later
        /// has no effect.
        /// </summary>
        public bool Bold { get; set; }

        /// <summary>
        /// Binds the seven TextViews and copies the buffered strings into them. From then on the
        /// properties read and write the views, not the buffers.
        /// </summary>
        protected override void InitView()
        {
            _labelTextView = _view.FindViewById<TextView>(Resource.Id.sectionelement_label);
            _distanceTextView = _view.FindViewById<TextView>(Resource.Id.sectionelement_distance);
            _groundSpeedTextView = _view.FindViewById<TextView>(Resource.Id.sectionelement_groundspeed);
            _desiredTrackTextView = _view.FindViewById<TextView>(Resource.Id.sectionelement_desiredtrack);
            _eteTextView = _view.FindViewById<TextView>(Resource.Id.sectionelement_ete);
            _etaTextView = _view.FindViewById<TextView>(Resource.Id.sectionelement_eta);
            _frequencyTextView = _view.FindViewById<TextView>(Resource.Id.sectionelement_frequency);

            _labelTextView.Text = _initialLabel;
            _distanceTextView.Text = _initialDistance;
            _groundSpeedTextView.Text = _initialGroundSpeed;
            _desiredTrackTextView.Text = _initialDesiredTrack;
            _eteTextView.Text = _initialEte;
            _etaTextView.Text = _initialEta;
            _frequencyTextView.Text = _initialFrequency;

            // Set frequency to be visible on non-phones.
            var displayMetrics = _view.Resources.DisplayMetrics;
            // Converts the width from pixels to density-independent units. For example, 1080 px at
            // density 2.75 is about 393 and shows the frequency, while 1080 px at density 3.0 is
            // 360 and leaves the layout's default visibility.
            double deviceWidth = displayMetrics.WidthPixels / displayMetrics.Density;
            if (deviceWidth > 390)
            {
                _frequencyTextView.Visibility = ViewStates.Visible;
            }

            // Only rows built with Bold set, such as the header, get bold text in every column.
            if (Bold == true)
            {
                _labelTextView.SetTypeface(null, TypefaceStyle.Bold);
                _distanceTextView.SetTypeface(null, TypefaceStyle.Bold);
                _groundSpeedTextView.SetTypeface(null, TypefaceStyle.Bold);
                _desiredTrackTextView.SetTypeface(null, TypefaceStyle.Bold);
                _eteTextView.SetTypeface(null, TypefaceStyle.Bold);
                _etaTextView.SetTypeface(null, TypefaceStyle.Bold);
                _frequencyTextView.SetTypeface(null, TypefaceStyle.Bold);
            }
        }

        /// <summary>
        /// Before InitView the value lives in the buffer field, and afterwards in the TextView. The
        /// other six column properties below follow the same pattern.
        /// </summary>
        public string Label
        {
            get
            {
                return _labelTextView == null ? _initialLabel : _labelTextView.Text;
            }
            set
            {
                if (_labelTextView != null)
                {
                    _labelTextView.Text = value;
                }
                else
                {
                    _initialLabel = value;
                }
            }
        }

        public string Distance
        {
            get
            {
                return _distanceTextView == null ? _initialDistance : _distanceTextView.Text;
            }
            set
            {
                if (_distanceTextView != null)
                {
                    _distanceTextView.Text = value;
                }
                else
                {
                    _initialDistance = value;
                }
            }
        }

        public string GroundSpeed
        {
            get
            {
                return _groundSpeedTextView == null ? _initialGroundSpeed : _groundSpeedTextView.Text;
            }
            set
            {
                if (_groundSpeedTextView != null)
                {
                    _groundSpeedTextView.Text = value;
                }
                else
                {
                    _initialGroundSpeed = value;
                }
            }
        }

        public string DesiredTrack
        {
            get
            {
                return _desiredTrackTextView == null ? _initialDesiredTrack : _desiredTrackTextView.Text;
            }
            set
            {
                if (_desiredTrackTextView != null)
                {
                    _desiredTrackTextView.Text = value;
                }
                else
                {
                    _initialDesiredTrack = value;
                }
            }
        }

        public string ETE
        {
            get
            {
                return _eteTextView == null ? _initialEte : _eteTextView.Text;
            }
            set
            {
                if (_eteTextView != null)
                {
                    _eteTextView.Text = value;
                }
                else
                {
                    _initialEte = value;
                }
            }
        }

        public string ETA
        {
            get
            {
                return _etaTextView == null ? _initialEta : _etaTextView.Text;
            }
            set
            {
                if (_etaTextView != null)
                {
                    _etaTextView.Text = value;
                }
                else
                {
                    _initialEta = value;
                }
            }
        }

        public string Frequency
        {
            get
            {
                return _frequencyTextView == null ? _initialFrequency : _frequencyTextView.Text;
            }
            set
            {
                if (_frequencyTextView != null)
                {
                    _frequencyTextView.Text = value;
                }
                else
                {
                    _initialFrequency = value;
                }
            }
        }

        /// <summary>
        /// Saves only when a view exists, reading the current values through the properties. Each
        /// key combines a column prefix with the row id so rows do not overwrite one another.
        /// </summary>
        public override void SaveInstanceState(Bundle savedInstanceState, int id)
        {
            if (_view != null)
            {
                savedInstanceState.PutCharSequence(GenerateBundleKey(LabelBundleKeyPrefix, id), Label);
                savedInstanceState.PutCharSequence(GenerateBundleKey(DistanceBundleKeyPrefix, id), Distance);
                savedInstanceState.PutCharSequence(GenerateBundleKey(GroundSpeedBundleKeyPrefix, id), GroundSpeed);
                savedInstanceState.PutCharSequence(GenerateBundleKey(DesiredTrackBundleKeyPrefix, id), DesiredTrack);
                savedInstanceState.PutCharSequence(GenerateBundleKey(ETEBundleKeyPrefix, id), ETE);
                savedInstanceState.PutCharSequence(GenerateBundleKey(ETABundleKeyPrefix, id), ETA);
                savedInstanceState.PutCharSequence(GenerateBundleKey(FrequencBundleKeyPrefix, id), Frequency);
            }
        }

        /// <summary>
        /// Writes restored values into the buffers only, so they appear when InitView next runs.
        /// Keys that are missing leave the current buffer value in place.
        /// </summary>
        public override void RestoreInstanceState(Bundle savedInstanceState, int id)
        {
            var saved = savedInstanceState.GetCharSequence(GenerateBundleKey(LabelBundleKeyPrefix, id));
            if (saved != null)
            {
                _initialLabel = saved;
            }

            saved = savedInstanceState.GetCharSequence(GenerateBundleKey(DistanceBundleKeyPrefix, id));
            if (saved != null)
            {
                _initialDistance = saved;
            }

            saved = savedInstanceState.GetCharSequence(GenerateBundleKey(GroundSpeedBundleKeyPrefix, id));
            if (saved != null)
            {
                _initialGroundSpeed = saved;
            }

            saved = savedInstanceState.GetCharSequence(GenerateBundleKey(DesiredTrackBundleKeyPrefix, id));
            if (saved != null)
            {
                _initialDesiredTrack = saved;
            }

            saved = savedInstanceState.GetCharSequence(GenerateBundleKey(ETEBundleKeyPrefix, id));
            if (saved != null)
            {
                _initialEte = saved;
            }

            saved = savedInstanceState.GetCharSequence(GenerateBundleKey(ETABundleKeyPrefix, id));
            if (saved != null)
            {
                _initialEta = saved;
            }

            saved = savedInstanceState.GetCharSequence(GenerateBundleKey(FrequencBundleKeyPrefix, id));
            if (saved != null)
            {
                _initialFrequency = saved;
            }
        }

        /// <summary>
        /// Buffers holding column text before the view exists, and the source of the initial text
        /// in InitView.
        /// </summary>
        private string _initialLabel = "";
        private string _initialDistance = "";
        private string _initialGroundSpeed = "";
        private string _initialDesiredTrack = "";
        private string _initialEte = "";
        private string _initialEta = "";
        private string _initialFrequency = "";

        /// <summary>
        /// Null until InitView runs; that null check is what switches each property between buffer
        /// and view.
        /// </summary>
        private TextView _labelTextView;
        private TextView _distanceTextView;
        private TextView _groundSpeedTextView;
        private TextView _desiredTrackTextView;
        private TextView _eteTextView;
        private TextView _etaTextView;
        private TextView _frequencyTextView;

        /// <summary>
        /// Column key prefixes; a row id is added to each when building bundle keys.
        /// </summary>
        private const string LabelBundleKeyPrefix = "FlightLogElement-Label";
        private const string DistanceBundleKeyPrefix = "FlightLogElement-Distance";
        private const string GroundSpeedBundleKeyPrefix = "FlightLogElement-GroundSpeed";
        private const string DesiredTrackBundleKeyPrefix = "FlightLogElement-DesiredTrack";
        private const string ETEBundleKeyPrefix = "FlightLogElement-ETE";
        private const string ETABundleKeyPrefix = "FlightLogElement-ETA";
        private const string FrequencBundleKeyPrefix = "FlightLogElement-Frequency";
    }

    /// <summary>
    /// A four-column airspace row. The constructor's values map by position to name, vertical
    /// bounds, frequency and distance.
    /// </summary>
    public class AirspaceWarningElement : MultiTextFieldsElement
    {
        public AirspaceWarningElement(params string[] initialValues) : base(Resource.Layout.AirspaceWarningElementLayout, new int[] { Resource.Id.AirspaceWarningName, Resource.Id.AirspaceWarningVert, Resource.Id.AirspaceWarningFreq, Resource.Id.AirspaceWarningDist }, initialValues)
        {
        }

        /// <summary>
        /// Sets each column by its view id, in the same order the constructor uses.
        /// </summary>
        public void Update(string name, string verticalBounds, string frequency, string distance)
        {
            SetField(Resource.Id.AirspaceWarningName, name);
            SetField(Resource.Id.AirspaceWarningVert, verticalBounds);
            SetField(Resource.Id.AirspaceWarningFreq, frequency);
            SetField(Resource.Id.AirspaceWarningDist, distance);
        }
    }

    /// <summary>
    /// Shows a stored log's summary. The static FlightLogInfo must be assigned before the activity
    /// starts, because GetElements reads it straight away.
    /// </summary>
    [Activity(Label = "Flight Log Details")]
    public class FlightLogDetails : DialogViewController
    {
        protected override List<Element> GetElements()
        {
            // The title is the log's filename, with "(SIM)" added for SymModeFlight, "(SYS)" for
            // LegacyTrack, and nothing for any other source.
            Title = "Flight Log : " + FlightLogInfo.Filename;
            List<Element> elements = new List<Element>();

            if (FlightLogInfo.FlightLogFileSource == FlightLogFileSource.SymModeFlight)
            {
                Title += " (SIM)";
            }
            else if (FlightLogInfo.FlightLogFileSource == FlightLogFileSource.LegacyTrack)
            {
                Title += " (SYS)";
            }

            // DateTime.MinValue means no valid time was recorded, and the row shows "Not valid".
            // Other times use DateTime.ToString with the current culture.
            if (!FlightLogInfo.FlightStartTime.Equals(DateTime.MinValue))
            {
                elements.Add(new FlightLogDetailsElement("Start Time", FlightLogInfo.FlightStartTime.ToString()));
            }
            else
            {
                elements.Add(new FlightLogDetailsElement("Start Time", "Not valid"));
            }
            elements.Add(new FlightLogDetailsElement("Departure Airfield", FlightLogInfo.DepartureAirfield));

            if (!FlightLogInfo.FlightEndTime.Equals(DateTime.MinValue))
            {
                elements.Add(new FlightLogDetailsElement("End Time", FlightLogInfo.FlightEndTime.ToString()));
            }
            else
            {
                elements.Add(new FlightLogDetailsElement("End Time", "Not valid"));
            }
            elements.Add(new FlightLogDetailsElement("Arrival Airfield", FlightLogInfo.ArrivalAirfield));

            elements.Add(new FlightLogDetailsElement("Flight Time", Utils.FormatTimeInterval(FlightLogInfo.FlightTime, Utils.TimeResolution.HoursMinutesSeconds, false)));

            // A row with the track count comes first, then one row per track name with an empty
            // caption.
            elements.Add(new FlightLogDetailsElement("Recorded Tracks", FlightLogInfo.RecordedTrackNames.Count.ToString()));
            foreach(var trackName in FlightLogInfo.RecordedTrackNames)
            {
                elements.Add(new FlightLogDetailsElement("", $"Track File: {trackName}"));
            }

            return elements;
        }

        /// <summary>
        /// Static and shared, so the caller sets it before starting this activity.
        /// </summary>
        public static FlightLogInfo FlightLogInfo;
    }

    /// <summary>
    /// A two-column caption and value row. Its text is fixed at construction, with no setters, and
    /// copied into the views in InitView.
    /// </summary>
    public class FlightLogDetailsElement : Element
    {
        public FlightLogDetailsElement(string caption, string value) : base(Resource.Layout.FlightLogDetailsElementLayout)
        {
            _initialCaption = caption;
            _initialValue = value;
        }

        protected override void InitView()
        {
            _captionTextView = _view.FindViewById<TextView>(Resource.Id.flightlogdetails_caption);
            _valueTextView = _view.FindViewById<TextView>(Resource.Id.flightlogdetails_value);
            _captionTextView.Text = _initialCaption;
            _valueTextView.Text = _initialValue;
        }

        public FlightLogInfo FlightLogInfo;

        private string _initialCaption = "";
        private string _initialValue = "";

        /// <summary>
        /// Null until InitView finds them in the inflated layout.
        /// </summary>
        private TextView _captionTextView;
        private TextView _valueTextView;
    }
}
