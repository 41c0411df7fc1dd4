/*
 * Presents the EasyWeather settings screen: a weather switch, spinners for the forecast, satellite
 * and radar files found in the local EasyWeather folder, a forecast level spinner and an
 * auto-download period. GetElements builds the elements and hands the file spinners to an
 * EasyWeatherHelper, which fills them from disk and picks a selection. It then fills the level
 * spinner from Settings. When the download dialog returns, the file spinners are refilled, and
 * OnPause writes every choice back to the Settings singleton.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using EasyCore;
using Newtonsoft.Json;

namespace EasyCockpitAndroid
{
    [Activity(Label = "EasyWeather")]
    public class EasyWeatherView : DialogViewController
    {
        /// <summary>
        /// Request code passed to StartActivityForResult and matched again in OnActivityResult to
        /// tell which launched activity has returned.
        /// </summary>
        private enum ActivityRequests
        {
            EasyWeatherDownload = 101,
        }

        private BooleanElement _weather;
        private SpinnerElement _forecastFile;
        private SpinnerElement _forecastLevel;
        private SpinnerElement _satelliteFile;
        private SpinnerElement _radarFile;
        private SpinnerElement _autoDownload;
        private EasyWeatherHelper _easyWeatherHelper;

        private void CreateElements()
        {
            Settings settings = Settings.GetInstance();

            _weather = new BooleanElement("Weather", settings.WeatherEnabled);
            _forecastFile = new SpinnerElement("Forecast Data", new string[] { }, 0, false);
            _forecastLevel = new SpinnerElement("Forecast Level", new string[] { }, 0, false);
            _satelliteFile = new SpinnerElement("Satellite Data", new string[] { }, 0, false);
            _radarFile = new SpinnerElement("Radar Data", new string[] { }, 0, false);
            // The spinner's selected index is itself the stored setting, and GetAutoDownloadPeriod
            // writes it back unchanged.
            _autoDownload = new SpinnerElement("Auto Download", settings.AutoDownloadPeriods(), settings.AutoDownloadRadarSatellitePeriod, false);

            // The helper keeps these exact spinner instances, so it has to be created after them;
            // recreating the elements replaces both.
            _easyWeatherHelper = new EasyWeatherHelper(_forecastFile, _satelliteFile, _radarFile, _autoDownload);
        }

        protected override List<Element> GetElements()
        {
            Settings settings = Settings.GetInstance();
            
            CreateElements();

            List<Element> elements = new List<Element>
            {
                _weather,
                _forecastFile,
                _forecastLevel,
                _satelliteFile,
                _radarFile,
                _autoDownload,
                new CategoryElement(""),
                new StringElement("EasyWeather Downloads", OnEasyWeather)
            };
            
            // Must follow CreateElements so the helper fills the spinners that are in the returned
            // list; the file names saved in Settings drive the first selections.
            _easyWeatherHelper.SyncWeatherFileSelections(false);

            // The level spinner shows the levels as text in the same order, so an index maps
            // straight back to ForecastLevels(); e.g. with levels {10, 20} and a saved level of
            // 20, the spinner reads "10", "20" with index 1 selected.
            int[] levels = settings.ForecastLevels();
            string[] levelTextValues = new string[levels.Length];
            for (int i = 0; i < levelTextValues.Length; i++)
            {
                levelTextValues[i] = levels[i].ToString();
            }

            _forecastLevel.Reload(levelTextValues, Array.IndexOf(levels, settings.CurrentForecastLevel));

            return elements;
        }

        private void OnEasyWeather()
        {
            this.StartActivityForResult(typeof(EasyWeatherDownloadDialog), (int)ActivityRequests.EasyWeatherDownload);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            // The result code is not checked, so the file lists are refreshed however the download
            // dialog closed.
            switch ((ActivityRequests)requestCode)
            {
                case ActivityRequests.EasyWeatherDownload:
                    EasyWeatherDownloadsComplete();
                    break;
            }
        }

        private void EasyWeatherDownloadsComplete()
        {
            // With ignoreSettings true, the saved satellite and radar names become an empty string
            // that matches no file. Those spinners then fall back to the single file or the newest
            // one, while the forecast spinner keeps its saved selection.
            _easyWeatherHelper.SyncWeatherFileSelections(true, true);
        }

        protected override void OnPause()
        {
            // Saved on every pause, before the base class runs, so the current choices persist
            // however the screen is left.
            PersistSettings();
            base.OnPause();
        }

        private void PersistSettings()
        {
            Settings settings = Settings.GetInstance();

            settings.WeatherEnabled = _weather.Value;
            // Maps the spinner index back to a level value; this relies on the spinner holding
            // ForecastLevels() in the same order.
            settings.CurrentForecastLevel = settings.ForecastLevels()[_forecastLevel.SelectionIndex];
            settings.CurrentForecastFile = _easyWeatherHelper.GetEasyWeatherFileSelection(_forecastFile, ".fore");
            settings.CurrentRadarFile = _easyWeatherHelper.GetEasyWeatherFileSelection(_radarFile, ".grad");
            settings.CurrentSatelliteFile = _easyWeatherHelper.GetEasyWeatherFileSelection(_satelliteFile, ".gsat");
            settings.AutoDownloadRadarSatellitePeriod = _easyWeatherHelper.GetAutoDownloadPeriod();
        }
    }

    /// <summary>
    /// Fills file spinners from the EasyWeather folder and converts between spinner selections and
    /// the file names stored in Settings.
    /// </summary>
    public class EasyWeatherHelper
    {
        private SpinnerElement _forecastFile;
        private SpinnerElement _satelliteFile;
        private SpinnerElement _radarFile;
        private SpinnerElement _autoDownload;

        public EasyWeatherHelper(SpinnerElement forecastFile, SpinnerElement satelliteFile, SpinnerElement radarFile, SpinnerElement autoDownload)
        {
            _forecastFile = forecastFile;
            _satelliteFile = satelliteFile;
            _radarFile = radarFile;
            _autoDownload = autoDownload;
        }

        public void SyncWeatherFileSelections(bool refresh, bool ignoreSettings = false)
        {
            Settings settings = Settings.GetInstance();

            _forecastFile.SelectionIndex = PopulateEasyWeatherFiles(_forecastFile, ".fore", settings.CurrentForecastFile);
            _satelliteFile.SelectionIndex = PopulateEasyWeatherFiles(_satelliteFile, ".gsat", ignoreSettings ? "" : settings.CurrentSatelliteFile);
            _radarFile.SelectionIndex = PopulateEasyWeatherFiles(_radarFile, ".grad", ignoreSettings ? "" : settings.CurrentRadarFile);
        }

        /// <summary>
        /// Builds the list "None" followed by each matching file without its extension and reloads
        /// the spinner with it. It returns the entry equal to currentWeatherFile (a full name with
        /// extension, as GetEasyWeatherFileSelection stores it). Failing that, it returns 1 when
        /// exactly one file exists, FindClosestMatchingFile when there are several, and 0 ("None")
        /// when there are none. E.g. files a.grad and b.grad with saved name b.grad give the list
        /// None, a, b, and 2 is returned.
        /// </summary>
        public int PopulateEasyWeatherFiles(
            SpinnerElement spinner,
            string extension,
            string currentWeatherFile)
        {
            int selectIndex = 0;

            List<string> fileList = new List<string>();
            fileList.Add("None");

            int numFound = 0;
            int fileIndex = 1;
            foreach (string file in LocalFileStore.Instance().EnumerateMatchingFiles("*" + extension, "EasyWeather"))
            {
                fileList.Add(file.Replace(extension, ""));
                if (currentWeatherFile != null &&
                    currentWeatherFile == file)
                {
                    selectIndex = fileIndex;
                }
                fileIndex ++;
                numFound ++;
            }
            
            // Reloads with index 0; the caller assigns the returned index afterwards.
            spinner.Reload(fileList.ToArray(), 0);

            if (selectIndex == 0 && numFound > 0)
            {
                if (numFound == 1)
                {
                    selectIndex = 1;
                }
                else
                {
                    selectIndex = FindClosestMatchingFile(extension);
                }
            }

            return selectIndex;
        }

        /// <summary>
        /// Reverses the stripping above: index 0 ("None") gives null, and any other entry gets its
        /// extension back. E.g. "a" with ".grad" gives "a.grad", the form PopulateEasyWeatherFiles
        /// compares against.
        /// </summary>
        public string GetEasyWeatherFileSelection(SpinnerElement spinner, string extension)
        {
            if (spinner.SelectionIndex == 0)
            {
                return null;
            }

            return spinner.SelectionValue + extension;
        }

        /// <summary>
        /// Chooses among several files when none matches the saved name. Forecast files return 0,
        /// so no forecast is picked automatically. Other types return the 1-based position of the
        /// file with the latest creation time, which lines up with the spinner entries after
        /// "None". On equal times the earlier file wins, because the comparison is strict.
        /// </summary>
        private int FindClosestMatchingFile(string extension)
        {
            if (extension == ".fore")
            {
                return 0;
            }

            DateTime newest = DateTime.MinValue;
            int indexOfNewest = 0;

            int index = 1;
            foreach (string file in LocalFileStore.Instance().EnumerateMatchingFiles("*" + extension, "EasyWeather", true))
            {
                FileInfo info = new FileInfo(file);
                if (info.CreationTime > newest)
                {
                    indexOfNewest = index;
                    newest = info.CreationTime;
                }
                
                index++;
            }

            return indexOfNewest;
        }

        public int GetAutoDownloadPeriod()
        {
            return _autoDownload.SelectionIndex;
        }
    }
}
