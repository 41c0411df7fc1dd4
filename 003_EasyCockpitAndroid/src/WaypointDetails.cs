/*
 * Builds a read-only detail screen for the feature last placed in the static Feature field, as a
 * list of labelled rows. GetElements picks a builder by the feature's runtime type. Database
 * features are split into airspace or navaid views. User waypoints, forecast points and ADS-B
 * traffic each get fixed rows, and flight plan waypoints are looked up again as database features
 * by ID. Some rows open further screens: weather and notes are handed over through static fields,
 * while indemnity forms and the map open through view intents.
 */
using System;
using System.Net;
using System.Globalization;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Webkit;
using Android.Util;
using Android.Text;
using Android.Text.Util;
using Android.Net;

using EasyCore;

namespace EasyCockpitAndroid
{
    [Activity(Label = "Waypoint Details")]
    public class WaypointDetails : DialogViewController
    {
        /// <summary>
        /// Callers assign the feature here before starting this activity, and GetElements reads it
        /// when the rows are built.
        /// </summary>
        public static IFeature Feature;

        /// <summary>
        /// The type tests run in a fixed order and the first match wins. A feature that matches
        /// none of them, or a flight plan waypoint with no matching database entry, yields an empty
        /// list.
        /// </summary>
        protected override List<Element> GetElements()
        {
            List<Element> elements = new List<Element>();

            DBFeature dbFeature = Feature as DBFeature;
            if (dbFeature != null)
            {
                elements = DBFeatureInfo(dbFeature);
            }
            else
            {
                UserWaypoint userWaypoint = Feature as UserWaypoint;
                if (userWaypoint != null)
                {
                    elements = UserWaypointInfo(userWaypoint);
                }
                else
                {
                    ForecastDataFeature forecastDataFeature = Feature as ForecastDataFeature;
                    if (forecastDataFeature != null)
                    {
                        elements = ForecastDataInfo(forecastDataFeature);
                    }
                    else
                    {
                        ADSBTrafficFeature ADSBFeature = Feature as ADSBTrafficFeature;
                        if (ADSBFeature != null)
                        {
                            elements = ADSBTrafficDataInfo(ADSBFeature);
                        }
                        else
                        {
                            FlightPlanWayPoint fpFeature = Feature as FlightPlanWayPoint;
                            if (fpFeature != null)
                            {
                                // A flight plan waypoint is resolved to its full navaid record on
                                // the current map by its ID. If the lookup returns nothing or a
                                // non-database feature, the cast gives null and no rows are shown.
                                DBFeature navAid = Controller.Instance().Map.FindFeature(fpFeature.ID, 0, 0) as DBFeature;
                                if (navAid != null)
                                {
                                    elements = DBFeatureInfo(navAid);
                                }
                            }
                        }
                    }
                }
            }

            return elements;
        }

        private List<Element> DBFeatureInfo(DBFeature dbFeature)
        {
            // The fields must be loaded before either builder reads names, frequencies, notes,
            // dates or heights from the record.
            dbFeature.LoadAllDBFields();

            // LayerType is a flag set, so masking with the five airspace flags selects the
            // airspace view when any one of them is present. Everything else is treated as a
            // navaid.
            if ((dbFeature.LayerType & (EasyCore.LayerType.AirspaceCTR | EasyCore.LayerType.AirspaceATZ | EasyCore.LayerType.AirspaceFAR | EasyCore.LayerType.AirspaceFAP | EasyCore.LayerType.AirspaceFAD)) != 0)
            {
                return AirspaceInfo(dbFeature);
            }

            return NavAidInfo(dbFeature);
        }

        private List<Element> AirspaceInfo(DBFeature feature)
        {
            // Setting Title inside the builder names the screen after the feature, because the
            // builders run as part of GetElements.
            Title = feature.Name;

            List<Element> elements = new List<Element>
            {
                new StringElement("ID", feature.Label),
                new StringElement("Frequency", feature.Frequency),
                new CategoryElement("Vertical Bounds"),
                new StringElement("From", Utils.FormatAirspaceAltitude(feature.AltMin)),
                new StringElement("To", Utils.FormatAirspaceAltitude(feature.AltMax))
            };

            // A zero date means no bound was given. The Date Validity section appears only when at
            // least one side is set, and a row is added only for each side that is set.
            if ((feature.StartDate != 0) || (feature.EndDate != 0))
            {
                elements.Add(new CategoryElement("Date Validity"));

                if (feature.StartDate != 0)
                {
                    elements.Add(new StringElement("From", Utils.FormatAirspaceDate(feature.StartDate))); 
                }

                if (feature.EndDate != 0)    
                {
                    elements.Add(new StringElement("Until", Utils.FormatAirspaceDate(feature.EndDate)));
                }
            }

            if (!string.IsNullOrEmpty(feature.Notes))
            {
                elements.Add(new CategoryElement("Notes"));
                // The notes are not shown inline; this row opens a separate screen that renders
                // them as HTML with links.
                elements.Add(new NavigationElement("More Details", () => OnMoreDetails(feature.Name, feature.Notes)));
            }
            
            return elements;
        }

        private List<Element> NavAidInfo(DBFeature feature)
        {
            Title = feature.Name;
            Settings settings = Settings.GetInstance();

            string elevationString;
            // A height of -1 marks an unknown elevation. Otherwise the base-unit height is
            // converted to the user's altitude unit and truncated, not rounded, so a converted
            // 1234.7 shows as 1234 followed by the unit text.
            if (feature.Height == -1)
            {
                elevationString = "Unknown";
            }
            else
            {
                double elevation = EasyCore.Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Altitude, feature.Height);
                elevationString = string.Format("{0}{1}", (int)elevation, settings.AltitudeUnitDescription(settings.UserAltitudeUnits, true));
            }

            double sunriseTime, sunsetTime;
            // Both times come back as decimal hours for this position, so 6.5 means half past six.
            // They are formatted below as hours and minutes with a UTC suffix.
            SunriseSunsetModel.CalculateSunriseSunset(feature.Lon, feature.Lat, out sunriseTime, out sunsetTime);

            // Produces "abbreviation - description" when an abbreviation exists, otherwise just
            // the description.
            string category = "";
            if (feature.CategoryAbbrev.Length > 0)
            {
                category = feature.CategoryAbbrev + " - ";
            }
            category += feature.CategoryDesc;

            List<Element> elements = new List<Element>
            {
                new StringElement("ID", feature.Label),
                new StringElement("Category", category),
                new StringElement("Country", feature.CountryCode),
                new StringElement("Type", Utils.NavaidTypeDescription(feature.LayerType)),
                new StringElement("Frequency", feature.Frequency),
                new StringElement("Latitude", Utils.GenerateLatLonString(feature.Lat, Utils.LatLon.Latitude)),
                new StringElement("Longitude", Utils.GenerateLatLonString(feature.Lon, Utils.LatLon.Longitude)),
                new StringElement("Elevation", elevationString),
                new StringElement("Magnetic Variation", Utils.FormatMagneticVariation(feature.Lon, feature.Lat)),
                new StringElement("Sunrise", EasyCore.Convert.DecimalHoursToHoursMinutesString(sunriseTime, ":") + " UTC"),
                new StringElement("Sunset", EasyCore.Convert.DecimalHoursToHoursMinutesString(sunsetTime, ":") + " UTC"),
                new NavigationElement("Google Maps", ()=>OnGoogleMaps(feature.Lon, feature.Lat))
            };

            // Only airfields and helipads look for weather. Both reports are read from locally
            // stored files keyed by the feature ID, and the row is added only when at least one
            // report was found.
            if ((feature.LayerType & (EasyCore.LayerType.Airfields | EasyCore.LayerType.AirfieldHelipad)) != 0)
            {
                List<Tuple<string, string>> tafs = TafMetars.GetTafMetar(LocalFileStore.Instance().FilePath("EasyWeather/TAFs.aspx"), feature.ID);
                List<Tuple<string, string>> metars = TafMetars.GetTafMetar(LocalFileStore.Instance().FilePath("EasyWeather/METARs.aspx"), feature.ID);

                if ((tafs.Count > 0) || (metars.Count > 0))
                {
                    // The lambda captures the lists loaded now, so the weather screen shows these
                    // results rather than reading the files again.
                    elements.Add(new StringElement("METAR / TAF", () => OnMetarTaf(feature, tafs, metars)));
                }
            }
            
            if (feature.IndemnityLink != null)
            {
                elements.Add(new NavigationElement("Indemnity", () => OnIndemnity(feature.Name, feature.IndemnityLink)));
            }

            // Notes of 25 characters or fewer get no More Details row on a navaid.
            if (!string.IsNullOrEmpty(feature.Notes) && (feature.Notes.Length > 25))
            {
                elements.Add(new NavigationElement("More Details", () => OnMoreDetails(feature.Name, feature.Notes)));
            }

            return elements;
        }

        /// <summary>
        /// The data reaches the next screen through static fields, and all three must be set before
        /// StartActivity.
        /// </summary>
        private void OnMetarTaf(IFeature feature, List<Tuple<string, string>> tafs, List<Tuple<string, string>> metars)
        {
            TafMetarInfoDialog.Feature = feature;
            TafMetarInfoDialog.Tafs = tafs;
            TafMetarInfoDialog.Metars = metars;

            StartActivity(typeof(TafMetarInfoDialog));
        }

        /// <summary>
        /// This follows the same hand-over pattern: heading and notes are set first and are read by
        /// WaypointMoreDetails when it is created.
        /// </summary>
        private void OnMoreDetails(string heading, string notes)
        {
            WaypointMoreDetails.Heading = heading;
            WaypointMoreDetails.Notes = notes;

            StartActivity(typeof(WaypointMoreDetails));
        }

        /// <summary>
        /// The method is async void so it can await the network check from a click callback. A link
        /// starting with "http" opens only if it parses as an absolute http or https URI. Any other
        /// value names a form on the forms server, with a generic form as the fallback.
        /// </summary>
        private async void OnIndemnity(string airfieldName, string indemnityLink)
        {
            // We need to handle multiple cases. Here's a sample list:
            // http://www.airnav.com/airport/WSSS
            // Or it's just "PDF" and we only show a PDF indemnity form if it's there. Otherwise we show a generic PDF indemnity form

            System.Uri uri;
            // IndexOf returning 0, ignoring case, means the link begins with "http"; a match
            // further into the string does not count.
            if (indemnityLink.IndexOf("http", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                if (System.Uri.TryCreate(indemnityLink, UriKind.Absolute, out uri) && (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps))
                {
                    Android.Net.Uri web = Android.Net.Uri.Parse(indemnityLink);
                    Intent intent = new Intent(Intent.ActionView, web);
                    StartActivity(intent);
                }
            }
            else
            {
                // Now the check for the link file
                string indemnityDomain = "http://licensing.indemnity-forms.example/IndemnityForms/";
                string indemnityForm;

                // For "PDF" the form name is built from the airfield name with its spaces removed,
                // so "North Field" becomes "NorthFieldIndemnity.pdf". Any other value is used as
                // the file name unchanged.
                if (indemnityLink == "PDF")
                {
                    indemnityForm = airfieldName.Replace(" ", "") + "Indemnity.pdf";
                }
                else
                {
                    indemnityForm = indemnityLink;
                }

                string downloadLink = indemnityDomain + indemnityForm;

                // in case there is no specific Indemnity set indemnity to false
                bool specificIndemnity = false;
                // A HEAD request checks that the form exists without downloading it. It runs on a
                // worker thread, so the screen is not held while it waits, and any failure,
                // including a non-success status that throws, counts as not found.
                await Task.Run(() =>
                {
                    try
                    {
                        HttpWebRequest webRequest = WebRequest.Create(downloadLink) as HttpWebRequest;
                        webRequest.Method = "HEAD";

                        using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                        {
                            // Only status 200 counts as found. If the request throws, the flag
                            // keeps its false value.
                            specificIndemnity = (webResponse.StatusCode == HttpStatusCode.OK);
                        }
                    }
                    catch 
                    {
                        // ignored
                    }
                });

                if (!specificIndemnity)
                {
                    // no specific Indemnity form available. Pick a generic one
                    downloadLink = indemnityDomain + "GenericIndemnity.pdf";
                }

                // The link that was built goes through the same absolute http/https check before
                // an external viewer is asked to open it.
                if (System.Uri.TryCreate(downloadLink, UriKind.Absolute, out uri) && (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps))
                {
                    Android.Net.Uri web = Android.Net.Uri.Parse(downloadLink);
                    Intent intent = new Intent(Intent.ActionView, web);
                    StartActivity(intent);
                }
            }
        }

        private void OnGoogleMaps(double lon, double lat)
        {
            // The invariant culture makes the coordinates use a dot as the decimal separator.
            // Latitude comes before longitude in the center value, the reverse of this method's
            // parameter order. The map is requested at zoom 16 with a satellite basemap.
            var gmmIntentUri = Android.Net.Uri.Parse(string.Format(CultureInfo.InvariantCulture, "https://www.google.com/maps/@?api=1" +
                "&map_action=map" + 
                "&center={0}%2C{1}" +
                "&zoom=16" +
                "&basemap=satellite", lat, lon));

            var mapIntent = new Intent(Intent.ActionView, gmmIntentUri);
            // SetPackage restricts the intent to the Google Maps app rather than letting any
            // viewer handle the URL.
            mapIntent.SetPackage("com.google.android.apps.maps");
            StartActivity(mapIntent);
        }

        /// <summary>
        /// A user waypoint shows its ID rather than a label, and gets no elevation, category,
        /// weather or notes rows.
        /// </summary>
        private List<Element> UserWaypointInfo(UserWaypoint feature)
        {
            Title = feature.Name;

            double sunriseTime, sunsetTime;
            SunriseSunsetModel.CalculateSunriseSunset(feature.Lon, feature.Lat, out sunriseTime, out sunsetTime);
            
            List<Element> elements = new List<Element>
            {
                new StringElement("ID", feature.ID),
                new StringElement("Type", Utils.NavaidTypeDescription(feature.LayerType)),
                new StringElement("Frequency", feature.Frequency),
                new StringElement("Latitude", Utils.GenerateLatLonString(feature.Lat, Utils.LatLon.Latitude)),
                new StringElement("Longitude", Utils.GenerateLatLonString(feature.Lon, Utils.LatLon.Longitude)),
                new StringElement("Magnetic Variation", Utils.FormatMagneticVariation(feature.Lon, feature.Lat)),
                new StringElement("Sunrise", EasyCore.Convert.DecimalHoursToHoursMinutesString(sunriseTime, ":") + " UTC"),
                new StringElement("Sunset", EasyCore.Convert.DecimalHoursToHoursMinutesString(sunsetTime, ":") + " UTC"),
            };

            return elements;
        }

        private List<Element> ForecastDataInfo(ForecastDataFeature feature)
        {
            // A forecast point has no name, so the screen uses a fixed title.
            Title = "Weather Forecast Data";

            List<Element> elements = new List<Element>
            {
                new StringElement("Level", $"FL{feature.FlightLevel:D3}"),
                new StringElement("Wind Speed", feature.ForecastDataPoint.WindSpeed.ToString() + "kts"),
                new StringElement("Wind Direction", feature.ForecastDataPoint.WindDirection.ToString() + "°"),
                new StringElement("Temperature", feature.ForecastDataPoint.Temperature.ToString() + "°C"),
                new StringElement("Cloud Cover", feature.ForecastDataPoint.CloudCover.ToString() + "%"),
                new StringElement("Relative Humidity", feature.ForecastDataPoint.RelativeHumidity.ToString() + "%"),
                new StringElement("Dew Point", feature.ForecastDataPoint.DewPoint.ToString() + "°C")
            };

            return elements;
        }

        private List<Element> ADSBTrafficDataInfo(ADSBTrafficFeature feature)
        {
            Title = "ADS-B Traffic Data";
           
            ADSBTrafficReport report = feature.TrafficReport;
            
            List<Element> elements = new List<Element>
            {
                new StringElement("Call Sign", report.CallSign),
                new StringElement("Altitude (ft)", $"{report.Altitude}"),
                new StringElement("Vertical Speed (fpm)", $"{report.VerticalSpeed}"),
                new StringElement("Ground Speed (kt)", $"{report.GroundSpeed}"),
                new StringElement("Ground Track",  $"{(int)report.Track:D3}°")
            };

            return elements;
        }
    }
}
