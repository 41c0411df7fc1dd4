using EasyCore.Geography;
using System;
using System.Collections.Generic;

namespace EasyCore
{
    /// <summary>
    /// The forecast grid of the chosen EasyWeather .fore file at the chosen level. The file's grid
    /// is in metres on the spherical Mercator plane (X east from the Greenwich meridian, Y north
    /// from the equator); each platform draws the grid points in its own subclass.
    /// </summary>
    public abstract class ForecastLayer : ILayer
    {
        private const double _earthRadiusMetres = 6378137.0;

        protected Map _parentMap;
        protected ForecastData _forecastData;
        private string _forecastFile;

        public ForecastLayer(Map parentMap)
        {
            _parentMap = parentMap;
            LayerType = LayerType.None;
            Visible = ComputeVisibility();
            Settings.GetInstance().SettingsChangeEvent += HandleSettingsChangeEvent;
        }

        private void HandleSettingsChangeEvent(Settings settings)
        {
            Visible = ComputeVisibility();
        }

        /// <summary>
        /// Visible when weather is on and a forecast file is chosen and readable; a new file is
        /// loaded when the choice changes.
        /// </summary>
        private bool ComputeVisibility()
        {
            Settings settings = Settings.GetInstance();
            if (!settings.WeatherEnabled || settings.CurrentForecastFile == null)
            {
                return false;
            }
            if (settings.CurrentForecastFile != _forecastFile)
            {
                _forecastData?.Close();
                _forecastData = new ForecastData();
                _forecastFile = settings.CurrentForecastFile;
                if (!_forecastData.Load(_forecastFile) || !_forecastData.ValidData())
                {
                    _forecastData.Close();
                    _forecastData = null;
                }
            }
            return _forecastData != null;
        }

        protected GeoPoint GridPointPosition(int ix, int iy)
        {
            double x = _forecastData.XStart + ix * _forecastData.Dx;
            double y = _forecastData.YStart + iy * _forecastData.Dy;
            double lat = 2.0 * Math.Atan(Math.Exp(y / _earthRadiusMetres)) - Math.PI / 2.0;
            return new GeoPoint(Convert.RadiansToDegrees(x / _earthRadiusMetres), Convert.RadiansToDegrees(lat));
        }

        /// <summary>
        /// The grid points inside the rectangle with their forecast at the current level.
        /// </summary>
        protected IEnumerable<Tuple<GeoPoint, ForecastPoint>> ForecastPointsInRect(GeoRect rect)
        {
            var results = new List<Tuple<GeoPoint, ForecastPoint>>();
            if (_forecastData == null)
            {
                return results;
            }
            int level = Settings.GetInstance().CurrentForecastLevel;
            for (int iy = 0; iy < _forecastData.Ny; iy++)
            {
                for (int ix = 0; ix < _forecastData.Nx; ix++)
                {
                    GeoPoint position = GridPointPosition(ix, iy);
                    if (rect.Contains(position))
                    {
                        ForecastPoint point = _forecastData.GetForecastPoint(ix, iy, level);
                        if (point != null)
                        {
                            results.Add(Tuple.Create(position, point));
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// The grid point nearest the centre of the rectangle, if one lies inside it.
        /// </summary>
        public IFeature HitDetection(GeoRect hitRect)
        {
            GeoPoint centre = hitRect.Center();
            Tuple<GeoPoint, ForecastPoint> nearest = null;
            double nearestDistance = double.MaxValue;
            foreach (var gridPoint in ForecastPointsInRect(hitRect))
            {
                double distance = Math.Pow(gridPoint.Item1.Lon - centre.Lon, 2) + Math.Pow(gridPoint.Item1.Lat - centre.Lat, 2);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = gridPoint;
                }
            }
            if (nearest == null)
            {
                return null;
            }
            return new ForecastDataFeature(nearest.Item1.Lon, nearest.Item1.Lat, Settings.GetInstance().CurrentForecastLevel, nearest.Item2);
        }

        public abstract void Draw(GeoRect clipRect);

        public EquiRectangularProjection Projection { get; set; }
        public LayerType LayerType { get; set; }
        public ShapeType ShapeType { get { return ShapeType.NONE; } }
        public bool Visible { get; set; }
        public IRenderer Renderer { get; set; }
    }
}
