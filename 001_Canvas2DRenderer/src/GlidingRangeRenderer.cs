/*
 * Draws a glide range ring around a feature. When rings are enabled and the feature's height is
 * set, the aircraft's altitude above that height times the configured glide ratio gives a
 * distance. That distance is scaled to pixels and stroked as a circle centred on the feature's
 * projected position. The path and paint are kept as fields and reused on each call, and the base
 * renderer runs after the ring is drawn.
 */
using EasyCore;
using Canvas2DRenderer;
using System.Drawing;
using AndroidPaint = Android.Graphics.Paint;
using AndroidCanvas = Android.Graphics.Canvas;
using AndroidColor = Android.Graphics.Color;
using AndroidPath = Android.Graphics.Path;
using Convert = EasyCore.Convert;

namespace Canvas2DRenderer

{
    public class GlidingRangeRenderer : GeomRenderer
    {
        /// <summary>
        /// Reused across calls; the Reset before AddCircle keeps rings from earlier features from
        /// piling up in the same path.
        /// </summary>
        private AndroidPath _circlePath;
        private AndroidPaint _paint;

        public GlidingRangeRenderer(ISurfaceBackedView surfaceBackedView, EquiRectangularProjectionCanvas2D mapProjection)
            : base(surfaceBackedView, mapProjection)
        {
            _paint = new AndroidPaint();
            _paint.AntiAlias = true;
            _circlePath = new AndroidPath();
        }

        public override void Render(IFeature feature)
        {
            var setting = Settings.GetInstance();

            if (!setting.DisplayGlideRangeRings)
            {
                return;
            }

            if (feature.Height < 0)
            {
                // height not set
                return;
            }

            var alt_agl = MotionData.Instance().Altitude - feature.Height;

            // 500 ft is about 152.4 m above the feature; closer than that, no ring is drawn.
            if (alt_agl < Convert.FeetToMeters(500))
            {
                // too low to bother with
                return;
            }

            PointF featurePoint = new PointF((float)feature.Lon, (float)feature.Lat);
            PointF transformedPoint = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, featurePoint);

            AndroidCanvas canvas = _surfaceBackedView.BackingSurfaceGC;

            _circlePath.Reset();

            double glide_range_meters = setting.AircraftGlideRatio * alt_agl;

            // calculate size of circle needed to draw
            double pixelsPerNauticalMile = _surfaceBackedView.BackingSurfaceHeight / setting.Range;
            double circleRadius = Convert.MetersToNauticalMiles(glide_range_meters) * pixelsPerNauticalMile;
            _circlePath.AddCircle(transformedPoint.X, transformedPoint.Y, (float)circleRadius, AndroidPath.Direction.Ccw);


            _paint.StrokeWidth = (float)(PenWidth * Scale.Factor);
            _paint.SetStyle(AndroidPaint.Style.Stroke);
            var penColor = PenColor;
            _paint.Color = AndroidColor.Argb((int)penColor.A, (int)penColor.R, (int)penColor.G, (int)penColor.B);
            canvas.DrawPath(_circlePath, _paint);

            _surfaceBackedView.ResetState();

            base.Render(feature);
        }
    }
}
