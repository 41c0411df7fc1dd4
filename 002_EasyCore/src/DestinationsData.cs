/*
 * Keeps one shared list of fly-in destinations, refreshed by a background web request built from
 * the current aircraft position and the destination settings. The JSON reply becomes DestDataType
 * features, measured from the position at request time and sorted nearest first.
 * GetDestinationDetails turns one of them into an HTML fragment for display.
 */
using EasyCore.Geography;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace EasyCore
{
    /// <summary>
    /// Fly-in destinations around the aircraft, retrieved from the EasyCockpit service for the
    /// destinations range and amenity filter in the settings, nearest first.
    /// </summary>
    public class DestinationsData
    {
        public const string ServiceURL = "https://easyweather.zenlalin.co.za/EasyCockpit/";

        public class DestDataType : BasicFeature
        {
            public DestDataType(string name, double lon, double lat, double distance, string details)
                : base(name, lon, lat, LayerType.Destinations, name)
            {
                DestName = name;
                Distance = distance;
                Details = details;
            }

            public string DestName { get; private set; }
            /// <summary>
            /// Distance from the aircraft when retrieved, in nautical miles.
            /// </summary>
            public double Distance { get; private set; }
            public string Details { get; private set; }
        }

        /// <summary>
        /// Created on the first call to Instance and kept for the life of the process.
        /// </summary>
        private static DestinationsData _instance;
        private List<DestDataType> _destinations = new List<DestDataType>();

        public static DestinationsData Instance()
        {
            if (_instance == null)
            {
                _instance = new DestinationsData();
            }
            return _instance;
        }

        public IEnumerable<DestDataType> DestinationsList
        {
            get { return _destinations; }
        }

        public void ClearDestinations()
        {
            // A new list replaces the old one rather than emptying it, so a caller still
            // enumerating DestinationsList keeps its old items.
            _destinations = new List<DestDataType>();
        }

        public string GetDestinationDetails(DestDataType destination, Func<string, string> linkFormatter)
        {
            // Distance is shown with one decimal, so 12.345 becomes 12.3 nm; the HTML goes through
            // linkFormatter before it is returned.
            return linkFormatter(string.Format(CultureInfo.InvariantCulture, "<h3>{0}</h3><p>{1:F1} nm</p>{2}", destination.DestName, destination.Distance, destination.Details));
        }

        /// <summary>
        /// Retrieves the destinations in the background; onDone gets their number and an empty
        /// text, or -1 and the error.
        /// </summary>
        public void GetDestinationsData(string programId, string deviceId, Action<int, string> onDone)
        {
            Settings settings = Settings.GetInstance();
            GeoPoint position = MotionData.Instance().Position;
            // Invariant culture keeps a point as the decimal mark in lat and lon, which carry five
            // decimals.
            string url = string.Format(CultureInfo.InvariantCulture, "{0}Destinations.aspx?EPID={1}&DeviceID={2}&Lat={3:F5}&Lon={4:F5}&Range={5}&Filter={6}",
                ServiceURL, Uri.EscapeDataString(programId), Uri.EscapeDataString(deviceId), position.Lat, position.Lon, settings.DestinationsRange, settings.DestinationsFilter);

            // The method returns at once; onDone runs later on a thread-pool thread, not on the
            // caller's thread.
            Task.Run(async () =>
            {
                try
                {
                    using (var client = new HttpClient())
                    {
                        JArray items = JArray.Parse(await client.GetStringAsync(url));
                        // The list is built in full before it replaces _destinations, so readers
                        // see either the old list or the new one, never a half-filled one. On any
                        // failure the old list stays.
                        _destinations = items.Select(item =>
                        {
                            double lat = (double)item["Lat"], lon = (double)item["Lon"];
                            // Distances are taken from the position captured when the request was
                            // built, not from where the aircraft is when the reply arrives.
                            double distance = Convert.MetersToNauticalMiles(AviationForumla.GreatCircleDistance(position, new GeoPoint(lon, lat)));
                            return new DestDataType((string)item["Name"], lon, lat, distance, (string)item["Details"]);
                        }).OrderBy(d => d.Distance).ToList();
                    }
                    onDone(_destinations.Count, "");
                }
                catch (Exception e)
                {
                    onDone(-1, e.Message);
                }
            });
        }
    }
}
