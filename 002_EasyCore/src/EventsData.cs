using EasyCore.Geography;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace EasyCore
{
    /// <summary>
    /// Retrieves, in the background, the aviation events within the events range of the aircraft
    /// that take place before the end date, from the EasyCockpit service.
    /// </summary>
    public class EventsData
    {
        /// <summary>
        /// The events list: onDone gets their number and the events as HTML (links formatted by
        /// linkFormatter), or -1 and the error.
        /// </summary>
        public EventsData(string programId, string deviceId, DateTime endDate, Func<string, string> linkFormatter, Action<int, string> onDone)
        {
            Retrieve(programId, deviceId, endDate, null, (events, position) =>
            {
                var html = new StringBuilder();
                foreach (JToken item in events)
                {
                    double distance = Convert.MetersToNauticalMiles(AviationForumla.GreatCircleDistance(position, new GeoPoint((double)item["Lon"], (double)item["Lat"])));
                    html.AppendFormat(CultureInfo.InvariantCulture, "<h3>{0}</h3><p>{1} - {2}, {3:F0} nm</p>{4}",
                        item["Name"], item["StartDate"], item["EndDate"], distance, item["Details"]);
                }
                onDone(events.Count, linkFormatter(html.ToString()));
            }, onDone);
        }

        /// <summary>
        /// The check for news: onDone gets the number of events added or changed since the last
        /// check, or -1 and the error.
        /// </summary>
        public EventsData(string programId, string deviceId, DateTime endDate, DateTime lastCheckDate, Action<int, string> onDone)
        {
            Retrieve(programId, deviceId, endDate, lastCheckDate, (events, position) => onDone(events.Count, ""), onDone);
        }

        private void Retrieve(string programId, string deviceId, DateTime endDate, DateTime? updatedSince, Action<JArray, GeoPoint> onEvents, Action<int, string> onDone)
        {
            GeoPoint position = MotionData.Instance().Position;
            string url = string.Format(CultureInfo.InvariantCulture, "{0}Events.aspx?EPID={1}&DeviceID={2}&Lat={3:F5}&Lon={4:F5}&Range={5}&EndDate={6:yyyy-MM-dd}",
                DestinationsData.ServiceURL, Uri.EscapeDataString(programId), Uri.EscapeDataString(deviceId), position.Lat, position.Lon, Settings.GetInstance().EventsRange, endDate);
            if (updatedSince.HasValue)
            {
                url += string.Format(CultureInfo.InvariantCulture, "&UpdatedSince={0:yyyy-MM-dd}", updatedSince.Value);
            }

            Task.Run(async () =>
            {
                JArray events;
                try
                {
                    using (var client = new HttpClient())
                    {
                        events = JArray.Parse(await client.GetStringAsync(url));
                    }
                }
                catch (Exception e)
                {
                    onDone(-1, e.Message);
                    return;
                }
                onEvents(events, position);
            });
        }
    }
}
