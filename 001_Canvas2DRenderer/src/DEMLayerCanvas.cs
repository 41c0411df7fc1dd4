using System;
using Android.Graphics;
using EasyCore;
using EasyCore.Geography;

namespace Canvas2DRenderer
{
    /// <summary>
    /// Shades the terrain under the view from the DEM: the height is sampled every few device
    /// pixels, coloured into a small bitmap and stretched over the backing surface. Sea level
    /// (height 0) stays uncoloured; the coastline layer draws the sea on top.
    /// </summary>
    public class DEMLayerCanvas : DEMLayer
    {
        // Device pixels between samples, in each direction.
        private const int _sampleSpacing = 4;

        // Absolute shading: height (m) and colour of each stop of the ramp, from lowland green
        // through brown to light grey.
        private static readonly double[] _rampHeights = { 0, 300, 800, 1500, 3000 };
        private static readonly int[,] _rampColours = { { 122, 184, 96 }, { 206, 202, 128 }, { 176, 136, 84 }, { 140, 104, 76 }, { 222, 222, 222 } };

        // Aircraft relative shading: above the aircraft, within the clearance height below it,
        // lower; blended from a pale land colour by the contrast.
        private static readonly int[] _reliefBase = { 226, 226, 206 };
        private static readonly int[] _aboveColour = { 220, 40, 30 };
        private static readonly int[] _clearanceColour = { 240, 210, 40 };
        private static readonly int[] _belowColour = { 90, 170, 80 };

        protected ISurfaceBackedView _surfaceBackedView;

        private Bitmap _shadingBitmap;
        private int[] _pixels;

        public DEMLayerCanvas(Map parentMap, ISurfaceBackedView surfaceBackedView) : base(parentMap)
        {
            _surfaceBackedView = surfaceBackedView;
        }

        public override void Draw(GeoRect clipRect)
        {
            Settings settings = Settings.GetInstance();
            double contrast;
            switch (settings.DEMShadingContrastSetting)
            {
                case Settings.DEMShadingContrast.DEMShadingContrastLow:
                    contrast = 0.35;
                    break;
                case Settings.DEMShadingContrast.DEMShadingContrastMedium:
                    contrast = 0.65;
                    break;
                case Settings.DEMShadingContrast.DEMShadingContrastHigh:
                    contrast = 1.0;
                    break;
                default:
                    return;
            }

            int width = (_surfaceBackedView.BackingSurfaceWidth + _sampleSpacing - 1) / _sampleSpacing;
            int height = (_surfaceBackedView.BackingSurfaceHeight + _sampleSpacing - 1) / _sampleSpacing;
            if (width <= 0 || height <= 0)
            {
                return;
            }
            if (_shadingBitmap == null || _shadingBitmap.Width != width || _shadingBitmap.Height != height)
            {
                _shadingBitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                _pixels = new int[width * height];
            }

            Matrix deviceToGeo = new Matrix();
            if (!_surfaceBackedView.GeoToDeviceTransform.Invert(deviceToGeo))
            {
                return;
            }

            bool relative = settings.DEMDisplayType == Settings.DEMDisplay.AircraftRelativeAltitudeShading;
            double aircraftAltitude = MotionData.Instance().Altitude;
            float[] point = new float[2];

            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    // The centre of the sample's cell, in device pixels, back to lon/lat.
                    point[0] = (col + 0.5f) * _sampleSpacing;
                    point[1] = (row + 0.5f) * _sampleSpacing;
                    deviceToGeo.MapPoints(point);
                    double altitude = AltitudeFromDEM(new GeoPoint(point[0], point[1]));

                    int colour = 0;
                    if (altitude > 0)
                    {
                        colour = relative ? RelativeColour(altitude - aircraftAltitude, settings.TerrainClearanceHeight, contrast)
                                          : AbsoluteColour(altitude, contrast);
                    }
                    _pixels[row * width + col] = colour;
                }
            }
            _shadingBitmap.SetPixels(_pixels, 0, width, 0, 0, width, height);

            _surfaceBackedView.ResetState();
            _surfaceBackedView.BackingSurfaceGC.DrawBitmap(_shadingBitmap, null, new RectF(0, 0, width * _sampleSpacing, height * _sampleSpacing), null);
        }

        /// <summary>
        /// The ramp's colour for the height, pulled towards the lowest stop's colour as the
        /// contrast falls.
        /// </summary>
        private static int AbsoluteColour(double altitude, double contrast)
        {
            int stop = 0;
            while (stop < _rampHeights.Length - 2 && altitude > _rampHeights[stop + 1])
            {
                stop++;
            }
            double t = Math.Clamp((altitude - _rampHeights[stop]) / (_rampHeights[stop + 1] - _rampHeights[stop]), 0.0, 1.0);
            int[] rgb = new int[3];
            for (int i = 0; i < 3; i++)
            {
                double ramp = _rampColours[stop, i] + t * (_rampColours[stop + 1, i] - _rampColours[stop, i]);
                rgb[i] = (int)(_rampColours[0, i] + contrast * (ramp - _rampColours[0, i]));
            }
            return Color.Argb(255, rgb[0], rgb[1], rgb[2]);
        }

        /// <summary>
        /// Red above the aircraft, yellow within the clearance height below it, green lower; the
        /// contrast blends each from the pale base colour.
        /// </summary>
        private static int RelativeColour(double heightAboveAircraft, double clearanceHeight, double contrast)
        {
            int[] band = heightAboveAircraft > 0 ? _aboveColour : heightAboveAircraft > -clearanceHeight ? _clearanceColour : _belowColour;
            return Color.Argb(255,
                (int)(_reliefBase[0] + contrast * (band[0] - _reliefBase[0])),
                (int)(_reliefBase[1] + contrast * (band[1] - _reliefBase[1])),
                (int)(_reliefBase[2] + contrast * (band[2] - _reliefBase[2])));
        }
    }
}
