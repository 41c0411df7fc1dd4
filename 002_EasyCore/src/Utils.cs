/*
 * Collects static helpers for display formatting of time spans, coordinates, airspace altitudes
 * and dates, distances, bearings and magnetic variation. It also parses numbers and free-form
 * latitude/longitude text, and deletes stored flight-track and weather files. Several formatters
 * read user preferences from the Settings singleton, and the weather cleanup clears Settings
 * entries that name a deleted file.
 */
using System;
using System.Collections.Generic;
using EasyCore.Geography;


namespace EasyCore
{
    public class Utils
    {
        /// <summary>
        /// Returns the current UTC time plus the interval, padded by half the display unit so that
        /// a later truncating display rounds to the nearest unit: 30 minutes for Hours, 30 seconds
        /// for HoursMinutes, and nothing for HoursMinutesSeconds.
        /// </summary>
        public static DateTime CalculateETA(double timelapseInSeconds, TimeResolution timeResolution)
        {
            DateTime result = DateTime.UtcNow;

            switch (timeResolution) {
              case Utils.TimeResolution.Hours:
                timelapseInSeconds += 30 * 60;
                break;
              case Utils.TimeResolution.HoursMinutes:
                timelapseInSeconds += 30;
                break;
            }
            result = result.AddSeconds(timelapseInSeconds);

            return result;
        }

        /// <summary>
        /// Each case splits the interval by truncation, so the optional half-unit padding turns
        /// truncation into rounding; seconds are never padded. For HoursMinutes, 3629 s becomes
        /// 3659 s, giving 1 hour and (60.98 - 60) = 0 minutes, so "01:00". Without rounding, 3599 s
        /// gives "00:59".
        /// </summary>
        public static string FormatTimeInterval(double timelapseInSeconds, TimeResolution timeResolution, bool round=true)
        {
            switch (timeResolution)
            {
                case TimeResolution.Hours:
                  if (round)
                    timelapseInSeconds += 30 * 60;

                  int lHours = (int)(timelapseInSeconds / 3600);

                  return $"{lHours:D2}";

                case TimeResolution.HoursMinutes:
                  if(round)
                    timelapseInSeconds += 30;

                  int lHoursHM = (int)(timelapseInSeconds / 3600);
                  int lMinutes = (int)((timelapseInSeconds / 60) - (lHoursHM * 60));

                  return $"{lHoursHM:D2}:{lMinutes:D2}";

                case TimeResolution.HoursMinutesSeconds:
                  int lHoursHMS = (int)(timelapseInSeconds / 3600);
                  int lMinutesHMS = (int)((timelapseInSeconds / 60) - (lHoursHMS * 60));
                  // Example: 3725 s gives 1 hour, 2 minutes and 3725 - 120 - 3600 = 5 seconds, so
                  // "01:02:05".
                  int lSeconds = (int)(timelapseInSeconds - (lMinutesHMS * 60) - (lHoursHMS * 3600));

                  return $"{lHoursHMS:D2}:{lMinutesHMS:D2}:{lSeconds:D2}";

                default:
                    return "";
            }
        }

        public enum LatLon
        {
            Longitude,
            Latitude
        }

        public enum TimeResolution
        {
            Hours,
            HoursMinutes,
            HoursMinutesSeconds
        }

        /// <summary>
        /// Picks the hemisphere letter from the sign and the format from the user's LatLonUnits
        /// setting. Longitude pads degrees to three digits and latitude to two. Zero longitude
        /// shows as E and zero latitude as S, because only the latitude branch uses a strict
        /// greater-than test.
        /// </summary>
        public static string GenerateLatLonString(double latlon, LatLon latlonType)
        {
            char quadrant = ' ';
            string stringFormat = "{0} {1:D3}° {2:D2}\' {3:D2}\"";
            string stringFormatMin = "{0} {1:D3}° {2:F2}\'";
            string stringFormatDec = "{0} {1:000.0000}°";
            string dmsPresentation = "{0} {1:D3}° {2:D2}\' {3:F2}\"";

            if (latlonType == LatLon.Longitude)
            {
                if (latlon < 0)
                    quadrant = 'W';
                else
                    quadrant = 'E';
            }
            else if (latlonType == LatLon.Latitude)
            {
                if (latlon > 0)
                    quadrant = 'N';
                else
                    quadrant = 'S';

                stringFormat = "{0} {1:D2}° {2:D2}\' {3:D2}\"";
                stringFormatMin = "{0} {1:D2}° {2:F2}\'";
                stringFormatDec = "{0} {1:00.0000}°";
                dmsPresentation = "{0} {1:D2}° {2:D2}\' {3:F2}\"";
            }

            double dAbsoluteLatLon = Math.Abs(latlon);
            int iDeg;
            int iMin;
            double dSec;
            Convert.DegreesToDegreesMinutesSeconds(dAbsoluteLatLon, out iDeg, out iMin, out dSec);

            // Decimal minutes for the fallback format: 36 minutes and 30 seconds give 36.50. iSecs
            // truncates the seconds for dms, while dmspts keeps two decimals.
            double dMins = iMin + dSec / 60;
            int iSecs = (int) dSec;
            if (Settings.GetInstance().UserLatLonUnits ==
                 Settings.LatLonUnits.dms)
                {
                    return string.Format(stringFormat, quadrant, iDeg, iMin, iSecs);
                }
            else if (Settings.GetInstance().UserLatLonUnits ==
                    Settings.LatLonUnits.dptd)
                {
                    return string.Format(stringFormatDec, quadrant, dAbsoluteLatLon);
                }
            else if (Settings.GetInstance().UserLatLonUnits ==
                    Settings.LatLonUnits.dmspts)
                {
                    return string.Format(dmsPresentation, quadrant, iDeg, iMin, dSec);
                }
            else
            {
                return string.Format(stringFormatMin, quadrant, iDeg, dMins);
            }


        }

        /// <summary>
        /// Values below 500 are read as flight levels, so 45 gives "FL045", and values from 500 up
        /// are read as feet; 0 shows as GND. A feet value is rounded down to a multiple of 10. If
        /// that drops anything, as when 1505 becomes 1500, the result is "1500FT AGL", while an
        /// exact multiple such as 2500 prints as "2500FT".
        /// </summary>
        public static string FormatAirspaceAltitude(double alt)
        {
            if (alt == 0)
                return "GND";
            else if (alt < 500)
                return String.Format("FL{0:D3}", (int) alt);
            else
            {
                var roundedDown = (uint)(alt / 10) * 10;
                var remainder = alt - roundedDown;
                if (remainder > 0)
                    return String.Format("{0}FT AGL", roundedDown);
                else
                    return String.Format("{0}FT", (uint)alt);
            }
        }

        /// <summary>
        /// The value is an OLE Automation date; the result is year/month/day with no zero padding.
        /// </summary>
        public static string FormatAirspaceDate(double date)
        {
            DateTime dt = System.DateTime.FromOADate(date);
            return String.Format("{0}/{1}/{2}", dt.Year, dt.Month, dt.Day);
        }

        public static string NavaidTypeDescription(LayerType type)
        {
            switch(type)
            {
                // Placemark layers
                case LayerType.AirfieldRegistered:
                    return "Licensed Airfield";
                case LayerType.AirfieldUnregistered:
                    return "Airfield";
                case LayerType.AirfieldMicrolight:
                    return "Microlight Airfield";
                case LayerType.AirfieldHelipad:
                    return "Helipad";
                case LayerType.NDB:
                    return "NDB";
                case LayerType.VORDME:
                    return "VOR/DME";
                case LayerType.VOR:
                    return "VOR";
                case LayerType.UserWaypoints:
                    return "User Waypoint";
                  default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// The model is given latitude first, as float, at altitude 0. The magnitude is rounded to
        /// a whole degree and a negative value is labelled W, so -2.6 gives "3° W"; zero is
        /// labelled E.
        /// </summary>
        public static string FormatMagneticVariation(Double lon, double lat)
        {
            var variation = MagneticVariationModel.CalculateMagneticVariation((float)lat, (float)lon, 0.0f);
            return String.Format("{0}° {1}", (int)(Math.Abs(variation) + 0.5), variation < 0 ? "W" : "E");
        }

        /// <summary>
        /// The out parameter receives the great-circle distance before unit conversion. The
        /// returned string shows that distance in the user's distance unit with one decimal.
        /// </summary>
        public static string FormatDistance(GeoPoint pos1, GeoPoint pos2, out double distance)
        {
            Settings settings = Settings.GetInstance();

            distance = AviationForumla.GreatCircleDistance(pos1, pos2);
            double fUnitDistance = Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, distance);
            string userUnitDescription = settings.DistanceUnitDescription(settings.UserDistanceUnits, true);
            return String.Format("{0:F1} {1}", fUnitDistance, userUnitDescription);
        }

        /// <summary>
        /// Turns the true rhumb-line course into a magnetic one by subtracting the variation, then
        /// rounds to whole degrees. A resulting course of 359.6 prints as "360°", not "000°".
        /// </summary>
        public static string FormatBearing(GeoPoint pos1, GeoPoint pos2, double magneticVariation)
        {
            double fCourse = AviationForumla.RhumbLineTrueCourse(pos1, pos2);
            fCourse = GeomUtils.AngularAddition(fCourse, -magneticVariation);
            return String.Format("{0:D3}°", (int)(fCourse + 0.5));
        }

        /// <summary>
        /// Cuts the string at maxLength, drops trailing whitespace and adds "...", so the result
        /// can be up to three characters longer than maxLength: ("Cape Town International", 9)
        /// gives "Cape Town...".
        /// </summary>
        public static string EllipseString(string value, int maxLength)
        {
            if (value.Length > maxLength)
            {
                return value.Substring(0, maxLength).TrimEnd() + "...";
            }

            return value;
        }

        public static string RunwayDirectionInfo(int runwayDirection)
        {
            // The reciprocal runway is 18 on, wrapping past 36, so 27 gives 27/09.
            return String.Format("{0:D2}/{1:D2}", runwayDirection, (runwayDirection + 17) % 36 + 1);
        }

        public static void CleanupRecordedTrackKMLFiles()
        {
            // Deletes every recorded track KML file unconditionally; age is not checked.
            foreach(var filePath in LocalFileStore.Instance().EnumerateMatchingFiles("*.kml", "FlightTracks", true))
            {
                System.IO.FileInfo file = new System.IO.FileInfo(filePath);
                file.Delete();
            }
        }


        // Deletes old Easy Weather files
        public static void CleanupEasyWeatherFiles()
        {
            // Time is in hours based
            double forecastMaxAgeInHours = 6;
            // Ages are in hours; radar and satellite files expire soonest and .aspx files last
            // longest.
            double radarAndSatelliteMaxAgeInHours = 1.5;
            double metarAndTafMaxAgeInHours = 10;

            CleanupEasyWeatherFiles("*.fore", forecastMaxAgeInHours);
            CleanupEasyWeatherFiles("*.gsat", radarAndSatelliteMaxAgeInHours);
            CleanupEasyWeatherFiles("*.grad", radarAndSatelliteMaxAgeInHours);
            CleanupEasyWeatherFiles("*.aspx", metarAndTafMaxAgeInHours);
      }

        /// <summary>
        /// Age is measured from each file's creation time in local time. A file older than maxAge
        /// hours is deleted, and any forecast, radar or satellite setting naming it is cleared.
        /// </summary>
        private static void CleanupEasyWeatherFiles(string pattern, double maxAge)
        {
            foreach(var matchingFile in LocalFileStore.Instance().EnumerateMatchingFiles(pattern, "EasyWeather", true))
            {
                System.IO.FileInfo file = new System.IO.FileInfo(matchingFile);
                if(System.DateTime.Now.Subtract(file.CreationTime).TotalHours > maxAge)
                {
                    file.Delete();
                    RemoveCurrentEasyWeatherFile(file.Name);
                }
            }
        }

        /// <summary>
        /// Matching uses the bare file name from FileInfo.Name, so a setting only matches if it
        /// holds a name with no directory part.
        /// </summary>
        private static void RemoveCurrentEasyWeatherFile(string file)
        {
            Settings settings = Settings.GetInstance();
            if (settings.CurrentForecastFile != null && settings.CurrentForecastFile == file)
                settings.CurrentForecastFile = null;
            if (settings.CurrentRadarFile != null && settings.CurrentRadarFile == file)
                settings.CurrentRadarFile = null;
            if (settings.CurrentSatelliteFile != null && settings.CurrentSatelliteFile == file)
                settings.CurrentSatelliteFile = null;
        }


        /// <summary>
        /// Turns the last comma into a dot, so "12,5" parses as 12.5 with the invariant culture.
        /// Only the last comma changes, so "1,234,5" becomes "1,234.5", and the earlier comma is
        /// read as a thousands separator, giving 1234.5. If parsing still fails, the current
        /// culture is tried, and 0 is returned when nothing parses.
        /// </summary>
        public static double DoubleParse(string number)
        {
            try
            {
                var i = number.LastIndexOf(",");
                if (i != -1)
                {
                    var x = number.ToCharArray();
                    x[i] = '.';
                    number = new string(x);
                }           
                return Double.Parse(number, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            }
            catch (System.FormatException)
            {
                double d = 0.0;
                double.TryParse(number, out d);
                return d;
            }
        }


        /// <summary>
        /// Accepts forms such as "33 58 S 18 36 E", "-33.98, 18.6" or "-33,98 18,60" after removing
        /// the degree, minute and second symbols. It returns null unless the text ends up split by
        /// exactly one separating comma into two parts.
        /// </summary>
        public static GeoPoint? ParseLatLonString(string freeFormEntry)
        {
            /// First remove unwanted chars, e.g. ° ′ ″ and reduce space to single space
            string latLonString = freeFormEntry.Replace("′", " ");
            latLonString = latLonString.Replace("″", " ");
            latLonString = latLonString.Replace("°", " ");
            latLonString = System.Text.RegularExpressions.Regex.Replace(latLonString, @"\s{2,}", " ");
            latLonString = latLonString.Trim();

            List<int> List_Commas = new List<int>();
            List<int> List_Spaces = new List<int>();

            // Find the locations of the seperators
            for (int i = 0; i < latLonString.Length; i++)
            {
                if (latLonString[i] == ',') List_Commas.Add(i);
                if (latLonString[i] == ' ') List_Spaces.Add(i);
            }

            // Two Comma's are probably wrong, replace at Space seperator
            if (List_Commas.Count % 2 == 0)
            {
                // An even comma count, zero included, means no separating comma was typed, so the
                // middle one of an odd number of spaces becomes the separator: "33 58 S 18 36 E"
                // has five spaces, and the third, after S, turns into the comma.
                if (List_Spaces.Count % 2 == 1)
                {
                    int newIndex = List_Spaces[List_Spaces.Count / 2];

                    latLonString = ReplaceAt(latLonString, newIndex, ',');
                    List_Spaces.RemoveAt(List_Spaces.Count / 2);
                    List_Commas.Add(newIndex);
                    List_Commas.Sort();
                }
                else
                {
                    //This does not work, Bad input
                    return null;
                }
            }


            // Still too many commas, Bad input
            if (List_Commas.Count > 3)
            {
                return null;

            }



            // Exactly 3 commas?  Probably a decimal,  The outer two need to change to a DOT
            if (List_Commas.Count == 3)
            {
                // Three commas are read as two decimal commas around a separator, so the first and
                // last become dots: "-33,98,18,60" becomes "-33.98,18.60". After RemoveAt(0),
                // index 1 holds what was the third comma.
                latLonString = ReplaceAt(latLonString, List_Commas[0], '.');
                List_Commas.RemoveAt(0);


                latLonString = ReplaceAt(latLonString, List_Commas[1], '.');
                List_Commas.RemoveAt(1);

            }

            // First seperator to the Lat,  (First Item) and second seperator to the Long
            string[] words = latLonString.Split(',');

            if (words == null || words.Length != 2)
            {

                // Something wrong here Bad input 
                return null;
            }

            double lat, lon;
            lat = lon = 0;

            for (int j = 0; j < 2; j++)
            {
                double latlonitem = 0.0;

                string deg_dec = words[j];
                string direction = "";


                // Check for quadrants on N/S and W/E
                string[] quaddrant = { "S", "s", "N", "n", "W", "w", "E", "e" };
                // Only the first letter found, checked in the order S, N, W, E, is used, and every
                // occurrence of that letter is removed from the part.
                foreach (string c in quaddrant)
                {
                    if (deg_dec.IndexOf(c) != -1)
                    {
                        deg_dec = deg_dec.Replace(c, "");
                        direction = c;
                        break;
                    }
                }

                // Trim of the spaces
                deg_dec = deg_dec.Trim();

                // Next split deg , min , dec
                string[] deg_minutes = deg_dec.Split(' ');

                //Assume value is Positive
                int sign = 1;
                // Up to three space-separated fields are degrees, minutes and seconds, combined as
                // d + m/60 + s/3600, so "33 58 30" gives 33.975. Further fields are ignored, and
                // any unparsable field, including an empty part, returns null.
                for (int k = 0; k < Math.Min(3, deg_minutes.Length); k++)
                {
                    double temp = 0.0;

                    // Convert the element to double, but first check if Degree is negative
                    if (double.TryParse(deg_minutes[k], System.Globalization.NumberStyles.Float , System.Globalization.CultureInfo.InvariantCulture.NumberFormat , out temp))
                    {
                        // Only the degrees field carries the sign, which then applies to the whole
                        // value, so "-33 30" is -33.5, not -32.5.
                        if (k == 0 &&  temp < 0)
                          sign = -1;
                        
                        temp = Math.Abs(temp);
                        latlonitem += ((k == 0) ? temp : (temp / Math.Pow(60, k)));
                    }
                    else
                    {
                        // Should not have non parsable values here
                        return null;
                    }
                }

                // Adjust if there was a negative value for DEG
                latlonitem *=  sign;


                // We have a Decimal here
                // Set the Lat/Lon Item
                
                if (direction.Equals(""))
                {
                    // Without a letter, position decides: the first part is latitude and the
                    // second is longitude.
                    if (j == 0)
                        lat = latlonitem;
                    else
                        lon = latlonitem;
                }
                else
                    switch (direction)
                    {
                        // With a letter, the letter picks the axis whatever the order, so "18 36
                        // E, 33 58 S" still fills both; S and W negate the value.
                        case "S":
                        case "s":
                            lat = -latlonitem;
                            break;

                        case "N":
                        case "n":
                            lat = latlonitem;
                            break;

                        case "W":
                        case "w":
                            lon = -latlonitem;
                            break;

                        case "E":
                        case "e":
                            lon = latlonitem;
                            break;
                    }

            }


            // Finally return something.
            return new GeoPoint(lon, lat);
        }

        // Replace char at a given index
        public static string ReplaceAt(string input, int index, char newChar)
        {
            char[] charArray = input.ToCharArray();
            charArray[index] = newChar;
            return new string(charArray);
        }

        public static String RetrieveWebcamUrl(DBFeature dbFeature)
        {
                // Lazy load the DB fields
                if (dbFeature.Notes == null)
                    dbFeature.LoadAllDBFields();
                
                // The notes field may have no http, first fix the http:// , https:// first,
                string webcamurl = dbFeature.Notes.Replace("http //", "http://").Replace("https //", "https://").Split(" ")[0];

                // Some webcams just start without the http, e.g. 'sroan.id.au/wxcam'
                if (webcamurl.IndexOf("http") != 0)
                      webcamurl = "http://" + webcamurl;
                    
                return webcamurl;
                

            }
        }
    }
