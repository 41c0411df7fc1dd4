using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EasyCore;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// While the auto download period set in Settings runs, fetches the EasyWeather file list at
    /// once and then every ten minutes, downloads the newest radar and the newest satellite image
    /// when they are not already in the EasyWeather folder, and makes them the current ones.
    /// </summary>
    public class RadarSatelliteBackgroundDownloader
    {
        private const string WeatherServiceURL = "https://easyweather.zenlalin.co.za/EasyWeather/";
        private static readonly TimeSpan CheckPeriod = TimeSpan.FromMinutes(10);

        private Timer _timer;
        private SynchronizationContext _uiContext;
        private int _busy;

        /// <summary>
        /// Starts the periodic check and returns; a second call does nothing. The current files are
        /// set on the thread that called Run when it has a synchronization context (the UI
        /// thread), otherwise on the worker.
        /// </summary>
        public void Run()
        {
            if (_timer != null)
            {
                return;
            }

            _uiContext = SynchronizationContext.Current;
            _timer = new Timer(state => Check(), null, TimeSpan.Zero, CheckPeriod);
        }

        private void Check()
        {
            // A check still running when the timer fires again is left to finish.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
            {
                return;
            }

            try
            {
                if (Settings.GetInstance().AutoDownloadRadarSatelliteExpiryDate > DateTime.Now)
                {
                    DownloadNewestFiles().Wait();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Radar/satellite download failed: " + e.Message);
            }
            finally
            {
                _busy = 0;
            }
        }

        private async Task DownloadNewestFiles()
        {
            using (var httpClient = new HttpClient())
            {
                // The list has the same form the EasyWeather download screen reads: names separated
                // by ';', radar images as .radar and satellite images as .sat.
                string list = await httpClient.GetStringAsync(WeatherServiceURL + "WeatherDataFilesList.aspx?EPID=" + Settings.GetInstance().ProgramID);
                string[] files = list.Split(';');

                string radarFile = await DownloadNewest(httpClient, files, ".radar", ".grad");
                string satelliteFile = await DownloadNewest(httpClient, files, ".sat", ".gsat");

                SendOrPostCallback setCurrentFiles = state =>
                {
                    Settings settings = Settings.GetInstance();
                    if (radarFile != null)
                    {
                        settings.CurrentRadarFile = radarFile;
                    }
                    if (satelliteFile != null)
                    {
                        settings.CurrentSatelliteFile = satelliteFile;
                    }
                };

                if (_uiContext != null)
                {
                    _uiContext.Post(setCurrentFiles, null);
                }
                else
                {
                    setCurrentFiles(null);
                }
            }
        }

        /// <summary>
        /// Returns the local name of the newest listed file with the given extension, which is
        /// fetched and kept under the local extension (as the download screen does, 1230.radar in
        /// the list is fetched and saved as 1230.grad), or null when none is listed.
        /// </summary>
        private static async Task<string> DownloadNewest(HttpClient httpClient, string[] files, string listExtension, string localExtension)
        {
            DateTime utcNow = DateTime.UtcNow;
            string newest = files
                .Where(file => file.EndsWith(listExtension, StringComparison.Ordinal) && file.Length > listExtension.Length && Path.GetFileName(file) == file)
                .OrderBy(file => MinutesOld(file, utcNow))
                .FirstOrDefault();
            if (newest == null)
            {
                return null;
            }

            string localName = newest.Substring(0, newest.Length - listExtension.Length) + localExtension;
            LocalFileStore fileStore = LocalFileStore.Instance();
            if (!fileStore.FileExists("EasyWeather/" + localName))
            {
                byte[] data = await httpClient.GetByteArrayAsync(WeatherServiceURL + localName);
                File.WriteAllBytes(fileStore.FilePath("EasyWeather/" + localName), data);
            }

            return localName;
        }

        /// <summary>
        /// Image names start with their UTC time as HHMM (the map label shows those four figures),
        /// so the age is the time since then, counted back across midnight: at 00:10, 0000 is 10
        /// minutes old and 2350 is 20. Names not starting with a time come last.
        /// </summary>
        private static int MinutesOld(string file, DateTime utcNow)
        {
            if (file.Length < 4 || !int.TryParse(file.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int hhmm))
            {
                return int.MaxValue;
            }

            int minutesOfDay = (hhmm / 100) * 60 + (hhmm % 100);
            int nowMinutesOfDay = utcNow.Hour * 60 + utcNow.Minute;
            return ((nowMinutesOfDay - minutesOfDay) % 1440 + 1440) % 1440;
        }
    }
}
