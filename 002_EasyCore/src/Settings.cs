/*
 * Holds the application's preferences and shared runtime state in one lazily created instance,
 * which callers reach through GetInstance. Most values are plain properties whose defaults come
 * from the protected constructor. A few setters (the other track file, weather, the three weather
 * file paths and visible layers) raise SettingsChangeEvent so that listeners can react.
 * Per-aircraft values live in a list of AircraftSettings, and the aircraft properties read and
 * write whichever entry _currentAircraftIndex selects. Unit and shading enums become text by
 * indexing parallel string arrays with the enum's integer value, while nav stat slots, waypoint
 * favorites and the map range are also managed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EasyCore.Geography;

namespace EasyCore
{
	/// <summary>
	/// The constructor is protected, so code outside this class and its subclasses gets the shared
	/// object through GetInstance; the private fields it uses are declared after the public
	/// members.
	/// </summary>
	public class Settings
	{
        #region Protected
        /// <summary>
        /// Null until the first GetInstance call, then reused for the life of the program.
        /// </summary>
        protected static Settings _instance;
        #endregion
        #region Public
        /// <summary>
        /// The underlying values 0 and 1 double as indexes into the description arrays in
        /// DEMDisplayTypeDescription, so any new member needs matching strings at the same position
        /// there.
        /// </summary>
        public enum DEMDisplay
		{
            AbsoluteAltitudeShading = 0,
            AircraftRelativeAltitudeShading = 1,
        };

        /// <summary>
        /// Values 0 to 3 index the four strings in DEMShadingTypeDescription; the constructor
        /// selects Medium.
        /// </summary>
        public enum DEMShadingContrast
        {
            DEMShadingContrastZero = 0,
            DEMShadingContrastLow = 1,
            DEMShadingContrastMedium = 2,
            DEMShadingContrastHigh = 3,
        };

        public DEMDisplay DEMDisplayType {get; set;}
        public DEMShadingContrast DEMShadingContrastSetting { get; set; }
        
        /// <summary>
        /// Casts the enum to int and uses it as an array index, so AircraftRelativeAltitudeShading
        /// (1) with shortDescription true returns the second short string. A value outside 0 to 1
        /// that has been cast into the enum throws IndexOutOfRangeException instead of falling back
        /// to a default.
        /// </summary>
        public string DEMDisplayTypeDescription(DEMDisplay type, bool shortDescription)
		{
			String[] shortDesc = new String[] {"Absolute shading", "Aircraft relative shading"};
			String[] longDesc = new String[] {"Absolute altitude shading", "Aircraft relative altitude shading"};

			int terrainDisplayType = (int)type;
			if(shortDescription)
			{
				return(shortDesc[terrainDisplayType]);
			}
			else
			{
				return(longDesc[terrainDisplayType]);
			}
		}

        /// <summary>
        /// Same lookup as DEMDisplayTypeDescription but over four entries: DEMShadingContrastZero
        /// (0) with shortDescription false gives "No terrain shading".
        /// </summary>
        public string DEMShadingTypeDescription(DEMShadingContrast type, bool shortDescription)
            {
                String[] shortDesc = new String[] { "Disabled", "Low Contrast", "Medium Contrast", "High Contrast" };
                String[] longDesc = new String[] { "No terrain shading", "Terrain shading : Low Contrast", "Terrain shading : Medium Contrast", "Terrain shading : High Contrast" };

                int terrainShadingType = (int)type;
                if (shortDescription)
				{
					return(shortDesc[terrainShadingType]);
				}
				else
				{
					return(longDesc[terrainShadingType]);
				}
			}

        /// <summary>
        /// Each unit enum from here to TemperatureUnits starts at 0 and counts up without gaps,
        /// which the matching description method relies on when it indexes its strings.
        /// </summary>
        public enum SpeedUnits
            {
                kts = 0,
                kph = 1,
                mph = 2
            };

        public enum DistanceUnits
            {
                nm = 0,
                km = 1,
                miles = 2
            };

        public enum AltitudeUnits
            {
                ft = 0,
                m = 1
            };

        public enum FuelUnits
        {
            gal = 0,
            litres = 1,
            lbs = 2,
            kg = 3
        };

        public enum LatLonUnits
        {
            dms = 0,
            dm = 1,
            dptd = 2,
			dmspts = 3
		}
		
        public enum TemperatureUnits
            {
                c = 0,
                f = 1
            }

        /// <summary>
        /// Names the six unit kinds; no method in this class takes it as a parameter.
        /// </summary>
        public enum UnitCategory
            {
                Speed,
                Distance,
                Altitude,
                Fuel,
				LatLon,
                Temperature
            }

        /// <summary>
        /// The constructor defaults these to knots, nautical miles, feet, litres, dms and Celsius;
        /// none of them raises SettingsChangeEvent.
        /// </summary>
        public SpeedUnits UserSpeedUnits { get; set; }
        public DistanceUnits UserDistanceUnits { get; set; }
        public AltitudeUnits UserAltitudeUnits { get; set; }
        public FuelUnits UserFuelUnits { get; set; }
        public LatLonUnits UserLatLonUnits { get; set; }
        public TemperatureUnits UserTemperatureUnits { get; set; }

        /// <summary>
        /// Works like the DEM lookups: mph (2) with shortDescription false returns "miles per
        /// hour".
        /// </summary>
        public string SpeedUnitDescription(SpeedUnits units, bool shortDescription)
            {
                String[] shortDesc = new String[] { "kts", "kph", "mph" };
                String[] longDesc = new String[] { "knots", "kilometers per hour", "miles per hour" };

                int speedUnit = (int)units;
                if (shortDescription)
				{
					return(shortDesc[speedUnit]);
				}
				else
				{
					return(longDesc[speedUnit]);
				}
			}

        public string DistanceUnitDescription(DistanceUnits units, bool shortDescription)
            {
                String[] shortDesc = new String[] { "nm", "km", "miles" };
                String[] longDesc = new String[] { "nautical miles", "kilometers", "statute miles" };

                int distanceUnit = (int)units;
                if (shortDescription)
				{
					return(shortDesc[distanceUnit]);
				}
				else
				{
					return(longDesc[distanceUnit]);
				}
			}

        public string AltitudeUnitDescription(AltitudeUnits units, bool shortDescription)
            {
                String[] shortDesc = new String[] { "ft", "m" };
                String[] longDesc = new String[] { "feet", "meters" };

                int altitudeUnit = (int)units;
                if (shortDescription)
				{
					return(shortDesc[altitudeUnit]);
				}
				else
				{
					return(longDesc[altitudeUnit]);
				}
			}

        /// <summary>
        /// The short label for litres is "ltr", not the enum name, so code that shows units should
        /// go through this method rather than calling ToString on the enum.
        /// </summary>
        public string FuelUnitDescription(FuelUnits units, bool shortDescription)
        {
            String[] shortDesc = new String[] { "gal", "ltr", "lbs", "kg" };
            String[] longDesc = new String[] { "gallons", "litres", "pounds", "kilograms" };

            int fuelUnit = (int)units;
            if (shortDescription) { return (shortDesc[fuelUnit]); } else { return (longDesc[fuelUnit]); }
        }

		/// <summary>
		/// Index 2 maps to "d.d" and index 3 to "dms.s"; reordering the enum would mislabel the
		/// formats.
		/// </summary>
		public string LatLonUnitDescription(LatLonUnits units, bool shortDescription)
            {
                String[] shortDesc = new String[] { "dms", "dm", "d.d", "dms.s" };
                String[] longDesc = new String[] { "degrees minutes seconds", "degrees decimal minutes", "decimal degrees", "degrees minutes decimal seconds" };

                int latLonUnit = (int)units;
            if (shortDescription) { return (shortDesc[latLonUnit]); } else { return (longDesc[latLonUnit]); }
			}

        public string TemperatureUnitDescription(TemperatureUnits units, bool shortDescription)
            {
                String[] shortDesc = new String[] { "C", "F" };
                String[] longDesc = new String[] { "celsius", "fahrenheit" };

                int tempUnit = (int)units;
                if (shortDescription) { return (shortDesc[tempUnit]); } else { return (longDesc[tempUnit]); }
			}


        /// <summary>
        /// Plain stored values with no change notification. The constructor sets ProgramID and
        /// SubscriptionPacket to empty strings and SubscriptionExpiryDate to DateTime.MinValue; the
        /// three data dates keep default(DateTime).
        /// </summary>
        public DateTime NavDataDate { get; set; }
        public DateTime TopoDataDate { get; set; }
        public DateTime DEMDataDate { get; set; }
        public String ProgramID { get; set; }
        public DateTime SubscriptionExpiryDate { get; set; }
        public String SubscriptionPacket { get; set; }
        /// <summary>
        /// All three increments start at 0 in the constructor.
        /// </summary>
        public int NavStatsFontIncrement { get; set; }
        public int MapFontIncrement { get; set; }
        public int VectorScaleIncrement { get; set; }

        /// <summary>
        /// One of the setters that raises SettingsChangeEvent; the backing field starts as the
        /// string "None", not null.
        /// </summary>
        public string OtherTrackFile
        {
            get { return _otherTrackFile; }
            set
            {
                _otherTrackFile = value;
                NotifyListeners();
            }
        }

        /// <summary>
        /// The constructor sets fixed starting coordinates; nothing else in this class writes them.
        /// </summary>
        public double LastRecordedLon { get; set; }
        public double LastRecordedLat { get; set; }

        #region Weather

        /// <summary>
        /// Stores the flag before calling NotifyListeners, so handlers already see the new value
        /// when they read it from the instance they are given.
        /// </summary>
        public bool WeatherEnabled
        {
            get { return _weatherEnabled; }
            set
            {
                _weatherEnabled = value;
                NotifyListeners();
            }
        }

        /// <summary>
        /// Assigning the same path again still raises the event, because the setter does not
        /// compare against the old value.
        /// </summary>
        public string CurrentRadarFile
        {
            get { return _radarFile; }
            set
            {
                _radarFile = value;
                NotifyListeners();
            }
        }
        public string CurrentSatelliteFile
        {
            get { return _satelliteFile; }
            set
            {
                _satelliteFile = value;
                NotifyListeners();
            }
        }
        public string CurrentForecastFile
        {
            get { return _forecastFile; }
            set
            {
                _forecastFile = value;
                NotifyListeners();
            }
        }
        /// <summary>
        /// Returns the stored array itself, so a caller that writes into it changes the levels for
        /// every later caller. CurrentForecastLevel defaults to 60, one of the entries, but nothing
        /// here keeps it within the list.
        /// </summary>
        public int[] ForecastLevels() { return _forecastLevels; }
        public int CurrentForecastLevel {get; set;}      

        /// <summary>
        /// The labels are positional: entry n reads as n hours. This matches the
        /// AutoDownloadRadarSatellitePeriod setter, which treats its value as a count of hours and
        /// 0 as never.
        /// </summary>
        public string[] AutoDownloadPeriods() { return _autodownloadPeriods; }
        /// <summary>
        /// Setting the period also recomputes the expiry from the current local time. A value of 0
        /// sets AutoDownloadRadarSatelliteExpiryDate to DateTime.MinValue, while 3 set at 10:00
        /// gives 13:00 the same day. A negative value gives an expiry already in the past.
        /// </summary>
        public int AutoDownloadRadarSatellitePeriod 
        {
            get {return _AutoDownloadRadarSatellitePeriod;}
            set 
            { 
                _AutoDownloadRadarSatellitePeriod = value;
                if(_AutoDownloadRadarSatellitePeriod == 0)
                {
                    AutoDownloadRadarSatelliteExpiryDate = DateTime.MinValue;
                }
                else
                {
                    AutoDownloadRadarSatelliteExpiryDate = DateTime.Now.AddHours(_AutoDownloadRadarSatellitePeriod);
                }
            }
        }
        /// <summary>
        /// Has its own public setter, so the expiry can be changed without touching the period.
        /// </summary>
        public DateTime AutoDownloadRadarSatelliteExpiryDate { get; set; }
        #endregion

        #region ADSB
        /// <summary>
        /// The constructor derives the two filters by passing 3500 through Convert.FeetToMeters and
        /// 15 through Convert.NauticalMilesToMeters. It derives the two warning distances from 1200
        /// and 1 in the same way.
        /// </summary>
        public bool ApplyGeoidCorrection { get; set; }
        public bool DisplayADSBTraffic { get; set; }
        public double ADSBVerticalFilter { get; set; }
        public double ADSBHorizontalFilter { get; set; }
        public double ADSBWarningVerticalDistance { get; set; }
        public double ADSBWarningHorizontalDistance { get; set; }
        #endregion

        #region Evente
        /// <summary>
        /// The constructor defaults both ranges to 250, the date range to 3 and the destinations
        /// filter to 0.
        /// </summary>
        public int EventsRange { get; set; }
        public int EventsDateRange { get; set; }
        public DateTime EventsLastCheckDate { get; set; }
        public int DestinationsRange { get; set; }
        public int DestinationsFilter { get; set; }
        #endregion

        #region Layers
        /// <summary>
        /// Creates the shared instance on the first call; every later call returns that same
        /// object, with all constructor defaults applied.
        /// </summary>
        public static Settings GetInstance()
		{
			if(_instance == null)
			{
				_instance = new Settings();
			}
			return(_instance);
		}

		/// <summary>
		/// A flags value that the constructor sets to LayerType.All; the setter raises
		/// SettingsChangeEvent.
		/// </summary>
		public LayerType VisibleLayers
        {
            get
            {
                return(_visibleLayers);
            }
            set
            {
                _visibleLayers = value;
                NotifyListeners();
            }
        }

        /// <summary>
        /// Returns a fixed combination built on every read. It is not merged into VisibleLayers, so
        /// LayerVisible does not consult it.
        /// </summary>
        public LayerType AlwaysVisibleLayers
        { get
            {
                return(LayerType.UserWaypoints|LayerType.Runways|LayerType.Dam);
            }
        }
        
        /// <summary>
        /// Returns true when any flag in layerType is also set in VisibleLayers, so asking for
        /// Runways|Dam while only Runways is visible still gives true. A value with no flags set
        /// always gives false.
        /// </summary>
        public bool LayerVisible(LayerType layerType)
        {
             return ((layerType & VisibleLayers) != 0);
        }
        #endregion

        #region Aircraft settings
        /// <summary>
        /// The setter stores any int without checking it against the aircraft list. Every aircraft
        /// property below indexes the list with it, so an out-of-range value makes those accesses
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public int CurrentAircraftIndex
        {
            get
            {
                return(_currentAircraftIndex);
            }
            set
            {
                _currentAircraftIndex = value;
            }
        }

        /// <summary>
        /// This property and each one down to SwitchFuelTankPeriod reads and writes the entry at
        /// _currentAircraftIndex, so changing the current aircraft changes what all of them return.
        /// None of them raises SettingsChangeEvent.
        /// </summary>
        public string AircraftRegistration
        {
            get { return(_aircraftSettings[_currentAircraftIndex].Registration); }
            set { _aircraftSettings[_currentAircraftIndex].Registration = value; }
        }

        public string AircraftType
        {
            get { return (_aircraftSettings[_currentAircraftIndex].Type);  }
            set { _aircraftSettings[_currentAircraftIndex].Type = value;  }
        }

        public double AircraftTaxiSpeed
        {
            get { return (_aircraftSettings[_currentAircraftIndex].TaxiSpeed); }
            set { _aircraftSettings[_currentAircraftIndex].TaxiSpeed = value; }
        }
        
        public double AircraftGlideRatio
        {
            get { return (_aircraftSettings[_currentAircraftIndex].GlideRatio); }
            set { _aircraftSettings[_currentAircraftIndex].GlideRatio = value; }
        }

        public double AircraftTaxiConsumption
        {
            get { return (_aircraftSettings[_currentAircraftIndex].TaxiConsumption); }
            set { _aircraftSettings[_currentAircraftIndex].TaxiConsumption = value; }
        }
        
        public double AircraftClimbConsumption
        {
            get { return (_aircraftSettings[_currentAircraftIndex].ClimbConsumption); }
            set { _aircraftSettings[_currentAircraftIndex].ClimbConsumption = value; }
        }
        
        public double AircraftCruiseConsumption
        {
            get { return (_aircraftSettings[_currentAircraftIndex].CruiseConsumption); }
            set { _aircraftSettings[_currentAircraftIndex].CruiseConsumption = value; }
        }

        public double AircraftDescentConsumption
        {
            get { return (_aircraftSettings[_currentAircraftIndex].DescentConsumption); }
            set { _aircraftSettings[_currentAircraftIndex].DescentConsumption = value; }
        }

        public double FuelOnboard
        {
            get { return (_aircraftSettings[_currentAircraftIndex].FuelOnboard); }
            set { _aircraftSettings[_currentAircraftIndex].FuelOnboard = value; }
        }
        
        public double FuelDensity
        {
            get { return (_aircraftSettings[_currentAircraftIndex].FuelDensity); }
            set { _aircraftSettings[_currentAircraftIndex].FuelDensity = value; }
        }

        public double CruiseSpeed
        {
            get { return (_aircraftSettings[_currentAircraftIndex].CruiseSpeed); }
            set { _aircraftSettings[_currentAircraftIndex].CruiseSpeed = value; }
        }
        public double CruiseAltitude
        {
            get { return (_aircraftSettings[_currentAircraftIndex].CruiseAltitude); }
            set { _aircraftSettings[_currentAircraftIndex].CruiseAltitude = value; }
        }
        public double DescentSpeed
        {
            get { return (_aircraftSettings[_currentAircraftIndex].DescentSpeed); }
            set { _aircraftSettings[_currentAircraftIndex].DescentSpeed = value; }
        }
        public double ClimbSpeed
        {
            get { return (_aircraftSettings[_currentAircraftIndex].ClimbSpeed); }
            set { _aircraftSettings[_currentAircraftIndex].ClimbSpeed = value; }
        }
        public int SwitchFuelTankPeriod
        {
            get { return (_aircraftSettings[_currentAircraftIndex].SwitchFuelTankPeriod); }
            set { _aircraftSettings[_currentAircraftIndex].SwitchFuelTankPeriod = value; }
        }

        /// <summary>
        /// The getter and setter are a pair of overloaded methods, and both forward to the current
        /// aircraft's entry.
        /// </summary>
        public IEnumerable<WeightAndBalanceEntry> WeightAndBalanceEntries()
        {
            return(_aircraftSettings[_currentAircraftIndex].WeightAndBalanceEntries());
        }
        public void WeightAndBalanceEntries(List<WeightAndBalanceEntry> entries)
        {
            _aircraftSettings[_currentAircraftIndex].WeightAndBalanceEntries(entries);
        }
        
        public void AddWeightAndBalanceEntry(WeightAndBalanceEntry entry)
        {
            _aircraftSettings[_currentAircraftIndex].AddWeightAndBalanceEntry(entry);
        }
        
        /// <summary>
        /// Returns whatever the current aircraft's entry reports for the deletion.
        /// </summary>
        public bool DeleteWeightAndBalanceEntry(WeightAndBalanceEntry entry)
        {
            return(_aircraftSettings[_currentAircraftIndex].DeleteWeightAndBalanceEntry(entry));
        }

        /// <summary>
        /// Select is lazy, so the names are produced when the result is enumerated, from the list
        /// as it stands at that moment.
        /// </summary>
        public IEnumerable<String> ListOfAircraft()
        {
            return(_aircraftSettings.Select(aircraft => aircraft.DisplayName()));
        }

        /// <summary>
        /// Ignores an index outside the list and refuses to remove the last remaining aircraft.
        /// This keeps the list non-empty, so the index-based properties always have an entry to
        /// point at.
        /// </summary>
        public void DeleteAircraft(int index)
        {
            if ((index >= 0) && (index < _aircraftSettings.Count) && (_aircraftSettings.Count > 1))
            {
                _aircraftSettings.RemoveAt(index);
                // Keeps the selection consistent after RemoveAt shifts later entries down by one.
                // With three aircraft and current 2, deleting 0 moves current to 1, which is the
                // same aircraft. Deleting the current entry at 1 selects 0, the entry before it,
                // while deleting the current entry at 0 keeps 0, now the former second aircraft.
                // Deleting an entry above the current index changes nothing.
                if ((_currentAircraftIndex >= index) && (_currentAircraftIndex > 0))
                {
                    _currentAircraftIndex--;
                }
            }
        }

        /// <summary>
        /// Appends an aircraft with AircraftSettings defaults and makes it current, so the
        /// properties above immediately edit the new entry.
        /// </summary>
        public void AddNewAircraft()
        {
            _aircraftSettings.Add(new AircraftSettings());
            _currentAircraftIndex = (_aircraftSettings.Count - 1);
        }

        public String CurrentAircraftDisplayName()
        {
            return(_aircraftSettings[_currentAircraftIndex].DisplayName());
        }

        /// <summary>
        /// Matches DisplayName with ordinal string equality. When names repeat, the first match
        /// wins, and an unknown name leaves the selection unchanged.
        /// </summary>
        public void SetCurrentAircraft(String aircraftName)
        {
            int index = _aircraftSettings.FindIndex(aircraft => aircraft.DisplayName() == aircraftName);
            if (index != -1)
            {
                _currentAircraftIndex = index;
            }
        }
        #endregion

        #region Simulation
        /// <summary>
        /// Defaults to 0.5.
        /// </summary>
        public double HSISensitivity { get; set; }
        
        /// <summary>
        /// Defaults to true; unlike the weather and layer setters, changing it raises no event.
        /// </summary>
        public bool SimulationMode
        {
            get { return(_simulationMode); }
            set { _simulationMode = value; }
        }

        public bool CreateDemoPlanRequest {get; set; }
        
		public enum SimulationType
        {
            FLY_DEMO_FLIGHTPLAN = 0,
            FLY_USER_FLIGHTPLAN = 1,
            PRE_RECORDED_TRACK = 2
        }
		
        /// <summary>
        /// Defaults to FLY_USER_FLIGHTPLAN, with CreateDemoPlanRequest false.
        /// </summary>
        public SimulationType CurrentSimulationType { get; set; }
        /// <summary>
        /// The constructor sets ground speed through Convert.KnotsToMetersPerSecond(200), altitude
        /// through Convert.FeetToMeters(7000), and vertical speed as Convert.FeetToMeters(500)
        /// divided by 60.
        /// </summary>
        public double SimulationGroundSpeed {get; set; }
        public double SimulationAltitude {get; set; }
        public double SimulationVerticalSpeed { get; set; }

        public bool SimulationResetFlag { get; set; }
		
		#endregion
		#region GroundProximity
		/// <summary>
		/// All alert switches default to true except SwitchFuelTankWarnings, which defaults to
		/// false.
		/// </summary>
		public bool AudioAlerts { get; set; }
		public bool TerrainWarnings { get; set; }
        public bool ObstacleWarnings { get; set; }
        public bool AirspaceWarnings { get; set; }
        public bool StartDescentWarnings { get; set; }
        public bool SwitchFuelTankWarnings {get; set; }
		public bool AirspaceWarningsDetails { get; set; }
	    		
		/// <summary>
		/// The constructor gives terrain and obstacles the same look-ahead: 40 for the angle range,
		/// 60 for the forward time and Convert.FeetToMeters(500) for clearance. The near-airfield
		/// range comes from 2 nautical miles.
		/// </summary>
		public double TerrainAngleRange { get; set; }
        public int TerrainForwardTimeWarning { get; set; }
        public double TerrainClearanceHeight { get; set; }
		public double TerrainAirfieldNearRange { get; set; }
		
        public double ObstacleAngleRange { get; set; }
        public int ObstacleForwardTimeWarning { get; set; }
        public double ObstacleClearanceHeight { get; set; }

        /// <summary>
        /// A read-only mirror of ObstacleForwardTimeWarning, so changing the obstacle value changes
        /// this too; there is no separate airspace setting.
        /// </summary>
        public int AirspaceForwardTimeWarning { get { return(ObstacleForwardTimeWarning); } }
        /// <summary>
        /// Defaults to LayerType.Airspaces.
        /// </summary>
        public LayerType AirspaceWarningLayers { get; set; }

		
		/// <summary>
		/// The constructor passes 8.333... feet through Convert.FeetToMeters; that figure is 500
		/// divided by 60, the same scaling of 500 feet used for SimulationVerticalSpeed.
		/// </summary>
		public double BeginDescentVSpeed { get; set; }

        public bool AutoDeclutter { get; set; }
        public bool AutoZoomOnApproach { get; set; }
        #endregion
        #region NavStats
        /// <summary>
        /// No bounds check is made. The constructor creates exactly two needles, so valid indexes
        /// are 0 and 1 and any other index throws IndexOutOfRangeException.
        /// </summary>
        public RMINeedleInfo GetRMINeedleInfo(int index)
        {
            return(_rmiNeedlesInfo[index]);
        }

		public int RMINeedleCount {get {return(_rmiNeedlesInfo.Length);}}
			
        /// <summary>
        /// The constructor assigns a fresh OBIRadialInfo.
        /// </summary>
        public OBIRadialInfo OBIRadialInfo { get; set; }

        /// <summary>
        /// Exposes the list itself as IEnumerable, in DisplayName order once the constructor has
        /// sorted it.
        /// </summary>
        public IEnumerable<INavStatItem> PossibleNavStatItems {get {return(_possibleNavStatDisplayItems);}}

        /// <summary>
        /// The index refers to the sorted order, not the order in which the constructor added the
        /// items.
        /// </summary>
        public INavStatItem PossibleNavStatItemAtIndex(int index)
        {
            return(_possibleNavStatDisplayItems[index]);
        }

        /// <summary>
        /// Guards against a null array; once the constructor has run this reads 6.
        /// </summary>
        public int NavStatDisplayItemCount
            {
                get
                {
                    if (_navStatDisplayItems != null)
                        return (_navStatDisplayItems.Length);
                    else
                        return (0);
                }
            }

        /// <summary>
        /// Valid slots are 0 to 5, and any other index throws IndexOutOfRangeException.
        /// </summary>
        public INavStatItem GetNavStatDisplayItem(int index)
        {
            return (_navStatDisplayItems[index]);
        }

        /// <summary>
        /// Stores the reference it is given in the slot and raises no event; the same index limits
        /// as GetNavStatDisplayItem apply.
        /// </summary>
        public void SetNavStatDisplayItem(int index, INavStatItem displayItem)
        {
            _navStatDisplayItems[index] = displayItem;
        }

        /// <summary>
        /// Matches by DisplayName rather than by reference, so a different object with the same
        /// name still finds a position. Returns -1 when nothing matches, and positions refer to the
        /// sorted list.
        /// </summary>
        public int FindPossibleNavStatIndex(INavStatItem item)
        {
            return (_possibleNavStatDisplayItems.FindIndex(obj => item.DisplayName == obj.DisplayName));
        }

        /// <summary>
        /// A linear search that returns the first item whose Key equals searchKey, or null when
        /// none does.
        /// </summary>
        public INavStatItem FindPossibleNavStatItemByKey(NavStatItemKeys searchKey)
        {
            foreach (INavStatItem navItem in _possibleNavStatDisplayItems)
            {
                if (navItem.Key == searchKey)
                    return (navItem);
            }
            return (null);
        }
        #endregion

        #region WaypointFavorites

        /// <summary>
        /// Would report 0 for a null list; the constructor creates the list empty.
        /// </summary>
        public int WaypointFavoritesCount
        {
            get
            {
                int count = 0;
                if (_waypointFavorites != null)
                    count = _waypointFavorites.Count;
                return (count);
            }
        }

        /// <summary>
        /// A fixed cap of five, which only AddWaypointFavorite enforces.
        /// </summary>
        public int WaypointFavoritesMaxCount
            {
                get
                {
                    return(5);
                }
            }

        /// <summary>
        /// Returns null for an index at or past the end. A negative index is not caught, and the
        /// list throws ArgumentOutOfRangeException.
        /// </summary>
        public IFeature GetWaypointFavorite(int index)
        {
            if (index < _waypointFavorites.Count)
            {
                return (_waypointFavorites[index]);
            }

            return (null);
        }

        /// <summary>
        /// Drops each favorite that the map can no longer find. The counter advances only when an
        /// entry is kept, because RemoveAt shifts the next entry into the same position and
        /// advancing would skip it. If anything was removed, SaveSettingsRequest becomes true;
        /// UpdateWaypointFinderRequest is left unchanged.
        /// </summary>
        public void RefreshWaypointFavorites()
        {
            int i = 0;
            bool deleted = false;

            while (i < _waypointFavorites.Count)
            {
                string id = _waypointFavorites[i].ID;
                string name = _waypointFavorites[i].Name;

                // Looks the entry up by ID when the ID is non-empty and by Name otherwise, passing
                // 0, 0 as the last two arguments; a null result counts as missing.
                if (Controller.Instance().Map.FindFeature((id.Length > 0 ? id : name), 0, 0) == null)
                {
                    deleted = true;
                    _waypointFavorites.RemoveAt(i);
                }
                else  i++;
            }

            if (deleted)
                _saveSettingsRequest = true;
        }

        /// <summary>
        /// Replaces the entry and then re-sorts by Label with culture-sensitive string.Compare, so
        /// the new feature may end up at a different index than the one given. Indexes past the end
        /// are ignored.
        /// </summary>
        public void SetWaypointFavorite(int index, IFeature feature)
        {
            if (index < _waypointFavorites.Count)
            {
                _waypointFavorites[index] = feature;

                _waypointFavorites.Sort((x, y) => string.Compare(x.Label, y.Label));
                UpdateWaypointFinderRequest = true;
            }
        }

        /// <summary>
        /// Ignores the feature once five are stored, and does not check for duplicates, so the same
        /// feature can be added twice. The list is re-sorted by Label after each addition.
        /// </summary>
        public void AddWaypointFavorite(IFeature feature)
        {
            if (_waypointFavorites.Count < WaypointFavoritesMaxCount)
            {
                _waypointFavorites.Add(feature);
                _waypointFavorites.Sort((x, y) => string.Compare(x.Label, y.Label));
                UpdateWaypointFinderRequest = true;
            }
        }

        /// <summary>
        /// Ignores indexes past the end, but a negative index throws, as it does in
        /// GetWaypointFavorite.
        /// </summary>
        public void DeleteWaypointFavorite(int index)
        {
            if (index < _waypointFavorites.Count)
            {
                _waypointFavorites.RemoveAt(index);
                UpdateWaypointFinderRequest = true;
            }
        }

        /// <summary>
        /// A feature counts as a favorite only when both its ID and Name equal those of a stored
        /// entry, and the loop condition stops at the first match. Label, the sort key, is not
        /// compared.
        /// </summary>
        public bool IsWaypointFavorite(IFeature feature)
        {
            bool actuallyFavorite = false;

            for (int index = 0; ((index < _waypointFavorites.Count) && (!actuallyFavorite)); index++)
            {
                actuallyFavorite = (((feature.ID == _waypointFavorites[index].ID) )&&(feature.Name == _waypointFavorites[index].Name));
            }

            return (actuallyFavorite);
        }

        /// <summary>
        /// The add, set and delete methods set this to true, and nothing in this class sets it back
        /// to false; readers can clear it through this setter.
        /// </summary>
        public bool UpdateWaypointFinderRequest
        {
            get { return (_updateWaypointFinderRequest); }
            set { _updateWaypointFinderRequest = value; }
        }

        /// <summary>
        /// RefreshWaypointFavorites sets this when it drops entries; like the finder flag, this
        /// class never resets it.
        /// </summary>
        public bool SaveSettingsRequest
        {
            get { return (_saveSettingsRequest); }
            set { _saveSettingsRequest = value; }
        }
        #endregion
        #region Display
        /// <summary>
        /// The stored value behind DisplayRange. Setting it directly bypasses the display factor,
        /// and neither setter raises SettingsChangeEvent.
        /// </summary>
        public double Range
		{
			get
			{
				return(_range);
			}
			set
			{
				_range = value;
			}
		}

        /// <summary>
        /// Builds a new array on every call, so a caller can change its copy without affecting
        /// others.
        /// </summary>
        public double[] PossibleRangeSelections()
        {
            return new double[] { 2.0, 4.0, 6.0, 10.0, 20.0, 40.0, 60.0, 100.0, 140.0 };
        }

        /// <summary>
        /// Converts between the displayed value and the stored range using
        /// _displayRangeToFullRangeFactor. Setting 20 stores about 31.53 in Range, and reading it
        /// back divides that to 20. The factor must be assigned first, because while it is still 0
        /// the setter stores 0 and the getter divides by zero, giving NaN or infinity.
        /// </summary>
        public double DisplayRange
        {
            get
            {
                return (_range / _displayRangeToFullRangeFactor);
            }
            set
            {
                Range = value * _displayRangeToFullRangeFactor;
            }
        }

        /// <summary>
        /// Defaults to 0.8 and is stored exactly as given.
        /// </summary>
        public double ForwardRangePercentage
        {
            get
            {
                return (_forwardRangePercentage);
            }
            set
            {
                _forwardRangePercentage = value;
            }
        }

        public enum DeviceTypes
        {
            PHONE = 0,
            TABLET = 1
        }

        public enum DisplayMode
        {
            TRACK_UP = 0,
            NORTH_UP = 1
        }

        /// <summary>
        /// Defaults to PHONE, with CurrentDisplayMode defaulting to TRACK_UP.
        /// </summary>
        public DeviceTypes DeviceType {get; set; }

		public DisplayMode CurrentDisplayMode { get; set; }
		
        /// <summary>
        /// The pan and zoom flags start false and their tick counts start at 0.
        /// </summary>
        public bool PanModeActive { get; set; }
        public bool PanningActively { get; set; }
        public int PanningActiveTickCount {get; set; }
		
		public bool ZoomingActively { get; set; }
		public int ZoomingActiveTickCount { get; set; }
		
        /// <summary>
        /// Rubber-band points start at GeoPoint(0, 0), and RubberBandingWptIndex starts at -1,
        /// below any valid list index.
        /// </summary>
        public GeoPoint RubberBandingStartPoint { get; set; }
        public GeoPoint RubberBandingEndPoint { get; set; }
        public GeoPoint RubberBandingDragPoint { get; set; }
        public GeoPoint RubberBandingIntersectPoint { get; set; }
        public bool RubberBandingActive { get; set; }
        public bool RubberBandingActively { get; set; }
        public int RubberBandingWptIndex { get; set; }
        public bool RubberBandingInsertMode { get; set; }
        /// <summary>
        /// Fixed at 100. RubberBandAirspaceIntersectRadius derives from it as 100 / 5 = 20, so
        /// changing this value also changes that one.
        /// </summary>
        public float RubberBandTouchRadius { get { return (100); } }
        public float RubberBandAirspaceIntersectRadius { get { return (RubberBandTouchRadius / 5); } }

        /// <summary>
        /// The constructor sets the compass rose, screen-lock disabling, range buttons and fast
        /// zoom on, and leaves track line, range rings, HSI, frequencies, glide rings and track
        /// recording off.
        /// </summary>
        public bool TrackLineEnabled { get; set; }
        public bool CompassRoseEnabled { get; set; }
        public bool RangeRingsEnabled { get; set; }
        public bool HSIEnabled { get; set; }
        public bool DisplayFrequencies { get; set; }
        public bool DisplayGlideRangeRings { get; set; }
        public bool DisableScreenLock { get; set; }
        public bool DisplayRangeButtons { get; set; }
        public bool FastZoomAndPan { get; set; }
        public bool TrackRecording { get; set; } 

        /// <summary>
        /// Invokes the SettingsChangeEvent handlers with this instance. The null check skips the
        /// call when no handler is attached, as in the constructor, where VisibleLayers is set
        /// before any caller can hold the instance.
        /// </summary>
        private void NotifyListeners()
            {
                if (SettingsChangeEvent != null)
                {
                    SettingsChangeEvent.Invoke(this);
                }
            }

        #endregion

        /// <summary>
        /// Raised only by the setters that call NotifyListeners: OtherTrackFile, WeatherEnabled,
        /// the three weather file paths and VisibleLayers.
        /// </summary>
        public event SettingsChange SettingsChangeEvent;

        #endregion
        #region Private
        /// <summary>
        /// Starts as "None" rather than null, so OtherTrackFile returns a string before it is first
        /// set.
        /// </summary>
        private String _otherTrackFile = "None";
        private bool _weatherEnabled;

        private String _forecastFile;
        private String _radarFile;
        private String _satelliteFile;

        /// <summary>
        /// The forecast levels on offer; CurrentForecastLevel starts at 60.
        /// </summary>
        private int[] _forecastLevels = new int[] { 30, 60, 90, 120, 150 };

        private string[] _autodownloadPeriods = new string[] { "Never", "Next hour", "Next 2 hours", "Next 3 hours", "Next 4 hours", "Next 5 hours" };
        private int _AutoDownloadRadarSatellitePeriod;

        private int _currentAircraftIndex;
        /// <summary>
        /// Per-aircraft data. The constructor adds one entry and DeleteAircraft never removes the
        /// last one, so index 0 exists from construction onward.
        /// </summary>
        private List<AircraftSettings> _aircraftSettings = new List<AircraftSettings>();

        #endregion
        #region Protected
        /// <summary>
        /// Sets every default, and some steps depend on their order. The first aircraft is added
        /// before CruiseAltitude is assigned, because that property writes to the aircraft at the
        /// current index and would throw on an empty list. _displayRangeToFullRangeFactor is
        /// assigned before DisplayRange, which multiplies by it.
        /// </summary>
        protected Settings()
        {
            ProgramID = "";
            SubscriptionPacket = "";
            SubscriptionExpiryDate = DateTime.MinValue;
            DeviceType = DeviceTypes.PHONE;
            NavStatsFontIncrement = 0;
            MapFontIncrement = 0;
            VectorScaleIncrement = 0;
            VisibleLayers = LayerType.All;

            ApplyGeoidCorrection = false;

            DisplayADSBTraffic = true;

            ADSBVerticalFilter = Convert.FeetToMeters(3500);
            ADSBHorizontalFilter = Convert.NauticalMilesToMeters(15);
            
            ADSBWarningVerticalDistance = Convert.FeetToMeters(1200);
            ADSBWarningHorizontalDistance = Convert.NauticalMilesToMeters(1);

            UserSpeedUnits = SpeedUnits.kts;
            UserDistanceUnits = DistanceUnits.nm;
            UserAltitudeUnits = AltitudeUnits.ft;
            UserFuelUnits = FuelUnits.litres;
            UserTemperatureUnits = TemperatureUnits.c;
            UserLatLonUnits = LatLonUnits.dms;

            _aircraftSettings.Add(new AircraftSettings());

            CruiseAltitude = Convert.FeetToMeters(3000);

            HSISensitivity = 0.5;

            SimulationMode = true;
            SimulationGroundSpeed = Convert.KnotsToMetersPerSecond(200);
            SimulationAltitude = Convert.FeetToMeters(7000);
            SimulationVerticalSpeed = Convert.FeetToMeters(500) / 60;
            SimulationResetFlag = false;
			CurrentSimulationType = SimulationType.FLY_USER_FLIGHTPLAN;
			CreateDemoPlanRequest = false;
			
			AudioAlerts = true;
            TerrainWarnings = true;
            ObstacleWarnings = true;
			AirspaceWarnings = true;
			StartDescentWarnings = true;
            SwitchFuelTankWarnings = false;

            TrackRecording = false;
			AirspaceWarningsDetails = true;
			AirspaceWarningLayers = LayerType.Airspaces;
			
			AutoDeclutter = true;
            AutoZoomOnApproach = true;
			FastZoomAndPan = true;
			
			TrackLineEnabled = false;
			CompassRoseEnabled = true;
			RangeRingsEnabled = false;
			HSIEnabled = false;
			DisplayFrequencies = false;
            DisplayGlideRangeRings = false;

            DEMDisplayType = DEMDisplay.AbsoluteAltitudeShading;
            DEMShadingContrastSetting = DEMShadingContrast.DEMShadingContrastMedium;

            _rmiNeedlesInfo = new RMINeedleInfo[2] { new RMINeedleInfo(), new RMINeedleInfo() };

            OBIRadialInfo = new OBIRadialInfo();

            // Each selectable nav stat item is created once here, and the six display slots then
            // point at some of these same objects.
            _possibleNavStatDisplayItems = new List<INavStatItem>();
            _possibleNavStatDisplayItems.Add(new GroundSpeedDisplayItem());
            _possibleNavStatDisplayItems.Add(new MagneticTrackDisplayItem());
            _possibleNavStatDisplayItems.Add(new DistanceToDestinationDisplayItem());
            _possibleNavStatDisplayItems.Add(new MapRenderTimeDisplayItem());
            _possibleNavStatDisplayItems.Add(new FuelRemainingDisplayItem());
            _possibleNavStatDisplayItems.Add(new FuelUsedDisplayItem());
            _possibleNavStatDisplayItems.Add(new TrueTrackDisplayItem());
            _possibleNavStatDisplayItems.Add(new GPSAltitudeDisplayItem());
            _possibleNavStatDisplayItems.Add(new AGLAltitudeDisplayItem());
            _possibleNavStatDisplayItems.Add(new GroundAltitudeDisplayItem());
            _possibleNavStatDisplayItems.Add(new DistanceToNextWaypointDisplayItem());
            _possibleNavStatDisplayItems.Add(new ETAAtNextWaypointDisplayItem());
            _possibleNavStatDisplayItems.Add(new ETAAtDestinationDisplayItem());
            _possibleNavStatDisplayItems.Add(new ETEToNextWaypointDisplayItem());
            _possibleNavStatDisplayItems.Add(new ETEToDestinationDisplayItem());
            _possibleNavStatDisplayItems.Add(new DistanceOffTrackDisplayItem());
            _possibleNavStatDisplayItems.Add(new FlightTimeDisplayItem());
            _possibleNavStatDisplayItems.Add(new TrueBearingToNextWaypointDisplayItem());
            _possibleNavStatDisplayItems.Add(new MagneticBearingToNextWaypointDisplayItem());
            _possibleNavStatDisplayItems.Add(new TurnToNextWaypointDisplayItem());
            _possibleNavStatDisplayItems.Add(new NextWaypointNameDisplayItem());

            _navStatDisplayItems = new INavStatItem[6];
            // Find compares the exact runtime type through GetType, so a subclass would not match,
            // and a type missing from the list would leave its slot null.
            _navStatDisplayItems[0] = _possibleNavStatDisplayItems.Find(navItem => navItem.GetType() == typeof(NextWaypointNameDisplayItem));
            _navStatDisplayItems[1] = _possibleNavStatDisplayItems.Find(navItem => navItem.GetType() == typeof(DistanceToNextWaypointDisplayItem));
            _navStatDisplayItems[2] = _possibleNavStatDisplayItems.Find(navItem => navItem.GetType() == typeof(GroundSpeedDisplayItem));
            _navStatDisplayItems[3] = _possibleNavStatDisplayItems.Find(navItem => navItem.GetType() == typeof(ETAAtNextWaypointDisplayItem));
            _navStatDisplayItems[4] = _possibleNavStatDisplayItems.Find(navItem => navItem.GetType() == typeof(FuelRemainingDisplayItem));
            _navStatDisplayItems[5] = _possibleNavStatDisplayItems.Find(navItem => navItem.GetType() == typeof(AGLAltitudeDisplayItem));

            // Sorting after the slots are filled moves list positions only, because the slots hold
            // references. PossibleNavStatItemAtIndex and FindPossibleNavStatIndex therefore work
            // in DisplayName order, using culture-sensitive CompareTo.
            _possibleNavStatDisplayItems.Sort((item1, item2) => item1.DisplayName.CompareTo(item2.DisplayName));

            _waypointFavorites = new List<IFeature>();

            _forwardRangePercentage = 0.8;

            CurrentDisplayMode = DisplayMode.TRACK_UP;

            ObstacleWarnings = true;
			ObstacleAngleRange = 40;
            ObstacleForwardTimeWarning = 60;
            ObstacleClearanceHeight = Convert.FeetToMeters(500);
				
            TerrainWarnings = true;
			TerrainAngleRange = 40;
            TerrainForwardTimeWarning = 60;
            TerrainClearanceHeight = Convert.FeetToMeters(500);
			TerrainAirfieldNearRange = Convert.NauticalMilesToMeters(2);
            
			StartDescentWarnings = true;
			BeginDescentVSpeed = Convert.FeetToMeters(8.333333333333333333333333333);
			
			AirspaceWarnings = true;
			AirspaceWarningLayers = LayerType.Airspaces;

            CurrentForecastLevel = 60;

            // A period of 0 already sets the expiry to MinValue through the setter, and the next
            // line assigns the same value again.
            AutoDownloadRadarSatellitePeriod = 0;
            AutoDownloadRadarSatelliteExpiryDate = DateTime.MinValue;

            PanModeActive = false;
            PanningActively = false;
            ZoomingActively = false;
			ZoomingActiveTickCount = 0;
            PanningActiveTickCount = 0;

            RubberBandingActive = false;
            RubberBandingActively = false;
            RubberBandingStartPoint = new GeoPoint(0,0);
            RubberBandingEndPoint = new GeoPoint(0,0);
            RubberBandingDragPoint = new GeoPoint(0,0);
            RubberBandingIntersectPoint = new GeoPoint(0,0);
            RubberBandingWptIndex = -1;
            RubberBandingInsertMode = false;

            DisableScreenLock = true;
            DisplayRangeButtons = true;

            _displayRangeToFullRangeFactor = 1.576470588235294;
            DisplayRange = 20;
            LastRecordedLon = 18.6087;
            LastRecordedLat = -33.9873;

            EventsRange = 250;
            EventsDateRange = 3;
            EventsLastCheckDate = new DateTime(2000, 1, 1);

            DestinationsRange = 250;
            DestinationsFilter = 0;
        }
    

        #endregion
        #region Layers
        /// <summary>
        /// Set through VisibleLayers in the constructor, so it starts as LayerType.All.
        /// </summary>
        private LayerType _visibleLayers;
        #endregion
        #region Aircraft
        protected double _range;
        protected double _forwardRangePercentage;
        protected DisplayMode _displayModeCurrent;
        /// <summary>
        /// The divisor for the DisplayRange getter and the multiplier for its setter; it is zero
        /// until the constructor assigns it.
        /// </summary>
        protected double _displayRangeToFullRangeFactor;
        private bool _simulationMode = true;
        #endregion
        #region Warnings

        #endregion
        #region RMI
        /// <summary>
        /// Holds exactly two needles after construction, which fixes RMINeedleCount at 2.
        /// </summary>
        private RMINeedleInfo[] _rmiNeedlesInfo;
        #endregion
        #region NavStats and Waypoint Favs
        /// <summary>
        /// Sorted by DisplayName at the end of construction; its order is the one used by
        /// index-based lookups.
        /// </summary>
        private List<INavStatItem> _possibleNavStatDisplayItems;
        /// <summary>
        /// Six slots, each referencing an item from the possible list unless replaced through
        /// SetNavStatDisplayItem.
        /// </summary>
        private INavStatItem[] _navStatDisplayItems;

        /// <summary>
        /// Capped at five by AddWaypointFavorite and kept sorted by Label by the add and set
        /// methods.
        /// </summary>
        private List<IFeature> _waypointFavorites;
        private bool _updateWaypointFinderRequest;
        private bool _saveSettingsRequest;
        #endregion
    }
}
