/*
 * Builds one editable form over the shared Settings singleton and writes it back. GetElements
 * reads every value, converts stored base units to the user's units and formats it as text;
 * PersistSettings parses each row, converts it back to base units and assigns it. The element
 * fields are the only link between these two passes, so every row created in GetElements must be
 * read by a matching line in PersistSettings. The aircraft handlers persist the form before they
 * switch, add or delete, then call Reload so that GetElements rebuilds every row for the aircraft
 * that is now current. OnPause persists once more, so leaving the screen keeps the edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Text;
using EasyCore;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// The settings that Main saves and no other screen edits: simulation, aircraft, units,
    /// warnings, display, nav stats, track recording, ADS-B and the subscription packet. Values
    /// are shown and entered in the user's units, and are written to Settings when the screen
    /// pauses or another aircraft is shown; rows built after that show the new units.
    /// </summary>
    [Activity(Label = "Settings")]
    public class SettingsUI : DialogViewController
    {
        /// <summary>
        /// Upper bound for the font spinners. Stored increments are clamped into
        /// 0..MaxFontIncrement when shown, so a stored 12 displays as +8 and is saved back as 8 on
        /// the next persist.
        /// </summary>
        private const int MaxFontIncrement = 8;

        private BooleanElement _simulationMode;
        private BooleanElement _geoidCorrection;

        private SpinnerElement _aircraft;
        private EntryElement _registration;
        private EntryElement _aircraftType;
        private EntryElement _cruiseSpeed;
        private EntryElement _climbSpeed;
        private EntryElement _descentSpeed;
        private EntryElement _taxiSpeed;
        private EntryElement _cruiseConsumption;
        private EntryElement _climbConsumption;
        private EntryElement _descentConsumption;
        private EntryElement _taxiConsumption;
        private EntryElement _fuelOnboard;
        private EntryElement _fuelDensity;
        private EntryElement _glideRatio;
        private EntryElement _switchFuelTankPeriod;

        private SpinnerElement _speedUnits;
        private SpinnerElement _distanceUnits;
        private SpinnerElement _altitudeUnits;
        private SpinnerElement _fuelUnits;
        private SpinnerElement _latLonUnits;
        private SpinnerElement _temperatureUnits;

        private BooleanElement _audioAlerts;
        private BooleanElement _terrainWarnings;
        private EntryElement _terrainClearance;
        private EntryElement _terrainAngle;
        private EntryElement _terrainLookAhead;
        private BooleanElement _obstacleWarnings;
        private EntryElement _obstacleClearance;
        private EntryElement _obstacleAngle;
        private EntryElement _obstacleLookAhead;
        private BooleanElement _airspaceWarnings;
        private BooleanElement _airspaceWarningsDetails;
        private BooleanElement _startDescentWarnings;
        private EntryElement _descentRate;
        private BooleanElement _switchFuelTankWarnings;

        private SpinnerElement _theme;
        private SpinnerElement _navStatsFont;
        private SpinnerElement _mapFont;
        private SpinnerElement _vectorScale;
        private BooleanElement _rangeButtons;
        private BooleanElement _disableScreenLock;

        private SpinnerElement[] _navStatSlots;

        private BooleanElement _trackRecording;

        private BooleanElement _displayADSBTraffic;
        private EntryElement _adsbHorizontalFilter;
        private EntryElement _adsbVerticalFilter;

        private EntryElement _subscriptionPacket;

        protected override List<Element> GetElements()
        {
            Settings settings = Settings.GetInstance();
            // The captions take the units in force at build time; changing a unit spinner neither
            // relabels these rows nor converts the text already in them.
            string speedUnits = settings.SpeedUnitDescription(settings.UserSpeedUnits, true);
            string distanceUnits = settings.DistanceUnitDescription(settings.UserDistanceUnits, true);
            string altitudeUnits = settings.AltitudeUnitDescription(settings.UserAltitudeUnits, true);
            string fuelUnits = settings.FuelUnitDescription(settings.UserFuelUnits, true);

            var elements = new List<Element>();

            elements.Add(new CategoryElement("GPS"));
            elements.Add(_simulationMode = new BooleanElement("Simulation Mode", settings.SimulationMode));
            elements.Add(_geoidCorrection = new BooleanElement("Geoid Altitude Correction", settings.ApplyGeoidCorrection));

            elements.Add(new CategoryElement("Aircraft"));
            // The spinner lists the aircraft in Settings order and starts on CurrentAircraftIndex,
            // so its SelectionIndex can be written straight back as the current index.
            _aircraft = new SpinnerElement("Aircraft", settings.ListOfAircraft().ToArray(), settings.CurrentAircraftIndex, false);
            // The handler reloads the whole screen, so every selection change re-enters
            // GetElements and builds a new spinner with its own subscription.
            _aircraft.SelectionChanged += OnAircraftSelectionChanged;
            elements.Add(_aircraft);
            elements.Add(new StringElement("Add Aircraft", OnAddAircraft));
            // The last aircraft cannot be deleted, so the row shows only when there are several.
            if (settings.ListOfAircraft().Count() > 1)
            {
                elements.Add(new StringElement("Delete Aircraft", OnDeleteAircraft));
            }
            elements.Add(_registration = new EntryElement("Registration", settings.AircraftRegistration));
            elements.Add(_aircraftType = new EntryElement("Type", settings.AircraftType));
            elements.Add(_cruiseSpeed = NumberEntry("Cruise Speed (" + speedUnits + ")", SpeedValue(settings.CruiseSpeed)));
            elements.Add(_climbSpeed = NumberEntry("Climb Speed (" + speedUnits + ")", SpeedValue(settings.ClimbSpeed)));
            elements.Add(_descentSpeed = NumberEntry("Descent Speed (" + speedUnits + ")", SpeedValue(settings.DescentSpeed)));
            elements.Add(_taxiSpeed = NumberEntry("Taxi Speed (" + speedUnits + ")", SpeedValue(settings.AircraftTaxiSpeed)));
            // Consumptions are held per hour in the base fuel unit, so they convert like a quantity.
            elements.Add(_cruiseConsumption = NumberEntry("Cruise Consumption (" + fuelUnits + "/h)", UserValue(Settings.UnitCategory.Fuel, settings.AircraftCruiseConsumption)));
            elements.Add(_climbConsumption = NumberEntry("Climb Consumption (" + fuelUnits + "/h)", UserValue(Settings.UnitCategory.Fuel, settings.AircraftClimbConsumption)));
            elements.Add(_descentConsumption = NumberEntry("Descent Consumption (" + fuelUnits + "/h)", UserValue(Settings.UnitCategory.Fuel, settings.AircraftDescentConsumption)));
            elements.Add(_taxiConsumption = NumberEntry("Taxi Consumption (" + fuelUnits + "/h)", UserValue(Settings.UnitCategory.Fuel, settings.AircraftTaxiConsumption)));
            elements.Add(_fuelOnboard = NumberEntry("Fuel On Board (" + fuelUnits + ")", UserValue(Settings.UnitCategory.Fuel, settings.FuelOnboard)));
            // Density is always shown in kg/l, whatever the fuel unit, and is formatted to at most
            // two decimals, for example 0.72.
            elements.Add(_fuelDensity = NumberEntry("Fuel Density (kg/l)", Format(settings.FuelDensity)));
            elements.Add(_glideRatio = NumberEntry("Glide Ratio", Format(settings.AircraftGlideRatio)));
            // Whole minutes: the integer is shown as it is, and PersistSettings rounds the typed
            // value back to an int.
            elements.Add(_switchFuelTankPeriod = NumberEntry("Fuel Tank Switch Period (min)", settings.SwitchFuelTankPeriod.ToString()));

            elements.Add(new CategoryElement("Units"));
            // Each unit spinner lists every enum value in declaration order and is positioned by
            // casting the current unit to int. This relies on the enum values running 0, 1, 2 and
            // so on, and PersistSettings casts SelectionIndex back the same way.
            elements.Add(_speedUnits = new SpinnerElement("Speed", Enum.GetValues<Settings.SpeedUnits>().Select(u => settings.SpeedUnitDescription(u, false)).ToArray(), (int)settings.UserSpeedUnits, false));
            elements.Add(_distanceUnits = new SpinnerElement("Distance", Enum.GetValues<Settings.DistanceUnits>().Select(u => settings.DistanceUnitDescription(u, false)).ToArray(), (int)settings.UserDistanceUnits, false));
            elements.Add(_altitudeUnits = new SpinnerElement("Altitude", Enum.GetValues<Settings.AltitudeUnits>().Select(u => settings.AltitudeUnitDescription(u, false)).ToArray(), (int)settings.UserAltitudeUnits, false));
            elements.Add(_fuelUnits = new SpinnerElement("Fuel", Enum.GetValues<Settings.FuelUnits>().Select(u => settings.FuelUnitDescription(u, false)).ToArray(), (int)settings.UserFuelUnits, false));
            elements.Add(_latLonUnits = new SpinnerElement("Lat/Lon", Enum.GetValues<Settings.LatLonUnits>().Select(u => settings.LatLonUnitDescription(u, false)).ToArray(), (int)settings.UserLatLonUnits, false));
            elements.Add(_temperatureUnits = new SpinnerElement("Temperature", Enum.GetValues<Settings.TemperatureUnits>().Select(u => settings.TemperatureUnitDescription(u, false)).ToArray(), (int)settings.UserTemperatureUnits, false));

            elements.Add(new CategoryElement("Warnings"));
            elements.Add(_audioAlerts = new BooleanElement("Audio Alerts", settings.AudioAlerts));
            elements.Add(_terrainWarnings = new BooleanElement("Terrain Warnings", settings.TerrainWarnings));
            elements.Add(_terrainClearance = NumberEntry("Terrain Clearance (" + altitudeUnits + ")", UserValue(Settings.UnitCategory.Altitude, settings.TerrainClearanceHeight)));
            elements.Add(_terrainAngle = NumberEntry("Terrain Search Angle (°)", Format(settings.TerrainAngleRange)));
            elements.Add(_terrainLookAhead = NumberEntry("Terrain Look-ahead Time (s)", settings.TerrainForwardTimeWarning.ToString()));
            elements.Add(_obstacleWarnings = new BooleanElement("Obstacle Warnings", settings.ObstacleWarnings));
            elements.Add(_obstacleClearance = NumberEntry("Obstacle Clearance (" + altitudeUnits + ")", UserValue(Settings.UnitCategory.Altitude, settings.ObstacleClearanceHeight)));
            elements.Add(_obstacleAngle = NumberEntry("Obstacle Search Angle (°)", Format(settings.ObstacleAngleRange)));
            // Airspace warnings share the obstacle look-ahead time.
            elements.Add(_obstacleLookAhead = NumberEntry("Obstacle/Airspace Look-ahead Time (s)", settings.ObstacleForwardTimeWarning.ToString()));
            elements.Add(_airspaceWarnings = new BooleanElement("Airspace Warnings", settings.AirspaceWarnings));
            elements.Add(_airspaceWarningsDetails = new BooleanElement("Airspace Warning Details", settings.AirspaceWarningsDetails));
            elements.Add(_startDescentWarnings = new BooleanElement("Start of Descent Warnings", settings.StartDescentWarnings));
            // The descent rate is held per second in the base altitude unit and shown per minute.
            elements.Add(_descentRate = NumberEntry("Descent Rate (" + altitudeUnits + "/min)", UserValue(Settings.UnitCategory.Altitude, settings.BeginDescentVSpeed * 60)));
            elements.Add(_switchFuelTankWarnings = new BooleanElement("Fuel Tank Switch Reminder", settings.SwitchFuelTankWarnings));

            // Range(0, MaxFontIncrement + 1) yields nine labels, "+0" through "+8", so a spinner
            // index equals the increment, and PersistSettings stores that index directly.
            string[] fontIncrements = Enumerable.Range(0, MaxFontIncrement + 1).Select(i => "+" + i).ToArray();
            elements.Add(new CategoryElement("Display"));
            // The theme lives on the application object, not in Settings; any theme other than
            // DarkTheme shows as Light, index 0.
            elements.Add(_theme = new SpinnerElement("Theme", new string[] { "Light", "Dark" }, (Application as EasyCockpitApp).ThemeResourceId == Resource.Style.DarkTheme ? 1 : 0, false));
            elements.Add(_navStatsFont = new SpinnerElement("Nav Stats Font Size", fontIncrements, Math.Clamp(settings.NavStatsFontIncrement, 0, MaxFontIncrement), false));
            elements.Add(_mapFont = new SpinnerElement("Map Font Size", fontIncrements, Math.Clamp(settings.MapFontIncrement, 0, MaxFontIncrement), false));
            // Main scales the vector symbols by one of five steps indexed by the increment.
            elements.Add(_vectorScale = new SpinnerElement("Symbol Size", new string[] { "100%", "130%", "160%", "190%", "220%" }, Math.Clamp(settings.VectorScaleIncrement, 0, 4), false));
            elements.Add(_rangeButtons = new BooleanElement("Range Buttons", settings.DisplayRangeButtons));
            elements.Add(_disableScreenLock = new BooleanElement("Disable Screen Lock", settings.DisableScreenLock));

            elements.Add(new CategoryElement("Nav Stats"));
            // All slot spinners share this list, so any slot's SelectionIndex is an index into
            // PossibleNavStatItems.
            string[] navStatNames = settings.PossibleNavStatItems.Select(item => item.DisplayName).ToArray();
            _navStatSlots = new SpinnerElement[settings.NavStatDisplayItemCount];
            for (int slot = 0; slot < _navStatSlots.Length; slot++)
            {
                INavStatItem item = settings.GetNavStatDisplayItem(slot);
                // An empty slot, or an item that FindPossibleNavStatIndex does not find (a
                // negative result, raised to 0 by Math.Max), shows the first item. Persisting then
                // writes back whatever PossibleNavStatItemAtIndex returns for index 0.
                int index = (item != null) ? Math.Max(settings.FindPossibleNavStatIndex(item), 0) : 0;
                elements.Add(_navStatSlots[slot] = new SpinnerElement(string.Format("Slot {0}", slot + 1), navStatNames, index, false));
            }

            elements.Add(new CategoryElement("Track Recording"));
            elements.Add(_trackRecording = new BooleanElement("Record Track", settings.TrackRecording));

            elements.Add(new CategoryElement("ADS-B"));
            elements.Add(_displayADSBTraffic = new BooleanElement("Display ADS-B Traffic", settings.DisplayADSBTraffic));
            elements.Add(_adsbHorizontalFilter = NumberEntry("Max Horizontal Range (" + distanceUnits + ")", UserValue(Settings.UnitCategory.Distance, settings.ADSBHorizontalFilter)));
            elements.Add(_adsbVerticalFilter = NumberEntry("Max Vertical Range (" + altitudeUnits + ")", UserValue(Settings.UnitCategory.Altitude, settings.ADSBVerticalFilter)));

            elements.Add(new CategoryElement("Subscription"));
            // A null packet is shown as an empty entry, and PersistSettings writes back whatever
            // text the entry then holds.
            elements.Add(_subscriptionPacket = new EntryElement("Subscription Packet", settings.SubscriptionPacket ?? ""));

            return elements;
        }

        private static EntryElement NumberEntry(string caption, string value)
        {
            // The flags ask Android for a numeric keyboard that allows a decimal point; Value
            // parses the text back with Utils.DoubleParse.
            return new EntryElement(caption, value, InputTypes.ClassNumber | InputTypes.NumberFlagDecimal);
        }

        private static string Format(double value)
        {
            // Invariant culture with "0.##" gives a dot separator and at most two decimals:
            // 1234.567 gives "1234.57" and 2.0 gives "2".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string UserValue(Settings.UnitCategory category, double baseValue)
        {
            // The value is converted before it is rounded, so the two decimals apply to the number
            // the user sees.
            return Format(EasyCore.Convert.BaseUnitsToUserUnits(category, baseValue));
        }

        /// <summary>
        /// Speeds are loaded rounded to 0.01 m/s, so they are shown to a tenth of the user's unit
        /// (120 kts stays 120, not 119.99, after a restart).
        /// </summary>
        private static string SpeedValue(double baseValue)
        {
            return EasyCore.Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Speed, baseValue).ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static double Value(EntryElement element)
        {
            // Every numeric row is parsed here, so what an empty or malformed entry turns into is
            // decided by Utils.DoubleParse.
            return Utils.DoubleParse(element.Value);
        }

        private static double BaseValue(Settings.UnitCategory category, EntryElement element)
        {
            // This is the inverse of UserValue. The typed number is taken in the current user
            // units, which is why the unit settings must not change before this runs.
            return EasyCore.Convert.UserUnitsToBaseUnits(category, Value(element));
        }

        /// <summary>
        /// The shown aircraft's values are kept before another is shown, so edits are not lost.
        /// </summary>
        private void OnAircraftSelectionChanged()
        {
            PersistSettings();
            // The index moves only after persisting, so the edits land on the aircraft they were
            // made for; Reload then rebuilds every row from the newly selected aircraft.
            Settings.GetInstance().CurrentAircraftIndex = _aircraft.SelectionIndex;
            Reload();
        }

        private void OnAddAircraft()
        {
            PersistSettings();
            // The new aircraft becomes the current one.
            Settings.GetInstance().AddNewAircraft();
            // Reload re-runs GetElements, which points the spinner at the new current aircraft and
            // shows the Delete row now that there are at least two.
            Reload();
        }

        private void OnDeleteAircraft()
        {
            Settings settings = Settings.GetInstance();
            // The deletion happens only in the Yes callback; choosing No leaves every setting as
            // it was.
            Alert.ShowAlertConfirmation(this, "Delete Aircraft", "Delete " + settings.CurrentAircraftDisplayName() + "?", "Yes", "No", () =>
            {
                // Persisting first keeps the edits to the rows outside the aircraft; the deleted
                // aircraft's own edits go with it.
                PersistSettings();
                // Which aircraft becomes current afterwards is decided by DeleteAircraft; Reload
                // shows whichever one that is.
                settings.DeleteAircraft(settings.CurrentAircraftIndex);
                Reload();
            });
        }

        protected override void OnPause()
        {
            // Persisting on every pause, not only when the screen finishes, keeps the edits when
            // the user switches away from the app.
            PersistSettings();
            // Main saves the settings whatever the result; Ok says they were written.
            SetResult(Result.Ok);
            base.OnPause();
        }

        /// <summary>
        /// The entries are read in the units they were shown in, so the units are written last.
        /// Fuel density goes first, since pounds and kilograms convert through it.
        /// </summary>
        private void PersistSettings()
        {
            Settings settings = Settings.GetInstance();

            settings.SimulationMode = _simulationMode.Value;
            settings.ApplyGeoidCorrection = _geoidCorrection.Value;

            settings.FuelDensity = Value(_fuelDensity);
            settings.AircraftRegistration = _registration.Value;
            settings.AircraftType = _aircraftType.Value;
            settings.CruiseSpeed = BaseValue(Settings.UnitCategory.Speed, _cruiseSpeed);
            settings.ClimbSpeed = BaseValue(Settings.UnitCategory.Speed, _climbSpeed);
            settings.DescentSpeed = BaseValue(Settings.UnitCategory.Speed, _descentSpeed);
            settings.AircraftTaxiSpeed = BaseValue(Settings.UnitCategory.Speed, _taxiSpeed);
            settings.AircraftCruiseConsumption = BaseValue(Settings.UnitCategory.Fuel, _cruiseConsumption);
            settings.AircraftClimbConsumption = BaseValue(Settings.UnitCategory.Fuel, _climbConsumption);
            settings.AircraftDescentConsumption = BaseValue(Settings.UnitCategory.Fuel, _descentConsumption);
            settings.AircraftTaxiConsumption = BaseValue(Settings.UnitCategory.Fuel, _taxiConsumption);
            settings.FuelOnboard = BaseValue(Settings.UnitCategory.Fuel, _fuelOnboard);
            settings.AircraftGlideRatio = Value(_glideRatio);
            // Math.Round(double) rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4; the
            // same holds for the two look-ahead times below.
            settings.SwitchFuelTankPeriod = (int)Math.Round(Value(_switchFuelTankPeriod));

            settings.AudioAlerts = _audioAlerts.Value;
            settings.TerrainWarnings = _terrainWarnings.Value;
            settings.TerrainClearanceHeight = BaseValue(Settings.UnitCategory.Altitude, _terrainClearance);
            settings.TerrainAngleRange = Value(_terrainAngle);
            settings.TerrainForwardTimeWarning = (int)Math.Round(Value(_terrainLookAhead));
            settings.ObstacleWarnings = _obstacleWarnings.Value;
            settings.ObstacleClearanceHeight = BaseValue(Settings.UnitCategory.Altitude, _obstacleClearance);
            settings.ObstacleAngleRange = Value(_obstacleAngle);
            settings.ObstacleForwardTimeWarning = (int)Math.Round(Value(_obstacleLookAhead));
            settings.AirspaceWarnings = _airspaceWarnings.Value;
            settings.AirspaceWarningsDetails = _airspaceWarningsDetails.Value;
            settings.StartDescentWarnings = _startDescentWarnings.Value;
            // This mirrors the display step: 150 per minute, once converted to base units, is
            // stored as 2.5 per second.
            settings.BeginDescentVSpeed = BaseValue(Settings.UnitCategory.Altitude, _descentRate) / 60;
            settings.SwitchFuelTankWarnings = _switchFuelTankWarnings.Value;

            (Application as EasyCockpitApp).ThemeResourceId = _theme.SelectionIndex == 1 ? Resource.Style.DarkTheme : Resource.Style.LightTheme;
            settings.NavStatsFontIncrement = _navStatsFont.SelectionIndex;
            settings.MapFontIncrement = _mapFont.SelectionIndex;
            settings.VectorScaleIncrement = _vectorScale.SelectionIndex;
            settings.DisplayRangeButtons = _rangeButtons.Value;
            settings.DisableScreenLock = _disableScreenLock.Value;

            for (int slot = 0; slot < _navStatSlots.Length; slot++)
            {
                // Each index is turned back into an item from the same PossibleNavStatItems list
                // the spinner was built from.
                settings.SetNavStatDisplayItem(slot, settings.PossibleNavStatItemAtIndex(_navStatSlots[slot].SelectionIndex));
            }

            settings.TrackRecording = _trackRecording.Value;

            settings.DisplayADSBTraffic = _displayADSBTraffic.Value;
            settings.ADSBHorizontalFilter = BaseValue(Settings.UnitCategory.Distance, _adsbHorizontalFilter);
            settings.ADSBVerticalFilter = BaseValue(Settings.UnitCategory.Altitude, _adsbVerticalFilter);

            settings.SubscriptionPacket = _subscriptionPacket.Value;

            // Each index is cast to its enum, mirroring the int cast that positioned the spinner
            // in GetElements.
            settings.UserSpeedUnits = (Settings.SpeedUnits)_speedUnits.SelectionIndex;
            settings.UserDistanceUnits = (Settings.DistanceUnits)_distanceUnits.SelectionIndex;
            settings.UserAltitudeUnits = (Settings.AltitudeUnits)_altitudeUnits.SelectionIndex;
            settings.UserFuelUnits = (Settings.FuelUnits)_fuelUnits.SelectionIndex;
            settings.UserLatLonUnits = (Settings.LatLonUnits)_latLonUnits.SelectionIndex;
            settings.UserTemperatureUnits = (Settings.TemperatureUnits)_temperatureUnits.SelectionIndex;
        }
    }
}
