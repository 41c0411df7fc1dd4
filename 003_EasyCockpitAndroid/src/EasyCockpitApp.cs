/*
 * Bootstraps the application process. A one-time static initialisation restores persisted
 * preferences into the shared Settings singleton, prepares file storage when it is allowed, and
 * creates the ADS-B singleton. Settings come from the private "EasyCockpit" shared-preferences
 * file, and per-aircraft keys go through one reader driven by a key prefix, so both the
 * multi-aircraft list and unprefixed single-aircraft keys load the same way. Storage setup moves
 * files found in an external folder into internal app storage before the cleanup helpers run. When
 * a subscription packet is present, a device-info report is sent whenever the recorded OS or app
 * version differs, and the recorded versions are rewritten only after that report succeeds.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.OS;
using Android.App;
using EasyCore;

using IO = System.IO;
using System.Globalization;
using System.Linq;
using Android;
using AndroidX.Core.App;
using AndroidX.Core.Content;
#pragma warning disable CS0618 // Type or member is obsolete

namespace EasyCockpitAndroid
{
    /// <summary>
    /// Android instantiates this subclass at process start through the JNI constructor. The static
    /// members hold state shared by every caller in the process.
    /// </summary>
    [Application]
    public class EasyCockpitApp : Application
    {
        /// <summary>
        /// Skips Init when it has already run through another caller. Init itself has no guard, so
        /// code outside this constructor must check InitDone before calling it.
        /// </summary>
        public EasyCockpitApp(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
            if(!InitDone)
                Init(this);
        }

        public static void Init(Context context)
        {
            // Sets the flag before any other step, so if a later step throws, the constructor
            // still does not run initialisation again.
            InitDone = true;
            LoadSettings(context);

            // From API level 33 storage is set up without checking the WriteExternalStorage
            // permission. Below that level it is set up only when that permission is already
            // granted, and otherwise StorageInitOk stays false.
            if (Build.VERSION.SdkInt>=BuildVersionCodes.Tiramisu)
            {
                StorageInitOk = InitStorage();
            }
            else
            {
                if (ContextCompat.CheckSelfPermission(context, Manifest.Permission.WriteExternalStorage)==Permission.Granted)
                {
                    StorageInitOk = InitStorage();
                }
            }

            // Keeps a reference to the ADS-B singleton in a static field, and nothing in this
            // class clears it.
            _adsb = ADSB.Instance();
        }

        /// <summary>
        /// Only this class or a subclass can set these flags, and Init is the only place shown that
        /// does.
        /// </summary>
        public static bool InitDone { get; protected set; }
        public static bool StorageInitOk { get; protected set; }

        public static bool InitStorage()
        {
            // Returns false when external media is not mounted, before the file store is
            // initialised or any file is moved.
            if (Android.OS.Environment.ExternalStorageState != Android.OS.Environment.MediaMounted)
            {
                return false;
            }

            // The file store root and the transfer destination are the same internal FilesDir
            // path.
            LocalFileStore.Instance().Init(Android.App.Application.Context.FilesDir.AbsolutePath);

            string externalEasyCockpitPath = IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "EasyCockpit/");
            TransferFiles(externalEasyCockpitPath, Android.App.Application.Context.FilesDir.AbsolutePath);

            // The cleanup helpers run only after the transfer has finished.
            Utils.CleanupEasyWeatherFiles();
            Utils.CleanupRecordedTrackKMLFiles();

            return true;
        }

        /// <summary>
        /// The top-level folder and the FlightTracks and EasyWeather subfolders are emptied before
        /// the recursive delete of the source, which is left in place while a file could not be
        /// moved. Errors are swallowed, so startup continues regardless.
        /// </summary>
        public static void TransferFiles(string sourcePath, string destinationPath)
        {
            try
            {
                // A missing source folder means there is nothing to move, so the method returns at
                // once.
                if (!IO.Directory.Exists(sourcePath))
                {
                    return;
                }

                // Only these three folders are moved. Files in any other subfolder still count in
                // the check below and keep the source folder.
                MoveFiles(sourcePath, destinationPath);
                MoveFiles(IO.Path.Combine(sourcePath, "FlightTracks"), IO.Path.Combine(destinationPath, "FlightTracks"));
                MoveFiles(IO.Path.Combine(sourcePath, "EasyWeather"), IO.Path.Combine(destinationPath, "EasyWeather"));

                // The search covers all subdirectories, so one leftover file anywhere under the
                // source keeps it, while empty subfolders alone do not.
                if (!IO.Directory.EnumerateFiles(sourcePath, "*", IO.SearchOption.AllDirectories).Any())
                    IO.Directory.Delete(sourcePath, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Moves the files directly inside sourcePath, not its subfolders, into destinationPath
        /// under the same names. File.Move throws when a file of that name already exists at the
        /// destination or the destination folder is missing. The catch then ends the loop, leaving
        /// that file and the rest in place, and a missing source folder is swallowed the same way.
        /// </summary>
        public static void MoveFiles(string sourcePath, string destinationPath)
        {
            try
            {
                var files = new IO.DirectoryInfo(sourcePath).EnumerateFiles();
                if (files.Any())
                {
                    foreach (var file in files)
                    {
                        IO.File.Move(file.FullName, IO.Path.Combine(destinationPath, file.Name));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies each preference into Settings only when its key exists, so a missing key keeps
        /// whatever Settings already holds. The fallback argument of a guarded getter is therefore
        /// never used. On a first run with an empty store, every Settings default stays untouched.
        /// </summary>
        private static void LoadSettings(Context context)
        {
            // First load from user settings
            Settings theSettings = Settings.GetInstance();
            // OnUpdateDeviceInfoSuccess opens the same private file name, so reads here and writes
            // there share one store.
            var prefs = Application.Context.GetSharedPreferences("EasyCockpit", FileCreationMode.Private);
            if (prefs.Contains("ProgramID"))
            {
                theSettings.ProgramID = prefs.GetString("ProgramID", "");
            }

            if (prefs.Contains("SubscriptionPacket"))
            {
                theSettings.SubscriptionPacket = prefs.GetString("SubscriptionPacket", "");
            }

            if (prefs.Contains("Theme"))
            {
                // Any stored theme other than exactly "Light" selects the dark theme. With no
                // Theme key, the static field keeps its initial light theme.
                if (prefs.GetString("Theme", "") == "Light")
                {
                    _themeResourceId = Resource.Style.LightTheme;
                }
                else
                {
                    _themeResourceId = Resource.Style.DarkTheme;
                }
            }

            if (prefs.Contains("NavStatsFontIncrement"))
            {
                theSettings.NavStatsFontIncrement = prefs.GetInt("NavStatsFontIncrement", 0);
            }

            if (prefs.Contains("MapFontIncrement"))
            {
                theSettings.MapFontIncrement = prefs.GetInt("MapFontIncrement", 0);
            }

            if (prefs.Contains("VectorScaleIncrement"))
            {
                theSettings.VectorScaleIncrement = prefs.GetInt("VectorScaleIncrement", 0);
            }

            if (prefs.Contains("LastRecordedLon"))
            {
                // Coordinates are stored as floats, so the restored position carries float
                // precision only.
                theSettings.LastRecordedLon = prefs.GetFloat("LastRecordedLon", 18.6087f);
            }

            if (prefs.Contains("LastRecordedLat"))
            {
                theSettings.LastRecordedLat = prefs.GetFloat("LastRecordedLat", -33.9873f);
            }

            if (prefs.Contains("AircraftList"))
            {
                // AircraftList is a semicolon-separated list of aircraft IDs, and each ID's values
                // live under keys prefixed "AircraftSettings;<ID>;". Without the list, the else
                // branch reads unprefixed keys through an empty prefix.
                var aircraftList = prefs.GetString("AircraftList", "");
                var currentAircraftSelection = "";
                if (prefs.Contains("AircraftCurrentSelection"))
                {
                    currentAircraftSelection = prefs.GetString("AircraftCurrentSelection", "");
                }

                var aircraftIDs = aircraftList.Split(';');
                if (aircraftIDs != null && aircraftIDs.Length > 0)
                {
                    // The first non-empty ID fills the aircraft Settings already has, and
                    // AddNewAircraft is called before each later one. For example, "A;;B" splits
                    // into "A", "" and "B": A is loaded directly, the empty entry is skipped, and
                    // B is loaded after AddNewAircraft from keys such as
                    // "AircraftSettings;B;CruiseSpeed".
                    var firstAircraft=true;
                    foreach(var anAircraft in aircraftIDs)
                    {
                        if (anAircraft.Length > 0)
                        {
                            var aircraftID = "AircraftSettings;" + anAircraft + ";";
                            if(!firstAircraft)
                            {
                                theSettings.AddNewAircraft();
                            }
                            LoadAircraftSettings(prefs, aircraftID);
                            firstAircraft = false;
                        }
                    }
                }

                // Applies the selection after every aircraft is loaded, so it can name any of
                // them. An empty or missing selection leaves whichever aircraft is current after
                // the loop.
                if (currentAircraftSelection.Length > 0)
                {
                    theSettings.SetCurrentAircraft(currentAircraftSelection);
                }
            }
            else
            {
                LoadAircraftSettings(prefs, "");
            }

            if (prefs.Contains("AirspaceWarningLayers"))
            {
                // Stores the layer set as a long and casts it straight back to LayerType.
                // VisibleLayers below uses the same encoding.
                theSettings.AirspaceWarningLayers = (LayerType)prefs.GetLong("AirspaceWarningLayers", 0);
            }

            if (prefs.Contains("CruiseAltitude"))
            {
                theSettings.CruiseAltitude = prefs.GetFloat("CruiseAltitude", 0);
            }

            if (prefs.Contains("DisplayFrequencies"))
            {
                theSettings.DisplayFrequencies = prefs.GetBoolean("DisplayFrequencies", true);
            }

            if (prefs.Contains("AirspaceWarnings"))
            {
                theSettings.AirspaceWarnings = prefs.GetBoolean("AirspaceWarnings", true);
            }

            if (prefs.Contains("AirspaceWarningsDetails"))
            {
                theSettings.AirspaceWarningsDetails = prefs.GetBoolean("AirspaceWarningsDetails", true);
            }

            if (prefs.Contains("AudioAlerts"))
            {
                theSettings.AudioAlerts = prefs.GetBoolean("AudioAlerts", true);
            }

            if (prefs.Contains("AutoDeclutter"))
            {
                theSettings.AutoDeclutter = prefs.GetBoolean("AutoDeclutter", true);
            }

            if (prefs.Contains("AutoZoomOnApproach"))
            {
                theSettings.AutoZoomOnApproach = prefs.GetBoolean("AutoZoomOnApproach", true);
            }

            if (prefs.Contains("BeginDescentVSpeed"))
            {
                theSettings.BeginDescentVSpeed = prefs.GetFloat("BeginDescentVSpeed", 0);
            }

            if (prefs.Contains("CompassRoseEnabled"))
            {
                theSettings.CompassRoseEnabled = prefs.GetBoolean("CompassRoseEnabled", true);
            }

            if (prefs.Contains("RangeRingsEnabled"))
            {
                theSettings.RangeRingsEnabled = prefs.GetBoolean("RangeRingsEnabled", true);
            }

            if (prefs.Contains("DisplayGlideRangeRings"))
            {
                theSettings.DisplayGlideRangeRings = prefs.GetBoolean("DisplayGlideRangeRings", true);
            }

            if (prefs.Contains("CurrentDisplayMode"))
            {
                // Enums are stored as their integer values, so changing the numeric values of
                // these enum members would change how stored preferences are read back.
                theSettings.CurrentDisplayMode = (Settings.DisplayMode)prefs.GetInt("CurrentDisplayMode", 0);
            }

            if (prefs.Contains("DEMDisplayType"))
            {
                theSettings.DEMDisplayType = (Settings.DEMDisplay)prefs.GetInt("DEMDisplayType", 0);
            }

            if (prefs.Contains("DEMShadingContrastSetting"))
            {
                theSettings.DEMShadingContrastSetting = (Settings.DEMShadingContrast)prefs.GetInt("DEMShadingContrastSetting", 0);
            }
            
            if (prefs.Contains("DisplayRange"))
            {
                theSettings.DisplayRange = prefs.GetFloat("DisplayRange", 0);
            }

            if (prefs.Contains("FastZoomAndPan"))
            {
                theSettings.FastZoomAndPan = prefs.GetBoolean("FastZoomAndPan", true);
            }

            if (prefs.Contains("ForwardRangePercentage"))
            {
                theSettings.ForwardRangePercentage = prefs.GetFloat("ForwardRangePercentage", 0);
            }

            if (prefs.Contains("HSIEnabled"))
            {
                theSettings.HSIEnabled = prefs.GetBoolean("HSIEnabled", true);
            }

            if (prefs.Contains("HSISensitivity"))
            {
                // Rounding to two places strips the error left when a float widens to double. For
                // example, 0.3f widens to 0.30000001192092896, and Math.Round gives 0.3.
                theSettings.HSISensitivity = Math.Round(prefs.GetFloat("HSISensitivity", 0), 2);
            }

            if (prefs.Contains("ObstacleAngleRange"))
            {
                theSettings.ObstacleAngleRange = prefs.GetFloat("ObstacleAngleRange", 0);
            }

            if (prefs.Contains("ObstacleClearanceHeight"))
            {
                theSettings.ObstacleClearanceHeight = prefs.GetFloat("ObstacleClearanceHeight", 0);
            }

            if (prefs.Contains("ObstacleForwardTimeWarning"))
            {
                theSettings.ObstacleForwardTimeWarning = prefs.GetInt("ObstacleForwardTimeWarning", 0);
            }

            if (prefs.Contains("ObstacleWarnings"))
            {
                theSettings.ObstacleWarnings = prefs.GetBoolean("ObstacleWarnings", true);
            }

            if (prefs.Contains("TrackRecording"))
            {
                theSettings.TrackRecording = prefs.GetBoolean("TrackRecording", true);
            }

            if (prefs.Contains("Range"))
            {
                theSettings.Range = prefs.GetFloat("Range", 0);
            }

            if (prefs.Contains("SimulationMode"))
            {
                theSettings.SimulationMode = prefs.GetBoolean("SimulationMode", true);
            }

            if (prefs.Contains("StartDescentWarnings"))
            {
                theSettings.StartDescentWarnings = prefs.GetBoolean("StartDescentWarnings", true);
            }

            if (prefs.Contains("SwitchFuelTankWarnings"))
            {
                theSettings.SwitchFuelTankWarnings = prefs.GetBoolean("SwitchFuelTankWarnings", false);
            }

            if (prefs.Contains("TerrainAirfieldNearRange"))
            {
                theSettings.TerrainAirfieldNearRange = prefs.GetFloat("TerrainAirfieldNearRange", 0);
            }

            if (prefs.Contains("TerrainAngleRange"))
            {
                theSettings.TerrainAngleRange = prefs.GetFloat("TerrainAngleRange", 0);
            }

            if (prefs.Contains("TerrainClearanceHeight"))
            {
                theSettings.TerrainClearanceHeight = prefs.GetFloat("TerrainClearanceHeight", 0);
            }

            if (prefs.Contains("TerrainForwardTimeWarning"))
            {
                theSettings.TerrainForwardTimeWarning = prefs.GetInt("TerrainForwardTimeWarning", 0);
            }

            if (prefs.Contains("TerrainWarnings"))
            {
                theSettings.TerrainWarnings = prefs.GetBoolean("TerrainWarnings", true);
            }

            if (prefs.Contains("TrackLineEnabled"))
            {
                theSettings.TrackLineEnabled = prefs.GetBoolean("TrackLineEnabled", true);
            }

            if (prefs.Contains("UserAltitudeUnits"))
            {
                theSettings.UserAltitudeUnits = (Settings.AltitudeUnits)prefs.GetInt("UserAltitudeUnits", 0);
            }

            if (prefs.Contains("UserDistanceUnits"))
            {
                theSettings.UserDistanceUnits = (Settings.DistanceUnits)prefs.GetInt("UserDistanceUnits", 0);
            }

            if (prefs.Contains("UserFuelUnits"))
            {
                theSettings.UserFuelUnits = (Settings.FuelUnits)prefs.GetInt("UserFuelUnits", 0);
            }

            if (prefs.Contains("UserLatLonUnits"))
            {
                theSettings.UserLatLonUnits = (Settings.LatLonUnits)prefs.GetInt("UserLatLonUnits", 0);
            }

            if (prefs.Contains("UserSpeedUnits"))
            {
                theSettings.UserSpeedUnits = (Settings.SpeedUnits)prefs.GetInt("UserSpeedUnits", 0);
            }

            if (prefs.Contains("UserTemperatureUnits"))
            {
                theSettings.UserTemperatureUnits = (Settings.TemperatureUnits)prefs.GetInt("UserTemperatureUnits", 0);
            }

            if (prefs.Contains("DisableScreenLock"))
            {
                theSettings.DisableScreenLock = prefs.GetBoolean("DisableScreenLock", true);
            }

            if (prefs.Contains("DisplayRangeButtons"))
            {
                theSettings.DisplayRangeButtons = prefs.GetBoolean("DisplayRangeButtons", true);
            }

            if (prefs.Contains("VisibleLayers"))
            {
                theSettings.VisibleLayers = (LayerType)prefs.GetLong("VisibleLayers", 0);
            }

            if (prefs.Contains("EventsRange"))
            {
                theSettings.EventsRange = prefs.GetInt("EventsRange", 250);
            }

            if (prefs.Contains("EventsDateRange"))
            {
                theSettings.EventsDateRange = prefs.GetInt("EventsDateRange", 3);
            }

            if (prefs.Contains("EventsLastCheckDate"))
            {
                // The date is stored as yyyy-MM-dd text and parsed with the invariant culture. A
                // stored value in any other layout makes ParseExact throw a FormatException, which
                // nothing in this method catches.
                theSettings.EventsLastCheckDate = DateTime.ParseExact(prefs.GetString("EventsLastCheckDate", "2000-01-01"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            if (prefs.Contains("DestinationsRange"))
            {
                theSettings.DestinationsRange = prefs.GetInt("DestinationsRange", 250);
            }

            if (prefs.Contains("DestinationsFilter"))
            {
                theSettings.DestinationsFilter = prefs.GetInt("DestinationsFilter", 0);
            }

            // Raises any value Settings holds at this point, whether it came from the preference
            // or from Settings itself, to the same floor date when it is earlier.
            if (theSettings.EventsLastCheckDate < DateTime.ParseExact("2000-01-01", "yyyy-MM-dd", CultureInfo.InvariantCulture))
            {
                theSettings.EventsLastCheckDate = DateTime.ParseExact("2000-01-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // Each nav-stats slot j has its own key, "SelectedNavItemKeyForSlot" followed by j,
            // holding an integer NavStatItemKeys value. Slots without a key keep their current
            // item. With 3 slots, keys ending Slot0 to Slot2 are looked up.
            var theNumNavDisplaySettings = theSettings.NavStatDisplayItemCount;
            for (var j = 0; j < theNumNavDisplaySettings; j++)
            {
                var selectedKeyName = "SelectedNavItemKeyForSlot" + j.ToString();
                if (prefs.Contains(selectedKeyName))
                {
                    theSettings.SetNavStatDisplayItem(j, theSettings.FindPossibleNavStatItemByKey((NavStatItemKeys)prefs.GetInt(selectedKeyName, 0)));
                }
            }

            // Favourites are stored under "WaypointFavorite<i>;FeatureID" and
            // "WaypointFavorite<i>;FeatureName" for i from 0 to WaypointFavoritesMaxCount-1. Empty
            // slots do not stop the loop, so favourites after a gap are still restored.
            for (var i = 0; i < theSettings.WaypointFavoritesMaxCount; i++)
            {
                var keyNamePrefix = "WaypointFavorite" + i + ";";

                string id = string.Empty, name = string.Empty;
                if (prefs.Contains(keyNamePrefix + "FeatureID"))
                {
                    id = prefs.GetString(keyNamePrefix + "FeatureID", "");
                }

                if (prefs.Contains(keyNamePrefix + "FeatureName"))
                {
                    name = prefs.GetString(keyNamePrefix + "FeatureName", "");
                }

                // Restores a slot when either part is non-empty. The feature is rebuilt with its
                // other constructor arguments set to zero, so only ID and name survive a restart.
                if (id.Length > 0 || name.Length > 0)
                {
                    IFeature feature = new BasicFeature(id, 0, 0, 0, name);
                    theSettings.AddWaypointFavorite(feature);
                }
            }

            // A packet of 10 characters or fewer counts as absent, so no expiry date is computed
            // and no device-info report is made. The expiry is derived from the packet together
            // with this device's ID.
            if (theSettings.SubscriptionPacket != null && theSettings.SubscriptionPacket.Length > 10)
            {
                theSettings.SubscriptionExpiryDate = Licensing.LicenseExpiryDate(theSettings.SubscriptionPacket, AndroidDevice.DeviceID(context));
                UpdateCurrentDeviceInfo(context, prefs);
            }

            // This key is read without a Contains check, so with no stored value Settings receives
            // the fallback true.
            theSettings.ApplyGeoidCorrection = prefs.GetBoolean("ApplyGeoidCorrection", true);

            if (prefs.Contains("DisplayADSBTraffic"))
            {
                theSettings.DisplayADSBTraffic = prefs.GetBoolean("DisplayADSBTraffic", true);
            }

            if (prefs.Contains("ADSBHorizontalFilter"))
            {
                // The fallbacks here are 15 nautical miles and 3500 feet, converted to meters.
                theSettings.ADSBHorizontalFilter = prefs.GetFloat("ADSBHorizontalFilter", (float)EasyCore.Convert.NauticalMilesToMeters(15));
            }

            if (prefs.Contains("ADSBVerticalFilter"))
            {
                theSettings.ADSBVerticalFilter = prefs.GetFloat("ADSBVerticalFilter", (float)EasyCore.Convert.FeetToMeters(3500));
            }

        }

        /// <summary>
        /// Reads one aircraft's values into the aircraft properties of the Settings singleton.
        /// Every key is baseKeyName followed by the field name, and an empty prefix reads the
        /// unprefixed keys. As with the general settings, a missing key leaves the current value,
        /// and fractional values are rounded to two places.
        /// </summary>
        private static void LoadAircraftSettings(Android.Content.ISharedPreferences prefs, string baseKeyName)
        {
            Settings theSettings = Settings.GetInstance();
            if (prefs.Contains(baseKeyName + "AircraftRegistration"))
            {
                theSettings.AircraftRegistration = prefs.GetString(baseKeyName + "AircraftRegistration", "");
            }

            if (prefs.Contains(baseKeyName + "AircraftType"))
            {
                theSettings.AircraftType = prefs.GetString(baseKeyName + "AircraftType", "");
            }

            if (prefs.Contains(baseKeyName + "AircraftTaxiSpeed"))
            {
                theSettings.AircraftTaxiSpeed = Math.Round(prefs.GetFloat(baseKeyName + "AircraftTaxiSpeed", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "AircraftGlideRatio"))
            {
                theSettings.AircraftGlideRatio = Math.Round(prefs.GetFloat(baseKeyName + "AircraftGlideRatio", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "AircraftTaxiConsumption"))
            {
                theSettings.AircraftTaxiConsumption = Math.Round(prefs.GetFloat(baseKeyName + "AircraftTaxiConsumption", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "AircraftClimbConsumption"))
            {
                theSettings.AircraftClimbConsumption = Math.Round(prefs.GetFloat(baseKeyName + "AircraftClimbConsumption", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "AircraftCruiseConsumption"))
            {
                theSettings.AircraftCruiseConsumption = Math.Round(prefs.GetFloat(baseKeyName + "AircraftCruiseConsumption", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "AircraftDescentConsumption"))
            {
                theSettings.AircraftDescentConsumption = Math.Round(prefs.GetFloat(baseKeyName + "AircraftDescentConsumption", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "FuelDensity"))
            {
                theSettings.FuelDensity = Math.Round(prefs.GetFloat(baseKeyName + "FuelDensity", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "FuelOnboard"))
            {
                theSettings.FuelOnboard = Math.Round(prefs.GetFloat(baseKeyName + "FuelOnboard", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "CruiseSpeed"))
            {
                theSettings.CruiseSpeed = Math.Round(prefs.GetFloat(baseKeyName + "CruiseSpeed", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "ClimbSpeed"))
            {
                theSettings.ClimbSpeed = Math.Round(prefs.GetFloat(baseKeyName + "ClimbSpeed", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "DescentSpeed"))
            {
                theSettings.DescentSpeed = Math.Round(prefs.GetFloat(baseKeyName + "DescentSpeed", 0), 2);
            }

            if (prefs.Contains(baseKeyName + "SwitchFuelTankPeriod"))
            {
                theSettings.SwitchFuelTankPeriod = prefs.GetInt(baseKeyName + "SwitchFuelTankPeriod", 30);
            }

            // Weight-and-balance data is one string of entries separated by ';', each entry
            // holding three '|' fields: a name, then two numbers parsed by Utils.DoubleParse. For
            // example, "Pilot|80|1.2;Fuel|50|1.5" yields two entries. An entry with any other
            // field count is skipped, and the list in Settings is replaced only when at least one
            // entry parses.
            if (prefs.Contains(baseKeyName + "AircraftWeightAndBalance"))
            {
                var weightAndBalanceString = prefs.GetString(baseKeyName + "AircraftWeightAndBalance", "");
                var fields = weightAndBalanceString.Split(';');
                if (fields != null && fields.Length > 0)
                {
                    List<WeightAndBalanceEntry> weightAndBalanceEntries = new List<WeightAndBalanceEntry>();
                    foreach (var field in fields)
                    {
                        var items = field.Split('|');
                        if (items != null && items.Length == 3)
                        {
                            weightAndBalanceEntries.Add(new WeightAndBalanceEntry(items[0], Utils.DoubleParse(items[1]), Utils.DoubleParse(items[2])));
                        }
                    }
                    if (weightAndBalanceEntries.Count > 0)
                    {
                        theSettings.WeightAndBalanceEntries(weightAndBalanceEntries);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the last reported OS and app versions with the current ones. A mismatch in
        /// either, including the empty strings used when nothing was recorded, triggers a report,
        /// but only while a network connection is active. The recorded values change only in the
        /// success callback, so an offline start or a failed report leaves the mismatch, and the
        /// report is tried again the next time settings load.
        /// </summary>
        private static void UpdateCurrentDeviceInfo(Context context, global::Android.Content.ISharedPreferences prefs)
        {
            var recordedOSVesion = "";
            var recordedEasyCockpitVersion = "";
            if (prefs.Contains("RecordedOSVersion"))
            {
                recordedOSVesion = prefs.GetString("RecordedOSVersion", "");
            }
            if (prefs.Contains("RecordedEasyCockpitVersion"))
            {
                recordedEasyCockpitVersion = prefs.GetString("RecordedEasyCockpitVersion", "");
            }

            var currentOSVersion = AndroidDevice.OSVersion();
            // The app version is the package's VersionName as reported by the package manager.
            var currentEasyCockpitVersion = context.PackageManager.GetPackageInfo(context.PackageName, Android.Content.PM.PackageInfoFlags.MetaData).VersionName;
            
            if (recordedOSVesion != currentOSVersion || recordedEasyCockpitVersion != currentEasyCockpitVersion)
            {
                if (Reachability.ActiveNetworkConnection(context))
                {
                    // Holds the report object in a static field until its success callback clears
                    // it. The callback receives the app version captured here.
                    _updateDeviceInfo = new UpdateDeviceInfo(AndroidDevice.DeviceID(context), currentOSVersion, currentEasyCockpitVersion, UpdateDeviceInfo.Platform.Android, () =>
                    {
                        OnUpdateDeviceInfoSuccess(currentEasyCockpitVersion);
                    });
                }
            }
        }

        /// <summary>
        /// Writes the OS version read again at callback time and the app version captured when the
        /// report began. Commit writes synchronously, so a later start sees matching values and
        /// sends no report.
        /// </summary>
        private static void OnUpdateDeviceInfoSuccess(string currentEasyCockpitVersion)
        {
            var prefs = Application.Context.GetSharedPreferences("EasyCockpit", FileCreationMode.Private);
            var editor = prefs.Edit();
            editor.PutString("RecordedOSVersion", AndroidDevice.OSVersion());
            editor.PutString("RecordedEasyCockpitVersion", currentEasyCockpitVersion);
            editor.Commit();
            _updateDeviceInfo = null;
        }

        /// <summary>
        /// An instance property over a static field, so every instance and the theme choice made in
        /// LoadSettings share one value.
        /// </summary>
        public int ThemeResourceId
        {
            get
            {
                return _themeResourceId;
            }
            set
            {
                _themeResourceId = value;
            }
        }

        private static ADSB? _adsb;
        private static UpdateDeviceInfo? _updateDeviceInfo;
        /// <summary>
        /// The light theme stays in effect when no Theme preference exists.
        /// </summary>
        private static int _themeResourceId = Resource.Style.LightTheme;

        public const int BuildNumber = 155;
    }
}
