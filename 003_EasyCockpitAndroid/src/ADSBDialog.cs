/*
 * Shows the ADS-B traffic settings and a live table of up to fifteen traffic reports. GetElements
 * builds the settings rows, a bold header row and a fixed pool of blank report rows. Between
 * OnResume and OnPause, each MotionData notification refills that pool from the current traffic
 * reports. OnPause also writes the entered settings back to the shared Settings instance.
 */
using System;
using Android.App;
using System.Collections.Generic;
using Android.Text;
using EasyCore;

namespace EasyCockpitAndroid
{
    [Activity(Label = "ADS-B Traffic")]
    public class ADSBDialog : DialogViewController
    {
        /// <summary>
        /// Size of the fixed row pool, so only the first 15 reports are shown. It is static because
        /// the field initializer on the next line uses it to size the array.
        /// </summary>
        static int _maxReportElements = 15;
        ADSBElement[] _reportElements = new ADSBElement[_maxReportElements];
        BooleanElement _displayADSBTraffic;
        EntryElement _horizontalFilter;
        EntryElement _verticalFilter;

        /// <summary>
        /// Each call refills _reportElements with new rows, and those are the rows that
        /// HandleMotionDataChange updates afterwards.
        /// </summary>
        protected override List<Element> GetElements()
        {
            var settings = Settings.GetInstance();
            string altitudeUnits = settings.AltitudeUnitDescription(settings.UserAltitudeUnits, true);
            string distanceUnits = settings.DistanceUnitDescription(settings.UserDistanceUnits, true);
            var inputTypes = InputTypes.ClassNumber;

            _displayADSBTraffic = new BooleanElement("Display ADS-B Traffic", settings.DisplayADSBTraffic);
            // Filters are stored in base units and shown in the user's units; the "####" format
            // rounds to a whole number, and a value of zero formats as an empty string.
            _horizontalFilter = new EntryElement("Max Horizontal Range (" + distanceUnits + ")", EasyCore.Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, settings.ADSBHorizontalFilter).ToString("####"), inputTypes);
            _verticalFilter = new EntryElement("Max Vertical Range (" + altitudeUnits + ")", EasyCore.Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Altitude, settings.ADSBVerticalFilter).ToString("####"), inputTypes);

            var elements = new List<Element>
            {
                new CategoryElement("Settings"),
                _displayADSBTraffic,
                _horizontalFilter,
                _verticalFilter,
                new CategoryElement("Traffic Reports"),
                new ADSBElement("Call Sign", "Alt", "VSI", "GS", "Track")
                {
                    Bold = true,
                }
            };

            // Every slot starts blank. Later updates change these rows in place, so rows are never
            // added or removed as traffic comes and goes.
            for (int i = 0; i < _maxReportElements; i++)
            {
                _reportElements[i] = new ADSBElement();
            }
            elements.AddRange(_reportElements);

            return elements;
        }
        
        protected override void OnResume()
        {
            // The subscription is paired with the removal in OnPause, so the handler is attached
            // at most once and does not run while the screen is paused.
            MotionData.Instance().NotifyEvent += HandleMotionDataChange;
            base.OnResume();
        }

        protected override void OnPause()
        {
            MotionData.Instance().NotifyEvent -= HandleMotionDataChange;
            // Saving on pause keeps the user's edits whenever they leave the screen, with no
            // separate save action.
            PersistSettings();
            base.OnPause();
        }

        /// <summary>
        /// Every slot is blanked first, so rows whose report has gone show empty. Then the first
        /// min(15, count) slots are filled in list order. For example, 3 reports fill slots 0 to 2
        /// and leave slots 3 to 14 blank.
        /// </summary>
        void HandleMotionDataChange(MotionData motionData)
        {
            var activeTraffic = ADSB.Instance().CurrentTrafficReports(false);
            
            foreach (var element in _reportElements)
            {
                element.Update("", "", "", "", "");
            }
            
            for (int i = 0; i < Math.Min(_maxReportElements, activeTraffic.Count); i++)
            {
                var report = activeTraffic[i];
                // Removes NUL characters from the call sign so they don't reach the text view.
                string callSign = report.CallSign.Replace("\0", "");
                string altitude = report.Altitude.ToString();
                string verticalSpeed = report.VerticalSpeed.ToString();
                string groundSpeed = report.GroundSpeed.ToString();
                // The track is truncated to an int and zero-padded to three digits. For example,
                // 45.7 becomes "045°".
                string track = string.Format("{0:D3}°", (int)report.Track);
                
                _reportElements[i].Update(callSign, altitude, verticalSpeed, groundSpeed, track);
            }
        }

        private void PersistSettings()
        {
            var settings = Settings.GetInstance();
            settings.DisplayADSBTraffic = _displayADSBTraffic.Value;
            // An empty or non-numeric entry leaves its filter as it was.
            if (float.TryParse(_horizontalFilter.Value, out float horizontalFilter))
                settings.ADSBHorizontalFilter = EasyCore.Convert.UserUnitsToBaseUnits(Settings.UnitCategory.Distance, horizontalFilter);
            if (float.TryParse(_verticalFilter.Value, out float verticalFilter))
                settings.ADSBVerticalFilter = EasyCore.Convert.UserUnitsToBaseUnits(Settings.UnitCategory.Altitude, verticalFilter);
        }
    }
}
