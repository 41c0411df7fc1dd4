/*
 * Builds a dialog that lists the features in the static Features collection under category
 * headings and hands back the one the user taps through the static SelectedFeature field.
 * GetElements calls one adder per group in a fixed order, so ADS-B traffic comes first and the
 * weather forecast last. Each adder filters Features, writes a heading only when something
 * matches, and appends one row per feature. Tapping a row stores the feature in SelectedFeature
 * and finishes the activity with Result.Ok. A caller must therefore set Features before starting
 * the activity and read SelectedFeature once the result arrives.
 */
namespace EasyCockpitAndroid
{
    using Android.App;
    using EasyCore;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Convert = EasyCore.Convert;

    [Activity(Label = "Select Feature")]
    public class FeatureListMenu : DialogViewController
    {
        /// <summary>
        /// Set by the caller before the activity starts; every adder enumerates it, so it must not
        /// be null when GetElements runs.
        /// </summary>
        public static IEnumerable<IFeature> Features;

        /// <summary>
        /// Static, so it outlives the activity and keeps the last tapped feature; nothing here
        /// clears it when the dialog opens.
        /// </summary>
        public static IFeature SelectedFeature = null;

        protected override List<Element> GetElements()
        {
            List<Element> elements = new List<Element>();

            AddADSBTrafficFeatures(elements);
            // Only the airfield group passes fullName as true, so only airfields get "ID - Name"
            // labels; the other groups show the feature's Label.
            AddFeatures(elements, EasyCore.LayerType.AirfieldsMinusHelipads, "Airfields", true);
            AddFeatures(elements, EasyCore.LayerType.AirfieldHelipad, "Helipads", false);
            // The flags are combined with OR, so a feature joins this section if its LayerType
            // shares any bit with the mask (see the filter in AddFeatures).
            AddFeatures(elements, EasyCore.LayerType.NDB | EasyCore.LayerType.ReportingPointVFR | EasyCore.LayerType.ReportingPoint | EasyCore.LayerType.VORDME | EasyCore.LayerType.VOR | EasyCore.LayerType.UserWaypoints, "Navigational Aids", false);
            AddFeatures(elements, EasyCore.LayerType.RubberBandUserWaypoints, "User Defined Points", false);
            AddFeatures(elements, EasyCore.LayerType.Airspaces, "Airspaces", false);
            AddFeatures(elements, EasyCore.LayerType.WebCams, "Webcams", false);
            AddFeatures(elements, EasyCore.LayerType.ParaHang, "Para/Hang Points", false);
            AddWeatherForecastFeatures(elements);

            return elements;
        }

        private void AddFeatures(List<Element> root, LayerType filter, string sectionName, bool fullName = false)
        {
            // The test is a bitwise overlap, not equality, so a feature whose flags overlap two
            // sections' filters is listed in both.
            var features = Features.Where((f) => (f.LayerType & filter) != 0);
            // The query is lazy: Count() enumerates it once here and the foreach enumerates it
            // again. The heading is added only when at least one feature matches, so empty groups
            // leave no heading.
            if (features.Count() > 0)
            {
                root.Add(new CategoryElement(sectionName));
                foreach (var feature in features)
                {
                    // Per-iteration copy captured by the tap delegate, so each row closes with its
                    // own feature.
                    var localFeature = feature;
                    string name;
                    // These are equality checks, so only features whose LayerType is exactly the
                    // webcam or para/hang flag show their plain Name, whatever fullName says.
                    if ((feature.LayerType == LayerType.WebCams) || (feature.LayerType == LayerType.ParaHang))
                    {
                        name = feature.Name;
                    }
                    else
                    {
                        // With fullName, ID "ABC" and Name "Town" give "ABC - Town"; without it
                        // the Label is shown.
                        name = fullName ? feature.ID + " - " + feature.Name : feature.Label;
                    }

                    StringElement featureElement;
                    if (feature.LayerType != LayerType.ParaHang)
                    {
                        featureElement = new StringElement(name, QuickInfo(feature), delegate
                        {
                            CloseWithSelection(localFeature);
                        },
                        true);
                    }
                    else
                    {
                        // Para/hang rows get a null handler, so tapping them neither selects a
                        // feature nor closes the dialog.
                        featureElement = new StringElement(name, QuickInfo(feature), null,
                        true);
                    }
                    root.Add(featureElement);
                }
            }
        }

        /// <summary>
        /// SelectedFeature is set before SetResult and Finish so it already holds the feature when
        /// the caller handles the result.
        /// </summary>
        private void CloseWithSelection(IFeature feature)
        {
            SelectedFeature = feature;
            SetResult(Result.Ok);
            Finish();
        }

        /// <summary>
        /// The switch matches single exact flags. The para/hang, airspace and airfield checks below
        /// use bit overlap and overwrite info, so they win over the switch. Any type matched by
        /// none of them gets an empty string. LoadAllDBFields is called before any database field
        /// is read.
        /// </summary>
        private string QuickInfo(IFeature feature)
        {
            string info = "";
            DBFeature dbFeature = feature as DBFeature;
            if (dbFeature != null)
            {
                dbFeature.LoadAllDBFields();
            }
            switch (feature.LayerType)
            {
                case LayerType.NDB:
                case LayerType.VOR:
                case LayerType.VORDME:
                    {
                        info = BeaconInfo(feature);
                        break;
                    }
                case LayerType.ReportingPointVFR:
                    {
                        info = "VFR Reporting Point";
                        break;
                    }
                case LayerType.ReportingPoint:
                    {
                        info = "IFR Reporting Point";
                        break;
                    }

                case LayerType.UserWaypoints:
                    {
                        if (feature.Name != feature.Label && feature.Name.Length > 0)
                        {
                            info = string.Format("{0} {1}", feature.Name, feature.Frequency);
                        }
                        else
                        {
                            info = string.Format("User {0}", feature.Frequency);
                        }

                        break;
                    }
                case LayerType.WebCams:
                    {
                        info = "Webcam";
                        break;
                    }
                case LayerType.RubberBandUserWaypoints:
                    {
                        info = "RubberBanding User Point";
                        break;
                    }
            }

            if ((feature.LayerType & (LayerType.ParaHang)) != 0)
            {
                if (dbFeature != null)
                {
                    // The int cast truncates the converted height: 1000 m is about 3280.8 ft and
                    // shows as "Ceiling 3280 ft".
                    info = string.Format("Ceiling {0} ft", (int)Convert.MetersToFeet(feature.Height));
                }
            }

            if ((feature.LayerType & (LayerType.Airspaces)) != 0)
            {
                if (dbFeature != null)
                {
                    info = string.Format("{0} {1}--{2}", feature.Frequency, Utils.FormatAirspaceAltitude(dbFeature.AltMin), Utils.FormatAirspaceAltitude(dbFeature.AltMax));
                }
            }

            // The runway text is filled only when both direction and length are non-null.
            // Otherwise the line still shows frequency and height, with an empty runway part.
            if ((feature.LayerType & (LayerType.AirfieldsMinusHelipads | LayerType.AirfieldHelipad)) != 0)
            {
                string runwayMessage = "";
                if (dbFeature != null)
                {
                    if (dbFeature.RunwayDirection != null)
                    {
                        if (dbFeature.RunwayLength != null)
                        {
                            runwayMessage = string.Format("{0} {1}m", Utils.RunwayDirectionInfo((int)dbFeature.RunwayDirection), (int)dbFeature.RunwayLength);
                        }
                    }
                }

                info = string.Format("{0} {1}ft   {2}", feature.Frequency, (int)Convert.MetersToFeet(feature.Height), runwayMessage);
            }

            return info;
        }

        /// <summary>
        /// Returns the type name for the three beacon types; any other type gives an empty name and
        /// leaves a leading space before the frequency.
        /// </summary>
        private string BeaconInfo(IFeature feature)
        {
            string radioType = "";
            switch (feature.LayerType)
            {
                case LayerType.NDB:
                    radioType = "NDB";
                    break;
                case LayerType.VOR:
                    radioType = "VOR";
                    break;
                case LayerType.VORDME:
                    radioType = "VOR/DME";
                    break;
            }

            return string.Format("{0} {1}", radioType, feature.Frequency);
        }

        /// <summary>
        /// Only the first ForecastDataFeature gets a "Weather" section; the return stops the loop,
        /// so any later forecast features are not listed.
        /// </summary>
        private void AddWeatherForecastFeatures(List<Element> root)
        {
            foreach (var feature in Features)
            {
                var forecastData = feature as ForecastDataFeature;
                if (forecastData != null)
                {
                    root.Add(new CategoryElement("Weather"));
                    string details = string.Format("{0}kts/{1}° {2}°C", forecastData.ForecastDataPoint.WindSpeed, forecastData.ForecastDataPoint.WindDirection, forecastData.ForecastDataPoint.Temperature);
                    var element = new StringElement("Forecast Data", details, delegate
                    {
                        CloseWithSelection(forecastData);
                    },
                    true);
                    root.Add(element);
                    return;
                }
            }
        }

        private void AddADSBTrafficFeatures(List<Element> root)
        {
            // The heading is added lazily at the first traffic feature, so there is exactly one
            // heading, or none when there is no traffic.
            bool titleAdded = false;
            foreach (var feature in Features)
            {
                var traffic = feature as ADSBTrafficFeature;
                if (traffic != null)
                {
                    if (!titleAdded)
                    {
                        root.Add(new CategoryElement("ADS-B Traffic"));
                        titleAdded = true;
                    }
                    var tr = traffic.TrafficReport;
                    // Track is truncated to int and padded to three digits: 5.7 becomes 5 and
                    // shows as "005°".
                    string note = $"{tr.Altitude}ft  {tr.VerticalSpeed}fpm  {tr.GroundSpeed}kt  {(int)tr.Track:D3}°";
                    var element = new StringElement(tr.CallSign, note, delegate
                    {
                        CloseWithSelection(traffic);
                    },
                    true);
                    root.Add(element);
                }
            }
        }
    }

}
