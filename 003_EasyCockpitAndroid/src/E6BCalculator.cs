/*
 * An E6B-style calculator that works out density altitude, true airspeed and the wind from OAT,
 * pressure altitude, IAS and heading the user types in. GetElements takes one snapshot of ground
 * speed, tracks, GPS altitude and magnetic variation from MotionData and fills the inputs with
 * starting values taken from it. Every edit runs InputsChanged, which converts the inputs to base
 * units, does the calculations and writes the results to the blue read-only rows. The wind is
 * always solved against that snapshot, not against live motion data.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Widget;
using Android.Util;
using Android.Text;
using Android.Graphics;

using EasyCore;
using Convert = EasyCore.Convert;


namespace EasyCockpitAndroid
{
	[Activity(Label = "E6B Calculator")]			
	public class E6BCalculator : DialogViewController
		{
		private EntryElement _oatElement;
		private EntryElement _altitudeElement;
		private StringElement _densityAltitudeElement;
		private EntryElement _iasElement;
		private StringElement _tasElement;
		private EntryElement _headingElement;
		private StringElement _windsAloftElement;
		
		/// <summary>
		/// Captured once in GetElements; later changes in motion data do not affect the results.
		/// </summary>
		private double _groundSpeed;
		private double _groundTrackMagnetic;
		private double _groundTrackTrue;		
		private double _gpsAltitude;		
		private double _magneticVariation;
		private string _speedUnits;
		private string _altUnits;
		
		                       
		protected override List<Element> GetElements()
			{
			_groundSpeed = MotionData.Instance().GroundSpeed;
			_groundTrackMagnetic = MotionData.Instance().MagneticTrack;
			_groundTrackTrue = MotionData.Instance().TrueTrack;
			_gpsAltitude = MotionData.Instance().Altitude;
			_magneticVariation = MotionData.Instance().MagneticVariation;
			
			Settings settings = Settings.GetInstance();
			string tempUnits = settings.TemperatureUnitDescription(settings.UserTemperatureUnits, true);
			_altUnits = settings.AltitudeUnitDescription(settings.UserAltitudeUnits, true);
			_speedUnits = settings.SpeedUnitDescription(settings.UserSpeedUnits, true);
						
			// OAT starts at the standard ISA temperature for the GPS altitude, and pressure
			// altitude starts at the GPS altitude.
			double initialTemp = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Temperature, FlightCalculator.ISATemp(_gpsAltitude));
			string initialOat = initialTemp.ToString("0.");
			string initialAlt = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Altitude, _gpsAltitude).ToString("0.");
			
			// IAS starts at the value FlightCalculator gives for the current ground speed at the
			// GPS altitude.
			double cockpitIAS = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Speed, FlightCalculator.IndicatedAirspeed(_groundSpeed, _gpsAltitude));
			string initialIAS = cockpitIAS.ToString("0.");
			string initialHeading = _groundTrackMagnetic.ToString("0.");
			
			// Only OAT and altitude accept a minus sign; IAS and heading take unsigned numbers.
			InputTypes sigNumInput = InputTypes.ClassNumber | InputTypes.NumberFlagSigned;			
			InputTypes numInput = InputTypes.ClassNumber;	

			_oatElement = new EntryElement(CaptionWithUnits("OAT", tempUnits), initialOat, sigNumInput);
			_altitudeElement = new EntryElement(CaptionWithUnits("Pressure Altitude", _altUnits), initialAlt, sigNumInput);
			// The result rows start with the input text, but InputsChanged overwrites them before
			// the list is returned.
			_densityAltitudeElement = new StringElement("Density Altitude", initialAlt, null, false, Color.Blue);			
			_iasElement = new EntryElement(CaptionWithUnits("IAS", _speedUnits), initialIAS, numInput);
			_tasElement = new StringElement("TAS", initialIAS, null, false, Color.Blue);		
			_headingElement = new EntryElement("Aircraft Heading", initialHeading, numInput);
			
			_windsAloftElement = new StringElement("Winds Aloft", string.Empty, null, false, Color.Blue);
			
			_oatElement.ValueChanged += InputsChanged;
			_altitudeElement.ValueChanged += InputsChanged;
			_iasElement.ValueChanged += InputsChanged;
			_headingElement.ValueChanged += InputsChanged;
			
			// Fills the result rows from the starting values straight away.
			InputsChanged();
			
			List<Element> rows = new List<Element>()
				{
				_oatElement, 
				_altitudeElement, 
				_densityAltitudeElement, 
				_iasElement, 
				_tasElement,
				_headingElement,
				_windsAloftElement
				};
				
			return rows;
			}
			
		private string CaptionWithUnits(string caption, string units)
			{
			return string.Format("{0} ({1})", caption, units);
			}
			
		
		/// <summary>
		/// Parses all four inputs; if any one is not a number, every result row shows dashes rather
		/// than a partial set.
		/// </summary>
		private void InputsChanged ()
			{
			bool validInput = true;
			double oat = 0.0;
			double altitude = 0.0;
			double ias = 0.0;
			double heading = 0.0;
			try 
				{
				oat = Double.Parse(_oatElement.Value);
				altitude = Double.Parse(_altitudeElement.Value);
				ias = Double.Parse(_iasElement.Value);
				// Heading stays in degrees and is not put through unit conversion.
				heading = Double.Parse(_headingElement.Value);

				oat = Convert.UserUnitsToBaseUnits(Settings.UnitCategory.Temperature, oat);
				altitude = Convert.UserUnitsToBaseUnits(Settings.UnitCategory.Altitude, altitude);
				ias = Convert.UserUnitsToBaseUnits(Settings.UnitCategory.Speed, ias);
				}
			catch (FormatException)
				{
				validInput = false;
				}
				
			if (validInput)
				{
				double densityAltitude = FlightCalculator.DensityAltitude(altitude, oat );
				double tas = FlightCalculator.TrueAirspeed(ias, densityAltitude );
				// The heading is entered as magnetic, so the variation is added to compare it with
				// the true ground track used for the wind.
				double trueHeading = GeomUtils.AngularAddition(heading, _magneticVariation);
				// Wind comes from the gap between the air vector (TAS on the true heading) and the
				// ground vector (ground speed on the true track).
				double windSpeed = FlightCalculator.WindSpeed(_groundSpeed, tas, _groundTrackTrue, trueHeading );
				double windDir = FlightCalculator.WindDirection(_groundSpeed, tas, _groundTrackTrue, trueHeading );
				
				_densityAltitudeElement.Value = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Altitude, densityAltitude).ToString("0.") + _altUnits;
				_tasElement.Value = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Speed, tas).ToString("0.") + _speedUnits;
				int windDirRounded = (int)(System.Math.Round(windDir));
				int windSpeedRounded = (int)(System.Math.Round(Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Speed, windSpeed)));
				_windsAloftElement.Value = string.Format("{0}° - {1}{2}", windDirRounded, windSpeedRounded, _speedUnits); 
				}
			else
				{
				_densityAltitudeElement.Value = "-----";
				_tasElement.Value = "---";
				_windsAloftElement.Value = "--- ---";
				}
			}
		}
}
