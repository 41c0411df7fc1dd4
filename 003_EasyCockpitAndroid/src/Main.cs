/*
 * Runs the app's main map screen. It wires the toolbar and map controls, runs a one-second timer
 * on the UI thread, and turns map taps and child-screen results into flight plan, waypoint and pan
 * changes. Child screens are started with request codes from ActivityRequests. They return their
 * choices through static properties on their own classes, which OnActivityResult reads. The shared
 * Settings singleton carries range, display mode, pan and rubber-band state between the handlers,
 * the timer and UpdateUI, which redraws the map and sets button visibility from that state.
 * Settings, the last position and fuel on board are stored in the app's private shared preferences
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Database;
using Android.Database.Sqlite;
using Android.Widget;
using Android.Graphics;
using Android.Content.PM;

using EasyCore;
using System.Globalization;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// Launcher activity with no title bar; it also receives single and double taps from the map
    /// view as its IMapNotifications listener.
    /// </summary>
    [Activity(Label = "EasyCockpit", MainLauncher = true, Icon = "@drawable/icon", Theme = "@android:style/Theme.NoTitleBar")]
    public class Main : Activity, IMapNotifications
    {
        /// <summary>
        /// HandleTimer reports no GPS data once the newest GPS signal is this many seconds old or
        /// older, for example 5.0 s or 7.2 s but not 4.9 s.
        /// </summary>
        public const double maxAcceptableGPSSignalAgeInSeconds = 5.0;
        /// <summary>
        /// HandleTimer reports no fix when the reported horizontal accuracy is at or above this
        /// threshold, so a smaller accuracy value counts as a better fix.
        /// </summary>
        public const double maxAcceptableGPSHorizontalAccuracy = 30.0;
		
        private MapView _mapView;
        private Button _exitPanButton;
        private Button _undoRubberBandEditButton;
        private Button _acceptRubberBandEditButton;
        private Button _increaseRange;
        private Button _decreaseRange;
        private ImageButton _toggleNorthUpTrackUp;
        private NavStatsUIManager _navStatsUIManager;
        private RangeGPSIndicatorsUIManager _rangeGPSIndicatorsUIManager;
        private WarningsUIManager _warningsUIManager;
        private AirspaceWarningsUIManager _airspaceWarningsUIManager;
        private RadarSatLabelManager _radarSatLabelManager;
        /// <summary>
        /// Static, so it survives the activity being recreated; OnCreate creates and runs it at
        /// most once per process, and only while the subscription is unexpired.
        /// </summary>
        private static RadarSatelliteBackgroundDownloader _radarSatelliteBackgroundDownloader;
        /// <summary>
        /// Fires on a thread-pool thread; the callback hops to the UI thread before doing any work,
        /// and OnDestroy disposes it.
        /// </summary>
        private System.Threading.Timer _timer;
        /// <summary>
        /// Starts as default(DateTime), so the first timer tick is more than five minutes past it
        /// and saves at once.
        /// </summary>
        private DateTime _lastRecordedPositionFuelSaveTime;
        /// <summary>
        /// Set in OnResume and cleared in OnPause; the map view reads it through the MapUIVisible
        /// delegate to tell whether the screen is showing.
        /// </summary>
        bool _visibleAndActiveActivity = false;
        /// <summary>
        /// Indexed by Settings.VectorScaleIncrement in HandleTimer, so that setting must stay in
        /// the range 0 to 4.
        /// </summary>
        float[] _userVectorScaleFactor = new float[] { 1.0f, 1.3f, 1.6f, 1.9f, 2.2f };
        /// <summary>
        /// These flags are static, so the subscription alert, the simulation prompt and the events
        /// check each happen once per process, not again when the activity is recreated, for
        /// example on rotation.
        /// </summary>
        static bool _subscriptionWarningDisplayed = false;
        static bool _simModeWarningDisplayed = false;
        static bool _newUpdatedEventsChecksDone = false;
        /// <summary>
        /// Holds a new user waypoint while the leg chooser screen is open, so that
        /// HandleFlightPlanLegChooser can insert it when the result comes back.
        /// </summary>
        FlightPlanWayPoint _flightPlanWayPoint;
        /// <summary>
        /// Holds the most recent events request; a new check replaces it.
        /// </summary>
        EventsData _eventsData;
        /// <summary>
        /// Key suffixes that SaveSettings removes under the AircraftSettings;name; prefix when the
        /// aircraft named in a stored key is no longer in the aircraft list.
        /// </summary>
        static string[] _aircraftSettingsKeyNameSuffixes = new string[] { 
             "AircraftRegistration", "AircraftType", "AircraftGlideRatio", "AircraftTaxiSpeed", "AircraftTaxiConsumption", "AircraftClimbConsumption",
			    "AircraftCruiseConsumption", "AircraftDescentConsumption", "FuelDensity", "FuelOnboard", "CruiseSpeed", "ClimbSpeed", "DescentSpeed", "SwitchFuelTankPeriod"};


        /// <summary>
        /// Request codes passed to StartActivityForResult; OnActivityResult matches on them, so
        /// each value must stay unique.
        /// </summary>
        enum ActivityRequests
        {
            MoveTo = 100,
            DirecTo = 101,
            Settings = 102,
            ViewSettings = 103,
            FeatureListMenu = 104,
            CreateUserWaypoint = 105,
            FlightPlanLegChooser = 106,
            DirectToNextWaypointChooser = 107,
            RubberBandPointChooser = 108,
            FlightPlan = 109,
        }

        /// <summary>
        /// Builds the screen, sets up the managers and the timer, then shows the subscription alert
        /// and the simulation prompt when they apply.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Sets up the SQLitePCL provider; it has to run before any SQLitePCL database call.
            SQLitePCL.Batteries_V2.Init();

            // The app-wide init runs once per process, so recreating the activity does not repeat
            // it.
            if (!EasyCockpitApp.InitDone)
            {
                EasyCockpitApp.Init(this);
            }

            SetContentView(Resource.Layout.Main);

            // This list is used only to count the toolbar buttons and to resize them; the click
            // handlers below are wired one by one.
            int[] buttons = new int[]
            {
                Resource.Id.SettingsButton,
                Resource.Id.LayersButton,
                Resource.Id.FlightPlanButton,
                Resource.Id.FlightLogButton,
                Resource.Id.DirectToButton,
                Resource.Id.MoveToButton,
                Resource.Id.RMINeedlesButton,
                Resource.Id.WeatherButton,
                Resource.Id.ScratchPadButton,
            };

            FindViewById<ImageButton>(Resource.Id.SettingsButton).Click += SettingsClick;
            FindViewById<ImageButton>(Resource.Id.LayersButton).Click += LayersClick;
            FindViewById<ImageButton>(Resource.Id.FlightPlanButton).Click += FlightPlanClick;
            FindViewById<ImageButton>(Resource.Id.FlightLogButton).Click += FlightLogClick;
            FindViewById<ImageButton>(Resource.Id.DirectToButton).Click += DirectToClick;
            FindViewById<ImageButton>(Resource.Id.MoveToButton).Click += MoveToClick;
            FindViewById<ImageButton>(Resource.Id.RMINeedlesButton).Click += RMINeedlesClick;
            FindViewById<ImageButton>(Resource.Id.WeatherButton).Click += WeatherClick;
            FindViewById<ImageButton>(Resource.Id.ScratchPadButton).Click += ScratchPadClick;

            // The settings button's layout width is taken as the default width of every toolbar
            // button.
            int buttonSize = FindViewById<ImageButton>(Resource.Id.SettingsButton).LayoutParameters.Width;
            int defaultTotalSize = buttonSize * buttons.Length;
            int adjustPerButton = 0;
            DisplayMetrics metrics = Resources.DisplayMetrics;
            if (metrics.WidthPixels > defaultTotalSize)
            {
                // Spreads spare screen width evenly, capped so that no button more than doubles in
                // width. Example: 9 buttons of 100 px make 900 px; on a 1080 px screen each button
                // gains 180 / 9 = 20 px and becomes 120 px wide.
                adjustPerButton = Math.Min((metrics.WidthPixels - defaultTotalSize) / buttons.Length, buttonSize);
            }

            foreach (int buttonResourceID in buttons)
            {
                ViewGroup.MarginLayoutParams p = (ViewGroup.MarginLayoutParams)FindViewById<ImageButton>(buttonResourceID).LayoutParameters;
                // Margins are zeroed so the summed widths alone decide whether the row fits the
                // screen.
                p.SetMargins(0, 0, 0, 0);
                p.Width = buttonSize + adjustPerButton;
            }

            _mapView = FindViewById<MapView>(Resource.Id.MapViewWidget);

            // Passes the method as a delegate, so the map view reads the current visibility each
            // time rather than a copy taken now.
            _mapView.SetMapViewVisibility(MapUIVisible);
            _mapView.MapNotificationListener = this;
            _navStatsUIManager = new NavStatsUIManager(this);
            _rangeGPSIndicatorsUIManager = new RangeGPSIndicatorsUIManager(this);
            _warningsUIManager = new WarningsUIManager(this);
            _airspaceWarningsUIManager = new AirspaceWarningsUIManager(this);
            _radarSatLabelManager = new RadarSatLabelManager(this);

            // Routes the warnings singleton's output to this screen's warnings manager.
            Warnings.Instance().WarningUI = _warningsUIManager;

            Settings settings = Settings.GetInstance();

			// Longest side in density-independent pixels; 590 or more counts as a tablet, anything
			// smaller as a phone.
			int longestSideDp = (int)(Math.Max(metrics.HeightPixels, metrics.WidthPixels) / metrics.Density);
			// Example: a 1920 px long side at density 3.0 is 640 dp, so the device counts as a
			// tablet.
			settings.DeviceType = longestSideDp >= 590 ? Settings.DeviceTypes.TABLET : Settings.DeviceTypes.PHONE;

            _exitPanButton = FindViewById<Button>(Resource.Id.ExitPanButton);
            _exitPanButton.Click += ExitPanButtonClick;

            _undoRubberBandEditButton = FindViewById<Button>(Resource.Id.UndoRubberBandEditButton);
            // Undo and accept share one handler, which tells them apart by comparing the sender
            // with the accept button.
            _undoRubberBandEditButton.Click += RubberBandEditButtonClick;

            _acceptRubberBandEditButton = FindViewById<Button>(Resource.Id.AcceptRubberBandEditButton);
            _acceptRubberBandEditButton.Click += RubberBandEditButtonClick;

            _increaseRange = FindViewById<Button>(Resource.Id.RangeUp);
            // An alpha of 192 out of 255 leaves the range buttons about three quarters opaque over
            // the map.
            _increaseRange.Background.SetAlpha(192);
            _increaseRange.Visibility = settings.DisplayRangeButtons == true ? ViewStates.Visible : ViewStates.Invisible;
            _increaseRange.Click += IncreaseRangeClick;

            _decreaseRange = FindViewById<Button>(Resource.Id.RangeDown);
            _decreaseRange.Background.SetAlpha(192);
            _decreaseRange.Visibility = settings.DisplayRangeButtons == true ? ViewStates.Visible : ViewStates.Invisible;
            _decreaseRange.Click += DecreaseRangeClick;

            _toggleNorthUpTrackUp = FindViewById<ImageButton>(Resource.Id.CompassRose);
            if (settings.CurrentDisplayMode == Settings.DisplayMode.TRACK_UP)
            {
                _toggleNorthUpTrackUp.SetImageResource(Resource.Drawable.TrackUpBackground);
            }
            else
            {
                _toggleNorthUpTrackUp.SetImageResource(Resource.Drawable.NorthUpBackground);
            }

            _toggleNorthUpTrackUp.Click += ToggleNorthUpTrackUpClick;

            BorderedTextView rangeTextView = FindViewById<BorderedTextView>(Resource.Id.RangeLabel);
            rangeTextView.Click += RangeClick;

            // Seeds the GPS provider with the last stored position, so the map has a starting
            // point before the first fix.
            GPSDataProvider.Instance().Init(this, settings.LastRecordedLon, settings.LastRecordedLat);

            // First tick after 50 ms, then one every 1000 ms; RunOnUiThread is needed because
            // HandleTimer touches views.
            _timer = new System.Threading.Timer((o) =>
            {
                RunOnUiThread(() => HandleTimer());
            }, null, 50, 1000);

            DateTime expiryDate = EasyCore.Settings.GetInstance().SubscriptionExpiryDate;
            // DateTime.MinValue means no expiry date is stored, so every subscription check is
            // skipped.
            if (expiryDate != DateTime.MinValue)
            {
                // Negative once the expiry date has passed; TimeSpan.Days truncates toward zero,
                // so 59.9 days left gives 59 and 10.5 days overdue gives -10.
                TimeSpan expiredTime = expiryDate - DateTime.Now;
                if (expiryDate < DateTime.Now && !_subscriptionWarningDisplayed)
                {
                    DateTime graceExpiryDate = GetGraceExpiryDate();
                    // Days since the stored grace start date. With no ged key the start is
                    // DateTime.MinValue, which makes this count far larger than 365.
                    int graceDayCount = (DateTime.Now - graceExpiryDate).Days;

                    // A grace period applies only when the subscription expired fewer than 30 days
                    // ago and the grace start either lies more than a year back, which starts a
                    // new grace period, or is at most 4 days old. Example: a grace start stored 2
                    // days ago shows 4 - 2 = 2 days left.
                    if (expiredTime.Days > -30 && (graceDayCount > 365 || graceDayCount <= 4))
                    {
                        int graceDaysUsed = graceDayCount;
                        if (graceDayCount > 365)
                        {
                            // Stores today as the new grace start date, so later launches count
                            // their grace days from now.
                            SetGraceExpiryDate(DateTime.Now);
                            graceDaysUsed = 3;
                        }
                        Alert.ShowAlert(this, "Warning", String.Format("Your EasyCockpit subscription has expired. You have {0} grace days left. Contact Contoso Aero to renew.", 4 - graceDaysUsed));
                        _subscriptionWarningDisplayed = true;
                        _mapView.EnableSubscriptionExpiryGracePeriod();
                    }
                    else
                    {
                        // Shown when expiry was 30 or more days ago, or when a grace period
                        // started between 5 and 365 days ago; grace mode is not enabled on the
                        // map.
                        Alert.ShowAlert(this, "Warning", "Your EasyCockpit subscription has expired. Contact Contoso Aero to renew.");
                        _subscriptionWarningDisplayed = true;
                    }
                }
                else if (expiredTime.Days < 60 && !_subscriptionWarningDisplayed)
                {
                    // Shown while the subscription is unexpired with fewer than 60 whole days
                    // left, for example 59.
                    Alert.ShowAlert(this, "Warning", "Your EasyCockpit subscription will expire in " + expiredTime.Days + " days. Contact Contoso Aero to renew.");
                    _subscriptionWarningDisplayed = true;
                }
            }

            //	give people the changce to understant what sim mode means
            if (settings.SimulationMode && !_simModeWarningDisplayed)
            {
                string promptMessage = "To run the demo flight plan, select Demo.";
                promptMessage += "\nTo run a user flight plan, select User. You will need to load a flight plan.";
                promptMessage += "\nTo exit simulation, select Cancel SIM. (You can re-enable SIM mode at any time by tap on Settings and then GPS).";
                // Demo sets CreateDemoPlanRequest so other code can build the demo plan, Cancel
                // SIM turns simulation off, and User opens the flight plan screen to load a plan
                // to fly.
                Alert.ShowFunctionSelection(this, "Running in Simulation Mode", promptMessage, "Demo", "Cancel SIM", "User",
                    () =>
                    {
                        Settings.GetInstance().CurrentSimulationType = Settings.SimulationType.FLY_DEMO_FLIGHTPLAN;
                        Settings.GetInstance().CreateDemoPlanRequest = true;
                    },
                    () =>
                    {
                        Settings.GetInstance().SimulationMode = false;
                    },
                    () =>
                    {
                        Settings.GetInstance().CurrentSimulationType = Settings.SimulationType.FLY_USER_FLIGHTPLAN;
                        StartActivity(typeof(FlightPlanDialog));
                    });
                _simModeWarningDisplayed = true;
            }

            // Background radar and satellite downloads run only while the subscription is
            // unexpired; a missing expiry date (MinValue) never passes this test.
            if (expiryDate > DateTime.Now && _radarSatelliteBackgroundDownloader == null)
            {
                _radarSatelliteBackgroundDownloader = new RadarSatelliteBackgroundDownloader();
                _radarSatelliteBackgroundDownloader.Run();
			}
		}

        /// <summary>
        /// Picks the first entry, in array order, that is more than 0.5 above the current range.
        /// With an ascending list such as 5, 10, 20 and a current range of 10, it chooses 20. If no
        /// entry qualifies, the range stays as it is and the UI is still refreshed.
        /// </summary>
        private void IncreaseRangeClick(object sender, EventArgs e)
        {
            Settings s = Settings.GetInstance();
            double[] values = EasyCore.Settings.GetInstance().PossibleRangeSelections();
            double currentRange = s.DisplayRange;
            for (int n = 0; n < values.Length; n++)
            {
                // The 0.5 margin keeps a range that is already equal or almost equal to an entry
                // from being chosen again.
                if (values[n] - currentRange > 0.5)
                {
                    s.DisplayRange = values[n];
                    break;
                }
            }
            UpdateUI();
        }

        /// <summary>
        /// Mirror of IncreaseRangeClick: it scans from the end for the first entry more than 0.5
        /// below the current range, so with 5, 10, 20 and a current range of 10 it chooses 5.
        /// </summary>
        private void DecreaseRangeClick(object sender, EventArgs e)
        {
            Settings s = Settings.GetInstance();
            double[] values = EasyCore.Settings.GetInstance().PossibleRangeSelections();
            double currentRange = s.DisplayRange;
            for (int n = values.Length - 1; n >= 0; n--)
            {
                if (currentRange - values[n] > 0.5)
                {
                    s.DisplayRange = values[n];
                    break;
                }
            }
            UpdateUI();
        }

        /// <summary>
        /// Builds a list sheet with "Flight Plan" first and each possible range after it. The ###.#
        /// format drops trailing and leading zeros, so 10 shows as "10 nm", 2.5 as "2.5 nm" and 0.5
        /// as ".5 nm".
        /// </summary>
        private void RangeClick(object sender, EventArgs e)
        {
            var sheet = new AlertDialog.Builder(this);
            double[] values = EasyCore.Settings.GetInstance().PossibleRangeSelections();
            String[] buttons = new String[values.Length + 1];
            buttons[0] = "Flight Plan";
            for (int n = 0; n < values.Length; n++)
            {
                buttons[n + 1] = String.Format("{0:###.#} nm", values[n]);
            }

            sheet.SetItems(buttons, RangeSheetHandler);
            sheet.Show();
        }

        /// <summary>
        /// Index 0 is the Flight Plan entry, which zooms to fit the plan; index n picks range entry
        /// n - 1, matching the layout RangeClick built.
        /// </summary>
        private void RangeSheetHandler(object sender, DialogClickEventArgs args)
        {
            Settings s = Settings.GetInstance();
            int buttonIndex = args.Which;
            double[] values = EasyCore.Settings.GetInstance().PossibleRangeSelections();
            if (buttonIndex == 0)
            {
                HandleFlightPlanRequest(true);
            }
            else if (buttonIndex <= values.Length)
            {
                // Reads the range list again and offsets by one, because entry 0 of the sheet is
                // not a range.
                s.DisplayRange = s.PossibleRangeSelections()[buttonIndex - 1];
                UpdateUI();
            }
        }

        /// <summary>
        /// Flips between track up and north up and swaps the compass image to match, so the image
        /// and the stored mode stay in step.
        /// </summary>
        private void ToggleNorthUpTrackUpClick(object sender, EventArgs e)
        {
            Settings s = Settings.GetInstance();
            if (s.CurrentDisplayMode == Settings.DisplayMode.TRACK_UP)
            {
                s.CurrentDisplayMode = Settings.DisplayMode.NORTH_UP;
                _toggleNorthUpTrackUp.SetImageResource(Resource.Drawable.NorthUpBackground);
            }
            else
            {
                s.CurrentDisplayMode = Settings.DisplayMode.TRACK_UP;
                _toggleNorthUpTrackUp.SetImageResource(Resource.Drawable.TrackUpBackground);
            }
            UpdateUI();
        }

        /// <summary>
        /// These screens report back through OnActivityResult using their request code.
        /// </summary>
        private void SettingsClick(object sender, EventArgs e)
        {
            StartActivityForResult(typeof(SettingsUI), (int)ActivityRequests.Settings);
        }

        private void LayersClick(object sender, EventArgs e)
        {
            StartActivityForResult(typeof(ViewSettings), (int)ActivityRequests.ViewSettings);
        }

        private void FlightPlanClick(object sender, EventArgs e)
        {
            StartActivityForResult(typeof(FlightPlanDialog), (int)ActivityRequests.FlightPlan);
        }

        /// <summary>
        /// This screen and the three below start without a request code, so their results never
        /// reach OnActivityResult.
        /// </summary>
        private void FlightLogClick(object sender, EventArgs e)
        {
            StartActivity(typeof(FlightLog));
        }

        private void DirectToClick(object sender, EventArgs e)
        {
            StartActivityForResult(typeof(DirectTo), (int)ActivityRequests.DirecTo);
        }

        private void MoveToClick(object sender, EventArgs e)
        {
            StartActivityForResult(typeof(WaypointFinder), (int)ActivityRequests.MoveTo);
        }

        private void RMINeedlesClick(object sender, EventArgs e)
        {
            StartActivity(typeof(RMINeedles));
        }

        private void WeatherClick(object sender, EventArgs e)
        {
            StartActivity(typeof(EasyWeatherView));
        }

        private void ScratchPadClick(object sender, EventArgs e)
        {
            StartActivity(typeof(ScratchPad));
        }

        /// <summary>
        /// Each child screen leaves its choice in a static property on its own class; the matching
        /// branch here reads that property and acts on it, mostly only when the result is Ok.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (requestCode == (int)ActivityRequests.MoveTo && resultCode == Result.Ok)
            {
                HandleMoveToRequest(WaypointFinder.SelectedFeature);
            }
            else if (requestCode == (int)ActivityRequests.DirecTo && resultCode == Result.Ok)
            {
                HandleDirectToRequest(DirectTo.SelectedFeature);
            }
            else if (requestCode == (int)ActivityRequests.FlightPlan && resultCode == Result.Ok)
            {
                HandleFlightPlanRequest(FlightPlanDialog.RequestAutoZoom);
            }
            else if (requestCode == (int)ActivityRequests.DirectToNextWaypointChooser && resultCode == Result.Ok)
            {
                HandleDirectToNextWaypointChooser(DirectToNextWaypointChooser.Feature, DirectToNextWaypointChooser.SelectedIndex);
            }
            else if (requestCode == (int)ActivityRequests.CreateUserWaypoint && resultCode == Result.Ok)
            {
                HandleCreateUserWaypoint(UserWaypointDetailsView.Feature, UserWaypointDetailsView.AddToFlightPlan);
            }
            else if (requestCode == (int)ActivityRequests.FlightPlanLegChooser && resultCode == Result.Ok)
            {
                HandleFlightPlanLegChooser(FlightPlanLegChooserDialog.SelectedIndex);
            }
            else if (requestCode == (int)ActivityRequests.FeatureListMenu && resultCode == Result.Ok)
            {
                HandleFeatureListMenu(FeatureListMenu.SelectedFeature);
            }
            else if (requestCode == (int)ActivityRequests.RubberBandPointChooser && resultCode == Result.Ok)
            {
                Settings settings = Settings.GetInstance();
                // The chosen feature becomes a waypoint at the rubber-band index. In replace mode
                // the old waypoint there is deleted first, so the insert takes its place; in
                // insert mode it is added before the existing one.
                FlightPlanWayPoint fpwp = new FlightPlanWayPoint(FeatureListMenu.SelectedFeature);
                if (!settings.RubberBandingInsertMode)
                {
                    FlightPlan.Instance().DeleteWayPoint(settings.RubberBandingWptIndex);
                }

                FlightPlan.Instance().InsertWayPoint(fpwp, settings.RubberBandingWptIndex, null);

                // Ends the rubber-band edit and leaves the map in pan mode, so the view stays
                // where the user was editing.
                _undoRubberBandEditButton.Visibility = ViewStates.Invisible;
                _acceptRubberBandEditButton.Visibility = ViewStates.Invisible;
                settings.RubberBandingActive = false;
                settings.PanModeActive = true;
            }
            else if (requestCode == (int)ActivityRequests.Settings || requestCode == (int)ActivityRequests.ViewSettings)
            {
                // Settings are saved whatever the result code, because both settings screens
                // change the shared Settings object in place.
                SaveSettings();
                // LicensingUI sets this one-shot flag; it is cleared before the map switches so
                // the switch runs only once.
                if (LicensingUI.SwitchToFullMap == true)
                {
                    LicensingUI.SwitchToFullMap = false;
                    _mapView.SwitchToFullMap();
                }
            }
        }

        /// <summary>
        /// An empty plan gets a direct-to straight to the feature. Otherwise, if the feature is
        /// already in the plan, the plan goes direct to that index; if not, the user is asked where
        /// it fits.
        /// </summary>
        private void HandleDirectToRequest(IFeature feature)
        {
            FlightPlan flightPlan = FlightPlan.Instance();

            if (flightPlan.NoofWayPoints == 0)
            {
                flightPlan.DirectToWayPoint(feature, -1);
            }
            else
            {
                // Matches waypoints by ID, or by label when the feature has no ID, for example a
                // user point without a database ID.
                int pointInFlightPlanIndex = flightPlan.WayPointList.FindIndex(wp =>
                string.IsNullOrEmpty(feature.ID) ? wp.Label == feature.Label : wp.ID == feature.ID);
                if (pointInFlightPlanIndex != -1)
                {
                    flightPlan.DirectToWayPoint(pointInFlightPlanIndex);
                }
                else
                {
                    // The chooser screen reads the feature from this static property, so it must
                    // be set before the screen starts.
                    DirectToNextWaypointChooser.Feature = feature;
                    StartActivityForResult(typeof(DirectToNextWaypointChooser), (int)ActivityRequests.DirectToNextWaypointChooser);
                }
            }
        }

        /// <summary>
        /// Fits the whole flight plan on screen when auto zoom is requested; if
        /// GetFlightPlanExtremes returns false, nothing changes.
        /// </summary>
        private void HandleFlightPlanRequest(bool requestAutoZoom)
        {
            if (requestAutoZoom)
            {
                double centreLat = 0, centreLon = 0, range = 0;
                // Fills in the plan's centre and a range that covers it, all passed by reference.
                if (FlightPlan.Instance().GetFlightPlanExtremes(ref centreLat, ref centreLon, ref range))
                {
                    Settings settings = Settings.GetInstance();
                    settings.DisplayRange = range;
                    // North up centres the midpoint and lines the plan's extremes up with the
                    // view; track up would put it at the forward range factor, turned to the track.
                    settings.CurrentDisplayMode = EasyCore.Settings.DisplayMode.NORTH_UP;
                    _toggleNorthUpTrackUp.SetImageResource(Resource.Drawable.NorthUpBackground);
                    // A dummy feature holding only the plan's midpoint, used just to give the pan
                    // a target.
                    BasicFeature mid = new BasicFeature("", centreLon, centreLat, LayerType.All, "", "");
                    HandleMoveToRequest(mid);
                }
            }
        }

        /// <summary>
        /// Passes the feature and the index the user chose, so the plan inserts the feature there
        /// and goes direct to it.
        /// </summary>
        private void HandleDirectToNextWaypointChooser(IFeature feature, int index)
        {
            FlightPlan.Instance().DirectToWayPoint(feature, index);
        }

        /// <summary>
        /// Enters pan mode, shows the exit button and centres the map on the feature's coordinates;
        /// UpdateUI then keeps the button in step with PanModeActive.
        /// </summary>
        private void HandleMoveToRequest(IFeature waypoint)
        {
            Settings.GetInstance().PanModeActive = true;
            _exitPanButton.Visibility = ViewStates.Visible;
            _mapView.PanTo(waypoint.Lon, waypoint.Lat);
            UpdateUI();
        }

        /// <summary>
        /// Leaving pan mode lets the map follow the aircraft again on later updates.
        /// </summary>
        private void ExitPanButtonClick(object sender, EventArgs e)
        {
            _exitPanButton.Visibility = ViewStates.Invisible;
            Settings.GetInstance().PanModeActive = false;
        }

        private void RubberBandEditButtonClick(object sender, EventArgs e)
        {
            if (sender.Equals(_acceptRubberBandEditButton))
            {
                // Turns the on-screen tap half-edge into geographic units: pixels times the vector
                // scale factor, divided by the smaller of the two geo-to-device scales, so the
                // area covers at least that many pixels on both axes. Example: 20 px times 2.0
                // over 1000 px per unit gives 0.04.
                double hitAreaHalfEdge = MapView.TapHitAreaHalfEdgeLength * Canvas2DRenderer.Scale.Factor / Math.Min(_mapView.GeoToDeviceScaleX, _mapView.GeoToDeviceScaleY);
                double airspaceIntersectRadius = EasyCore.Settings.GetInstance().RubberBandAirspaceIntersectRadius * Canvas2DRenderer.Scale.Factor / Math.Min(_mapView.GeoToDeviceScaleX, _mapView.GeoToDeviceScaleY);
                // The flight plan returns the candidate features near the rubber-band point; the
                // list menu then lets the user pick one, and the result is handled under
                // RubberBandPointChooser.
                FeatureListMenu.Features = FlightPlan.Instance().ProcessRubberBandingAction(hitAreaHalfEdge, airspaceIntersectRadius);
                StartActivityForResult(typeof(FeatureListMenu), (int)ActivityRequests.RubberBandPointChooser);
            }
            else
            {
                // Undo drops the rubber-band edit without touching the flight plan and returns to
                // pan mode.
                _undoRubberBandEditButton.Visibility = ViewStates.Invisible;
                _acceptRubberBandEditButton.Visibility = ViewStates.Invisible;
                Settings.GetInstance().RubberBandingActive = false;
                Settings.GetInstance().PanModeActive = true;
            }
        }

        /// <summary>
        /// Runs once a second on the UI thread: it refreshes scale factors, works out the GPS
        /// signal status, saves position and fuel on a five-minute cycle, handles pending settings
        /// saves, then updates the map and the UI.
        /// </summary>
        void HandleTimer()
        {
            System.Console.WriteLine("HandleTimer");

            // Example: a scaled density of 2.0 with VectorScaleIncrement 2 gives a vector scale of
            // 2.0 × 1.6 = 3.2, while fonts use only the density.
            Canvas2DRenderer.Scale.Factor = this.Resources.DisplayMetrics.ScaledDensity * _userVectorScaleFactor[Settings.GetInstance().VectorScaleIncrement];
            Canvas2DRenderer.Scale.FontFactor = this.Resources.DisplayMetrics.ScaledDensity;

            MotionData.SignalStatusID gpsSignalStatus = MotionData.SignalStatusID.OKAY;
            Settings settings = Settings.GetInstance();

            if (settings.SimulationMode == false)
            {
                GPSDataProvider gps = GPSDataProvider.Instance();

                // Age in seconds, taken from ticks; stale data is tested before accuracy, so a
                // stale signal always reports no GPS data even if its last accuracy was good.
                if ((DateTime.Now - gps.MostRecentSignalTime).Ticks / (double)TimeSpan.TicksPerSecond >= maxAcceptableGPSSignalAgeInSeconds)
                {
                    gpsSignalStatus = MotionData.SignalStatusID.NO_GPSDATA;
                }
                else if (gps.MostRecentSignalHorizontalAccuracy >= maxAcceptableGPSHorizontalAccuracy)
                {
                    gpsSignalStatus = MotionData.SignalStatusID.NO_GPSFIX;
                }

                // Every five minutes the newest good fix is copied into settings and saved with
                // fuel. Without a good fix, the older stored position is saved.
                if ((DateTime.Now - _lastRecordedPositionFuelSaveTime).TotalMinutes > 5.0)
                {
                    if (gpsSignalStatus == MotionData.SignalStatusID.OKAY)
                    {
                        settings.LastRecordedLon = gps.Position.Lon;
                        settings.LastRecordedLat = gps.Position.Lat;
                    }
                    SaveLastPositionAndFuelOnboard(true);
                    _lastRecordedPositionFuelSaveTime = DateTime.Now;
                }
                else if (gpsSignalStatus == MotionData.SignalStatusID.OKAY)
                {
                    // Between the saves the newest good fix is kept, so a pause or exit saves it.
                    settings.LastRecordedLon = gps.Position.Lon;
                    settings.LastRecordedLat = gps.Position.Lat;
                }

                // The events check runs once per process, on the first tick that has a good fix.
                if (gpsSignalStatus == MotionData.SignalStatusID.OKAY && !_newUpdatedEventsChecksDone)
                {
                    _newUpdatedEventsChecksDone = true;
                    CheckForNewUpdatedEvents();
                }
            }
            else if ((DateTime.Now - _lastRecordedPositionFuelSaveTime).TotalMinutes > 5.0)
            {
                // In simulation mode only fuel on board is saved; the stored position is left
                // alone.
                SaveLastPositionAndFuelOnboard(false);
                _lastRecordedPositionFuelSaveTime = DateTime.Now;
            }
            // Other screens can ask for a save by setting this flag, which is cleared after the
            // save so it runs once.
            if (settings.SaveSettingsRequest == true)
            {
                SaveSettings();
                settings.SaveSettingsRequest = false;
            }

            // Published before the map update, so this tick's drawing uses the new signal status.
            MotionData.Instance().SignalStatus = gpsSignalStatus;

            _mapView.ProcessPeriodicUpdate();
            UpdateUI();
        }

        /// <summary>
        /// The map is always invalidated. The overlay managers and button visibility wait for the
        /// map to finish initialising, so the managers never run against a map that is not ready.
        /// </summary>
        void UpdateUI()
        {
            _mapView.Invalidate();
            if (_mapView.InitComplete)
            {
                _navStatsUIManager.Update();
                _rangeGPSIndicatorsUIManager.Update();
                _radarSatLabelManager.Update();
                _airspaceWarningsUIManager.Update();
                Settings settings = Settings.GetInstance();
                _exitPanButton.Visibility = settings.PanModeActive ? ViewStates.Visible : ViewStates.Invisible;
                _acceptRubberBandEditButton.Visibility = settings.RubberBandingActive ? ViewStates.Visible : ViewStates.Invisible;
                // Undo always shows and hides together with accept.
                _undoRubberBandEditButton.Visibility = _acceptRubberBandEditButton.Visibility;
                _increaseRange.Visibility = settings.DisplayRangeButtons == true ? ViewStates.Visible : ViewStates.Invisible;
                _decreaseRange.Visibility = settings.DisplayRangeButtons == true ? ViewStates.Visible : ViewStates.Invisible;
            }
        }

        /// <summary>
        /// Handed to the map view as a delegate in OnCreate.
        /// </summary>
        bool MapUIVisible()
        {
            return _visibleAndActiveActivity;
        }

        /// <summary>
        /// Applies the keep-screen-on setting on every resume, so a change made on another screen
        /// takes effect when the user comes back.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            _visibleAndActiveActivity = true;
            if (EasyCore.Settings.GetInstance().DisableScreenLock)
            {
                Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            }
            else
            {
                Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
            }
            UpdateUI();
        }

        /// <summary>
        /// Saves position and fuel whenever the screen leaves the foreground, because the process
        /// may be killed after this point.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            _visibleAndActiveActivity = false;
            SaveLastPositionAndFuelOnboard(true);
        }

        /// <summary>
        /// The timer is stopped before the final save, so no tick runs against an activity that is
        /// being destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            _timer.Dispose();
            SaveLastPositionAndFuelOnboard(true);
            base.OnDestroy();
        }

        /// <summary>
        /// Writes every persisted setting, one set of keys per aircraft, the nav stat slots and the
        /// waypoint favourites, then commits them all in one go.
        /// </summary>
        private void SaveSettings()
        {
            EasyCore.Settings settings = EasyCore.Settings.GetInstance();

            ISharedPreferencesEditor myprefsEditor = Application.Context.GetSharedPreferences("EasyCockpit", FileCreationMode.Private).Edit();

            myprefsEditor.Clear();

            myprefsEditor.PutString("ProgramID", settings.ProgramID);
            myprefsEditor.PutString("SubscriptionPacket", settings.SubscriptionPacket);
            // The theme is stored as "Light" only when the app uses the light theme style; any
            // other style is stored as "Dark".
            myprefsEditor.PutString("Theme", (Application as EasyCockpitApp).ThemeResourceId == Resource.Style.LightTheme ? "Light" : "Dark");
            myprefsEditor.PutInt("NavStatsFontIncrement", settings.NavStatsFontIncrement);
            myprefsEditor.PutInt("MapFontIncrement", settings.MapFontIncrement);
            myprefsEditor.PutInt("VectorScaleIncrement", settings.VectorScaleIncrement);
            myprefsEditor.PutFloat("LastRecordedLon", (float)settings.LastRecordedLon);
            myprefsEditor.PutFloat("LastRecordedLat", (float)settings.LastRecordedLat);

            // Per-aircraft values are read through the current selection, so the loop points
            // CurrentAircraftIndex at each aircraft in turn and restores the original index
            // afterwards.
            int originalIndex = settings.CurrentAircraftIndex;
            int index = 0; string aircraftList = "";
            foreach (string aircraft in settings.ListOfAircraft())
            {
                // Keys have the form AircraftSettings;name;suffix, which is the shape the cleanup
                // block below expects.
                string aircraftSettingsKey = "AircraftSettings;" + aircraft + ";";
                settings.CurrentAircraftIndex = index;
                myprefsEditor.PutString(aircraftSettingsKey + "AircraftRegistration", settings.AircraftRegistration);
                myprefsEditor.PutString(aircraftSettingsKey + "AircraftType", settings.AircraftType);
                myprefsEditor.PutFloat(aircraftSettingsKey + "AircraftGlideRatio", (float)settings.AircraftGlideRatio);
                myprefsEditor.PutFloat(aircraftSettingsKey + "AircraftTaxiSpeed", (float)settings.AircraftTaxiSpeed);
                myprefsEditor.PutFloat(aircraftSettingsKey + "AircraftTaxiConsumption", (float)settings.AircraftTaxiConsumption);
                myprefsEditor.PutFloat(aircraftSettingsKey + "AircraftClimbConsumption", (float)settings.AircraftClimbConsumption);
                myprefsEditor.PutFloat(aircraftSettingsKey + "AircraftCruiseConsumption", (float)settings.AircraftCruiseConsumption);
                myprefsEditor.PutFloat(aircraftSettingsKey + "AircraftDescentConsumption", (float)settings.AircraftDescentConsumption);
                myprefsEditor.PutFloat(aircraftSettingsKey + "FuelDensity", (float)settings.FuelDensity);
                myprefsEditor.PutFloat(aircraftSettingsKey + "FuelOnboard", (float)settings.FuelOnboard);
                myprefsEditor.PutFloat(aircraftSettingsKey + "CruiseSpeed", (float)settings.CruiseSpeed);
                myprefsEditor.PutFloat(aircraftSettingsKey + "ClimbSpeed", (float)settings.ClimbSpeed);
                myprefsEditor.PutFloat(aircraftSettingsKey + "DescentSpeed", (float)settings.DescentSpeed);
                myprefsEditor.PutInt(aircraftSettingsKey + "SwitchFuelTankPeriod", settings.SwitchFuelTankPeriod);
                string weightBalanceStr = "";
                foreach (var weightBalanceSettings in settings.WeightAndBalanceEntries())
                {
                    // Each entry is stored as description|arm|weight; with invariant formatting,
                    // for example "Pilot|37.5|80;", so the decimal point does not depend on the
                    // device's culture.
                    weightBalanceStr += weightBalanceSettings.Description + "|" + weightBalanceSettings.Arm.ToString(NumberFormatInfo.InvariantInfo) + "|" + weightBalanceSettings.Weight.ToString(NumberFormatInfo.InvariantInfo) + ";";
                }
                myprefsEditor.PutString(aircraftSettingsKey + "AircraftWeightAndBalance", weightBalanceStr);
                aircraftList += aircraft + ";";
                ++index;
            }
            // Restoring the index undoes the loop's side effect on the user's selected aircraft.
            settings.CurrentAircraftIndex = originalIndex;
            myprefsEditor.PutString("AircraftList", aircraftList);
            myprefsEditor.PutString("AircraftCurrentSelection", settings.CurrentAircraftDisplayName());

            // The layer flags are stored as a long, and VisibleLayers below is stored the same
            // way.
            myprefsEditor.PutLong("AirspaceWarningLayers", (long)settings.AirspaceWarningLayers);
            myprefsEditor.PutBoolean("DisplayFrequencies", settings.DisplayFrequencies);
            myprefsEditor.PutBoolean("AirspaceWarnings", settings.AirspaceWarnings);
            myprefsEditor.PutBoolean("AirspaceWarningsDetails", settings.AirspaceWarningsDetails);
            myprefsEditor.PutBoolean("AudioAlerts", settings.AudioAlerts);
            myprefsEditor.PutBoolean("AutoDeclutter", settings.AutoDeclutter);
            myprefsEditor.PutBoolean("AutoZoomOnApproach", settings.AutoZoomOnApproach);
            myprefsEditor.PutFloat("BeginDescentVSpeed", (float)settings.BeginDescentVSpeed);
            myprefsEditor.PutBoolean("CompassRoseEnabled", settings.CompassRoseEnabled);
            myprefsEditor.PutBoolean("RangeRingsEnabled", settings.RangeRingsEnabled);
            myprefsEditor.PutBoolean("DisplayGlideRangeRings", settings.DisplayGlideRangeRings);
            myprefsEditor.PutFloat("CruiseAltitude", (float)settings.CruiseAltitude);
            myprefsEditor.PutInt("CurrentDisplayMode", (int)settings.CurrentDisplayMode);
            myprefsEditor.PutInt("DEMDisplayType", (int)settings.DEMDisplayType);
            myprefsEditor.PutInt("DEMShadingContrastSetting", (int)settings.DEMShadingContrastSetting);
            myprefsEditor.PutFloat("DisplayRange", (float)settings.DisplayRange);
            myprefsEditor.PutBoolean("FastZoomAndPan", settings.FastZoomAndPan);
            myprefsEditor.PutFloat("ForwardRangePercentage", (float)settings.ForwardRangePercentage);
            myprefsEditor.PutBoolean("HSIEnabled", settings.HSIEnabled);
            myprefsEditor.PutFloat("HSISensitivity", (float)settings.HSISensitivity);
            myprefsEditor.PutFloat("ObstacleAngleRange", (float)settings.ObstacleAngleRange);
            myprefsEditor.PutFloat("ObstacleClearanceHeight", (float)settings.ObstacleClearanceHeight);
            myprefsEditor.PutInt("ObstacleForwardTimeWarning", settings.ObstacleForwardTimeWarning);
            myprefsEditor.PutBoolean("ObstacleWarnings", settings.ObstacleWarnings);
            myprefsEditor.PutBoolean("TrackRecording", settings.TrackRecording);
            myprefsEditor.PutFloat("Range", (float)settings.Range);
            myprefsEditor.PutBoolean("SimulationMode", settings.SimulationMode);
            myprefsEditor.PutBoolean("StartDescentWarnings", settings.StartDescentWarnings);
            myprefsEditor.PutBoolean("SwitchFuelTankWarnings", settings.SwitchFuelTankWarnings);
            myprefsEditor.PutFloat("TerrainAirfieldNearRange", (float)settings.TerrainAirfieldNearRange);
            myprefsEditor.PutFloat("TerrainAngleRange", (float)settings.TerrainAngleRange);
            myprefsEditor.PutFloat("TerrainClearanceHeight", (float)settings.TerrainClearanceHeight);
            myprefsEditor.PutInt("TerrainForwardTimeWarning", settings.TerrainForwardTimeWarning);
            myprefsEditor.PutBoolean("TerrainWarnings", settings.TerrainWarnings);
            myprefsEditor.PutBoolean("TrackLineEnabled", settings.TrackLineEnabled);

            myprefsEditor.PutInt("UserAltitudeUnits", (int)settings.UserAltitudeUnits);
            myprefsEditor.PutInt("UserDistanceUnits", (int)settings.UserDistanceUnits);
            myprefsEditor.PutInt("UserFuelUnits", (int)settings.UserFuelUnits);
            myprefsEditor.PutInt("UserLatLonUnits", (int)settings.UserLatLonUnits);
            myprefsEditor.PutInt("UserSpeedUnits", (int)settings.UserSpeedUnits);
            myprefsEditor.PutInt("UserTemperatureUnits", (int)settings.UserTemperatureUnits);
            myprefsEditor.PutBoolean("DisableScreenLock", settings.DisableScreenLock);
            myprefsEditor.PutBoolean("DisplayRangeButtons", settings.DisplayRangeButtons);
            myprefsEditor.PutBoolean("ApplyGeoidCorrection", settings.ApplyGeoidCorrection);
			
            myprefsEditor.PutBoolean("DisplayADSBTraffic", settings.DisplayADSBTraffic);
            myprefsEditor.PutFloat("ADSBHorizontalFilter", (float)settings.ADSBHorizontalFilter);
            myprefsEditor.PutFloat("ADSBVerticalFilter", (float)settings.ADSBVerticalFilter);
            myprefsEditor.PutInt("EventsRange", settings.EventsRange);
            myprefsEditor.PutInt("EventsDateRange", settings.EventsDateRange);
            // Stored as yyyy-MM-dd text.
            myprefsEditor.PutString("EventsLastCheckDate", settings.EventsLastCheckDate.ToString("yyyy-MM-dd"));
            myprefsEditor.PutInt("DestinationsRange", settings.DestinationsRange);
            myprefsEditor.PutInt("DestinationsFilter", settings.DestinationsFilter);

            myprefsEditor.PutLong("VisibleLayers", (long)settings.VisibleLayers);
            int numberOfNavStatsDisplayItems = settings.NavStatDisplayItemCount;
            // Only slots that have an item are written, so empty slots have no key.
            for (int slot = 0; slot < numberOfNavStatsDisplayItems; ++slot)
            {
                INavStatItem item = settings.GetNavStatDisplayItem(slot);
                if (item != null)
                {
                    myprefsEditor.PutInt("SelectedNavItemKeyForSlot" + slot.ToString(), (int)item.Key);
                }
            }

            // Favourites are stored by index as an ID and a name; null entries are skipped.
            for (int favoriteIndex = 0; favoriteIndex < settings.WaypointFavoritesCount; ++favoriteIndex)
            {
                IFeature favorite = settings.GetWaypointFavorite(favoriteIndex);
                if (favorite != null)
                {
                    string strFavorite = "WaypointFavorite" + favoriteIndex.ToString() + ";";
                    myprefsEditor.PutString(strFavorite + "FeatureID", favorite.ID);
                    myprefsEditor.PutString(strFavorite + "FeatureName", favorite.Name);
                }
            }

            // clean up deleted aircraft settings, find all the aircraft settings keys and compare to list in settings
            {
                var preferences = Application.Context.GetSharedPreferences("EasyCockpit", FileCreationMode.Private);
                foreach (var keyValue in preferences.All.Keys)
                {
                    if (keyValue.IndexOf("AircraftSettings") == 0)
                    {
                        // A key splits into three parts only when the aircraft name has no ';' in
                        // it, for example AircraftSettings;Alpha;FuelOnboard gives the name Alpha.
                        // Keys with any other number of parts are ignored.
                        var parts = keyValue.Split(';');
                        if (parts != null && parts.Length == 3)
                        {
                            // get the logical name of the aircraft
                            if (settings.ListOfAircraft().FirstOrDefault(aircraft => aircraft == parts[1]) == null)
                            {
                                // aircraft is missing in the list so remove the setting keys for the aircraft settings
                                string key = "AircraftSettings;" + parts[1] + ";";
                                foreach (string suffix in _aircraftSettingsKeyNameSuffixes)
                                {
                                    myprefsEditor.Remove(key + suffix);
                                }
                            }
                        }
                    }
                }
            }
            // Commit writes synchronously, so the values are on disk by the time this method
            // returns.
            myprefsEditor.Commit();
        }

        /// <summary>
        /// Light save used by the timer and the lifecycle methods: it writes the position and each
        /// aircraft's fuel on board without touching anything else.
        /// </summary>
        private void SaveLastPositionAndFuelOnboard(bool saveAll)
        {
            Settings settings = Settings.GetInstance();
            ISharedPreferencesEditor myprefsEditor = Application.Context.GetSharedPreferences("EasyCockpit", FileCreationMode.Private).Edit();
            // The position is skipped when saveAll is false or when either coordinate is exactly
            // zero, so an unset 0,0 never overwrites a stored position.
            if (saveAll && settings.LastRecordedLon != 0 && settings.LastRecordedLat != 0)
            {
                myprefsEditor.PutFloat("LastRecordedLon", (float)settings.LastRecordedLon);
                myprefsEditor.PutFloat("LastRecordedLat", (float)settings.LastRecordedLat);
            }
            int originalIndex = settings.CurrentAircraftIndex;
            int index = 0;
            foreach (string aircraft in settings.ListOfAircraft())
            {
                string aircraftSettingsKey = "AircraftSettings;" + aircraft + ";";
                // As in SaveSettings, the selection is moved to each aircraft to read its fuel and
                // then restored.
                settings.CurrentAircraftIndex = index;
                myprefsEditor.PutFloat(aircraftSettingsKey + "FuelOnboard", (float)settings.FuelOnboard);
                ++index;
            }
            settings.CurrentAircraftIndex = originalIndex;
            // Apply queues the write in the background, which keeps this frequent save from
            // blocking the UI thread.
            myprefsEditor.Apply();
        }

        /// <summary>
        /// Returns the stored grace start date from the ged key, or DateTime.MinValue when the key
        /// is absent. The parse expects exactly eight yyyyMMdd digits.
        /// </summary>
        private DateTime GetGraceExpiryDate()
        {
            DateTime expiryDate = DateTime.MinValue;
            ISharedPreferences myprefs = Application.Context.GetSharedPreferences("EasyCockpit", FileCreationMode.Private);
            if (myprefs.Contains("ged"))
            {
                expiryDate = DateTime.ParseExact(myprefs.GetString("ged", "19700101"), "yyyyMMdd", CultureInfo.InvariantCulture.DateTimeFormat);
            }
            return expiryDate;
        }

        /// <summary>
        /// Saves the grace start date as yyyyMMdd under ged and commits synchronously, so the next
        /// launch sees it.
        /// </summary>
        private void SetGraceExpiryDate(DateTime expiryDate)
        {
            ISharedPreferencesEditor myprefsEditor = Application.Context.GetSharedPreferences("EasyCockpit", FileCreationMode.Private).Edit();
            myprefsEditor.PutString("ged", expiryDate.ToString("yyyyMMdd"));
            myprefsEditor.Commit();
        }

        #region IMapNotification implementation
        /// <summary>
        /// Opens the feature at once when the tap hits exactly one feature that is not a
        /// rubber-band waypoint. When it hits several, they are listed in the feature menu. An
        /// empty hit does nothing.
        /// </summary>
        public void SingleTap(EasyCore.Geography.GeoRect locationArea, EasyCore.Map map)
        {
            IEnumerable<IFeature> featureList = map.FeaturesByGeoRect(locationArea, false, true, true, true, true, true);
            if (featureList.Count() > 0)
            {
                // A single feature opens directly, except a rubber band waypoint, which still goes
                // through the list menu.
                if (featureList.Count() == 1 && featureList.First().LayerType != LayerType.RubberBandUserWaypoints)
                {
                    /// bypass selection menu, only one item
                    HandleFeatureListMenu(featureList.First());
                }
                else
                {
                    FeatureListMenu.Features = featureList;
                    StartActivityForResult(typeof(FeatureListMenu), (int)ActivityRequests.FeatureListMenu);
                }
            }
        }

        /// <summary>
        /// Forecast and ADS-B traffic features open the details screen, webcams open their URL in
        /// an external viewer, and every other feature opens the quick info screen.
        /// </summary>
        void HandleFeatureListMenu(IFeature feature)
        {
            ForecastDataFeature forecastDataFeature = feature as ForecastDataFeature;
            ADSBTrafficFeature adsbTrafficFeature = feature as ADSBTrafficFeature;
            if (forecastDataFeature != null || adsbTrafficFeature != null)
            {
                WaypointDetails.Feature = feature;
                StartActivity(typeof(WaypointDetails));
            }
            else if (feature.LayerType == LayerType.WebCams)
            {
                // Builds a view intent from the webcam's URL, so Android chooses the app that
                // opens it.
                string url = Utils.RetrieveWebcamUrl(feature as DBFeature);
                var uri = Android.Net.Uri.Parse(url);
                var intent = new Intent(Intent.ActionView, uri);
                this.StartActivity(intent);
            }
            else
            {
                FeatureQuickInfo.Feature = feature;
                StartActivity(typeof(FeatureQuickInfo));
            }
        }

        /// <summary>
        /// Shows a sheet with an add-waypoint action plus distance, bearing and ETA from the
        /// current position to the tapped point.
        /// </summary>
        public void DoubleTap(EasyCore.Geography.GeoPoint geoTapLocation)
        {
            MotionData motionData = MotionData.Instance();

            double range = 0.0;
            string strRange = Utils.FormatDistance(motionData.Position, geoTapLocation, out range);
            string distanceLabel = String.Format("Distance: {0}", strRange);
            string strBearing = Utils.FormatBearing(motionData.Position, geoTapLocation, motionData.MagneticVariation);
            string bearingLabel = String.Format("Bearing: {0}", strBearing);
            string strETA = "";
            // ETA is filled in only when ground speed is above the aircraft's taxi speed;
            // otherwise the label shows "ETA: " with nothing after it.
            if (motionData.GroundSpeed > Settings.GetInstance().AircraftTaxiSpeed)
            {
                DateTime eta = Utils.CalculateETA((range / motionData.GroundSpeed), Utils.TimeResolution.HoursMinutes);
                // Hours and minutes are zero-padded, so 9:05 shows as "09:05".
                strETA = String.Format("{0:D2}:{1:D2}", eta.Hour, eta.Minute);
            }
            string strETALabel = String.Format("ETA: {0}", strETA);

            AlertDialog.Builder sheet = new AlertDialog.Builder(this);

            sheet.SetItems(new string[] { "Add User Waypoint", distanceLabel, bearingLabel, strETALabel }, (sender, args) =>
            {
                ActionSheetHandler(args, geoTapLocation);
            });
            sheet.Show();
        }

        /// <summary>
        /// Only the first item, Add User Waypoint, does anything; tapping the distance, bearing or
        /// ETA item just closes the sheet.
        /// </summary>
        void ActionSheetHandler(DialogClickEventArgs args, EasyCore.Geography.GeoPoint location)
        {
            if (args.Which == 0)
            {
                UserWaypoint waypoint = new UserWaypoint();
                waypoint.Lon = location.Lon;
                waypoint.Lat = location.Lat;
                string waypointName = "WPT199";
                // Picks the lowest unused name from WPT1 to WPT199. If every name is taken, the
                // last one tried, WPT199, is kept.
                for (int n = 1; n < 200; ++n)
                {
                    waypointName = String.Format("WPT{0}", n);
                    if (!UserWaypoints.Instance().Waypoints().Any(w => w.Name == waypointName))
                    {
                        break;
                    }
                }
                waypoint.Name = waypointName;

                // An index of -1 with a new feature tells the details screen this is a new
                // waypoint, not an edit.
                UserWaypointDetailsView.WaypointIndex = -1;
                UserWaypointDetailsView.Feature = waypoint;
                UserWaypointDetailsView.AddToFlightPlan = false;
                StartActivityForResult(typeof(UserWaypointDetailsView), (int)ActivityRequests.CreateUserWaypoint);
            }
        }

        /// <summary>
        /// Adds the new user waypoint. If it should also join the flight plan, a plan with fewer
        /// than two waypoints gets it appended; otherwise the user picks a leg.
        /// </summary>
        void HandleCreateUserWaypoint(UserWaypoint waypoint, bool addToFlightPlan)
        {
            UserWaypoints.Instance().AddWaypoint(waypoint);
            if (addToFlightPlan)
            {
                // With zero or one waypoint there is no leg to choose, so the new point goes on
                // the end.
                if (FlightPlan.Instance().NoofWayPoints < 2)
                {
                    FlightPlan.Instance().AddWayPoint(new FlightPlanWayPoint(waypoint));
                }
                else
                {
                    _flightPlanWayPoint = new FlightPlanWayPoint(waypoint);
                    FlightPlanLegChooserDialog.InitLegIndices = null;
                    FlightPlanLegChooserDialog.AddAtEndOfFlightPlan = true;
                    StartActivityForResult(typeof(FlightPlanLegChooserDialog), (int)ActivityRequests.FlightPlanLegChooser);
                }
            }
        }

        /// <summary>
        /// An index of -1 means no leg was chosen. Otherwise the waypoint goes in after the leg's
        /// start waypoint, so leg 0 (from waypoint 0 to waypoint 1) puts it at position 1.
        /// </summary>
        void HandleFlightPlanLegChooser(int index)
        {
            if (index != -1)
            {
                FlightPlan.Instance().InsertWayPoint(_flightPlanWayPoint, index + 1, null);
            }
        }

        /// <summary>
        /// Asks for events only when a network connection is active, covering from now to
        /// EventsDateRange months ahead and sending the last check date so that only new or updated
        /// events are counted.
        /// </summary>
        private void CheckForNewUpdatedEvents()
        {
            if (Reachability.ActiveNetworkConnection(this))
            {
                Settings settings = Settings.GetInstance();
                DateTime endDate = DateTime.Now.AddMonths(settings.EventsDateRange);
                _eventsData = new EasyCore.EventsData(Settings.GetInstance().ProgramID, AndroidDevice.DeviceID(this.ApplicationContext), endDate, settings.EventsLastCheckDate, OnEventsData);
            }
        }

        /// <summary>
        /// The callback may come from another thread, so the result is passed to the UI thread
        /// before any dialog is shown.
        /// </summary>
        void OnEventsData(int count, string errorMessage)
        {
            RunOnUiThread(() => ProcessEventsData(count, errorMessage));
        }

        void ProcessEventsData(int count, string errorMessage)
        {
            // A negative count is treated as a failure and leaves EventsLastCheckDate unchanged. A
            // count of zero moves the date forward without a prompt; a positive count also asks
            // the user to view the events.
            if (count >= 0)
            {
                EasyCore.Settings.GetInstance().EventsLastCheckDate = DateTime.Now;
                if (count > 0)
                {
                    Alert.ShowAlertConfirmation(this, "Events", "New or updated event information available. Would you like to view the events?", "OK", "Cancel", OnViewEvents, null);                    
                }
            }
        }

        /// <summary>
        /// Opens the events list when the user confirms the prompt.
        /// </summary>
        void OnViewEvents()
        {
           StartActivity(typeof(EventsDialog));
        }

        #endregion
    }
}
