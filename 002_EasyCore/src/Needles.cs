/*
 * Holds display state for an RMI needle and an OBI radial, each pointing at a waypoint feature.
 * The OBI object caches the waypoint's magnetic declination. Assigning WayPoint marks the cache
 * stale, and the next read of FeatureMagneticDeclination recomputes it from the waypoint's
 * latitude, longitude and height, or sets it to 0 when there is no waypoint.
 */
namespace EasyCore
{
    public class RMINeedleInfo
    {
        public bool Enabled { set; get; }
        public IFeature WayPoint { set; get; }
    }

    public class OBIRadialInfo
    {
        private IFeature _waypoint;
        /// <summary>
        /// Starts false, so a read before WayPoint is ever assigned returns the default 0 without
        /// calling the model.
        /// </summary>
        private bool _magneticDeclinationInvalid = false;
        private double _featureMagneticDeclination;

        public bool Enabled { set; get; }

        /// <summary>
        /// Every assignment marks the cache stale, even when the same waypoint is assigned again.
        /// </summary>
        public IFeature WayPoint { get { return _waypoint; } set { _waypoint = value; _magneticDeclinationInvalid = true; } }

        // calculating the magnetic declination for the waypoint is describing a good CPU load, he use a cached value and only recalculate if really needed.
        public double FeatureMagneticDeclination
        {
            get
            {
                if (_magneticDeclinationInvalid)
                {
                    _featureMagneticDeclination = 0;
                    if (WayPoint != null)
                    {
                        // Coordinates and height are narrowed to float for the model call.
                        _featureMagneticDeclination = MagneticVariationModel.CalculateMagneticVariation(
                            (float)WayPoint.Lat, (float)WayPoint.Lon, (float)WayPoint.Height);
                    }
                    // Cleared only after the value is stored, so later reads reuse it until
                    // WayPoint is assigned again.
                    _magneticDeclinationInvalid = false;
                }
                return _featureMagneticDeclination;
            }
        }


        public int Radial { set; get; }
        public OBIRadialType OBIRadialType { set; get; }
    }
}
