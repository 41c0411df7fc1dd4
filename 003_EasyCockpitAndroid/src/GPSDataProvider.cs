/*
 * Supplies position, altitude, ground speed and track from the Android GPS provider through one
 * shared instance. Instance() creates it, Init registers it with the LocationManager, and each
 * location fix then overwrites the cached values that the interface properties return. Until the
 * first fix, readers get the built-in coordinates, zero altitude, speed and track, a minimum
 * signal time and a horizontal accuracy of 500.
 */
using System;
using Android.Content;
using Android.Locations;
using Android.OS;
using EasyCore;
using EasyCore.Geography;
using Java.Lang;

namespace EasyCockpitAndroid
{
    public class GPSDataProvider : Java.Lang.Object, IGPSDataProvider, ILocationListener
    {
        private GPSDataProvider()
        {
            MostRecentSignalTime = DateTime.MinValue;
            MostRecentSignalHorizontalAccuracy = 500;
        }

        /// <summary>
        /// A zero argument keeps the built-in coordinate, so Init(context, 0, 10) keeps the default
        /// longitude and sets latitude to 10. Updates are requested with zero minimum time and
        /// distance, so every GPS fix is delivered. HardwareAvailable starts from the provider's
        /// enabled state at this point.
        /// </summary>
        public void Init(Context context, double lonDefault = 0, double latDefault=0)
        {
            if (lonDefault != 0)
                _lon = lonDefault;
            if (latDefault != 0)
                _lat = latDefault;

            _locationManager = context.GetSystemService(Context.LocationService) as LocationManager;
            if (_locationManager != null)
            {
                _locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 0, 0f, this);
                _providerEnabled = _locationManager.IsProviderEnabled(LocationManager.GpsProvider);
            }
        }

        /// <summary>
        /// Creates the instance lazily on first call. Init is a separate step that registers the
        /// instance for updates.
        /// </summary>
        public static GPSDataProvider Instance()
        {
            if (_instance == null)
            {
                _instance = new GPSDataProvider();
            }

            return _instance;
        }

        #region IGPSDataProvider interface
        public virtual GeoPoint Position
        {
            get
            {
                // Builds a new GeoPoint from the cached longitude and latitude on each read.
                return new GeoPoint(_lon, _lat);
            }
        }

        public virtual double Altitude
        {
            get
            {
                return _altitude;
            }
        }

        public virtual double GroundSpeed
        {
            get
            {
                return _speed;
            }
        }

        public virtual double TrueTrack
        {
            get
            {
                return _track;
            }
        }
        #endregion

        #region IMotionDataProvider interface

        public bool HardwareAvailable
        {
            get
            {
                return _providerEnabled;
            }
        }
        #endregion

        #region ILocationListener interface

        public void OnLocationChanged(Location? location)
        {
            if (location != null)
            {
                _lon = location.Longitude;
                _lat = location.Latitude;
                _altitude = location.Altitude;
                _speed = location.Speed;
                // Bearing is taken only above 1 m/s, the unit Android uses for Speed. At lower
                // speeds TrueTrack keeps the track from the last faster fix.
                if (_speed > 1)
                    _track = location.Bearing;

                if (Settings.GetInstance().ApplyGeoidCorrection)
                {
                    // Android reports altitude above the WGS84 ellipsoid. Subtracting the EGM96
                    // geoid height gives height above the geoid instead.
                    _altitude -= EGM96Geoid.GeoidHeight(_lon, _lat);
                }

                // Stores the fix's local receive time and its accuracy radius in meters, replacing
                // the initial values.
                MostRecentSignalTime = DateTime.Now;
                MostRecentSignalHorizontalAccuracy = location.Accuracy;
            }
        }

        public void OnProviderDisabled(string provider)
        {
            // Only the GPS provider changes HardwareAvailable, and other providers are ignored.
            if (provider == LocationManager.GpsProvider)
            {
                _providerEnabled = false;
            }
        }

        public void OnProviderEnabled(string provider)
        {
            if (provider == LocationManager.GpsProvider)
            {
                _providerEnabled = true;
            }
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
        }

        public DateTime MostRecentSignalTime { get; set; }

        public double MostRecentSignalHorizontalAccuracy { get; set; }

        #endregion

        private LocationManager? _locationManager;

        private double _lon = 18.6087;
        private double _lat = -33.9873;
        private double _altitude;
        private double _speed;
        private double _track;
        private bool _providerEnabled = false;
        protected static GPSDataProvider? _instance;
    }
}
