using System;
using Android.Graphics;
using EasyCore;
using EasyCore.Geography;
using PointF = System.Drawing.PointF;
using Color = Android.Graphics.Color;
using Convert = EasyCore.Convert;

namespace Canvas2DRenderer
{
    /// <summary>
    /// Draws the forecast at each grid point in view: a wind icon turned to the wind direction, a
    /// weather icon from the cloud cover and humidity (day or night from the sun) and the
    /// temperature. Points where the terrain rises above the level are left out.
    /// </summary>
    public class ForecastLayerCanvas : ForecastLayer
    {
        // Index into the descriptor icons of the day icon of each weather; the night icon follows
        // it (01d, 01n, 02d, 02n, 03d, 03n, 04d, 04n, 09d, 09n, 10d, 10n, 11d, 11n, 13d, 13n, 50).
        private const int _iconClear = 0;
        private const int _iconFewClouds = 2;
        private const int _iconScatteredClouds = 4;
        private const int _iconBrokenClouds = 6;
        private const int _iconRain = 10;

        protected ISurfaceBackedView _surfaceBackedView;

        private DEMLayer _demLayer;
        private Bitmap[] _windIcons;
        private Bitmap[] _descriptorIcons;
        private Paint _textPaint;

        /// <summary>
        /// windIcons are w_0 (calm) to w_8 (strongest) in 10 kt bands; descriptorIcons are the 17
        /// weather icons in the order above.
        /// </summary>
        public ForecastLayerCanvas(Map parentMap, DEMLayer demLayer, ISurfaceBackedView surfaceBackedView, Bitmap[] windIcons, Bitmap[] descriptorIcons)
            : base(parentMap)
        {
            _demLayer = demLayer;
            _surfaceBackedView = surfaceBackedView;
            _windIcons = windIcons;
            _descriptorIcons = descriptorIcons;

            _textPaint = new Paint();
            _textPaint.AntiAlias = true;
            _textPaint.Color = Color.Black;
            _textPaint.TextAlign = Paint.Align.Left;
        }

        public override void Draw(GeoRect clipRect)
        {
            Settings settings = Settings.GetInstance();
            // The level is in hundreds of feet.
            double levelAltitude = Convert.FeetToMeters(settings.CurrentForecastLevel * 100.0);
            double hourUT = DateTime.UtcNow.TimeOfDay.TotalHours;
            Canvas ctx = _surfaceBackedView.BackingSurfaceGC;

            _textPaint.TextSize = (float)((10.0 + settings.MapFontIncrement) * Scale.FontFactor);

            foreach (var gridPoint in ForecastPointsInRect(clipRect))
            {
                GeoPoint position = gridPoint.Item1;
                ForecastPoint forecast = gridPoint.Item2;

                if (_demLayer.AltitudeFromDEM(position) > levelAltitude)
                {
                    continue;
                }

                PointF devicePoint = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, new PointF((float)position.Lon, (float)position.Lat));

                // Wind icon, drawn pointing up for a wind from the north and turned with the map.
                Bitmap windIcon = _windIcons[Math.Min((forecast.WindSpeed + 5) / 10, _windIcons.Length - 1)];
                Matrix rotate = new Matrix();
                rotate.SetRotate((float)(forecast.WindDirection - Projection.Rotation), devicePoint.X, devicePoint.Y);
                ctx.Matrix = rotate;
                ctx.DrawBitmap(windIcon, devicePoint.X - windIcon.Width / 2.0f, devicePoint.Y - windIcon.Height / 2.0f, null);
                _surfaceBackedView.ResetState();

                // Weather icon to the upper right of the point, temperature below it.
                double sunrise, sunset;
                SunriseSunsetModel.CalculateSunriseSunset(position.Lon, position.Lat, out sunrise, out sunset);
                bool day = sunrise < sunset ? (hourUT >= sunrise && hourUT < sunset) : (hourUT >= sunrise || hourUT < sunset);
                Bitmap descriptorIcon = _descriptorIcons[DescriptorIconIndex(forecast) + (day ? 0 : 1)];
                float iconLeft = devicePoint.X + windIcon.Width / 4.0f;
                float iconTop = devicePoint.Y - descriptorIcon.Height;
                ctx.DrawBitmap(descriptorIcon, iconLeft, iconTop, null);

                ctx.DrawText(string.Format("{0}°", forecast.Temperature), iconLeft, devicePoint.Y + _textPaint.TextSize, _textPaint);
            }
        }

        private static int DescriptorIconIndex(ForecastPoint forecast)
        {
            if (forecast.CloudCover >= 62)
            {
                return forecast.RelativeHumidity >= 90 ? _iconRain : _iconBrokenClouds;
            }
            if (forecast.CloudCover >= 37)
            {
                return _iconScatteredClouds;
            }
            if (forecast.CloudCover >= 12)
            {
                return _iconFewClouds;
            }
            return _iconClear;
        }
    }
}
