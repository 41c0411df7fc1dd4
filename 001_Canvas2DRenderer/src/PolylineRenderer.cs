/*
 * Draws a feature's point sequence as a path in longitude/latitude units on the shared canvas,
 * filling and/or outlining it according to the inherited fill, outline and close settings. Render
 * applies the view's geo-to-device transform first and calls ResetState last. Because drawing
 * happens under that transform, every stroke width and dash length is converted from device pixels
 * into geo units by dividing by the smaller transform scale. Database features supply a cached
 * path, while other features get a path built on each call. In the shown code, the pattern
 * properties only keep derived rectangles and a reissue flag up to date.
 */
using Canvas2DRenderer;
using EasyCore;
using EasyCore.Geography;

using Android.Graphics;

using System;
using System.Drawing;
using System.Linq;
using System.Numerics;




namespace Canvas2DRenderer
{
    public class PolylineRenderer : EasyCore.BasicRenderer, IRenderer
    {
        protected ISurfaceBackedView _surfaceBackedView;
        protected EquiRectangularProjectionCanvas2D _mapProjection;
        protected double _patternCellSize;
        protected double _patternStripePercentage;
        protected double _patternAngleInDegrees;
        /// <summary>
        /// Square whose side is PatternCellSize; it is rebuilt whenever the cell size is set.
        /// </summary>
        protected RectangleF _rectPatternBounds = new RectangleF(0f, 0f, 0f, 0f);
        protected RectangleF _rectStripe = new RectangleF(0f, 0f, 0f, 0f);
        /// <summary>
        /// Starts true and is set true again whenever the cell size or the angle changes.
        /// </summary>
        protected bool _reissuePatternObject = true;

        /// <summary>
        /// Shared by all Render calls, so per-call state such as the dash effect has to be reset on
        /// each call.
        /// </summary>
        private Paint _polyPaint;

        public PolylineRenderer(ISurfaceBackedView surfaceBackedView, EquiRectangularProjectionCanvas2D mapProjection)
        {
            _surfaceBackedView = surfaceBackedView;
            _mapProjection = mapProjection;

            // A zero secondary width turns off the underlay stroke until a caller sets PenWidth2.
            this.PenWidth2 = 0;

            _polyPaint = new Paint();
            _polyPaint.AntiAlias = true;

        }

        /// <summary>
        /// The stripe spans the cell width plus one and a percentage of the cell size as its
        /// height; e.g. cell 10 at 30% gives 11 by 3.
        /// </summary>
        protected void UpdateStripeRect()
        {
            _rectStripe = new RectangleF(0f, 0f, (float)(_patternCellSize + 1.0d), (float)((_patternStripePercentage * _patternCellSize) / 100.0d));
        }

        public void DrawPattern(Canvas ctx)
        {
        }

        public override void Render(IFeature feature)
        {
            DBFeatureCanvas canvasFeature;
            bool needRestore = false;

            _surfaceBackedView.ApplyGeoToDeviceTransform();
            Canvas ctx = _surfaceBackedView.BackingSurfaceGC;

            // Clears any dash effect left on the shared paint by the previous feature, so the fill
            // and the underlay stroke draw solid.
            _polyPaint.SetPathEffect(null);

            Path polygonPath = null;
            if (feature is DBFeatureCanvas) // Database Feature
            {
                canvasFeature = feature as DBFeatureCanvas;
                canvasFeature.ClosePolygon = this.ClosePolygons;
                polygonPath = canvasFeature.CachedPath;
            }
            else  // Memory Feature
            {
                // Coordinates are used as they are, X from longitude and Y from latitude, and the
                // canvas transform maps them; a feature with no points yields an empty path.
                polygonPath = new Path();

                bool isFirst = true;
                foreach (GeoPoint geoPt in feature.Points)
                {
                    if (isFirst)
                    {
                        polygonPath.MoveTo((float)(geoPt.Lon), (float)(geoPt.Lat));
                        isFirst = false;
                    }
                    else
                    {
                        polygonPath.LineTo((float)(geoPt.Lon), (float)(geoPt.Lat));
                    }
                }

                if (this.ClosePolygons)
                {
                    polygonPath.Close();
                }
            }

            if (this.FillPolygons)
            {
                _polyPaint.SetStyle(Paint.Style.Fill);
                _polyPaint.Color = Android.Graphics.Color.Argb(FillColor.A, FillColor.R, FillColor.G, FillColor.B);
                ctx.DrawPath(polygonPath, _polyPaint);
            }

            if (this.OutlinePolygons)
            {
                _polyPaint.SetStyle(Paint.Style.Stroke);

                float penWidth1 = (float)this.PenWidth;
                float penWidth2 = (float)this.PenWidth2;

                // Scale the lineWidth to agree with the scaling factor
                penWidth1 *= Scale.Factor;
                penWidth2 *= Scale.Factor;

                if (this.ClosePolygons)
                {
                    ctx.Save();
                    // The clip hides the outer half of the stroke, which is why both widths are
                    // doubled below: the visible inner half then keeps the intended width.
                    ctx.ClipPath(polygonPath);
                    needRestore = true;
                    penWidth1 *= 2.0f;
                    penWidth2 *= 2.0f;
                }

                // The secondary stroke is drawn before the primary one, so the primary pen lies on
                // top of it.
                if (penWidth2 != 0.0f)
                {
                    _polyPaint.Color = Android.Graphics.Color.Argb(PenColor2.A, PenColor2.R, PenColor2.G, PenColor2.B);
                    // Example: PenWidth2 2 with Factor 1.5 gives 3, doubled for a closed polygon
                    // to 6; with scales 1000 and 800 the geo width is 6 / 800 = 0.0075.
                    _polyPaint.StrokeWidth = (float)((double)penWidth2 / System.Math.Min(_surfaceBackedView.GeoToDeviceScaleX, _surfaceBackedView.GeoToDeviceScaleY));
                    ctx.DrawPath(polygonPath, _polyPaint);
                }

                _polyPaint.Color = Android.Graphics.Color.Argb(PenColor.A, PenColor.R, PenColor.G, PenColor.B);
                _polyPaint.StrokeWidth = (float)((double)penWidth1 / System.Math.Min(_surfaceBackedView.GeoToDeviceScaleX, _surfaceBackedView.GeoToDeviceScaleY));
                
                if (DashPattern != null)
                {
                    float[] dashes = new float[DashPattern.Length];

                    for (uint i = 0; i < DashPattern.Length; i++)
                    {
                        // Dash lengths get the same pixel-to-geo conversion as widths; e.g. {4, 2}
                        // with Factor 1 at scale 100 becomes {0.04, 0.02}.
                        dashes[i] = DashPattern[i] * Scale.Factor / (float)System.Math.Min(_surfaceBackedView.GeoToDeviceScaleX, _surfaceBackedView.GeoToDeviceScaleY);
                    }

                    _polyPaint.SetPathEffect(new DashPathEffect(dashes, 0.0f));
                }

                ctx.DrawPath(polygonPath, _polyPaint);
            }

            // Matches the Save made when clipping; without it the clip would stay on the canvas
            // for later features.
            if (needRestore)
            {
                ctx.Restore();
            }

            _surfaceBackedView.ResetState();
        }

        public override double PatternCellSize
        {
            get
            {
                return _patternCellSize;
            }
            set
            {
                _patternCellSize = value;
                _rectPatternBounds = new RectangleF(0f, 0f, (float)_patternCellSize, (float)_patternCellSize);
                UpdateStripeRect();
                // A new cell size changes both the pattern bounds and the stripe, and marks the
                // pattern object for reissue.
                _reissuePatternObject = true;
            }

        }

        public override double PatternStripePercentage
        {
            get
            {
                return _patternStripePercentage;
            }
            set
            {
                _patternStripePercentage = value;
                // Only the stripe rectangle changes here; the reissue flag is left as it is.
                UpdateStripeRect();
            }

        }

        public override double PatternAngleInDegrees
        {
            get
            {
                return _patternAngleInDegrees;
            }
            set
            {
                _patternAngleInDegrees = value;
                // The angle has no derived rectangle, so only the reissue flag is updated.
                _reissuePatternObject = true;
            }

        }
    }
}
