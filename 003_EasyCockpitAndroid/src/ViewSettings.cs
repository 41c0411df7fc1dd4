/*
 * Builds the map options screen with these parts: range and display mode spinners, display
 * toggles, links to other dialogs, one checkbox per map or airspace layer, a saved-track picker
 * and an EasyWeather section. Values are read from Settings when the elements are built and
 * written back in OnPause. Layer checkboxes are read from the VisibleLayers bit flags and combined
 * back into one flag value. The range list prepared by InitPossibleRangeSelections both builds the
 * spinner and decodes its index in PersistSettings, so both depend on its order. The weather
 * spinners are filled through EasyWeatherHelper, as on the weather screen.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.App;
using Android.Runtime;
using Android.Views;
using EasyCore;

namespace EasyCockpitAndroid
{
    [Activity(Label = "Map Options")]
    public class ViewSettings : DialogViewController
    {
        /// <summary>
        /// Request code sent with StartActivityForResult and matched in OnActivityResult.
        /// </summary>
        private enum ActivityRequests
        {
            EasyWeatherDownload = 101
        }

        private SpinnerElement _range;
        private SpinnerElement _mapMode;
        private BooleanElement _trackLine;
        private BooleanElement _compassRose;
        private BooleanElement _hsi;
        private BooleanElement _displayFrequencies;
        private BooleanElement _rangeRings;
        private BooleanElement _glidingRangeRings;
        private BooleanElement _politicalLayer;
    private BooleanElement _roadLayer;
    private BooleanElement _railwayLayer;
    private BooleanElement _riverLayer;
    private BooleanElement _urbanLayer;
    private BooleanElement _obstacleLayer;
    private BooleanElement _webcamLayer;
    private BooleanElement _paraHangLayer;
    private BooleanElement _terrainLayer;
    private BooleanElement _ndbLayer;
    private BooleanElement _vorLayer;
    private BooleanElement _reportingPointsLayer;
    private BooleanElement _vfrReportingPointsLayer;
    private BooleanElement _airfieldsRegisteredLayer;
    private BooleanElement _airfieldsUnregisteredLayer;
    private BooleanElement _airfieldsMicrolightLayer;
    private BooleanElement _helipadLayer;
    private BooleanElement _firLayer;
    private BooleanElement _ctratzLayer;
    private BooleanElement _tmaLayer;
    private BooleanElement _farLayer;
    private BooleanElement _fapLayer;
    private BooleanElement _fadLayer;
    private BooleanElement _ctautaLayer;
    private BooleanElement _otherAreasLayer;
    private BooleanElement _fanpLayer;
    private BooleanElement _currentTrackLayer;
    private SpinnerElement _otherTrackLayer;
        private BooleanElement _weather;
        private SpinnerElement _forecastFile;
        private SpinnerElement _forecastLevel;
        private SpinnerElement _satelliteFile;
        private SpinnerElement _radarFile;
        private SpinnerElement _autoDownload;
        private EasyWeatherHelper _easyWeatherHelper;

        /// <summary>
        /// Range values in spinner order; the spinner strings are made from this list, and
        /// PersistSettings reads the chosen value back from it by index.
        /// </summary>
        private List<double> _possibleRangeSelections;


        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        private void CreateElements()
        {
            Settings settings = Settings.GetInstance();
            _compassRose = new BooleanElement("Compass Rose", settings.CompassRoseEnabled);
            _trackLine  = new BooleanElement("Track Line", settings.TrackLineEnabled);
            _hsi = new BooleanElement("HSI", settings.HSIEnabled);
            _displayFrequencies = new BooleanElement("Display Frequencies", settings.DisplayFrequencies);
            _glidingRangeRings = new BooleanElement("Gliding Range", settings.DisplayGlideRangeRings);
            _rangeRings = new BooleanElement("Range Rings", settings.RangeRingsEnabled);
            // Each checkbox starts from one flag in VisibleLayers; the VOR, CTR/ATZ and CTA/UTA
            // boxes save two flags each, and only the first of each pair is read here.
            _politicalLayer = new BooleanElement("Political", (settings.VisibleLayers & LayerType.Political) != 0);
            _roadLayer = new BooleanElement("Roads", (settings.VisibleLayers & LayerType.Road) != 0);
            _railwayLayer = new BooleanElement("Railways", (settings.VisibleLayers & LayerType.Railway) != 0);
            _riverLayer = new BooleanElement("Rivers", (settings.VisibleLayers & LayerType.River) != 0);
            _urbanLayer = new BooleanElement("Urban", (settings.VisibleLayers & LayerType.Urban) != 0);
            _obstacleLayer = new BooleanElement("Obstacles", (settings.VisibleLayers & LayerType.Obstacles) != 0);

            _webcamLayer = new BooleanElement("Webcams", (settings.VisibleLayers & LayerType.WebCams) != 0);
            _paraHangLayer = new BooleanElement("Para/Hang", (settings.VisibleLayers & LayerType.ParaHang) != 0);
            _terrainLayer = new BooleanElement("Terrain", (settings.VisibleLayers & LayerType.DEM) != 0);
            _ndbLayer = new BooleanElement("NDB", (settings.VisibleLayers & LayerType.NDB) != 0);
            _vorLayer = new BooleanElement("VOR", (settings.VisibleLayers & LayerType.VOR) != 0);
            _reportingPointsLayer = new BooleanElement("Reporting Points", (settings.VisibleLayers & LayerType.ReportingPoint) != 0);
            _vfrReportingPointsLayer = new BooleanElement("Reporting Points (VFR)", (settings.VisibleLayers & LayerType.ReportingPointVFR) != 0);
            _airfieldsRegisteredLayer = new BooleanElement("Airfields (licensed)", (settings.VisibleLayers & LayerType.AirfieldRegistered) != 0);
            _airfieldsUnregisteredLayer = new BooleanElement("Airfields (registered/other)", (settings.VisibleLayers & LayerType.AirfieldUnregistered) != 0);
            _airfieldsMicrolightLayer = new BooleanElement("Airfields (microlight)", (settings.VisibleLayers & LayerType.AirfieldMicrolight) != 0);

            _helipadLayer = new BooleanElement("Helipads", (settings.VisibleLayers & LayerType.AirfieldHelipad) != 0);
            _firLayer = new BooleanElement("FIR", (settings.VisibleLayers & LayerType.AirspaceFIR) != 0);
            _ctratzLayer = new BooleanElement("CTR, ATZ", (settings.VisibleLayers & LayerType.AirspaceCTR) != 0);
            _tmaLayer = new BooleanElement("TMA", (settings.VisibleLayers & LayerType.AirspaceTMA) != 0);
            _farLayer = new BooleanElement("FAR", (settings.VisibleLayers & LayerType.AirspaceFAR) != 0);
            _fapLayer = new BooleanElement("FAP", (settings.VisibleLayers & LayerType.AirspaceFAP) != 0);
            _fadLayer = new BooleanElement("FAD", (settings.VisibleLayers & LayerType.AirspaceFAD) != 0);
            _ctautaLayer = new BooleanElement("CTA, UTA", (settings.VisibleLayers & LayerType.AirspaceCTA) != 0);
            _otherAreasLayer = new BooleanElement("Other areas", (settings.VisibleLayers & LayerType.AirspaceSpecial) != 0);
            _fanpLayer = new BooleanElement("National Parks", (settings.VisibleLayers & LayerType.AirspaceFANP) != 0);

            _currentTrackLayer = new BooleanElement("Current Track", (settings.VisibleLayers & LayerType.TrackCurrent) != 0);

            // The saved-track spinner starts on the track named in Settings, or on "None" when
            // that track is not listed.
            string[] trackList = PopulateRecordedTracks(out int selectedTrackIndex);
            _otherTrackLayer = new SpinnerElement("Saved Track", trackList, selectedTrackIndex, false);

            _weather = new BooleanElement("Weather", settings.WeatherEnabled);
            _forecastFile = new SpinnerElement("Forecast Data", new string[] { }, 0, false);
            _forecastLevel = new SpinnerElement("Forecast Level", new string[] { }, 0, false);
            _satelliteFile = new SpinnerElement("Satellite Data", new string[] { }, 0, false);
            _radarFile = new SpinnerElement("Radar Data", new string[] { }, 0, false);
            // The selected index is the stored auto-download setting itself.
            _autoDownload = new SpinnerElement("Auto Download", settings.AutoDownloadPeriods(), settings.AutoDownloadRadarSatellitePeriod, false);

            _easyWeatherHelper = new EasyWeatherHelper(_forecastFile, _satelliteFile, _radarFile, _autoDownload);
        }

        protected override List<Element> GetElements()
        {
            Settings settings = Settings.GetInstance();

            // Must run before the range spinner is built, since RangeIndex and
            // PossibleRangeSelections both read the list it prepares.
            InitPossibleRangeSelections();
            CreateElements();

            List<Element> elements = new List<Element>
            {
                (_range = new SpinnerElement("Range", PossibleRangeSelections(), RangeIndex(settings.DisplayRange), false)),
                (_mapMode = new SpinnerElement("Display Mode", new string[] { "Track Up", "North Up" }, (int)settings.CurrentDisplayMode, false)),
                _compassRose,
                _rangeRings,
                _hsi,
                _trackLine,
                _displayFrequencies,
                _glidingRangeRings,
                new NavigationElement("TAFs/METARs", OnTafsMetars),
                new NavigationElement("User Waypoints", OnUserWaypoints),
                new NavigationElement("Waypoint Favorites", OnWptFavorites),
                new NavigationElement("EasyWeather Downloads", OnEasyWeather),
                new NavigationElement("Events", OnEvents),
                new NavigationElement("Destinations", OnDestinations),
                new CategoryElement("Layers"),
                _politicalLayer,
                _roadLayer,
                _railwayLayer,
                _riverLayer,
                _urbanLayer,
                _obstacleLayer,
                _terrainLayer,
                _ndbLayer,
                _vorLayer,
                _reportingPointsLayer,
                _vfrReportingPointsLayer,
                _airfieldsRegisteredLayer,
                _airfieldsUnregisteredLayer,
                _airfieldsMicrolightLayer,
                _helipadLayer,
                _webcamLayer,
                _paraHangLayer,
                new CategoryElement("Airspaces"),
                _firLayer,
                _ctratzLayer,
                _tmaLayer,
                _farLayer,
                _fapLayer,
                _fadLayer,
                _ctautaLayer,
                _otherAreasLayer,
                _fanpLayer,
                new CategoryElement("Tracks"),
                _currentTrackLayer,
                _otherTrackLayer,
                new CategoryElement("EasyWeather"),
                _weather,
                _forecastFile,
                _forecastLevel,
                _satelliteFile,
                _radarFile,
                _autoDownload
            };
            
            // Runs after CreateElements so the helper fills the spinners that are in the list; the
            // saved file names drive the first selections.
            _easyWeatherHelper.SyncWeatherFileSelections(false);

            // The level strings keep the order of ForecastLevels(), so PersistSettings can map the
            // selected index straight back to a level.
            int[] levels = settings.ForecastLevels();
            string[] levelTextValues = new string[levels.Length];
            for (int i = 0; i < levelTextValues.Length; i++)
            {
                levelTextValues[i] = levels[i].ToString();
            }

            _forecastLevel.Reload(levelTextValues, Array.IndexOf(levels, settings.CurrentForecastLevel));

            return elements;
        }

        /// <summary>
        /// Lists saved .trk files in FlightTracks without the extension, leaving out the track now
        /// being recorded. The names are sorted in descending order with "None" in front.
        /// selectedIndex is the position of Settings.OtherTrackFile, or 0 when it is absent; e.g.
        /// tracks a and b with setting "a" give None, b, a and index 2.
        /// </summary>
        private string[] PopulateRecordedTracks(out int selectedIndex)
        {
            List<string> trackList = new List<string>();
            selectedIndex = 0;

            string currentTrackName = TrackRecording.Instance().CurrentTrackName;
            foreach (string file in LocalFileStore.Instance().EnumerateMatchingFiles("*.trk", "FlightTracks", false))
            {
                string trackName = file.Replace(".trk", "");
                if (trackName == currentTrackName)
                {
                    // Skipped so the track being recorded is not offered among saved tracks.
                    continue;
                }

                trackList.Add(trackName);
            }
            trackList.Sort();
            trackList.Reverse();

            trackList.Insert(0, "None");

            string currentlySelectedTrackName = Settings.GetInstance().OtherTrackFile;

            // FindIndex gives -1 when the saved name is not in the list, which then falls back to
            // "None".
            selectedIndex = trackList.FindIndex(t => t == currentlySelectedTrackName);
            if (selectedIndex == -1)
            {
                selectedIndex = 0;
            }

            return trackList.ToArray();
        }

        private void OnTafsMetars()
        {
            // The dialog opens only if at least one of the two downloaded files exists; otherwise
            // the user is asked whether to download, and "Yes" runs OnEasyWeather.
            if (LocalFileStore.Instance().FileExists("EasyWeather/METARs.aspx") ||
                LocalFileStore.Instance().FileExists("EasyWeather/TAFs.aspx"))
            {
                StartActivity(typeof(TafsMetarsDialog));
            }
            else
            {
                Alert.ShowAlertConfirmation(
                    this,
                    "METARs and TAFs Unavailable",
                    "No METARs or TAFs are available. Would you like to download them now via EasyWeather?",
                    "Yes",
                    "No",
                    () => { OnEasyWeather(); });
            }
        }

        private void OnUserWaypoints()
        {
            StartActivity(typeof(UserWaypointsDialog));
        }

        private void OnWptFavorites()
        {
            StartActivity(typeof(WptFavorites));
        }

        private void OnEvents()
        {
            StartActivity(typeof(EventsDialog));
        }

        private void OnDestinations()
        {
            StartActivity(typeof(DestinationsDialog));
        }

        private void OnEasyWeather()
        {
            // Started for a result so that OnActivityResult can refresh the weather file spinners
            // when the download dialog closes.
            this.StartActivityForResult(typeof(EasyWeatherDownloadDialog), (int)ActivityRequests.EasyWeatherDownload);
        }

        private void EasyWeatherDownloadsComplete()
        {
            // With ignoreSettings true, the saved satellite and radar names are not matched, so
            // those spinners pick the single file or the newest one; the forecast keeps its saved
            // choice.
            _easyWeatherHelper.SyncWeatherFileSelections(true, true);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            // The result code is not checked, so any return from the download dialog refreshes the
            // files.
            switch ((ActivityRequests)requestCode)
            {
                case ActivityRequests.EasyWeatherDownload:
                    EasyWeatherDownloadsComplete();
                    break;
            }
        }

        protected override void OnPause()
        {
            // Settings are written on every pause, before the base class runs.
            PersistSettings();
            base.OnPause();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        private void PersistSettings()
        {
            Settings settings = Settings.GetInstance();
            // The index picks from the list built by InitPossibleRangeSelections, so a custom
            // range added there is stored unchanged.
            settings.DisplayRange = _possibleRangeSelections[_range.SelectionIndex];
            settings.CurrentDisplayMode = (Settings.DisplayMode)_mapMode.SelectionIndex;
            settings.CompassRoseEnabled = _compassRose.Value;
            settings.RangeRingsEnabled = _rangeRings.Value;
            settings.TrackLineEnabled = _trackLine.Value;
            settings.HSIEnabled = _hsi.Value;
            settings.DisplayFrequencies = _displayFrequencies.Value;
            settings.DisplayGlideRangeRings = _glidingRangeRings.Value;

            // Starts from no layers, so a layer without a checkbox here is cleared unless it is in
            // AlwaysVisibleLayers, which is merged in at the end.
            LayerType layers = LayerType.None;
            if (_politicalLayer.Value)
            {
                layers |= LayerType.Political;
            }
            if (_roadLayer.Value)
            {
                layers |= LayerType.Road;
            }
            if (_railwayLayer.Value)
            {
                layers |= LayerType.Railway;
            }
            if (_riverLayer.Value)
            {
                layers |= LayerType.River;
            }
            if (_urbanLayer.Value)
            {
                layers |= LayerType.Urban;
            }

            if (_obstacleLayer.Value)
            {
                layers |= LayerType.Obstacles;
            }

            if (_webcamLayer.Value)
            {
                layers |= LayerType.WebCams;
            }
            if (_paraHangLayer.Value)
            {
                layers |= LayerType.ParaHang;
            }
            if (_terrainLayer.Value)
            {
                layers |= LayerType.DEM;
            }
            if (_ndbLayer.Value)
            {
                layers |= LayerType.NDB;
            }
            if (_vorLayer.Value)
            {
                // One checkbox covers both VOR and VORDME.
                layers |= LayerType.VOR | LayerType.VORDME;
            }
            if (_reportingPointsLayer.Value)
            {
                layers |= LayerType.ReportingPoint;
            }
            if (_vfrReportingPointsLayer.Value)
            {
                layers |= LayerType.ReportingPointVFR;
            }
            if (_airfieldsRegisteredLayer.Value)
            {
                layers |= LayerType.AirfieldRegistered;
            }
            if (_airfieldsUnregisteredLayer.Value)
            {
                layers |= LayerType.AirfieldUnregistered;
            }
            if (_airfieldsMicrolightLayer.Value)
            {
                layers |= LayerType.AirfieldMicrolight;
            }
            if (_helipadLayer.Value)
            {
                layers |= LayerType.AirfieldHelipad;
            }
            if (_firLayer.Value)
            {
                layers |= LayerType.AirspaceFIR;
            }
            if (_ctratzLayer.Value)
            {
                // One checkbox covers both CTR and ATZ.
                layers |= LayerType.AirspaceCTR | LayerType.AirspaceATZ;
            }
            if (_tmaLayer.Value)
            {
                layers |= LayerType.AirspaceTMA;
            }
            if (_farLayer.Value)
            {
                layers |= LayerType.AirspaceFAR;
            }
            if (_fapLayer.Value)
            {
                layers |= LayerType.AirspaceFAP;
            }
            if (_fadLayer.Value)
            {
                layers |= LayerType.AirspaceFAD;
            }
            if (_ctautaLayer.Value)
            {
                // One checkbox covers both CTA and UTA.
                layers |= LayerType.AirspaceCTA | LayerType.AirspaceUTA;
            }
            if (_otherAreasLayer.Value)
            {
                layers |= LayerType.AirspaceSpecial;
            }
            if (_fanpLayer.Value)
            {
                layers |= LayerType.AirspaceFANP;
            }
            if (_currentTrackLayer.Value)
            {
                layers |= LayerType.TrackCurrent;
            }
            // TrackOther is set whenever any entry other than "None" is picked; the track name
            // itself is stored below.
            if (_otherTrackLayer.SelectionIndex > 0)
            {
                layers |= LayerType.TrackOther;
            }

            // Layers in AlwaysVisibleLayers stay on whatever the checkboxes say.
            layers |= settings.AlwaysVisibleLayers;
            settings.VisibleLayers = layers;
            // Stores the shown name, which is the text "None" when no track is picked;
            // PopulateRecordedTracks then matches it at index 0.
            settings.OtherTrackFile = _otherTrackLayer.SelectionValue;

            settings.WeatherEnabled = _weather.Value;
            // Relies on the level spinner holding ForecastLevels() in the same order.
            settings.CurrentForecastLevel = settings.ForecastLevels()[_forecastLevel.SelectionIndex];
            settings.CurrentForecastFile = _easyWeatherHelper.GetEasyWeatherFileSelection(_forecastFile, ".fore");
            settings.CurrentRadarFile = _easyWeatherHelper.GetEasyWeatherFileSelection(_radarFile, ".grad");
            settings.CurrentSatelliteFile = _easyWeatherHelper.GetEasyWeatherFileSelection(_satelliteFile, ".gsat");
            settings.AutoDownloadRadarSatellitePeriod = _easyWeatherHelper.GetAutoDownloadPeriod();
        }

        /// <summary>
        /// Copies the preset ranges and, when the saved range is not within 0.5 of any preset, adds
        /// it and re-sorts so the spinner can show it. E.g. presets {5, 10, 20} with a saved 12
        /// give {5, 10, 12, 20}, while a saved 10.3 matches 10 and adds nothing.
        /// </summary>
        private void InitPossibleRangeSelections()
        {
            Settings settings = Settings.GetInstance();
            double currentRange = settings.DisplayRange;
            _possibleRangeSelections = new List<double>(settings.PossibleRangeSelections());

            bool matchesPreset = _possibleRangeSelections.FindIndex(range => Math.Abs(currentRange - range) < 0.5) != -1;
            if (!matchesPreset)
            {
                _possibleRangeSelections.Add(currentRange);
                _possibleRangeSelections.Sort();
            }
        }

        /// <summary>
        /// Returns the position of the first entry within 0.5 of selectedRange, or 0 when none is
        /// close; e.g. 10.3 against {5, 10, 20} gives 1.
        /// </summary>
        private int RangeIndex(double selectedRange)
        {
            int index = 0;
            int position = 0;
            
            foreach (double range in _possibleRangeSelections)
            {
                if (Math.Abs(selectedRange - range) < 0.5)
                {
                    index = position;
                    break;
                }

                position++;
            }

            return index;
        }

        /// <summary>
        /// The "###.#" format drops a zero fraction and a leading zero: 10 gives "10 nm", 12.5
        /// gives "12.5 nm" and 0.5 gives ".5 nm".
        /// </summary>
        private string[] PossibleRangeSelections()
        {
            string[] rangeSelections = new string[_possibleRangeSelections.Count];

            int index = 0;
            foreach (double range in _possibleRangeSelections)
            {
                rangeSelections[index++] = string.Format("{0:###.#} nm", range);
            }
            return rangeSelections;
        }
    }
}
