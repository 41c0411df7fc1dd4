/*
 * Draws the obstacle symbol as two stroked legs that meet at the top centre of the scaled GeomSize
 * box. One path and one stroke paint are reused across features, and the base class then draws the
 * label.
 */
using Android.Graphics;
using EasyCore;
using PointF = System.Drawing.PointF;
using Color = Android.Graphics.Color;
using Path = Android.Graphics.Path;

namespace Canvas2DRenderer
{
    /// <summary>
    /// Draws the chart's obstacle symbol, an open "Λ" of GeomSize centred on the feature, in the
    /// pen colour, then its label.
    /// </summary>
    public class TeepeeRenderer : GeomRenderer
    {
        private Paint _paint;
        private Path _path;

        public TeepeeRenderer(ISurfaceBackedView surfaceBackedView, EquiRectangularProjectionCanvas2D mapProjection)
            : base(surfaceBackedView, mapProjection)
        {
            _paint = new Paint();
            _paint.AntiAlias = true;
            _paint.SetStyle(Paint.Style.Stroke);
            _paint.StrokeCap = Paint.Cap.Round;
            _path = new Path();
        }

        public override void Render(IFeature feature)
        {
            PointF centre = DevicePosition(feature);
            float halfWidth = GeomSize.Width * Scale.Factor / 2.0f;
            float halfHeight = GeomSize.Height * Scale.Factor / 2.0f;

            // Reset clears the previous feature's legs, since the path object is shared between
            // calls.
            _path.Reset();
            // The path is left open, so no base line is drawn. Centre (100, 100), a 10 by 8 symbol
            // and Scale.Factor 1 give the points (95, 104), (100, 96) and (105, 104).
            _path.MoveTo(centre.X - halfWidth, centre.Y + halfHeight);
            _path.LineTo(centre.X, centre.Y - halfHeight);
            _path.LineTo(centre.X + halfWidth, centre.Y + halfHeight);

            _paint.StrokeWidth = (float)(PenWidth * Scale.Factor);
            _paint.Color = Color.Argb(PenColor.A, PenColor.R, PenColor.G, PenColor.B);
            _surfaceBackedView.BackingSurfaceGC.DrawPath(_path, _paint);

            base.Render(feature);
        }
    }
}
